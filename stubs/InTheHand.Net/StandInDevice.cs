// Stand-in Bluetooth device, since this machine has no radio. The setting
// BLUETOOTH_STANDIN_DEVICES (an environment variable) names the devices in range, separated by
// ';', each as "name,address,pin,recording": the advertised name, twelve hex digits, the PIN
// (empty for none) and a recording in the communication library's file format (whitespace-
// separated decimal bytes of framed packets). A connection joins the client to the device over
// a local socket pair. The device answers HELO with PINREQ while it has a PIN and with PINACC
// when it has none, answers its PIN with PINACC, takes PING, NAME and other text without an
// answer, and once accepted streams its recording over and over.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InTheHand.Net.Bluetooth
{
    internal class StandInDevice
    {
        public const string Setting = "BLUETOOTH_STANDIN_DEVICES";

        public string Name { get; private set; }
        public long Address { get; private set; }
        public string Pin { get; private set; }
        public string Recording { get; private set; }

        public static StandInDevice[] All()
        {
            var setting = Environment.GetEnvironmentVariable(Setting) ?? "";
            return setting.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Split(','))
                .Select(fields => new StandInDevice
                {
                    Name = fields[0],
                    Address = Convert.ToInt64(fields[1], 16),
                    Pin = fields.ElementAtOrDefault(2) ?? "",
                    Recording = fields.ElementAtOrDefault(3),
                })
                .ToArray();
        }

        public static StandInDevice Find(BluetoothAddress address)
        {
            return All().FirstOrDefault(d => d.Address == address.ToInt64());
        }

        /// <summary>
        /// Connects the client's socket to a new socket of this device, served on a thread of its own.
        /// </summary>
        public void Accept(Socket client)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sock");
            using (var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            {
                listener.Bind(new UnixDomainSocketEndPoint(path));
                listener.Listen(1);
                client.Connect(new UnixDomainSocketEndPoint(path));
                var socket = listener.Accept();
                new Thread(() => Serve(new NetworkStream(socket, true))) { IsBackground = true }.Start();
            }
            File.Delete(path);
        }

        private void Serve(NetworkStream stream)
        {
            using (stream)
            {
                try
                {
                    for (var text = ReadText(stream); text != null; text = ReadText(stream))
                    {
                        if (text == "HELO" && Pin != "")
                            Write(stream, Encoding.ASCII.GetBytes("PINREQ"));
                        else if (text == "HELO" || text == Pin)
                        {
                            Write(stream, Encoding.ASCII.GetBytes("PINACC"));
                            new Thread(() => Stream(stream)) { IsBackground = true }.Start();
                        }
                    }
                }
                catch (IOException)
                {
                    // The client has gone.
                }
            }
        }

        /// <summary>
        /// The client frames its text as the library's protocol does: start byte, length (of the
        /// id and the text), id, text, check byte.
        /// </summary>
        private static string ReadText(Stream stream)
        {
            int value;
            while ((value = stream.ReadByte()) != 0xAA)
            {
                if (value < 0)
                    return null;
            }
            var length = stream.ReadByte();
            var body = new byte[length + 1];
            stream.ReadExactly(body);
            return Encoding.ASCII.GetString(body, 1, length - 1);
        }

        private void Stream(NetworkStream stream)
        {
            if (Recording == null)
                return;
            var data = File.ReadAllText(Recording)
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(byte.Parse)
                .ToArray();
            try
            {
                while (true)
                {
                    Write(stream, data);
                    Thread.Sleep(100);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The client has gone.
            }
        }

        private static void Write(NetworkStream stream, byte[] data)
        {
            lock (stream)
            {
                stream.Write(data, 0, data.Length);
            }
        }
    }
}
