namespace ObnoTec.Communication.Programs
{
    using System.Collections.Generic;

    /// <summary>
    /// A built-in program and its phases. The table holds the Bravo programs that DeviceHelper
    /// names: EMG, ETS or stimulation, by name.
    /// </summary>
    public class Program
    {
        private static readonly Dictionary<(ClinicalMode, int), Program> programs = CreatePrograms();

        public List<Phase> Phases { get; } = new List<Phase>();

        /// <summary>
        /// Returns null for a program the table does not hold.
        /// </summary>
        public static Program GetProgram(ClinicalMode mode, int program)
        {
            return programs.TryGetValue((mode, program), out var result) ? result : null;
        }

        private static Dictionary<(ClinicalMode, int), Program> CreatePrograms()
        {
            var table = new Dictionary<(ClinicalMode, int), Program>();
            for (var mode = ClinicalMode.SineBravo; mode <= ClinicalMode.DuoBravoNU; mode++)
            {
                // GetModeName answers "Unknown" past the last program of a mode.
                for (int prog = 1; DeviceHelper.GetModeName(mode, prog) is var name && name != "Unknown"; prog++)
                {
                    var type = name.Contains("ETS") ? PhaseType.Ets : name.Contains("EMG") ? PhaseType.Emg : PhaseType.StimCon;
                    table[(mode, prog)] = new Program { Phases = { new Phase(type, 0) } };
                }
            }
            return table;
        }
    }
}
