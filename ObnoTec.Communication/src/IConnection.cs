using System;

namespace ObnoTec.Communication
{
    /// <summary>
    /// An open transport to a device.
    /// </summary>
    public interface IConnection : IDisposable
    {
        bool CanRead();
        void WriteBytes(byte[] buffer, int offset, int count);
        int ReadBytes(byte[] buffer, int offset, int count);
        bool SwitchBaudRate();
        void Ping();
        void Name();
    }
}
