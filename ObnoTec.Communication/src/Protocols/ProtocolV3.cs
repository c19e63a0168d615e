/*
 * Extends the version 2 packet reader with version 3 byte layouts. Each ReadPacketN override
 * decodes fields at fixed offsets of a buffer into the Device, and most then let the base class
 * decode the rest. Packets 3 and 8 replace the base decoding entirely. Statistics packets are read
 * under dailyLocker and feed the device's StatisticsCollector one DailyEntry at a time, with
 * ReadStatsPacket30 to 39 each filling part of the current entry.
 */
using System;
using System.Management;

namespace ObnoTec.Communication.Protocols
{
	/// <summary>
	/// Version 3 and above, common for all protocols.
	/// </summary>
	public class ProtocolV3 : ProtocolV2
	{
		#region Reader

		protected override void ReadStatisticsPacket(DateTime now, Device device, byte packetId, byte[] buffer)
		{ lock (dailyLocker) {
			var stats = device.StatisticsCollector;
			// The status byte at offset 2 sets the device state and lock flag. This happens before
			// the collector check, so they update even when there is no collector or it rejects
			// this report type.
			var status = buffer[2];
			var isDailyReport = status.HasBit(1);
			var isDataStored = status.HasBit(3);
			device.State = isDailyReport ? DeviceState.DailyReport : DeviceState.NoData;
			device.IsLocked = status.HasBit(0);
			if (stats == null || !stats.IsValid(isDailyReport))
				return;
			// Packet 0x1E opens a day: its date, read only for daily reports, selects or creates
			// the entry. A true result from GetOrAdd completes collection without reading this
			// packet's fields.
			if (packetId == 0x1E)
			{
				var date = isDailyReport ? ReadDate(buffer, 3) : default(DateTime);
				if (stats.GetOrAdd(date, 0, 0, isDataStored))
				{
					stats.Complete();
					return;
				}
			}
			if (stats.CurrentEntry != null)
			{
				// deviceType is stored on the protocol before decoding, because ReadStatsPacketX
				// gets no Device argument.
				deviceType = device.Type;
				ReadStatsPacketX(stats.CurrentEntry, buffer, packetId);
			}
			// Every packet that does not complete the collection reaches Progress, including one
			// that arrives with no current entry.
			stats.Progress();
		} }

		protected override void ReadPacket2(DateTime now, Device device, byte[] buffer)
		{
			device.FirmwareVersion = ReadVersion(buffer[9], device.Type);
			base.ReadPacket2(now, device, buffer);
		}

		protected override void ReadPacket3(DateTime now, Device device, byte[] buffer)
		{
			// Replaces the base layout instead of extending it; no base call follows.
			device.StimWidth = ReadShort(buffer, 8);
			device.StimRate = buffer[10];
		}

		protected override void ReadPacket5(DateTime now, Device device, byte[] buffer)
		{
			ReadPhaseType(device, buffer[9]);
			base.ReadPacket5(now, device, buffer);
		}

		protected override void ReadPacket7(DateTime now, Device device, byte[] buffer)
		{
			device.Threshold2 = ReadShort(buffer, 7) * 0.1;
			base.ReadPacket7(now, device, buffer);
		}

		protected override void ReadPacket8(DateTime now, Device device, byte[] buffer)
		{
			device.StimRate = buffer[6];
			device.WorkTime = ReadTime(buffer[8]);
			device.RestTime = ReadTime(buffer[9]);
		}

		protected override void ReadPacket9(DateTime now, Device device, byte[] buffer)
		{
			ReadPhaseType(device, buffer[5]);
			device.StimRateMin = ReadNo255(buffer[8]);
			device.StimRateMax = ReadNo255(buffer[9]);
			base.ReadPacket9(now, device, buffer);
		}

		protected override void ReadPacket10(DateTime now, Device device, byte[] buffer)
		{
			device.StimWidthMin = ReadShort(buffer, 6);
			base.ReadPacket10(now, device, buffer);
		}

		protected override void ReadPacket11(DateTime now, Device device, byte[] buffer)
		{
			device.Stim2 = buffer[7];
			device.Stim3 = buffer[8];
			device.Stim4 = buffer[9];
			base.ReadPacket11(now, device, buffer);
		}

