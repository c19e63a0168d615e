/*
 * Turns a device's clinical mode and program number into long and short display names, a program
 * label, and a stimulation category, and converts raw setting values into typed ones. Most modes
 * go through clinicalModes to a shared CommonMode and then to a name table. The four Bravo modes
 * index per-mode name arrays by program number instead. That relies on the ClinicalMode values
 * from SineBravo to DuoBravoNU being consecutive and in that order, since the code tests the range
 * and subtracts SineBravo to choose a row. GetTypeOfMode uses the phases of the program from
 * Program.GetProgram when the mode alone does not decide the category.
 */
namespace ObnoTec.Communication
{
    using ObnoTec.Communication.Programs;

    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class DeviceHelper
    {
        /// <summary>
        /// Groups clinical modes across device families, so one pair of name tables serves all of
        /// them.
        /// </summary>
        private enum CommonMode
        {
            Unknown,
            Continence,
            Sports,
            Rehab,
            Fitness,
            Aethetics,
            EmgCustom,
            StimCustom,
            EtsCustom,
            PAndACustom,
            Tens
        }

        /// <summary>
        /// The MyoPlus preset modes listed here are never custom; SineBravo programs up to 3 and
        /// DuoBravo programs up to 4 are custom, so DuoBravoN with program 5 gives false; every
        /// other mode counts as custom.
        /// </summary>
        public static bool IsCustomMode(ClinicalMode mode, int prog)
        {
            return mode switch
            {
                ClinicalMode.MyoPlusContinence or ClinicalMode.MyoPlusSports or ClinicalMode.MyoPlusRehab or ClinicalMode.MyoPlusFitness or
                ClinicalMode.MyoPlusAethetics or ClinicalMode.MyoPlus2Continence or ClinicalMode.MyoPlus2Sports or ClinicalMode.MyoPlus2Rehab or
                ClinicalMode.MyoPlus2Fitness or ClinicalMode.MyoPlus2Aethetics or ClinicalMode.MyoPlus2Tens or ClinicalMode.MyoPlus4Continence or
                ClinicalMode.MyoPlus4Sports or ClinicalMode.MyoPlus4Rehab or ClinicalMode.MyoPlus4Fitness or ClinicalMode.MyoPlus4Aethetics or
                ClinicalMode.MyoPlus4Tens or ClinicalMode.MyoPlus4SBody or ClinicalMode.MyoPlus4SBack or ClinicalMode.MyoPlus4SShoulder or
                ClinicalMode.MyoPlus4SUpperArm or ClinicalMode.MyoPlus4SLowerArm or ClinicalMode.MyoPlus4SUpperLeg or ClinicalMode.MyoPlus4SLowerLeg => false,
                ClinicalMode.SineBravo => prog <= 3,
                ClinicalMode.DuoBravoU or ClinicalMode.DuoBravoN or ClinicalMode.DuoBravoNU => prog <= 4,
                _ => true,
            };
        }

        /// <summary>
        /// Unknown shares the "EMG Custom" name, so modes mapped to Unknown display as EMG Custom.
        /// </summary>
        private static readonly Dictionary<CommonMode, string> modeNames = new()
        {
            { CommonMode.Unknown, "EMG Custom" },
            { CommonMode.Continence, "Urology" },
            { CommonMode.Sports, "Sports" },
            { CommonMode.Rehab, "Rehab" },
            { CommonMode.Fitness, "Fitness" },
            { CommonMode.Aethetics, "Aesthetics" },
            { CommonMode.EmgCustom, "EMG Custom" },
            { CommonMode.StimCustom, "STIM Custom" },
            { CommonMode.EtsCustom, "ETS Custom" },
            { CommonMode.PAndACustom, "P&A Custom" },
            { CommonMode.Tens, "Tens" },
        };

        private static readonly Dictionary<CommonMode, string> shortModeNames = new()
        {
            { CommonMode.Unknown, "EMG" },
            { CommonMode.Continence, "UROL"},
            { CommonMode.Sports, "SPOR" },
            { CommonMode.Rehab, "REHA" },
            { CommonMode.Fitness, "FIT" },
            { CommonMode.Aethetics, "AETH" },
            { CommonMode.EmgCustom, "EMG" },
            { CommonMode.StimCustom, "STIM" },
            { CommonMode.EtsCustom, "ETS" },
            { CommonMode.PAndACustom, "P+A" },
            { CommonMode.Tens, "TENS" },
        };

        /// <summary>
        /// A mode missing from this map makes GetModeName return "Unknown" and GetShortModeName
        /// return "???", and makes GetTypeOfMode throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<ClinicalMode, CommonMode> clinicalModes = new()
        {
            { ClinicalMode.Unknown, CommonMode.Unknown },
            { ClinicalMode.MyoPlusContinence, CommonMode.Continence },
            { ClinicalMode.MyoPlusSports, CommonMode.Sports },
            { ClinicalMode.MyoPlusRehab, CommonMode.Rehab },
            { ClinicalMode.MyoPlusFitness, CommonMode.Fitness },
            { ClinicalMode.MyoPlusAethetics, CommonMode.Aethetics },
            { ClinicalMode.MyoPlusEMGCustom, CommonMode.EmgCustom },
            { ClinicalMode.MyoPlusSTIMCustom, CommonMode.StimCustom },
            { ClinicalMode.MyoPlusETSCustom, CommonMode.EtsCustom },
            { ClinicalMode.MyoPlusPAndACustom, CommonMode.PAndACustom },
            { ClinicalMode.BmrNT1PatientMode, CommonMode.Unknown },
            { ClinicalMode.BmrNT2PatientMode, CommonMode.Unknown },
            { ClinicalMode.BmrNT3PatientMode, CommonMode.Unknown },
            { ClinicalMode.BmrNT1TherapistMode, CommonMode.Unknown },
            { ClinicalMode.BmrNT2TherapistMode, CommonMode.Unknown },
            { ClinicalMode.BmrNT3TherapistMode, CommonMode.Unknown },
            { ClinicalMode.MyoPlus2Continence, CommonMode.Continence },
            { ClinicalMode.MyoPlus2Sports, CommonMode.Sports },
            { ClinicalMode.MyoPlus2Rehab, CommonMode.Rehab },
            { ClinicalMode.MyoPlus2Fitness, CommonMode.Fitness },
            { ClinicalMode.MyoPlus2Aethetics, CommonMode.Aethetics },
            { ClinicalMode.MyoPlus2EMGCustom, CommonMode.EmgCustom },
            { ClinicalMode.MyoPlus2STIMCustom, CommonMode.StimCustom },
            { ClinicalMode.MyoPlus2ETSCustom, CommonMode.EtsCustom },
            { ClinicalMode.MyoPlus2PAndACustom, CommonMode.PAndACustom },
            { ClinicalMode.MyoPlus2Tens, CommonMode.Tens },
            { ClinicalMode.MyoPlus4Continence, CommonMode.Continence },
            { ClinicalMode.MyoPlus4Sports, CommonMode.Sports },
            { ClinicalMode.MyoPlus4Rehab, CommonMode.Rehab },
            { ClinicalMode.MyoPlus4Fitness, CommonMode.Fitness },
            { ClinicalMode.MyoPlus4Aethetics, CommonMode.Aethetics },
            { ClinicalMode.MyoPlus4EMGCustom, CommonMode.EmgCustom },
            { ClinicalMode.MyoPlus4STIMCustom, CommonMode.StimCustom },
            { ClinicalMode.MyoPlus4ETSCustom, CommonMode.EtsCustom },
            { ClinicalMode.MyoPlus4PAndACustom, CommonMode.PAndACustom },
            { ClinicalMode.MyoPlus4Tens, CommonMode.Tens },
            { ClinicalMode.MyoPlus4SBody, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SBack, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SShoulder, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SUpperArm, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SLowerArm, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SUpperLeg, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SLowerLeg, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SSTIMCustom, CommonMode.StimCustom },
            { ClinicalMode.SineBravo, CommonMode.Unknown },
            { ClinicalMode.DuoBravoU, CommonMode.Unknown },
            { ClinicalMode.DuoBravoN, CommonMode.Unknown },
            { ClinicalMode.DuoBravoNU, CommonMode.Unknown },
            { ClinicalMode.OtherEMGCustom, CommonMode.EmgCustom },
            { ClinicalMode.OtherSTIMCustom, CommonMode.StimCustom },
            { ClinicalMode.OtherETSCustom, CommonMode.EtsCustom },
        };

        /// <summary>
        /// Rows are SineBravo, DuoBravoU, DuoBravoN and DuoBravoNU, indexed by program number; slot
        /// 0 is null, so program 0 yields a null name instead of the "Unknown" fallback.
        /// </summary>
        private static readonly string[][] bravoModeNames = new string[][] {
            new string[] { null, "EMG Custom", "EMG Custom", "EMG Custom", "EMG-U", "EMG-N" },
            new string[] { null, "STIM Custom", "EMG Custom", "ETS Custom", "STIM-EMG-ETS Custom", "EMG", "ETS", "Stress 1", "Stress 2", "Stress 3", "Stress 4", "Mixed incontinence", "Urge incontinence", "Stress- and Faecal-incontinence", "Mixed incontinence", "Pain 1", "Pain 2" },
            new string[] { null, "STIM Custom", "EMG Custom", "ETS Custom", "STIM-EMG-ETS Custom", "EMG", "ETS", "Force 1", "Force 2", "Force 3", "Force 4", "Relaxation", "Rehabilitation 1", "Rehabilitation 2", "Partial peripheral paralysis", "Pain 1", "Pain 2" },
            new string[] { null, "STIM Custom", "EMG Custom", "ETS Custom", "STIM-EMG-ETS Custom", "EMG - Urology", "EMG - Neurology", "ETS - Urology", "ETS - Neurology", "Stress 1", "Stress 2", "Stress 3", "Stress 4", "Mixed incontinence", "Force 1", "Force 2", "Force 3", "Force 4", "Relaxation", "Urge incontinence", "Stress- and Faecal-incontinence", "Mixed incontinence", "Rehabilitation 1", "Rehabilitation 2", "Partial peripheral paralysis", "Pain 1", "Pain 2" },
        };

        /// <summary>
        /// Each row runs parallel to the same row of bravoModeNames, so one program number gives
        /// the long and short name of the same program; both rows must keep the same length and
        /// order.
        /// </summary>
        private static readonly string[][] shortBravoModeNames = new string[][] {
            new string[] { null, "EMG", "EMG", "EMG", "EMG-U", "EMG-N" },
            new string[] { null, "STIM", "EMG", "ETS", "P+A", "EMG", "ETS", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM" },
            new string[] { null, "STIM", "EMG", "ETS", "P+A", "EMG", "ETS", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM" },
            new string[] { null, "STIM", "EMG", "ETS", "P+A", "EMG-U", "EMG-N", "ETS-U", "ETS-N", "STIM", "STIM", "STIM", "STIM", "EMG", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM" },
        };

        public static string GetModeName(ClinicalMode mode, int prog)
        {
            try
            {
                // For example, DuoBravoN with program 7 gives "Force 1", and MyoPlus2Sports gives
                // "Sports"; an index past the row's end or a missing key is caught and gives
                // "Unknown".
                return
                    (ClinicalMode.SineBravo <= mode && mode <= ClinicalMode.DuoBravoNU)
                    ? bravoModeNames[(int)mode - (int)ClinicalMode.SineBravo][prog]
                    : modeNames[clinicalModes[mode]];
            }
            catch
            {
                return "Unknown";
            }
        }

        public static string GetShortModeName(ClinicalMode mode, int prog)
        {
            try
            {
                return
                    (ClinicalMode.SineBravo <= mode && mode <= ClinicalMode.DuoBravoNU)
                    ? shortBravoModeNames[(int)mode - (int)ClinicalMode.SineBravo][prog]
                    : shortModeNames[clinicalModes[mode]];
            }
            catch
            {
                return "???";
            }
        }

        /// <summary>
        /// The custom limits of 3 and 4 match those in IsCustomMode; for example, DuoBravoU with
        /// program 2 gives "EMG Custom - PC2", and DuoBravoN with program 7 gives "Force 1 - P03".
        /// </summary>
        public static string GetProgramName(ClinicalMode mode, int prog)
        {
            string modeName = GetModeName(mode, prog);
            if (ClinicalMode.SineBravo <= mode && mode <= ClinicalMode.DuoBravoNU)
            {
                if (prog <= (mode == ClinicalMode.SineBravo ? 3 : 4)) // Bravo Custom Mode
                {
                    return string.Format("{0} - PC{1}", modeName, prog);
                }
                else // Bravo User Mode
                {
                    // The first user program becomes "P01": program 5 on DuoBravo, program 4 on
                    // SineBravo.
                    return string.Format("{0} - P{1:00}", modeName, prog - (mode == ClinicalMode.SineBravo ? 3 : 4));
                }
            }
            else
            {
                // Other modes give "Sports - P3" for program 3, and the mode name alone for
                // program 0 or the Unknown mode.
                return string.Format((prog == 0 || mode == ClinicalMode.Unknown) ? "{0}" : "{0} - P{1}", modeName, prog);
            }
        }

        /// <summary>
        /// The lookup below is not guarded, so an unmapped mode throws; P&amp;A, Tens and preset
        /// modes fall through to the program's phases.
        /// </summary>
        public static EmgEtsStim GetTypeOfMode(ClinicalMode mode, int program)
        {
            CommonMode common = clinicalModes[mode];
            if (common == CommonMode.EmgCustom)
            {
                return EmgEtsStim.Emg;
            }
            if (common == CommonMode.EtsCustom)
            {
                return EmgEtsStim.Ets;
            }
            if (common == CommonMode.StimCustom)
            {
                return EmgEtsStim.Stim;
            }

            // Any ETS phase makes the program ETS, otherwise any non-EMG phase makes it STIM; a
            // missing program, an empty phase list or one with only EMG phases gives EMG.
            Program prog = Program.GetProgram(mode, program);
            if (prog == null)
            {
                return EmgEtsStim.Emg;
            }
            if (prog.Phases.Any(p => p.Type == PhaseType.Ets))
            {
                return EmgEtsStim.Ets;
            }
            if (prog.Phases.Any(p => p.Type != PhaseType.Emg))
            {
                return EmgEtsStim.Stim;
            }
            return EmgEtsStim.Emg;
        }

        /// <summary>
        /// Phase types not listed here, like the listed EMG ones, map to Emg.
        /// </summary>
        public static DeviceMode PhaseTypeToMode(CurrentPhaseType phaseType)
        {
            switch (phaseType)
            {
                case CurrentPhaseType.StimWorkModFreqRest:
                case CurrentPhaseType.StimWorkModPhaseRest:
                case CurrentPhaseType.StimWorkRest:
                case CurrentPhaseType.StimBurst:
                case CurrentPhaseType.StimModFreq:
                case CurrentPhaseType.StimModmA:
                case CurrentPhaseType.StimModPhase:
                case CurrentPhaseType.StimModFreqModPhase:
                case CurrentPhaseType.PAMode:
                case CurrentPhaseType.StimCon:
                case CurrentPhaseType.StimBst:
                case CurrentPhaseType.StimHan:
                case CurrentPhaseType.StimConWarmup:
                case CurrentPhaseType.StimSyn:
                case CurrentPhaseType.StimMod:
                case CurrentPhaseType.StimCon2:
                    return DeviceMode.Stim;
                case CurrentPhaseType.Ets:
                case CurrentPhaseType.Ets3:
                case CurrentPhaseType.Ets2:
                    return DeviceMode.Ets;
                case CurrentPhaseType.Unknown:
                case CurrentPhaseType.EmgWorkRest:
                case CurrentPhaseType.Emg:
                default:
                    return DeviceMode.Emg;
            }
        }

        /// <summary>
        /// The type of the returned object depends on the setting, so callers must cast to match
        /// it; values outside the listed codes fall to the last case of their switch.
        /// </summary>
        public static object GetSettingValueToObject(SettingType setting, int value)
        {
            switch (setting)
            {
                // Enum casts are not checked, so any integer comes back as a PhaseType even when
                // no member has that value.
                case SettingType.PhaseType: return (PhaseType)value;
                case SettingType.Threshold: return value == 2 ? AutoManual.Manual : AutoManual.Auto;
                case SettingType.SoundMode:
                    switch (value)
                    {
                        case 1:
                            return SoundMode.Above;
                        case 2:
                            return SoundMode.Below;
                        case 3:
                            return SoundMode.Continuous;
                        default:
                            return SoundMode.Off;
                    }
                // 3 means Off; otherwise 1 means Wide and every other value means Narrow.
                case SettingType.Emg2: return value == 3 ? OnOff.Off : (value == 1 ? WideNarrow.Wide : WideNarrow.Narrow);
                case SettingType.Emg1: return value == 1 ? WideNarrow.Wide : WideNarrow.Narrow;
                case SettingType.Delay:
                case SettingType.RampUp:
                case SettingType.RampDown:
                    // Raw values are in tenths, so 15 becomes the double 1.5.
                    return value * 0.1;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A packet whose first byte is 0 carries its id in the second byte, and any other packet
        /// carries it in the third: {0,7} gives 7, {1,2,9} gives 9, and {1,2} or a one-byte packet
        /// gives 0.
        /// </summary>
        public static byte GetPacketId(byte[] data)
        {
            if (data.Length >= 2)
            {
                if (data[0] == 0)
                {
                    return data[1];
                }
                else if (data.Length >= 3)
                {
                    return data[2];
                }
            }

            return 0;
        }
    }
}
