namespace ObnoTec.Communication.Protocols
{
    /// <summary>
    /// Reads what a connected device sends and keeps the Device in step with it.
    /// </summary>
    public abstract class Protocol
    {
        public abstract void Initialize(Device device, IConnection reader);

        /// <summary>
        /// Reads and handles one packet; blocks until it has arrived.
        /// </summary>
        public abstract void ReadPacket(Device device, IConnection reader);
    }
}
