using System;

namespace ObnoTec.Communication
{
    /// <summary>
    /// The frame every protocol version uses: start byte, length (of the id and the data), id,
    /// data, and a check byte that is the XOR of the length, id and data bytes.
    /// </summary>
    public static class ProtocolHelper
    {
        public const byte StartByte = 0xAA;

        /// <summary>
        /// Frames the first length bytes of data; length then holds the frame's length.
        /// </summary>
        public static byte[] CreatePacket2(byte id, byte[] data, ref int length)
        {
            var packet = new byte[length + 4];
            packet[0] = StartByte;
            packet[1] = (byte)(length + 1);
            packet[2] = id;
            Array.Copy(data, 0, packet, 3, length);
            packet[length + 3] = Parity(packet, 1, length + 2);
            length = packet.Length;
            return packet;
        }

        public static byte Parity(byte[] buffer, int offset, int count)
        {
            byte parity = 0;
            for (int i = offset; i < offset + count; i++)
                parity ^= buffer[i];
            return parity;
        }
    }
}
