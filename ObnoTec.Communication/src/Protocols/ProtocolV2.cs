using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace ObnoTec.Communication.Protocols
{
	/// <summary>
	/// What every protocol version shares: the frame, the dispatch of packets by id, the value
	/// readers and the version 2 packet layout. Packets 2 to 12 carry the status byte at index 2.
	/// </summary>
	public abstract class ProtocolV2 : Protocol
	{
		/// <summary>
		/// Packets read before the device is asked again for its name while its type is unknown.
		/// </summary>
		private const int DeviceTypeRetry = 10;

		protected readonly object dailyLocker = new object();
		/// <summary>
		/// Live packets that keep the Sessions state after a stored session arrived.
		/// </summary>
		protected int stateCounter;
		protected DeviceType deviceType;

		public override void Initialize(Device device, IConnection reader)
		{
			reader.Name();
		}

		/// <summary>
		/// The buffer handed on starts with the length byte, so the id is at index 1; it is as
		/// long as the longest frame, so fixed offsets past a short packet read zeros.
		/// </summary>
		public override void ReadPacket(Device device, IConnection reader)
		{
			var frame = new byte[258];
			Read(reader, frame, 0, 2);
			while (frame[0] != ProtocolHelper.StartByte)
			{
				frame[0] = frame[1];
				Read(reader, frame, 1, 1);
			}
			int length = frame[1];
			Read(reader, frame, 2, length + 1);

			var now = DateTime.Now;
			var parityOk = ProtocolHelper.Parity(frame, 1, length + 1) == frame[length + 2];
			device.TotalPackets++;
			if (!parityOk)
				device.ErrorPackets++;
			device.ErrorRate = (double)device.ErrorPackets / device.TotalPackets;
			device.InvokePacketReceived(now, parityOk, frame, 0, length + 3);

			if (parityOk)
			{
				var buffer = new byte[256];
				Array.Copy(frame, 1, buffer, 0, length + 1);
				ReadOnePacket(now, device, buffer);
			}

			if (!device.DeviceTypeFromPacket && --device.DeviceTypeCounter <= 0)
			{
				device.DeviceTypeCounter = DeviceTypeRetry;
				reader.Ping();
				reader.Name();
			}
		}

		private static void Read(IConnection reader, byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				int read = reader.ReadBytes(buffer, offset, count);
				if (read <= 0)
					throw new IOException("The connection was closed.");
				offset += read;
				count -= read;
			}
		}

		protected virtual void ReadOnePacket(DateTime now, Device device, byte[] buffer)
		{
			var packetId = buffer[1];
			if (packetId >= 2 && packetId <= 12)
			{
				ReadStatusPacket(now, device, buffer, packetId);
				// Mode and state follow the phase type, except while a stored session keeps the
				// Sessions state.
				if (stateCounter > 0)
					stateCounter--;
				else
					device.SetMode(DeviceHelper.PhaseTypeToMode(device.CurrentPhaseType));
			}
			else if (packetId == 0x1D)
				ReadStatusPacket(now, device, buffer, packetId);
			else if (packetId >= 0x1E && packetId <= 0x27)
				ReadStatisticsPacket(now, device, packetId, buffer);
			else
				ReadPacketX(now, device, buffer, packetId);
		}

		/// <summary>
		/// Calls this protocol's ReadPacket method for the id, if it has one.
		/// </summary>
		protected void ReadPacketX(DateTime now, Device device, byte[] buffer, byte packetId)
		{
			Invoke("ReadPacket" + packetId, now, device, buffer);
		}

		protected void ReadStatsPacketX(DailyEntry entry, byte[] buffer, byte packetId)
		{
			Invoke("ReadStatsPacket" + packetId, entry, buffer);
		}

		private void Invoke(string name, params object[] arguments)
		{
			GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
				?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, arguments, null);
		}

		protected virtual void ReadStatusPacket(DateTime now, Device device, byte[] buffer, byte packetId)
		{
			ReadStatus(device, buffer[2]);
			ReadPacketX(now, device, buffer, packetId);
		}

		protected virtual void ReadStatus(Device device, byte status)
		{
			device.IsStarted = status.HasBit(0);
			device.WorkRest = (WorkRest)(status.HasBit(1) ? 1 : 0);
			device.EmgStim = (EmgStim)(status.HasBit(2) ? 1 : 0);
			device.IsPaused = !status.HasBit(3);
		}

		protected abstract void ReadStatisticsPacket(DateTime now, Device device, byte packetId, byte[] buffer);

		#region Packets

		/// <summary>
		/// The device's report of itself, its answer to NAME: type, flags, EMG and stim channels,
		/// firmware version and its name.
		/// </summary>
		protected virtual void ReadPacket1(DateTime now, Device device, byte[] buffer)
		{
			var type = (DeviceType)buffer[2];
			var name = Encoding.ASCII.GetString(buffer, 8, buffer[0] - 7).TrimEnd('\0');
			device.TypeId = name;
			device.SetDeviceInfo(type, (DeviceFlags)ReadShort(buffer, 3), buffer[5], buffer[6], name, ReadVersion(buffer[7], type));
		}

		protected virtual void ReadPacket2(DateTime now, Device device, byte[] buffer)
		{
			device.SegmentCountdown = buffer[3];
			device.TrialsCountdown = buffer[4];
			device.Trials = buffer[7];
			// The low four bits carry the volume, the high four the sound for stimulation.
			device.SoundVolume = buffer[8] & 0b1111;
			device.SoundForStim = (byte)(buffer[8] >> 4);
		}

		protected abstract void ReadPacket3(DateTime now, Device device, byte[] buffer);

		protected virtual void ReadPacket4(DateTime now, Device device, byte[] buffer)
		{
			device.EtsStimTime = TimeSpan.FromSeconds(buffer[7]);
			device.RampUp = ReadRamp(buffer[8]);
			device.RampDown = ReadRamp(buffer[9]);
		}

		protected virtual void ReadPacket5(DateTime now, Device device, byte[] buffer)
		{
			device.ClinicalMode = (ClinicalMode)buffer[8];
			device.Program = buffer[10];
		}

		protected virtual void ReadPacket6(DateTime now, Device device, byte[] buffer)
		{
			device.ElectrodeDischargeTime = buffer[7];
			device.PhaseTime = new TimeSpan(0, buffer[8] - 1, buffer[9] - 1);
			ReadPhaseAndLockStatus(device, buffer[10]);
		}

		/// <summary>
		/// The EMG packet: both channels and the channel 1 threshold, in tenths.
		/// </summary>
		protected virtual void ReadPacket7(DateTime now, Device device, byte[] buffer)
		{
			device.Channel1 = ReadShort(buffer, 3) * 0.1;
			device.Channel2 = ReadShort(buffer, 5) * 0.1;
			device.Threshold1 = ReadShort(buffer, 9) * 0.1;
			device.InvokeEmgReceived(now, device.Channel1, device.Channel2);
		}

		protected abstract void ReadPacket8(DateTime now, Device device, byte[] buffer);

		protected virtual void ReadPacket9(DateTime now, Device device, byte[] buffer)
		{
			device.ClinicalMode = (ClinicalMode)buffer[4];
			device.Program = buffer[6];
		}

		protected virtual void ReadPacket10(DateTime now, Device device, byte[] buffer)
		{
			device.StimWidth = ReadShort(buffer, 3);
			device.EtsStimTime = TimeSpan.FromSeconds(buffer[5]);
			device.Time = TimeSpan.FromMinutes(buffer[8] - 1);
		}

		protected virtual void ReadPacket11(DateTime now, Device device, byte[] buffer)
		{
			device.EtsStimCountdown = ReadNo255(buffer[4]);
			device.Stim1 = buffer[6];
			device.InvokeStimReceived(now, device.Stim1, device.Stim2, device.Stim3, device.Stim4);
		}

		protected virtual void ReadPacket12(DateTime now, Device device, byte[] buffer)
		{
			device.RampUp = ReadRamp(buffer[5]);
			device.RampDown = ReadRamp(buffer[6]);
		}

		protected abstract void ReadStatsPacket30(DailyEntry entry, byte[] buffer);
		protected abstract void ReadStatsPacket31(DailyEntry entry, byte[] buffer);
		protected abstract void ReadStatsPacket32(DailyEntry entry, byte[] buffer);
		protected abstract void ReadStatsPacket33(DailyEntry entry, byte[] buffer);
		protected abstract void ReadStatsPacket34(DailyEntry entry, byte[] buffer);
		protected abstract void ReadStatsPacket35(DailyEntry entry, byte[] buffer);
		protected abstract void ReadStatsPacket36(DailyEntry entry, byte[] buffer);
		protected abstract void ReadStatsPacket37(DailyEntry entry, byte[] buffer);
		protected abstract void ReadStatsPacket38(DailyEntry entry, byte[] buffer);
		protected abstract void ReadStatsPacket39(DailyEntry entry, byte[] buffer);

		#endregion

		#region Value Readers

		/// <summary>
		/// Most significant byte first, unless msbFirst is false.
		/// </summary>
		protected static ushort ReadShort(byte[] buffer, int index, bool msbFirst = true)
		{
			return msbFirst
				? (ushort)(buffer[index] << 8 | buffer[index + 1])
				: (ushort)(buffer[index + 1] << 8 | buffer[index]);
		}

		protected static uint ReadLong(byte[] buffer, int index)
		{
			return (uint)ReadShort(buffer, index) << 16 | ReadShort(buffer, index + 2);
		}

		/// <summary>
		/// Year, month and day, each with an offset of 1; the year counts from 2000.
		/// </summary>
		protected static DateTime ReadDate(byte[] buffer, int index)
		{
			return new DateTime(2000 + buffer[index] - 1, buffer[index + 1] - 1, buffer[index + 2] - 1);
		}

		/// <summary>
		/// Seconds with an offset of 1.
		/// </summary>
		protected static TimeSpan ReadTime(byte value)
		{
			return TimeSpan.FromSeconds(value - 1);
		}

		/// <summary>
		/// Tenths of a second with an offset of 1.
		/// </summary>
		protected static double ReadRamp(byte value)
		{
			return (value - 1) * 0.1;
		}

		/// <summary>
		/// 255 means none, which reads as 0.
		/// </summary>
		protected static byte ReadNo255(byte value)
		{
			return value == 255 ? (byte)0 : value;
		}

		/// <summary>
		/// Major and minor in one byte: 23 gives "2.3".
		/// </summary>
		protected static string ReadVersion(byte value, DeviceType type)
		{
			return string.Format("{0}.{1}", value / 10, value % 10);
		}

		protected static void ReadPhaseType(Device device, byte value)
		{
			device.CurrentPhaseType = (CurrentPhaseType)value;
		}

		/// <summary>
		/// Bits 0 to 3 lock the device, EMG, stimulation and stimulation programs; bit 4 is
		/// set for alternating stimulation and bit 5 while channel 2 stimulates.
		/// </summary>
		protected static void ReadPhaseAndLockStatus(Device device, byte value)
		{
			device.IsLocked = value.HasBit(0);
			device.IsLockedEmg = value.HasBit(1);
			device.IsLockedStim = value.HasBit(2);
			device.IsLockedStimProg = value.HasBit(3);
			device.AlternatingSynchronous = (AlternatingSynchronous)(value.HasBit(4) ? 1 : 0);
			device.IsChannel2OnStim = value.HasBit(5);
		}

		#endregion
	}
}
