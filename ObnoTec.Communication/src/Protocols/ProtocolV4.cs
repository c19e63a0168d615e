/*
 * Decodes version 4 device packets. ReadOnePacket routes each buffer by its packet ID to the
 * status reader, the settings reader, the new statistics format or ReadPacketX, and passes any
 * other ID to the version 3 reader. Most ReadPacketN overrides replace the base layout outright
 * rather than extending it. ToPacket marshals packets 131, 190 and 191 straight into structs,
 * while the small value readers unpack bit fields into Device properties. The static SettingType
 * tables map the setting index in packet 43 to a setting, and GetPropertyName maps that setting
 * back to a Device property name.
 */
using InTheHand.Net;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ObnoTec.Communication.Protocols
{
	/// <summary>
	/// Version 4 and above, common for all protocols.
	/// </summary>
	public class ProtocolV4 : ProtocolV3
	{
		#region Reader

		/// <summary>
		/// EMG samples per second, indexed by the low two bits of a status byte: index 2 gives 40.
		/// </summary>
		private static readonly int[] emgPerSeconds = { 16, 25, 40, 100 };

		public static readonly SettingType[] EmptyPhase = { SettingType.PhaseType };

		/// <summary>
		/// Each phase table is indexed by the setting number the device reports. Unused entries
		/// hold positions so later settings keep their index; here BargraphAveraging sits at index
		/// 16.
		/// </summary>
		public static readonly SettingType[] EmgPhase = {
			SettingType.PhaseType,
			SettingType.SoundVolume,
			SettingType.WorkTime,
			SettingType.RestTime,
			SettingType.Trials,
			SettingType.Threshold,
			SettingType.SoundMode,
			SettingType.Emg1,
			SettingType.Emg2,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.BargraphAveraging
		};

		public static readonly SettingType[] EtsPhase = {
			SettingType.PhaseType,
			SettingType.SoundVolume,
			SettingType.WorkTime,
			SettingType.RestTime,
			SettingType.Trials,
			SettingType.StimTime,
			SettingType.Frequency,
			SettingType.Pulse,
			SettingType.Threshold,
			SettingType.SoundMode,
			SettingType.Emg1,
			SettingType.RampUp,
			SettingType.RampDown,
			SettingType.Emg2,
			SettingType.Unused,
			SettingType.StimLimit
		};

		public static readonly SettingType[] StimConPhase = {
			SettingType.PhaseType,
			SettingType.Frequency,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Pulse,
			SettingType.PhaseTime,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.StimLimit
		};

		public static readonly SettingType[] StimSynPhase = {
			SettingType.PhaseType,
			SettingType.Frequency,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Pulse,
			SettingType.PhaseTime,
			SettingType.WorkTime,
			SettingType.RestTime,
			SettingType.Delay,
			SettingType.RampUp,
			SettingType.RampDown,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.StimLimit
		};

		public static readonly SettingType[] StimModPhase = {
			SettingType.PhaseType,
			SettingType.FrequencyHI,
			SettingType.FrequencyLO,
			SettingType.PulseLO,
			SettingType.PulseHI,
			SettingType.PhaseTime,
			SettingType.WorkTime,
			SettingType.RestTime,
			SettingType.Unused,
			SettingType.RampUp,
			SettingType.RampDown,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.StimLimit
		};

		public static readonly SettingType[] StimAltPhase = {
			SettingType.PhaseType,
			SettingType.Frequency,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Pulse,
			SettingType.PhaseTime,
			SettingType.WorkTime,
			SettingType.RestTime,
			SettingType.Unused,
			SettingType.RampUp,
			SettingType.RampDown,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.StimLimit
		};

		/// <summary>
		/// Used for Emg and Ets phases outside custom mode. It is not in PhaseTypeToSettings and is
		/// reached only through ReadSettingType.
		/// </summary>
		public static readonly SettingType[] EmgEtsPhase = {
			SettingType.PhaseType,
			SettingType.SoundVolume,
			SettingType.Threshold,
			SettingType.SoundMode,
			SettingType.Emg1,
			SettingType.Emg2,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.Unused,
			SettingType.StimLimit
		};

		/// <summary>
		/// Lookup for ReadSettingType; a phase type with no entry resolves every index to
		/// SettingType.PhaseType.
		/// </summary>
		public static readonly Dictionary<PhaseType, SettingType[]> PhaseTypeToSettings =
			new Dictionary<PhaseType, SettingType[]>
			{
				{ PhaseType.Empty, EmptyPhase },
				{ PhaseType.Emg, EmgPhase},
				{ PhaseType.Ets, EtsPhase},
				{ PhaseType.StimCon, StimConPhase},
				{ PhaseType.StimSyn, StimSynPhase},
				{ PhaseType.StimMod, StimModPhase},
				{ PhaseType.StimAlt, StimAltPhase},
			};

		protected override void ReadOnePacket(DateTime now, Device device, byte[] buffer)
		{
			var packetId = buffer[1]; // PacketID

			// The checks must keep this order: 0x83 is tested before the 0x80-and-above range, or
			// the new statistics packet would go to ReadPacketX instead.
			if (packetId == 0x1D) // 29
			{
				ReadStatusPacket(now, device, buffer, packetId);
				return;
			}

			// Settings packet
			if (packetId >= 0x29 && packetId <= 0x2D) // 41 - 45
			{
				ReadSettingsPacket(now, device, buffer, packetId);
				return;
			}

			if (packetId == 0x83) // 131
			{
				ReadNewStatisticsPacket(now, device, buffer, packetId);
				return;
			}

			if (packetId >= 0x80) // 128
			{
				ReadPacketX(now, device, buffer, packetId);
				return;
			}

			base.ReadOnePacket(now, device, buffer);
		}

		protected virtual void ReadSettingsPacket(DateTime now, Device device, byte[] buffer, byte packetId)
		{
			// Marks the device as showing settings before the packet's fields are decoded.
			device.State = DeviceState.Settings;
			ReadPacketX(now, device, buffer, packetId);
		}

		protected virtual void ReadNewStatisticsPacket(DateTime now, Device device, byte[] buffer, byte packetId)
		{ lock (dailyLocker) {
			var stats = device.StatisticsCollector;
			var packet = ToPacket<Packet131>(buffer);
			var isDailyReport = packet.status.HasFlag(Packet131.Status.DailyReport);
			device.State = isDailyReport ? DeviceState.DailyReport : DeviceState.NoData;
			device.IsLocked = packet.status.HasFlag(Packet131.Status.Locked);
			// State and lock flag are already updated here. A report with zero total days, with no
			// collector, or of a type the collector rejects stops at this point.
			if (packet.totaldays == 0 || stats == null || !stats.IsValid(isDailyReport))
				return;
			var date = packet.Date;
			var retval = stats.GetOrAdd(date, 0, 0, false);
			deviceType = device.Type;
			// Unlike version 3, the entry is filled even when GetOrAdd returns true. Collection
			// completes only if the collector also reports it is current; otherwise it moves on
			// with Progress.
			ReadStatsPacket131(stats.CurrentEntry, buffer);
			if (retval && stats.IsCurrent())
			{
				stats.Complete();
				return;
			}
			stats.Progress();
		} }

		protected override void ReadPacket2(DateTime now, Device device, byte[] buffer)
		{
			device.Trials = buffer[7];
			// Replaces the base layout with no base call. Only the low four bits carry the volume:
			// 0x2A gives 10.
			device.SoundVolume = buffer[8] & 0b1111;
			device.FirmwareVersion = ReadVersion(buffer[9], device.Type);
			ReadEmgModeV4(device, buffer[10]);
		}

		protected override void ReadPacket3(DateTime now, Device device, byte[] buffer)
		{
			// Program minutes arrive offset by one: 31 gives 30 minutes.
			device.ProgramTime = TimeSpan.FromMinutes(buffer[7] - 1);
			device.StimWidth = ReadShort(buffer, 8);
			device.StimRate = buffer[10];
		}

		protected override void ReadPacket4(DateTime now, Device device, byte[] buffer)
		{
			// Byte 7 means EMG rate and active channels from ObnoTecSimplex onward, and ETS
			// stimulation seconds below that. This depends on the order of the DeviceType enum.
			if (device.Type >= DeviceType.ObnoTecSimplex)
				ReadEmgPerSecAndActiveChannels(device, buffer[7]);
			else
				device.EtsStimTime = TimeSpan.FromSeconds(buffer[7]);
			device.RampUp = ReadRamp(buffer[8]);
			device.RampDown = ReadRamp(buffer[9]);
			// Total time is derived from the work, rest and trial values already on the device
			// from earlier packets: 10 s work, 20 s rest and 5 trials give 150 s.
			device.Time = TimeSpan.FromTicks(
				(device.WorkTime + device.RestTime).Ticks * device.Trials);
		}

		protected override void ReadPacket5(DateTime now, Device device, byte[] buffer)
		{
			// Byte 7 packs the phase count and the current phase number; see ReadPhaseNumber.
			ReadPhaseNumber(device, buffer[7]);
			device.ClinicalMode = (ClinicalMode)buffer[8];
			device.CurrentPhaseType = (CurrentPhaseType)buffer[9];
			device.Program = buffer[10];
		}

		protected override void ReadPacket6(DateTime now, Device device, byte[] buffer)
		{
			device.Battery = ReadBattery(buffer[7]);
			// Minutes and seconds are each offset by one: bytes 3 and 31 give 2:30.
			device.PhaseTime = new TimeSpan(0, buffer[8] - 1, buffer[9] - 1);
			ReadPhaseAndLockStatus(device, buffer[10]);
		}

		protected override void ReadPacket8(DateTime now, Device device, byte[] buffer)
		{
			ReadWarning(device, buffer[3]);
			device.SoundVolume = buffer[4] & 0b1111;
			device.StimRate = buffer[6];
			// Minutes come from byte 10 and seconds from byte 7, each offset by one.
			device.PhaseTime = new TimeSpan(0, buffer[10] - 1, buffer[7] - 1);
			device.WorkTime = ReadTime(buffer[8]);
			device.RestTime = ReadTime(buffer[9]);
		}

		protected override void ReadPacket9(DateTime now, Device device, byte[] buffer)
		{
			device.CurrentPhaseType = (CurrentPhaseType)buffer[3];
			device.ClinicalMode = (ClinicalMode)buffer[4];
			device.Program = buffer[6];
			device.Battery = ReadBattery(buffer[7]);
			device.StimRateMin = ReadNo255(buffer[8]);
			device.StimRateMax = ReadNo255(buffer[9]);
			ReadPhaseNumber(device, buffer[10]);
		}

		protected override void ReadPacket10(DateTime now, Device device, byte[] buffer)
		{
			device.StimWidth = ReadShort(buffer, 3);
			// Same device-type split as packet 4, read here from byte 5.
			if (device.Type >= DeviceType.ObnoTecSimplex)
				ReadEmgPerSecAndActiveChannels(device, buffer[5]);
			else
				device.EtsStimTime = TimeSpan.FromSeconds(buffer[5]);
			device.StimWidthMin = ReadShort(buffer, 6);
			// Whole minutes offset by one; this overwrites the Time derived in packet 4.
			device.Time = TimeSpan.FromMinutes(buffer[8] - 1);
		}

		protected override void ReadPacket11(DateTime now, Device device, byte[] buffer)
		{
			device.EtsStimCountdown = ReadNo255(buffer[4]);
			// PneuTrac reports stimulation levels in tenths; other device types report whole
			// values.
			if (device.Type == DeviceType.PneuTrac)
			{
				device.Stim1 = 0.1 * buffer[6];
				device.Stim2 = 0.1 * buffer[7];
				device.Stim3 = 0.1 * buffer[8];
				device.Stim4 = 0.1 * buffer[9];
			}
			else
			{
				device.Stim1 = buffer[6];
				device.Stim2 = buffer[7];
				device.Stim3 = buffer[8];
				device.Stim4 = buffer[9];
			}
			// Raised only after all four values are stored, and passes the decoded values.
			device.InvokeStimReceived(now, device.Stim1, device.Stim2, device.Stim3, device.Stim4);
		}

		protected override void ReadPacket12(DateTime now, Device device, byte[] buffer)
		{
			device.StimWidthMax = ReadShort(buffer, 3);
			device.RampUp = ReadRamp(buffer[5]);
			device.RampDown = ReadRamp(buffer[6]);
			device.Lang = (DeviceLang)buffer[7];
			device.Delay = (buffer[8] - 1) * 0.1;
			device.FirmwareVersion = ReadVersion(buffer[9], device.Type);
			ReadPhaseAndLockStatus(device, buffer[10]);
		}

		protected virtual void ReadPacket29(DateTime now, Device device, byte[] buffer)
		{
			device.State = DeviceState.NoData;
		}

		protected virtual void ReadPacket41(DateTime now, Device device, byte[] buffer)
		{
			device.SettingsScreen = SettingsScreen.RTC;
			// Each date and time byte is offset by one, and the year counts from 2000, so a year
			// byte of 1 means 2000.
			var year = 2000 + buffer[3] - 1;
			var month = buffer[4] - 1;
			var day = buffer[5] - 1;
			var hour = buffer[6] - 1;
			var minute = buffer[7] - 1;
			device.SettingsDatePart = (DatePart)buffer[8];
			// The DateTime constructor throws on out-of-range parts, such as a month byte of 1,
			// which gives month 0. The catch then shows the decoded numbers as text.
			try
			{
				var date = new DateTime(year, month, day, hour, minute, 0);
				device.SettingsDate = date.ToString("HH:mm dd/MM/yyyy");
			}
			catch
			{
				device.SettingsDate = string.Format("Invalid date: {0:00}:{1:00} {2:00}/{3:00}/{4:0000}",
					hour, minute, day, month, year);
			}
		}

		protected virtual void ReadPacket42(DateTime now, Device device, byte[] buffer)
		{
			device.SettingsScreen = SettingsScreen.Language;
			device.Lang = (DeviceLang)buffer[3];
		}

		protected virtual void ReadPacket43(DateTime now, Device device, byte[] buffer)
		{
			device.SettingsScreen = SettingsScreen.Settings;
			device.ClinicalMode = (ClinicalMode)buffer[2];
			device.Program = buffer[3];
			ReadPhaseNumber(device, buffer[4]);
			// SettingsPhaseType must be set before ReadSettingType, which combines it with
			// IsCustomMode to turn the setting number in byte 5 into a SettingType.
			device.SettingsPhaseType = (PhaseType)buffer[6];
			device.Setting = ReadSettingType(
				buffer[5], device.SettingsPhaseType, device.IsCustomMode);
			device.SettingNumber = buffer[5];
			device.SoundVolume = buffer[7] & 0b1111;
			// Unlike packets 3 and 6, these times are not offset by one.
			device.ProgramTime = TimeSpan.FromMinutes(buffer[8]);
			device.PhaseTime = new TimeSpan(0, buffer[9], buffer[10]);
		}

		protected virtual void ReadPacket44(DateTime now, Device device, byte[] buffer)
		{
			device.SettingsScreen = SettingsScreen.Settings;
			device.WorkTime = TimeSpan.FromSeconds(buffer[2]);
			device.RestTime = TimeSpan.FromSeconds(buffer[3]);
			device.EtsStimTime = TimeSpan.FromSeconds(buffer[4]);
			device.Trials = buffer[5];
			// One byte feeds both the current and the minimum property, and the same holds for the
			// width below.
			device.StimRate = device.StimRateMin = buffer[6];
			device.StimWidth = device.StimWidthMin = ReadShort(buffer, 7);
			ReadEmgModeV4(device, buffer[10]);
		}

		protected virtual void ReadPacket45(DateTime now, Device device, byte[] buffer)
		{
			device.SettingsScreen = SettingsScreen.Settings;
			// Ramps arrive in tenths and are scaled here directly rather than through ReadRamp: 15
			// gives 1.5.
			device.RampUp = buffer[2] * 0.1;
			device.RampDown = buffer[3] * 0.1;
			device.StimRateMax = buffer[4];
			device.StimWidthMax = ReadShort(buffer, 5);
			device.Delay = buffer[7];
			device.StimLimit = ReadNo255(buffer[8]);
			device.BargraphAveraging = buffer[9];
		}

		protected virtual void ReadPacket100(DateTime now, Device device, byte[] buffer)
		{
		}

		protected virtual void ReadPacket101(DateTime now, Device device, byte[] buffer)
		{
		}

		protected virtual void ReadPacket102(DateTime now, Device device, byte[] buffer)
		{
			var channel = buffer[2];
			var time = ReadLong(buffer, 3);
			// Only the low two bits carry the remote switch state.
			device.RemoteSwitch = (RemoteSwitchStatus)(buffer[7] & 3);
			var phase = buffer[8];
			var job = ReadShort(buffer, 9, false);
		}

		protected virtual void ReadPacket110(DateTime now, Device device, byte[] buffer)
		{
		}

		protected virtual void ReadPacket111(DateTime now, Device device, byte[] buffer)
		{
		}

		protected virtual void ReadPacket112(DateTime now, Device device, byte[] buffer)
		{
		}

		protected virtual void ReadPacket113(DateTime now, Device device, byte[] buffer)
		{
		}

		protected virtual void ReadPacket114(DateTime now, Device device, byte[] buffer)
		{
		}

		protected virtual void ReadPacket115(DateTime now, Device device, byte[] buffer)
		{
		}

		protected virtual void ReadPacket116(DateTime now, Device device, byte[] buffer)
		{
		}

		private T ToPacket<T>(byte[] bytes) where T : struct
		{
			// Pins the buffer so its address stays fixed while Marshal copies the bytes from
			// offset 0 into a new T. The struct's layout must match the packet's byte positions.
			var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			var retval = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
			handle.Free();
			return retval;
		}

		private static string ReadNewStringPacket(byte[] buffer)
		{
			// Byte 0 holds the length plus one, and the text starts at offset 2. The count is
			// capped to the buffer, floored at 0, and trailing zero bytes are trimmed: byte 0 of 6
			// in a 20-byte buffer gives 5 characters, or 3 if the last two are zero.
			var count = Math.Min(buffer[0] - 1, buffer.Length - 2);
			if (count < 0)
				count = 0;
			while (count > 0 && buffer[2 + count - 1] == 0)
				count--;
			return Encoding.ASCII.GetString(buffer, 2, count);
		}

		protected virtual void ReadPacket128(DateTime now, Device device, byte[] buffer)
		{
			var str = ReadNewStringPacket(buffer);
			device.InvokeDebug(str);
		}

		protected virtual void ReadPacket129(DateTime now, Device device, byte[] buffer)
		{
			ReadNewStringPacket(buffer);
		}

		protected virtual void ReadPacket130(DateTime now, Device device, byte[] buffer)
		{
			device.CriticalError = (CriticalError)buffer[2];
			// For StimF, the 16 bytes from offset 3 become StimFErrors; any other error leaves
			// StimFErrors as it was.
			if (device.CriticalError == CriticalError.StimF)
			{
				var errors = new StimFError[16];
				for (var i = 0; i < errors.Length; i++)
					errors[i] = (StimFError)buffer[3 + i];
				device.StimFErrors = errors;
			}
		}

		/// <summary>
		/// Copies one channel's struct values unchanged, without the 0.1 scaling the version 3
		/// statistics packets apply.
		/// </summary>
		private void ReadPacket131Channel(DailyEntryChannel channel, ref Packet131.Channel c)
		{
			channel.AverageOnset = c.onset_avg;
			channel.AverageRelease = c.release_avg;
			channel.ValidOnsets = c.valid_onsets;
			channel.ValidReleases = c.valid_releases;
			channel.WorkAverage = c.emg_work_avg;
			channel.WorkAverageDeviation = c.emg_work_avg_dev;
			channel.RestAverage = c.emg_rest_avg;
			channel.RestAverageDeviation = c.emg_rest_avg_dev;
			channel.Peak = c.emg_max;
			channel.Minimum = c.emg_min;
			channel.AverageThreshold = c.ets_thrs_avg;
		}

		protected virtual void ReadStatsPacket131(DailyEntry entry, byte[] buffer)
		{
			// Decodes the buffer again as Packet131. Durations are whole seconds, and SessionTime
			// is the device's own total rather than a sum as in version 3.
			var packet = ToPacket<Packet131>(buffer);
			entry.Date = packet.Date;
			entry.ClinicalMode = (ClinicalMode)packet.clin_mode;
			entry.Program = packet.program;
			entry.Sessions = packet.session_count;
			entry.AveragemA1 = packet.ets_stim_avg1;
			entry.AveragemA2 = packet.ets_stim_avg2;
			entry.AveragemA3 = packet.ets_stim_avg3;
			entry.AveragemA4 = packet.ets_stim_avg4;
			entry.Stim1 = packet.stim_avg1;
			entry.Stim2 = packet.stim_avg2;
			entry.Stim3 = packet.stim_avg3;
			entry.Stim4 = packet.stim_avg4;
			entry.AverageScore = packet.ets_score;
			entry.EmgTime = TimeSpan.FromSeconds(packet.emg_time);
			entry.EtsTime = TimeSpan.FromSeconds(packet.ets_time);
			entry.EtsStimTime = TimeSpan.FromSeconds(packet.ets_stim_time);
			entry.StimTime = TimeSpan.FromSeconds(packet.stim_time);
			entry.SessionTime = TimeSpan.FromSeconds(packet.total_time);
			ReadPacket131Channel(entry.Channel1, ref packet.channel1);
			ReadPacket131Channel(entry.Channel2, ref packet.channel2);
		}

		protected virtual void ReadPacket138(DateTime now, Device device, byte[] buffer)
		{
		}

		protected virtual void ReadPacket140(DateTime now, Device device, byte[] buffer)
		{
		}

		protected virtual void ReadPacket190(DateTime now, Device device, byte[] buffer)
		{
			// Only buffers with 1 at offset 2 are decoded, as Packet190v1; any other value is
			// ignored.
			if (buffer[2] == 1)
			{
				stateCounter = 2;
				device.State = DeviceState.Sessions;
				var packet = ToPacket<Packet190v1>(buffer);
				device.TriggerVitalStimSession(
					packet.index, packet.total, packet.ClinicName, packet.patient, packet.session);
			}
		}

		protected virtual void ReadPacket191(DateTime now, Device device, byte[] buffer)
		{
			// Same pattern as packet 190, decoded as Packet191v1 and raised as a DeNovo session.
			if (buffer[2] == 1)
			{
				stateCounter = 2;
				device.State = DeviceState.Sessions;
				var packet = ToPacket<Packet191v1>(buffer);
				device.TriggerDeNovoSession(
					packet.index, packet.total, packet.patient, packet.session);
			}
		}

		protected virtual void ReadPacket199(DateTime now, Device device, byte[] buffer)
		{
		}


		#endregion

		#region Value Readers

		private static void ReadWarning(Device device, byte warning)
		{
			// The low five bits are details and the top three bits the warning: 0b01000011 gives
			// warning 2 with details 3.
			device.WarningDetails = warning & 0b00011111;
			device.Warning = (Warning)((warning & 0b11100000) >> 5);
		}

		private static void ReadEmgPerSecAndActiveChannels(Device device, byte status)
		{
			// Bits 0-1 select the EMG rate and bits 2-5 flag channels 1-4: 0b00000110 gives 40 per
			// second with only channel 1 active.
			device.EmgPerSecond = emgPerSeconds[status & 0b00000011];
			device.Channel1Active = (status & 0b00000100) != 0;
			device.Channel2Active = (status & 0b00001000) != 0;
			device.Channel3Active = (status & 0b00010000) != 0;
			device.Channel4Active = (status & 0b00100000) != 0;
		}

		private static void ReadEmgModeV4(Device device, byte mode)
		{
			// Bit 0 sets Filter2 and bit 1 sets Filter1; the top two bits give the sound mode, 0
			// to 3.
			device.Filter2 = (WideNarrow)(mode.HasBit(0) ? 1 : 0);
			device.Filter1 = (WideNarrow)(mode.HasBit(1) ? 1 : 0);
			device.Channel2State = (OnOff)(mode.HasBit(2) ? 1 : 0);
			device.ThresholdRatio = (ThresholdRatio)(mode.HasBit(3) ? 1 : 0);
			device.ThresholdType = (AutoManual)(mode.HasBit(4) ? 1 : 0);
			device.FeedbackInhibit = (OnOff)(mode.HasBit(5) ? 1 : 0);
			device.BiofeedbackSound = (SoundMode)((mode & 0b11000000) >> 6);
		}

		private static void ReadPhaseNumber(Device device, byte number)
		{
			// The low nibble is the phase count and the high nibble the current phase: 0x24 gives
			// phase 2 of 4.
			device.PhaseCount = number & 0x0F;
			device.CurrentPhaseNumber = (number & 0xF0) >> 4;
		}

		private static double ReadBattery(byte value)
		{
			// A byte of 190 gives (190 - 150) / 10 = 4.0; values below 150 give negative results.
			return (value - 150) / 10.0;
		}

		protected override void ReadStatus(Device device, byte status)
		{
			device.IsStarted = status.HasBit(0);
			device.WorkRest = (WorkRest)(status.HasBit(1) ? 1 : 0);
			// Bit 3 set means running, so IsPaused is its inverse.
			device.IsPaused = !status.HasBit(3);
			device.Arrow1Flashing = status.HasBit(4);
			// On Simplex Pro devices, bits 2 and 5 mean pressure mode and pump activity. The pump
			// event is raised only when bit 5 differs from the stored value.
			if (device.IsSimplexPro)
			{
				device.EmgStim = EmgStim.Emg; // For simpletrac pro this is always emg.
				device.IsPressureModeOnChannelA = !status.HasBit(2);
				var wasPumpActive = device.IsPumpActive;
				var pumpActive = status.HasBit(5);
				device.IsPumpActive = pumpActive;
				if (wasPumpActive != pumpActive)
					device.InvokePumpActivity(pumpActive);
			}
			else
			{
				device.EmgStim = (EmgStim)(status.HasBit(2) ? 1 : 0);
				device.Arrow2Flashing = status.HasBit(5);
			}
		}

		public static SettingType ReadSettingType(
			byte value, PhaseType phaseType, bool isCustom)
		{
			// Non-custom Emg and Ets phases try EmgEtsPhase first; an index past its end falls
			// back to the phase's own table. So non-custom Emg index 16 gives EmgPhase[16],
			// BargraphAveraging, and an index that fits neither table gives SettingType.PhaseType.
			if (!isCustom)
			{
				switch (phaseType)
				{
					case PhaseType.Emg:
					case PhaseType.Ets:
						if (EmgEtsPhase.Length > value)
							return EmgEtsPhase[value];
						break;
				}
			}
			SettingType[] settings;
			if (PhaseTypeToSettings.TryGetValue(phaseType, out settings) &&
				settings.Length > value)
				return settings[value];
			return SettingType.PhaseType;
		}

		/// <summary>
		/// Keep in sync with ReadSettingType.
		/// </summary>
		public static string GetPropertyName(SettingType setting)
		{
			switch (setting)
			{
				case SettingType.Frequency: return "StimRate";
				case SettingType.FrequencyHI: return "StimRateMax";
				case SettingType.FrequencyLO: return "StimRateMin";
				case SettingType.Pulse: return "StimWidth";
				case SettingType.PulseLO: return "StimWidthMin";
				case SettingType.PulseHI: return "StimWidthMax";
				case SettingType.StimTime: return "EtsStimTime";
				case SettingType.Threshold: return "ThresholdType";
				case SettingType.SoundMode: return "BiofeedbackSound";
				case SettingType.Emg1: return "Filter1";
				case SettingType.Emg2: return "Filter2";
				case SettingType.PhaseType: return "SettingsPhaseType";
				// Settings not listed use the enum member's own name as the property name.
				default: return setting.ToString();
			}
		}

		#endregion
	}
}
