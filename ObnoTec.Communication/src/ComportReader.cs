using System.IO.Ports;

namespace ObnoTec.Communication
{
    /// <summary>
    /// Connection over an opened serial port, which it owns and closes.
    /// </summary>
    public class ComportReader : BaseReader
    {
        private readonly SerialPort serialPort;

        public ComportReader(SerialPort serialPort)
        {
            this.serialPort = serialPort;
        }

        public override bool CanRead() => serialPort.IsOpen;

        public override void WriteBytes(byte[] buffer, int offset, int count)
        {
            serialPort.Write(buffer, offset, count);
        }

        /// <summary>
        /// Waits for all count bytes; throws TimeoutException when the device stops sending.
        /// </summary>
        public override int ReadBytes(byte[] buffer, int offset, int count)
        {
            serialPort.ReadExactly(buffer, offset, count);
            return count;
        }

        protected override void Dispose(bool disposing)
        {
            serialPort.Dispose();
        }
    }
}
