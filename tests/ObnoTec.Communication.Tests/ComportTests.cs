/*
 * Checks the serial-port path end to end. socat joins two pseudo-terminals; one is opened as the
 * host comport, and an info frame and an EMG frame are written into the other. Each frame is taken
 * with one ReadPacket call, then the decoded name and channel are checked.
 */
using System.Diagnostics;
using System.IO;
using Xunit;
using static ObnoTec.Communication.Tests.Packets;

namespace ObnoTec.Communication.Tests
{
    public class ComportTests
    {
        [Fact]
        public void FramesWrittenToTheOtherEndOfTheSerialPortAreDecoded()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var host = Path.Combine(folder, "host");
            var other = Path.Combine(folder, "device");
            // raw with echo=0 passes the written bytes through the terminal pair unchanged.
            using var socat = Process.Start("socat", $"pty,raw,echo=0,link={host} pty,raw,echo=0,link={other}");
            try
            {
                // socat creates the links only after it starts, so opening either path earlier
                // would fail.
                WaitUntil(() => File.Exists(host) && File.Exists(other));
                var device = new Device { Connection = new ComportDevice(host, false).Connect() };
                device.Connected();
                using (var stream = new FileStream(other, FileMode.Open, FileAccess.Write))
                {
                    stream.Write(Info(DeviceType.Emg1, "E1"));
                    stream.Write(Emg(321, 0));
                }
                // One ReadPacket per written frame: the info frame, then the EMG frame.
                device.ReadPacket();
                device.ReadPacket();

                // EMG values are in tenths, so 321 gives 32.1.
                Assert.Equal(32.1, device.Channel1);
                Assert.Equal("EMG 1 v2.3", device.Name);
                device.Connection.Dispose();
            }
            finally
            {
                // Kill runs even when an assertion throws, so no socat process is left behind.
                socat.Kill();
            }
        }
    }
}
