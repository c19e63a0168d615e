/*
 * Provides a simulated two-channel EMG device for the default mode. Connect hands back a
 * MouseReader, a BaseReader with no members of its own; Connected loads fixed EMG settings into
 * the manager's Device; and ReadPacket samples the two callbacks, scales them and raises the EMG
 * event.
 */
using System;
using System.Threading;

namespace ObnoTec.Communication
{
    public class MouseReader : BaseReader
    {
    }
    public class MouseDevice : BaseDevice
    {
        Func<double> getEmg1;
        Func<double> getEmg2;
        public MouseDevice(Func<double> getEmg1, Func<double> getEmg2)
            : base(DeviceKind.Simulated)
        {
            this.getEmg1 = getEmg1;
            this.getEmg2 = getEmg2;
        }
        public override IConnection Connect()
        {
            return new MouseReader();
        }
        /// <summary>
        /// Fills the given Device with fixed settings: EMG mode with both channels, 5 trials of 5 s
        /// work and 5 s rest, and both thresholds at 100.
        /// </summary>
        public void Connected(Device device)
        {
            device.LastConnected = DateTime.Now;
            device.Mode = DeviceMode.Emg;
            device.Type = DeviceType.MouseSimulator;
            device.State = DeviceState.Emg;
            device.EmgStim = Communication.EmgStim.Emg;
            device.Channel2State = OnOff.On;
            device.Trials = 5;
            device.WorkTime = TimeSpan.FromSeconds(5);
            device.RestTime = TimeSpan.FromSeconds(5);
            device.FirmwareVersion = "";
            device.Threshold1 = 100;
            device.Threshold2 = 100;
        }
        /// <summary>
        /// Example: if getEmg1 returns 0.25, Channel1 becomes 100. The 62 ms sleep paces the
        /// caller's read loop to about sixteen samples a second.
        /// </summary>
        public void ReadPacket(Device device)
        {
            var date = DateTime.Now;
            device.LastSeen = date;
            device.Channel1 = getEmg1() * 400;
            device.Channel2 = getEmg2() * 400;
            device.InvokeEmgReceived(date, device.Channel1, device.Channel2);
            Thread.Sleep(62);
        }
    }
}
