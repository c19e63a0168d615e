/*
 * Adds exact-length reads to SerialPort, one that blocks and one that does not, plus helpers that
 * test or set a single bit.
 */
namespace ObnoTec.Communication
{
    using System.IO.Ports;

    public static class SerialPortExtensions
    {
        /// <summary>
        /// Loops until count bytes have arrived; each Read waits under the port's ReadTimeout, so a
        /// silent device surfaces as a TimeoutException.
        /// </summary>
        public static void ReadExactly(this SerialPort serialPort, byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i += serialPort.Read(buffer, i + offset, count - i))
            {
            }
        }

        /// <summary>
        /// Reads only when all count bytes are already buffered; otherwise it returns false and
        /// consumes nothing.
        /// </summary>
        public static bool TryReadExactly(this SerialPort serialPort, byte[] buffer, int offset, int count)
        {
            if (serialPort.BytesToRead >= count)
            {
                for (int i = 0; i < count; i += serialPort.Read(buffer, i + offset, count - i))
                {
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Bits count from 0 at the least significant end, so HasBit(0b100, 2) is true.
        /// </summary>
        public static bool HasBit(this byte b, int number)
        {
            return (b & (1 << number)) != 0;
        }

        public static ushort WithBit(this ushort b, int number)
        {
            return (ushort)(b | (1 << number));
        }
    }
}
