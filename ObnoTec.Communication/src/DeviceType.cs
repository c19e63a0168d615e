/*
 * Lists the device types the program knows and maps each to a display name and an EMG channel
 * count. Types not named in the name switch fall back to the enum member's own name, and types not
 * listed as one- or four-channel count as two-channel.
 */
namespace ObnoTec.Communication
{
    /// <summary>
    /// Members are named as devices advertise themselves over Bluetooth. The order matters: the
    /// types from ObnoTecSimplex on send the EMG-rate byte.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// Values are implicit from 0 up to MyoPlus4Pro at 16, so inserting a member renumbers
        /// everything after it; UsbDevice and MouseSimulator are set far above, so any ordering
        /// comparison places them after every other type.
        /// </summary>
        Unknown = 0,
        NoDevice,
        Simulator,
        VitalStim,
        Emg1,
        MyoPlus,
        MyoPlus2,
        MyoPlus4,
        BmrNT,
        SineBravo,
        DuoBravo,
        PneuTrac,
        ObnoTecSimplex,
        ObnoTecSimplexPro,
        MyoPlus1Pro,
        MyoPlus2Pro,
        MyoPlus4Pro,

        UsbDevice = 10001,
        MouseSimulator = 10002
    }

    public static class DeviceTypeUtility
    {
        public static string GetDeviceName(DeviceType type)
        {
            switch (type)
            {
                case DeviceType.NoDevice: return "No Device";
                case DeviceType.Emg1: return "EMG 1";
                case DeviceType.MyoPlus2: return "MyoPlus 2";
                case DeviceType.MyoPlus4: return "MyoPlus 4";
                case DeviceType.BmrNT: return "BMR NT";
                case DeviceType.SineBravo: return "Sine Bravo";
                case DeviceType.DuoBravo: return "Duo Bravo";
                case DeviceType.ObnoTecSimplex: return "ObnoTec Simplex";
                case DeviceType.ObnoTecSimplexPro: return "ObnoTec Simplex Pro";
                case DeviceType.MyoPlus1Pro: return "MyoPlus Pro";
                case DeviceType.MyoPlus2Pro: return "MyoPlus 2 Pro";
                case DeviceType.MyoPlus4Pro: return "MyoPlus 4 Pro";
                case DeviceType.UsbDevice: return "USB Device";
                case DeviceType.MouseSimulator: return "Mouse Simulator";
                // Covers Unknown, Simulator, VitalStim, MyoPlus and PneuTrac, so PneuTrac gives
                // "PneuTrac"; a value outside the enum gives its number as text.
                default: return type.ToString();
            }
        }

        /// <summary>
        /// EMG channels of a type; single-channel and four-channel families are named so.
        /// </summary>
        public static int GetChannelCount(DeviceType type)
        {
            switch (type)
            {
                case DeviceType.Emg1:
                case DeviceType.MyoPlus:
                case DeviceType.MyoPlus1Pro:
                case DeviceType.SineBravo:
                case DeviceType.ObnoTecSimplex:
                    return 1;
                case DeviceType.MyoPlus4:
                case DeviceType.MyoPlus4Pro:
                    return 4;
                default:
                    // Includes Unknown, NoDevice, the simulators, UsbDevice and ObnoTecSimplexPro,
                    // which differs here from ObnoTecSimplex.
                    return 2;
            }
        }
    }
}
