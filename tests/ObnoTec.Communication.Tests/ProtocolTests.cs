/*
 * Feeds hand-built frames through TestConnection into Device and checks the state, events and
 * counters that decoding leaves behind. Each test queues frames from the Packets helpers, connects
 * the device and calls ReadPacket until the queue drains. The download tests register their
 * callbacks before reading, so the statistics frames that follow can complete a report or a
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Communication.Devices;
using ObnoTec.Communication.Protocols;
using Xunit;
using static ObnoTec.Communication.Tests.Packets;

namespace ObnoTec.Communication.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Connects a device to the frames as DeviceManager does and reads them all.
        /// </summary>
        private static Device Read(Device device, TestConnection connection)
        {
            // The connection is set before Connected, so calls the device makes on it, like the
            // name requests counted later, reach the test connection.
            device.Connection = connection;
            device.Connected();
            // This stops exactly when the queue drains, because another ReadPacket would hit
            // TestConnection's EndOfStreamException. The queued frames must therefore be whole.
            while (!connection.IsEmpty)
                device.ReadPacket();
            return device;
        }

        [Fact]
        public void LivePacketsSetStateAndRaiseEvents()
        {
            var device = new Device();
            var emg = new List<(double, double)>();
            var stim = new List<double>();
            var debug = new List<string>();
            var packets = new List<(bool, byte[])>();
            device.EmgReceived += (t, c1, c2) => emg.Add((c1, c2));
            device.StimReceived += (t, s1, s2, s3, s4) => stim.Add(s2);
            device.DebugReceived += debug.Add;
            device.PacketReceived += (t, ok, frame) => packets.Add((ok, frame));

            // Eight frames are queued, which matches the TotalPackets of 8 and the eight true
            // PacketReceived flags checked below.
            Read(device, new TestConnection(
                Info(DeviceType.MyoPlus2Pro, "MP2"),
                Frame(0x1D, 0b1001),
                Frame(5, 0b1001, 0, 0, 0, 0, 0x12, 41, (byte)CurrentPhaseType.EmgWorkRest, 3),
                Emg(123, 456),
                Frame(8, 0b1001, 0x45, 7, 0, 30, 1, 6, 11, 1),
                Frame(11, 0b1001, 0, 255, 0, 12, 14, 16, 18, 0),
                Frame(128, (byte)'H', (byte)'i', 0, 0),
                Frame(130, 2, 0, 1, 2)));

            Assert.Equal("MyoPlus 2 Pro v2.3", device.Name);
            Assert.True(device.IsStarted);
            Assert.False(device.IsPaused);
            Assert.Equal(DeviceState.Emg, device.State);
            Assert.Equal("Urology - P3", device.ModeName);
            // Emg(123, 456) carries tenths, so the channels read 12.3 and 45.6.
            Assert.Equal((12.3, 45.6), (device.Channel1, device.Channel2));
            Assert.Equal(new[] { (12.3, 45.6) }, emg);
            Assert.Equal(Warning.StimF, device.Warning);
            Assert.Equal(5, device.WarningDetails);
            // The handler keeps only the second stim value, so the single entry is 14.
            Assert.Equal(new[] { 14.0 }, stim);
            // Frame 128 holds 'H', 'i' and two zero bytes, and the debug text stops before the
            // zeros.
            Assert.Equal(new[] { "Hi" }, debug);
            Assert.Equal(CriticalError.StimF, device.CriticalError);
            Assert.Equal(new[] { StimFError.Ok, StimFError.Open, StimFError.Short }, device.StimFErrors.Take(3));
            Assert.Equal(8, device.TotalPackets);
            Assert.All(packets, p => Assert.True(p.Item1));
            // packets[3] is the fourth frame queued, the EMG frame, whose id is 7.
            Assert.Equal(7, DeviceHelper.GetPacketId(packets[3].Item2));
        }

        [Fact]
        public void SettingsScreenPacketsSetTheSetting()
        {
            var device = Read(new Device(), new TestConnection(
                Frame(43, 1, 2, 0x11, 2, (byte)PhaseType.Emg, 5, 20, 1, 30),
                Frame(41, 0, 25, 14, 32, 24, 60, 3)));

            Assert.Equal(SettingType.Threshold, device.Setting);
            Assert.Equal(2, device.SettingNumber);
            Assert.Equal(DeviceState.Settings, device.State);
            Assert.Equal("Urology - P2", device.ModeName);
            // The value is set by hand, and its display string is derived from it.
            device.SettingValue = 2;
            Assert.Equal("Manual ( 2 )", device.SettingValueString);
            Assert.Equal(SettingsScreen.RTC, device.SettingsScreen);
            // Month 13 is reported as an invalid-date string instead of being rejected.
            Assert.Equal("Invalid date: 23:59 31/13/2024", device.SettingsDate);
        }

        [Fact]
        public void FrameWithBadCheckIsCountedAndNotDecoded()
        {
            var device = new Device();
            bool? parity = null;
            device.PacketReceived += (t, ok, frame) => parity = ok;
            var bad = Emg(500, 500);
            // Flipping every bit of the last byte makes the frame's check fail while its length
            // stays the same.
            bad[^1] ^= 0xFF;

            // Bytes before a start byte are passed over.
            Read(device, new TestConnection(new byte[] { 1, 2, 3 }, bad));

            Assert.False(parity);
            Assert.Equal(1, device.ErrorPackets);
            // The three leading bytes are not counted as a packet, so the rate is one error in one
            // packet, or 1.0.
            Assert.Equal(1.0, device.ErrorRate);
            // The bad frame is not decoded, so the channel keeps its initial 0.
            Assert.Equal(0, device.Channel1);
        }

        [Fact]
        public void UnknownDeviceIsAskedForItsNameUntilItReportsIt()
        {
            var device = new Device();
            // Twelve EMG frames arrive with no info frame, which leads to three name requests.
            var connection = new TestConnection(Enumerable.Repeat(Emg(1, 1), 12).ToArray());
            Read(device, connection);
            Assert.Equal(3, connection.NameRequests);

            connection.Add(Info(DeviceType.ObnoTecSimplex, "S"));
            connection.Add(Emg(1, 1));
            for (int i = 0; i < 12; i++)
                connection.Add(Emg(1, 1));
            while (!connection.IsEmpty)
                device.ReadPacket();
            // Once the info frame is read, the thirteen further frames ask for the name no more.
            Assert.Equal(3, connection.NameRequests);
            Assert.True(device.IsSimplex);
        }

        /// <summary>
        /// Statistics packet with status (bit 0 locked, bit 1 daily report) and data at its end.
        /// </summary>
        private static byte[] Stats(byte id, byte status, DateTime date, params byte[] data)
        {
            // Nine data bytes follow: the status first, with the data right-aligned at the end.
            var bytes = new byte[9];
            bytes[0] = status;
            if (id == 0x1E)
                (bytes[1], bytes[2], bytes[3]) = ((byte)(date.Year - 1999), (byte)(date.Month + 1), (byte)(date.Day + 1));
            // Four data bytes 0, 7, 0, 0 land in bytes 5 to 8.
            data.CopyTo(bytes, 9 - data.Length);
            return Frame(id, bytes);
        }

        [Fact]
        public void DailyReportCompletesWithOneEntryADay()
        {
            var device = new Device();
            Dictionary<DateTime, DailyEntry> report = null;
            var progress = new List<int>();
            device.DownloadReport(r => report = r, progress.Add);
            var days = new[] { new DateTime(2024, 3, 1), new DateTime(2024, 3, 2) };
            // Each day gets ten frames with ids 0x1E to 0x27, and a last 0x1E frame for the first
            // day follows them. The report is still expected to hold exactly the two days.
            var frames = days.SelectMany(d => Enumerable.Range(0x1E, 10).Select(id => Stats((byte)id, 0b1011, d, 0, 7, 0, 0)))
                .Append(Stats(0x1E, 0b1011, days[0])).ToArray();

            Read(device, new TestConnection(frames));

            Assert.Equal(days, report.Keys);
            Assert.Equal(7, report[days[1]].Sessions);
            Assert.True(device.IsLocked);
            Assert.Equal(DeviceState.DailyReport, device.State);
            // Progress is reported in days, ending at 2.
            Assert.Equal(2, progress.Last());
        }

        [Fact]
        public void NewStatisticsPacketsCompleteTheReport()
        {
            var device = new Device();
            Dictionary<DateTime, DailyEntry> report = null;
            device.DownloadReport(r => report = r, null);
            // Each report announces two days, and the third frame repeats day 1.
            Packet131 Day(byte day) => new Packet131
            {
                status = Packet131.Status.DailyReport, totaldays = 2, year = 2024, month = 5, day = day,
                session_count = day, channel1 = new Packet131.Channel { emg_max = 42.5f },
            };

            Read(device, new TestConnection(Frame(0x83, Day(1)), Frame(0x83, Day(2)), Frame(0x83, Day(1))));

            // The repeated day 1 adds no third entry.
            Assert.Equal(2, report.Count);
            Assert.Equal(2, report[new DateTime(2024, 5, 2)].Sessions);
            // emg_max of channel 1 becomes that channel's Peak.
            Assert.Equal(42.5, report[new DateTime(2024, 5, 1)].Channel1.Peak);
        }

        [Fact]
        public void SessionDownloadCompletesWithItsEntryAndStopsWhenDisposed()
        {
            var device = new Device();
            DailyEntry session = null;
            device.DownloadSession(s => session = s);
            // The data bytes 0, 9, 0, 6 of frame 0x27 yield Sessions 9 and Trials 6.
            Read(device, new TestConnection(Stats(0x1E, 0, default), Stats(0x27, 0, default, 0, 9, 0, 6), Stats(0x1E, 0, default)));
            Assert.Equal(9, session.Sessions);
            Assert.Equal(6, session.Trials);

            session = null;
            var download = device.DownloadSession(s => session = s);
            // Disposing the download before any frame arrives means its callback never runs, and
            // State ends as NoData.
            download.Dispose();
            Read(device, new TestConnection(Stats(0x1E, 0, default), Stats(0x1E, 0, default)));
            Assert.Null(session);
            Assert.Equal(DeviceState.NoData, device.State);
        }

        [Fact]
        public void StoredSessionsRaiseTheirEvents()
        {
            var device = new Device();
            var received = new List<string>();
            device.OnVitalStimSession += (i, total, clinic, patient, s) => received.Add($"{i}/{total} {clinic} {patient.Name}");
            device.OnDeNovoSession += (i, total, patient, s) => received.Add($"{i}/{total} {patient.Name} {s.WorkAvg1}");

            // The EMG frame sits between the stored sessions, and the last packet 191 has version
            // 2.
            Read(device, new TestConnection(
                Frame(190, new Packet190v1 { version = 1, index = 1, total = 2, clinic = "Clinic", patient = { name = "Ann" } }),
                Frame(191, new Packet191v1 { version = 1, index = 2, total = 2, patient = { name = "Bob" }, session = { work_avg1 = 77 } }),
                Emg(1, 1),
                Frame(191, new Packet191v1 { version = 2, patient = { name = "Old" } })));

            // The version-2 packet adds nothing, so only the first two sessions are recorded.
            Assert.Equal(new[] { "1/2 Clinic Ann", "2/2 Bob 77" }, received);
            // State stays Sessions even after the EMG frame.
            Assert.Equal(DeviceState.Sessions, device.State);
        }
    }
}
