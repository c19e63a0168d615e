/*
 * Describes a packed binary record that can be marshalled byte for byte. A header of length, type,
 * version and an index out of a total is followed by patient data and one session's statistics.
 * Raw fields keep lower-case names, while read-only properties expose them, turning the timestamp
 * into a DateTime and the blocked bytes into bools. With the default ANSI charset the sizes add up
 * to 7 header bytes, 27 patient bytes and 159 statistics bytes, 193 in all.
 */
using System;
using System.Runtime.InteropServices;

namespace ObnoTec.Communication.Protocols
{
    /// <summary>
    /// Pack = 1 removes padding, so length, type and version take offsets 0–2, index takes 3–4,
    /// total takes 5–6, and patient starts at byte 7.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Packet191v1
    {
        public byte length;
        public byte type;
        public byte version;
        public ushort index;
        public ushort total;
        public PatientData patient;
        public SessionStatistics session;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PatientData
        {
            public byte version;
            /// <summary>
            /// ByValTStr reserves a fixed inline buffer of 24 characters, giving PatientData 1 + 24
            /// + 2 = 27 bytes under the default ANSI charset.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
            public string name;
            public ushort sessionCount;

            /// <summary>
            /// Read-only view of the marshalled name field.
            /// </summary>
            public string Name => name;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SessionStatistics
        {
            /// <summary>
            /// Signed 32-bit value that SessionTimestamp converts through
            /// Helper.UnixTimeStampToDateTime each time it is read.
            /// </summary>
            public int sessionTimestamp;
            /// <summary>
            /// The bool properties below treat any nonzero byte as blocked, so both 1 and 255 read
            /// as true.
            /// </summary>
            public byte channel0Blocked;
            public byte channel1Blocked;
            public byte statsType;
            public byte stim_channels;
            public uint work_avg1;
            public uint work_avg2;
            public uint rest_avg1;
            public uint rest_avg2;
            public uint work_avg_dev1;
            public uint work_avg_dev2;
            public uint rest_avg_dev1;
            public uint rest_avg_dev2;
            public uint peak_value1;
            public uint peak_value2;

            public uint stim_avg1;
            public uint stim_avg2;
            public uint stim_avg3;
            public uint stim_avg4;
            public uint stim_total;
            /// <summary>
            /// A single byte between four-byte fields; with Pack = 1 nothing pads it, so ets_stim1
            /// begins immediately after it at offset 69 of this struct.
            /// </summary>
            public byte ets_score;
            public uint ets_stim1;
            public uint ets_stim2;
            public uint ets_stim3;
            public uint ets_stim4;
            /// <summary>
            /// These two thresholds are 16-bit, unlike the 32-bit ETS counters around them.
            /// </summary>
            public ushort ets_thrs1;
            public ushort ets_thrs2;
            public uint ets_stim_total;
            public uint ets_total;

            public uint emg_total;
            public uint onset_avg1;
            public uint onset_avg2;
            public uint release_avg1;
            public uint release_avg2;
            public uint valid_onset1;
            public uint valid_onset2;
            public uint valid_release1;
            public uint valid_release2;

            /// <summary>
            /// Open-display values are 16-bit, so each holds at most 65535.
            /// </summary>
            public ushort open_display_work_above1;
            public ushort open_display_rest_below1;
            public ushort open_display_peak1;
            public ushort open_display_work_above2;
            public ushort open_display_rest_below2;
            public ushort open_display_peak2;
            public ushort open_display_time;

            /// <summary>
            /// Template values are signed ints, unlike the unsigned counters above, and they close
            /// the struct at offset 147 through 158.
            /// </summary>
            public int templateTrials;
            public int templateScore;
            public int templateTime;

            /// <summary>
            /// Converted on every access; the stored integer itself is never changed.
            /// </summary>
            public DateTime SessionTimestamp => Helper.UnixTimeStampToDateTime(sessionTimestamp);
            public bool Channel0Blocked => channel0Blocked != 0;
            public bool Channel1Blocked => channel1Blocked != 0;
            public byte StatsType => statsType;
            public byte StimChannels => stim_channels;
            public uint WorkAvg1 => work_avg1;
            public uint WorkAvg2 => work_avg2;
            public uint RestAvg1 => rest_avg1;
            public uint RestAvg2 => rest_avg2;
            public uint WorkAvgDev1 => work_avg_dev1;
            public uint WorkAvgDev2 => work_avg_dev2;
            public uint RestAvgDev1 => rest_avg_dev1;
            public uint RestAvgDev2 => rest_avg_dev2;
            public uint PeakValue1 => peak_value1;
            public uint PeakValue2 => peak_value2;

            public uint StimAvg1 => stim_avg1;
            public uint StimAvg2 => stim_avg2;
            public uint StimAvg3 => stim_avg3;
            public uint StimAvg4 => stim_avg4;
            public uint StimTotal => stim_total;
            public byte EtsScore => ets_score;
            public uint EtsStim1 => ets_stim1;
            public uint EtsStim2 => ets_stim2;
            public uint EtsStim3 => ets_stim3;
            public uint EtsStim4 => ets_stim4;
            public ushort EtsThrs1 => ets_thrs1;
            public ushort EtsThrs2 => ets_thrs2;
            public uint EtsStimTotal => ets_stim_total;
            public uint EtsTotal => ets_total;

            public uint OnsetAvg1 => onset_avg1;
            public uint OnsetAvg2 => onset_avg2;
            public uint ReleaseAvg1 => release_avg1;
            public uint ReleaseAvg2 => release_avg2;
            public uint ValidOnset1 => valid_onset1;
            public uint ValidOnset2 => valid_onset2;
            public uint ValidRelease1 => valid_release1;
            public uint ValidRelease2 => valid_release2;

            public ushort OpenDisplayWorkAbove1 => open_display_work_above1;
            public ushort OpenDisplayRestBelow1 => open_display_rest_below1;
            public ushort OpenDisplayPeak1 => open_display_peak1;
            public ushort OpenDisplayWorkAbove2 => open_display_work_above2;
            public ushort OpenDisplayRestBelow2 => open_display_rest_below2;
            public ushort OpenDisplayPeak2 => open_display_peak2;
            public ushort OpenDisplayTime => open_display_time;

            public int TemplateTrials => templateTrials;
            public int TemplateScore => templateScore;
            public int TemplateTime => templateTime;
        }
    }
}
