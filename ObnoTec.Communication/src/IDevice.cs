using System;

namespace ObnoTec.Communication
{
    /// <summary>
    /// A unit the device manager can connect to in single-device mode.
    /// </summary>
    public interface IDevice
    {
        IConnection Connect();
        string Name { get; }
        bool IsConnecting { get; set; }
        bool IsConnected { get; set; }
        DateTime LastSeen { get; set; }
        DateTime LastConnected { get; set; }
        void Reset();
    }
}
