/*
 * Wraps the network stream of a connected Bluetooth client as a reader. Writes are flushed under
 * one lock and reads run under another. Text commands go out as ASCII inside packets built by
 * ProtocolHelper.CreatePacket2 with the value 100. Ping and Name limit their commands to no more
 * than one per second each. InitializeWithPin starts the handshake; when it returns false,
 * IsPinAccepted checks for the acceptance reply. Dispose takes both locks, then releases and nulls
 * the stream and client, after which reads throw InvalidOperationException.
 */
namespace ObnoTec.Communication
{
    using System;
    using System.Text;
    using System.Threading;
    using System.Net.Sockets;

    using InTheHand.Net;
    using InTheHand.Net.Sockets;

    public class BluetoothReader : BaseReader
    {
        /// <summary>
        /// Longest stall without incoming bytes that ReadBytesExact allows before it throws
        /// TimeoutException.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Minimum gap between two PING commands; nameInterval does the same for NAME.
        /// </summary>
        private static readonly TimeSpan pingInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan nameInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Shared by every instance; the default discards messages, so assign a handler to see the
        /// text that is sent and received.
        /// </summary>
        public static Action<string> Log = DefaultLog;
        private static void DefaultLog(string message) { }

        private BluetoothClient client;
        private NetworkStream stream;

        /// <summary>
        /// Reads and writes use separate locks, so one thread can write while another waits on a
        /// read; Dispose takes both.
        /// </summary>
        private object writeLocker = new();
        private object readLocker = new();

        /// <summary>
        /// Both start at DateTime.MinValue, so the first Ping or Name call always sends.
        /// </summary>
        private DateTime lastPing;
        private DateTime lastName;

        public BluetoothReader(BluetoothClient client)
        {
            this.client = client;
            this.stream = client.GetStream();
        }

        public override void WriteBytes(byte[] buffer, int offset, int count)
        {
            lock (writeLocker)
            {
                stream.Write(buffer, offset, count);
                stream.Flush();
            }
        }

        public override int ReadBytes(byte[] buffer, int offset, int count)
        {
            lock (readLocker)
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Reading from disposed BluetoothReader");
                }

                return stream.Read(buffer, offset, count);
            }
        }

        public override void Ping()
        {
            var now = DateTime.Now;
            if (now - lastPing > pingInterval)
            {
                this.WriteString("PING");
                lastPing = now;
            }
        }

        public override void Name()
        {
            var now = DateTime.Now;
            if (now - lastName > nameInterval)
            {
                this.WriteString("NAME");
                lastName = now;
            }
        }

        public bool InitializeWithPin(string pin) 
        {
            // Pads with "1234" and keeps four characters: "7" becomes "7123", an empty or null pin
            // becomes "1234", and "123456" becomes "1234".
            pin = (pin + "1234").Substring(0, 4);

            this.WriteString("HELO");
            // ReadString waits for exactly six bytes or throws TimeoutException after a one-second
            // stall; false means a PIN was sent and still needs confirming, while any other
            // six-byte reply counts as ready.
            if (this.ReadString(6) == "PINREQ") // Needs PIN
            {
                this.WriteString(pin);
                return false;
            }

            return true;
        }

        public bool IsPinAccepted()
        {
            // Does not block: if nothing has arrived yet it returns false, and a short read of
            // fewer than six bytes also returns false after consuming those bytes.
            if (stream.DataAvailable) // Read if data is sent
            {
                var buffer = new byte[6];
                var bytesRead = stream.Read(buffer, 0, 6);
                var str = Encoding.ASCII.GetString(buffer, 0, bytesRead);

                Log(">>> received: " + str);

                return bytesRead == 6 && str == "PINACC"; // Check for "PINACC"
            }

            return false;
        }

        public void WriteString(string text)
        {
            var data = Encoding.ASCII.GetBytes(text);
            var length = data.Length;

            // Wraps the ASCII payload in a protocol packet tagged 100, and the whole packet is
            // written in one locked, flushed call.
            var packet = ProtocolHelper.CreatePacket2(100, data, ref length);

            this.WriteBytes(packet, 0, packet.Length);

            Log(">>> sent: " + text);
        }

        public string ReadString(int length)
        {
            var data = new byte[length];
            this.ReadBytesExact(data, 0, length);

            var str = Encoding.ASCII.GetString(data);

            Log(">>> received: " + str);

            return str;
        }

        private void ReadBytesExact(byte[] buffer, int offset, int count)
        {
            var now = DateTime.Now;

            lock (readLocker)
            {
                // The timeout restarts whenever bytes arrive, so it limits the length of a stall
                // rather than the total read time. Only bytes already there are read, so a stalled
                // device can't block the read past the timeout.
                for (int r = 0; count > r;)
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("Reading from disposed BluetoothReader");
                    }

                    int l = stream.DataAvailable ? stream.Read(buffer, r + offset, count - r) : 0;

                    if (l > 0)
                    {
                        now = DateTime.Now;
                    }
                    else
                    {
                        // Polls every 10 ms, so a stall is reported roughly one second after the
                        // last byte, give or take one sleep.
                        if (DateTime.Now - now > timeout)
                        {
                            throw new TimeoutException();
                        }

                        Thread.Sleep(10);
                    }

                    r += l;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Holding both locks makes disposal wait for any read or write already in progress;
            // errors from disposal are swallowed, and the fields are nulled in finally, so a
            // second Dispose does nothing.
            lock (readLocker)
            lock (writeLocker)
            {
                try
                {
                    stream?.Dispose();
                    client?.Dispose();
                }
                catch 
                { 
                }
                finally
                {
                    stream = null;
                    client = null;
                }
            }
        }
    }
}
