/*
 * Plain value bundle pairing a device id and name with its type.
 */
namespace ObnoTec.Communication
{
    internal struct IdNameType
    {
        public string Id;
        public string Name;
        public DeviceType DeviceType;
    }
}
