using System;
using System.Management;

namespace ObnoTec.Communication
{
    /// <summary>
    /// A Plug and Play entity (Win32_PnPEntity) as far as Bluetooth adapter monitoring needs it.
    /// </summary>
    public class UsbBluetoothDevice
    {
        private static readonly Guid BluetoothClassGuid = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");
        /// <summary>
        /// Hardware id of the Bluetooth stick shipped with the devices.
        /// </summary>
        private const string OurStickId = "VID_0A12&PID_0001";

        public string DeviceID { get; }
        public Guid ClassGuid { get; }
        /// <summary>
        /// 0 while the device works; 22 when it is disabled.
        /// </summary>
        public uint ConfigManagerErrorCode { get; }

        public bool IsBluetooth => ClassGuid == BluetoothClassGuid;
        public bool IsOurStick => DeviceID.Contains(OurStickId, StringComparison.OrdinalIgnoreCase);

        public UsbBluetoothDevice(ManagementBaseObject entity)
        {
            DeviceID = (string)entity["DeviceID"];
            ClassGuid = Guid.TryParse(entity["ClassGuid"] as string, out var guid) ? guid : Guid.Empty;
            ConfigManagerErrorCode = Convert.ToUInt32(entity["ConfigManagerErrorCode"] ?? 0u);
        }
    }
}
