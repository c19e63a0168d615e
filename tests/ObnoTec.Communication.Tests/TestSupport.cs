using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ObnoTec.Communication;
using Xunit;

// The Bluetooth tests set the stand-in radio's setting, which is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObnoTec.Communication.Tests
{
    /// <summary>
    /// A connection that hands out the bytes given to it, then reports the end of the stream.
    /// </summary>
    public class TestConnection : BaseReader
    {
        private readonly Queue<byte> bytes = new Queue<byte>();

        public int NameRequests { get; private set; }

        public TestConnection(params byte[][] frames)
        {
            foreach (var frame in frames)
                Add(frame);
        }

        public bool IsEmpty => bytes.Count == 0;

        public void Add(byte[] frame)
        {
            foreach (var b in frame)
                bytes.Enqueue(b);
        }

        public override int ReadBytes(byte[] buffer, int offset, int count)
        {
            if (bytes.Count == 0)
                throw new EndOfStreamException();
            int read = 0;
            for (; read < count && bytes.Count > 0; read++)
                buffer[offset + read] = bytes.Dequeue();
            return read;
        }

        public override void Name() => NameRequests++;
    }

    public static class Packets
    {
        public static byte[] Frame(byte id, params byte[] data)
        {
            var length = data.Length;
            return ProtocolHelper.CreatePacket2(id, data, ref length);
        }

        /// <summary>
        /// Frames a packed packet struct whose first two fields are the length and id bytes.
        /// </summary>
        public static byte[] Frame<T>(byte id, T packet) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf<T>()];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(packet, handle.AddrOfPinnedObject(), false);
            handle.Free();
            return Frame(id, bytes.Skip(2).ToArray());
        }

        /// <summary>
        /// EMG packet 7 with both channels and thresholds in tenths.
        /// </summary>
        public static byte[] Emg(int channel1, int channel2, byte status = 0b1001) =>
            Frame(7, status, (byte)(channel1 >> 8), (byte)channel1, (byte)(channel2 >> 8), (byte)channel2, 0, 0, 0, 0);

        /// <summary>
        /// Device info packet 1: type, flags, EMG and stim channels, version, name.
        /// </summary>
        public static byte[] Info(DeviceType type, string name) =>
            Frame(1, new byte[] { (byte)type, 0, 3, 2, 2, 23 }.Concat(System.Text.Encoding.ASCII.GetBytes(name)).ToArray());

        /// <summary>
        /// The frames in FileDevice's recording format.
        /// </summary>
        public static string Recording(params byte[][] frames)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, frames.Select(f => string.Join(" ", f)));
            return path;
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }
    }
}