		protected override void ReadPacket12(DateTime now, Device device, byte[] buffer)
		{
			device.StimWidthMax = ReadShort(buffer, 3);
			device.Lang = (DeviceLang)buffer[7];
			// Delay arrives in tenths, offset by one: a byte of 11 gives (11 - 1) * 0.1 = 1.0.
			device.Delay = (buffer[8] - 1) * 0.1;
			device.FirmwareVersion = ReadVersion(buffer[9], device.Type);
			device.CurrentPhaseType = (CurrentPhaseType)buffer[10];
			base.ReadPacket12(now, device, buffer);
		}

		protected override void ReadStatsPacket30(DailyEntry entry, byte[] buffer)
		{
			entry.ClinicalMode = (ClinicalMode)buffer[7];
			entry.Program = buffer[8];
			entry.Channel1.ValidOnsets = buffer[9];
			entry.Channel1.ValidReleases = buffer[10];
		}

		protected override void ReadStatsPacket31(DailyEntry entry, byte[] buffer)
		{
			// Onset and release averages are sent in tenths, so a byte of 25 becomes 2.5.
			entry.Channel1.AverageOnset = 0.1 * buffer[4];
			entry.Channel2.AverageOnset = 0.1 * buffer[5];
			entry.Channel1.AverageRelease = 0.1 * buffer[6];
			entry.Channel2.AverageRelease = 0.1 * buffer[7];
			entry.Channel2.ValidOnsets = buffer[8];
			entry.Channel2.ValidReleases = buffer[9];
			entry.AverageScore = buffer[10];
		}

		protected override void ReadStatsPacket32(DailyEntry entry, byte[] buffer)
		{
			entry.Channel1.WorkAverage = 0.1 * ReadShort(buffer, 4);
			entry.Channel2.WorkAverage = 0.1 * ReadShort(buffer, 6);
			entry.Channel1.Peak = 0.1 * ReadShort(buffer, 8);
		}

		protected override void ReadStatsPacket33(DailyEntry entry, byte[] buffer)
		{
			entry.Channel1.RestAverage = 0.1 * ReadShort(buffer, 4);
			entry.Channel2.RestAverage = 0.1 * ReadShort(buffer, 6);
			entry.Channel2.Peak = 0.1 * ReadShort(buffer, 8);
		}

		protected override void ReadStatsPacket34(DailyEntry entry, byte[] buffer)
		{
			entry.Channel1.WorkAverageDeviation = 0.1 * ReadShort(buffer, 4);
			entry.Channel2.WorkAverageDeviation = 0.1 * ReadShort(buffer, 6);
			entry.Channel1.AverageThreshold = 0.1 * ReadShort(buffer, 8);
		}

		protected override void ReadStatsPacket35(DailyEntry entry, byte[] buffer)
		{
			entry.Channel1.RestAverageDeviation = 0.1 * ReadShort(buffer, 4);
			entry.Channel2.RestAverageDeviation = 0.1 * ReadShort(buffer, 6);
			entry.Channel2.AverageThreshold = 0.1 * ReadShort(buffer, 8);
		}

		protected override void ReadStatsPacket36(DailyEntry entry, byte[] buffer)
		{
			entry.Stim1 = buffer[4];
			entry.Stim2 = buffer[5];
			entry.Stim3 = buffer[6];
			entry.Stim4 = buffer[7];
			// The TimeSpan takes hours, minutes and seconds, with the hour byte offset by one:
			// bytes 8, 9 and 10 of 30, 15 and 1 give 0:15:30.
			entry.StimTime = new TimeSpan(buffer[10] - 1, buffer[9], buffer[8]);
		}

		protected override void ReadStatsPacket37(DailyEntry entry, byte[] buffer)
		{
			entry.AveragemA1 = buffer[4];
			entry.AveragemA2 = buffer[5];
			entry.AveragemA3 = buffer[6];
			entry.AveragemA4 = buffer[7];
			entry.EtsStimTime = new TimeSpan(buffer[10] - 1, buffer[9], buffer[8]);
		}

		protected override void ReadStatsPacket38(DailyEntry entry, byte[] buffer)
		{
			entry.EtsTime = new TimeSpan(buffer[6] - 1, buffer[5], buffer[4]);
			entry.EmgTime = new TimeSpan(buffer[9] - 1, buffer[8], buffer[7]);
		}

		protected override void ReadStatsPacket39(DailyEntry entry, byte[] buffer)
		{
			// Sums EmgTime, EtsTime and StimTime, which packets 38 and 36 set, so the total
			// reflects whatever those fields hold when this packet is read.
			entry.SessionTime = entry.EmgTime + entry.EtsTime + entry.StimTime;
			entry.Sessions = ReadShort(buffer, 7);
			entry.Trials = buffer[10];
		}

		#endregion
	}
}
