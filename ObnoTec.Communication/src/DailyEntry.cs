/*
 * Holds the values the device reports for one day or one session: date, mode and program, counts
 * and score, four Stim and four AveragemA values, five durations, and two per-channel blocks of
 * EMG results. It is a plain data holder with no logic, and every member but the channel blocks
 * can be set freely.
 */
using System;

namespace ObnoTec.Communication
{
    /// <summary>
    /// One day of statistics, or one session, as the device reports it.
    /// </summary>
    public class DailyEntry
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// Packet and channel that opened the entry.
        /// </summary>
        public int InitialPacket { get; set; }
        public int InitialChannel { get; set; }

        public ClinicalMode ClinicalMode { get; set; }
        public int Program { get; set; }
        public int Sessions { get; set; }
        public int Trials { get; set; }
        public double AverageScore { get; set; }

        public double Stim1 { get; set; }
        public double Stim2 { get; set; }
        public double Stim3 { get; set; }
        public double Stim4 { get; set; }
        public double AveragemA1 { get; set; }
        public double AveragemA2 { get; set; }
        public double AveragemA3 { get; set; }
        public double AveragemA4 { get; set; }

        public TimeSpan StimTime { get; set; }
        public TimeSpan EtsStimTime { get; set; }
        public TimeSpan EtsTime { get; set; }
        public TimeSpan EmgTime { get; set; }
        public TimeSpan SessionTime { get; set; }

        /// <summary>
        /// Both channel blocks are created with the entry and can't be replaced, so they are never
        /// null and are filled in place; each entry owns its own two blocks.
        /// </summary>
        public DailyEntryChannel Channel1 { get; } = new DailyEntryChannel();
        public DailyEntryChannel Channel2 { get; } = new DailyEntryChannel();
    }

    /// <summary>
    /// One EMG channel's results: onset and release counts with their averages, work and rest
    /// averages each with a deviation, peak, minimum and average threshold.
    /// </summary>
    public class DailyEntryChannel
    {
        public bool InPressureMode { get; set; }
        public int ValidOnsets { get; set; }
        public int ValidReleases { get; set; }
        public double AverageOnset { get; set; }
        public double AverageRelease { get; set; }
        public double WorkAverage { get; set; }
        public double WorkAverageDeviation { get; set; }
        public double RestAverage { get; set; }
        public double RestAverageDeviation { get; set; }
        public double Peak { get; set; }
        public double Minimum { get; set; }
        public double AverageThreshold { get; set; }
    }
}
