/*
 * Tests how a Device derives its name and channels from its type, how modes and programs are
 * classified and named, and how settings are read and shown. Expected names follow
 * DeviceTypeUtility.GetDeviceName with " v" and the firmware version appended.
 */
using System;
using ObnoTec.Communication.Programs;
using ObnoTec.Communication.Protocols;
using Xunit;

namespace ObnoTec.Communication.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void NamesAndChannelsFollowTheDeviceType()
        {
            var device = new Device();
            Assert.Equal("Not Connected", device.Name);
            device.Type = DeviceType.MyoPlus4Pro;
            device.FirmwareVersion = "1.2";
            // "MyoPlus 4 Pro" from the type plus " v1.2"; the channel count matches
            // DeviceTypeUtility.GetChannelCount.
            Assert.Equal("MyoPlus 4 Pro v1.2", device.Name);
            Assert.Equal(4, device.EmgChannels);
            Assert.True(device.HasFourChannels);
            device.Type = DeviceType.ObnoTecSimplex;
            Assert.Equal(1, device.EmgChannels);
            Assert.False(device.SupportsHomeReport);
            device.Reset(DeviceState.NotConnected, DeviceType.UsbDevice);
            // Reset drops the firmware set before: the version shown is 1.0.
            Assert.Equal("USB Device v1.0", device.Name);

            // Reset after the device reported itself: the notified name is the fallback one.
            device.SetDeviceInfo(DeviceType.MyoPlus2Pro, DeviceFlags.None, 2, 2, "MP2", "2.3");
            string notified = null;
            device.PropertyChanged += (s, e) => { if (e.PropertyName == "Name") notified = device.Name; };
            // The handler reads Name while the change is raised, so Reset must update the type
            // before notifying.
            device.Reset(DeviceState.NotConnected, DeviceType.Unknown);
            Assert.Equal("Not Connected", notified);

            var bluetooth = new BluetoothDevice("Myo2Pro-x1", 1);
            Assert.Equal("MyoPlus 2 Pro", bluetooth.DisplayName);
            bluetooth.DeviceType = DeviceType.Unknown;
            // Without a known type the display name falls back to the name parsed from the
            // advertised one.
            Assert.Equal("MyoPlus2Pro", bluetooth.DisplayName);
        }

        [Fact]
        public void TypeOfModeComesFromTheGroupOrTheProgramsPhases()
        {
            Assert.Equal(EmgEtsStim.Stim, DeviceHelper.GetTypeOfMode(ClinicalMode.MyoPlus2STIMCustom, 1));
            Assert.Equal(EmgEtsStim.Ets, DeviceHelper.GetTypeOfMode(ClinicalMode.DuoBravoN, 6));
            // For DuoBravoN the program decides: 6 is ETS, 7 is stimulation.
            Assert.Equal(EmgEtsStim.Stim, DeviceHelper.GetTypeOfMode(ClinicalMode.DuoBravoN, 7));
            Assert.Equal(EmgEtsStim.Emg, DeviceHelper.GetTypeOfMode(ClinicalMode.DuoBravoNU, 5));
            Assert.Equal(EmgEtsStim.Emg, DeviceHelper.GetTypeOfMode(ClinicalMode.SineBravo, 40));
            Assert.Equal(EmgEtsStim.Emg, DeviceHelper.GetTypeOfMode(ClinicalMode.MyoPlusContinence, 1));
            // The decimal part counts seconds: 2.30 is 2 minutes 30 seconds, not 2.3 minutes.
            Assert.Equal(new TimeSpan(0, 2, 30), new Phase(PhaseType.Emg, 2.30).Time);
        }

        [Fact]
        public void ModeProgramAndSettingNames()
        {
            Assert.Equal("EMG Custom - PC3", DeviceHelper.GetProgramName(ClinicalMode.SineBravo, 3));
            Assert.Equal("Force 1 - P03", DeviceHelper.GetProgramName(ClinicalMode.DuoBravoN, 7));
            // An unknown program number gives "Unknown".
            Assert.Equal("Unknown", DeviceHelper.GetModeName(ClinicalMode.DuoBravoU, 99));
            Assert.Equal("ETS", DeviceHelper.GetShortModeName(ClinicalMode.MyoPlus4ETSCustom, 1));
            // The same index 2 in an EMG phase reads as Threshold or WorkTime depending on the
            // flag.
            Assert.Equal(SettingType.Threshold, ProtocolV4.ReadSettingType(2, PhaseType.Emg, false));
            Assert.Equal(SettingType.WorkTime, ProtocolV4.ReadSettingType(2, PhaseType.Emg, true));
            Assert.Equal(SettingType.PhaseType, ProtocolV4.ReadSettingType(40, PhaseType.StimCon, true));
            Assert.Equal("ThresholdType", ProtocolV4.GetPropertyName(SettingType.Threshold));
            Assert.Equal("Delay", ProtocolV4.GetPropertyName(SettingType.Delay));
            Assert.Equal("Filter2", ProtocolV4.GetPropertyName(SettingType.Emg2));
            var device = new Device { Setting = SettingType.RampUp, SettingValue = 15 };
            // RampUp shows the raw 15 scaled to 1.5 with the raw value after it; SoundVolume shows
            // only the raw value.
            Assert.Equal("1.5 ( 15 )", device.SettingValueString);
            device.Setting = SettingType.SoundVolume;
            Assert.Equal("15", device.SettingValueString);
        }
    }
}
