/*
 * Describes one stored session as a packed sequential struct: header bytes, a fixed clinic name,
 * the patient block and the session statistics, in that order. The two ByValTStr fields are inline
 * 24-character fields, so their fixed size and not the string's length sets every later offset.
 */
using System.Runtime.InteropServices;

namespace ObnoTec.Communication.Protocols
{
    /// <summary>
    /// Stored VitalStim session (packet 190, version 1), packed like Packet191v1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Packet190v1
    {
        public byte length;
        public byte type;
        public byte version;
        public ushort index;
        public ushort total;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string clinic;
        public PatientData patient;
        public SessionStatistics session;

        public string ClinicName => clinic;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PatientData
        {
            public byte version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
            public string name;
            public ushort sessionCount;

            public string Name => name;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SessionStatistics
        {
            /// <summary>
            /// Unix timestamp in seconds, as in Packet191v1.
            /// </summary>
            public int sessionTimestamp;
            /// <summary>
            /// Field order is the wire order; stim_channels is a single byte between 32-bit values,
            /// which only packing to 1 keeps free of padding.
            /// </summary>
            public uint session_time;
            public byte stim_channels;
            public uint stim_avg1;
            public uint stim_avg2;
            public uint stim_total;
        }
    }
}
