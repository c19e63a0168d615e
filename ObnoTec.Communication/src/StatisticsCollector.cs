/*
 * Collects per-date DailyEntry records, either for one session or for a multi-day report, and
 * hands them to a callback on the UI thread. A collector is created with ForSession or ForReport.
 * Each date's entry is selected with GetOrAdd, and the run ends with Complete, which deactivates
 * the collector and drops its state. Inactive stands for "not collecting". IsValid lets callers
 * check that a collector is active and of the expected kind.
 */
namespace ObnoTec.Communication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class StatisticsCollector
    {
        public static readonly StatisticsCollector Inactive = new(); // use a static object instead of null, so all required properties are always set

        /// <summary>
        /// Set only by the factories; ForSession leaves progressCallback null, so Progress does
        /// nothing for a session.
        /// </summary>
        private Action<int> progressCallback;
        private Action<DailyEntry> sessionCallback;
        private Action<Dictionary<DateTime, DailyEntry>> reportCallback;

        private StatisticsCollector()
        {
        }

        public static StatisticsCollector ForSession(Action<DailyEntry> callback)
        {
            return new()
            {
                IsActive = true,
                IsReport = false,
                sessionCallback = callback,
            };
        }

        public static StatisticsCollector ForReport(Action<Dictionary<DateTime, DailyEntry>> callback, Action<int> progressCallback)
        {
            return new()
            {
                IsActive = true,
                IsReport = true,
                reportCallback = callback,
                progressCallback = progressCallback,
            };
        }

        public DailyEntry CurrentEntry { get; private set; }
        public bool IsReport { get; private set; }
        public bool IsActive { get; private set; }

        private Dictionary<DateTime, DailyEntry> entries = new Dictionary<DateTime, DailyEntry>();

        public void Progress()
        {
            this.progressCallback?.Invoke(entries.Count);
        }

        public void Complete()
        {
            // The callbacks and entries are copied to locals because Deactivate nulls the fields
            // before the UI-thread lambda runs.
            var pc = reportCallback;
            var sc = sessionCallback;
            var entries = this.entries;

            Deactivate();

            if (IsReport)
            {
                Execute.OnUIThread(() => pc(entries));
            }
            else
            {
                // Session mode needs exactly one entry; otherwise Single throws when the callback
                // runs on the UI thread.
                Execute.OnUIThread(() => sc(entries.Single().Value));
            }
        }

        /// <summary>
        /// Returns true if the date already had an entry; CurrentEntry points at the found or new
        /// entry either way, and the packet, channel and pressure flag apply only to a new entry.
        /// </summary>
        public bool GetOrAdd(DateTime date, int packet = 0, int channel = 0, bool channel1InPressureMode = false)
        {
            if (entries.TryGetValue(date, out var entry))
            {
                CurrentEntry = entry;
                return true;
            }
            else
            {
                entries.Add(date, CurrentEntry = new()
                {
                    Date = date,
                    InitialPacket = packet,
                    InitialChannel = channel,
                    Channel1 = {
                        InPressureMode = channel1InPressureMode,
                    }
                });
                return false;
            }
        }

        /// <summary>
        /// Checks against the packet and channel recorded when the current entry was created.
        /// </summary>
        public bool IsCurrent(int packet = 0, int channel = 0)
        {
            return CurrentEntry != null && CurrentEntry.InitialPacket == packet && CurrentEntry.InitialChannel == channel;
        }

        public void Clear()
        {
            // The null check lets Clear run after Complete has dropped the dictionary.
            entries?.Clear();

            CurrentEntry = null;
        }

        private void Deactivate()
        {
            IsActive = false; // This should first
            entries = null;

            CurrentEntry = null;
            progressCallback = null;
            reportCallback = null;
            sessionCallback = null;
        }
    }

    public static class StatisticsCollectorExtension
    {
        /// <summary>
        /// Fails for null, for completed collectors and for Inactive, as well as for a collector of
        /// the other kind.
        /// </summary>
        public static bool IsValid(this StatisticsCollector collector, bool isreport)
        {
            return collector != null && collector.IsActive && collector.IsReport == isreport;
        }
    }
}
