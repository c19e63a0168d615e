/*
 * Holds one phase of a program: its type and duration, plus rate, width, ramp and timing values
 * that callers set after construction.
 */
namespace ObnoTec.Communication.Programs
{
    using System;

    public class Phase
    {
        public PhaseType Type { get; set; }

        public TimeSpan Time { get; set; }

        public int WorkRate { get; set; }

        public int RestRate { get; set; }

        public int WorkWidth { get; set; }

        public int RestWidth { get; set; }

        public double RampUp { get; set; }

        public double RampDown { get; set; }

        public double WorkTime { get; set; }

        public double RestTime { get; set; }

        public double StimTime { get; set; }

        public int Trials { get; set; }

        public Phase(PhaseType type, double time)
        {
            Type = type;
            // The whole part of time gives minutes and its two decimal places give seconds, not a
            // fraction of a minute: 2.30 becomes 2 min 30 s, and 1.5 becomes 1 min 50 s.
            Time = new TimeSpan(0, (int)time, (int)Math.Round(time * 100) % 100);
        }
    }
}
