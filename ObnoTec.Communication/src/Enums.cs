/*
 * Declares the enumerations the communication library shares for device modes, phases, settings,
 * statuses, languages and errors. Most members carry explicit integers, so casting a raw number
 * selects the member with that value, while an integer that matches no member survives the cast as
 * an unnamed value rather than falling back to Unknown or None.
 */
using System;

namespace ObnoTec.Communication
{
    public enum AlternatingSynchronous
    {
        Synchronous = 0,
        Alternating = 1
    }

    public enum AutoManual
    {
        Manual = 0,
        Auto = 1
    }

    public enum BatteryStatus
    {
        BatteryOK = 0,
        BatteryLow = 1,
        BatteryFlat = 2
    }

    /// <summary>
    /// Members sit in numeric blocks: 1–9, 21–23 and 31–33, 41–50, 71–80 with 101–108, 201–204, and
    /// 1001–1003. Numbers in the gaps between blocks name no member.
    /// </summary>
    public enum ClinicalMode
    {
        /// <summary>
        /// Zero is also the default of any uninitialized ClinicalMode field.
        /// </summary>
        Unknown = 0,

        MyoPlusContinence = 1,
        MyoPlusSports = 2,
        MyoPlusRehab = 3,
        MyoPlusFitness = 4,
        MyoPlusAethetics = 5,
        MyoPlusEMGCustom = 6,
        MyoPlusSTIMCustom = 7,
        MyoPlusETSCustom = 8,
        MyoPlusPAndACustom = 9,

        BmrNT1PatientMode = 21,
        BmrNT2PatientMode = 22,
        BmrNT3PatientMode = 23,
        BmrNT1TherapistMode = 31,
        BmrNT2TherapistMode = 32,
        BmrNT3TherapistMode = 33,

        MyoPlus2Continence = 41,
        MyoPlus2Sports = 42,
        MyoPlus2Rehab = 43,
        MyoPlus2Fitness = 44,
        MyoPlus2Aethetics = 45,
        MyoPlus2EMGCustom = 46,
        MyoPlus2STIMCustom = 47,
        MyoPlus2ETSCustom = 48,
        MyoPlus2PAndACustom = 49,
        MyoPlus2Tens = 50,

        MyoPlus4Continence = 71,
        MyoPlus4Sports = 72,
        MyoPlus4Rehab = 73,
        MyoPlus4Fitness = 74,
        MyoPlus4Aethetics = 75,
        MyoPlus4EMGCustom = 76,
        MyoPlus4STIMCustom = 77,
        MyoPlus4ETSCustom = 78,
        MyoPlus4PAndACustom = 79,
        MyoPlus4Tens = 80,
        MyoPlus4SBody = 101,
        MyoPlus4SBack = 102,
        MyoPlus4SShoulder = 103,
        MyoPlus4SUpperArm = 104,
        MyoPlus4SLowerArm = 105,
        MyoPlus4SUpperLeg = 106,
        MyoPlus4SLowerLeg = 107,
        MyoPlus4SSTIMCustom = 108,

        SineBravo = 201,
        DuoBravoU = 202,
        DuoBravoN = 203,
        DuoBravoNU = 204,

        OtherEMGCustom = 1001,
        OtherETSCustom = 1002,
        OtherSTIMCustom = 1003
    }

    public enum CriticalError
    {
        None = 0,
        BatteryLow = 1,
        StimF = 2
    }

    /// <summary>
    /// Members use two ranges, the decimals 1–12 and 20–30 and the hex values 0xF0 to 0xFC, with
    /// gaps that name nothing.
    /// </summary>
    public enum CurrentPhaseType
    {
        StimWorkModFreqRest = 1,
        StimWorkModPhaseRest = 2,
        StimWorkRest = 3,
        StimBurst = 4,
        StimModFreq = 5,
        StimModmA = 6,
        StimModPhase = 7,
        StimModFreqModPhase = 8,
        PAMode = 9,
        StimCon = 10,
        Ets = 11,
        EmgWorkRest = 12,

        StimBst = 20,
        StimHan = 21,
        StimConWarmup = 22,
        NEts = 23,
        IEts = 24,
        REts = 25,
        StimSynRemote = 26,
        StimCns = 27,
        OpenDisplay = 28,
        FEts = 29,
        UEts = 30,

        Ets3 = 0xF0,
        StimSyn = 0xF3,
        StimMod = 0xF9,
        StimCon2 = 0xFA,
        Ets2 = 0xFB,
        Emg = 0xFC,

        /// <summary>
        /// Unknown is declared last but equals zero, so it is still the default value.
        /// </summary>
        Unknown = 0
    }

    public enum DatePart
    {
        Hour = 1,
        Minute = 2,
        Day = 3,
        Month = 4,
        Year = 5,
    }

    /// <summary>
    /// Power-of-two values let members combine with bitwise OR, so 3 means both features are
    /// supported; the ushort base leaves room for sixteen distinct flags.
    /// </summary>
    [Flags]
    public enum DeviceFlags : ushort
    {
        None = 0,
        SupportsDeviceControlled = 1,
        SupportsHomeReport = 2
    }

    public enum EmgEtsStim
    {
        Emg = 0,
        Ets = 1,
        Stim = 2
    }

    /// <summary>
    /// The order differs from EmgEtsStim: here Stim is 0 and Emg is 1, so converting between the
    /// two enums through their integers swaps the meaning.
    /// </summary>
    public enum EmgStim
    {
        Stim = 0,
        Emg = 1
    }
    /// <summary>
    /// None is zero and is therefore the default language value.
    /// </summary>
    public enum DeviceLang
    {
        None = 0,
        English = 1,
        French = 2,
        German = 3,
        Spanish = 4,
        Italian = 5,
        Polish = 6,
        Norwegian = 7,
        ChineseMandarin = 8,
        ChineseCantonese = 9
    }

    /// <summary>
    /// Phase members sit at 10–11, 50 and 100, apart from the mode and menu members at 0–5.
    /// </summary>
    public enum DeviceMode
    {
        Emg = 0,
        Stim = 1,
        Ets = 2,
        StimProg = 3,
        HomeReportMenu = 4,
        SessionReportMenu = 5,

        EmgWRPhase = 10,
        EmgTemplatePhase = 11,

        StimPhase = 50,

        EtsPhase = 100
    }

    /// <summary>
    /// No explicit values, so members number from 0 in declaration order; inserting or reordering a
    /// member changes every later integer.
    /// </summary>
    public enum DeviceState
    {
        NoUsbStick,
        NotConnected,
        Stim,
        Ets,
        Emg,
        Settings,
        SessionStatistics,
        ReportStatistics,
        NoData,
        Sessions,
        Paired,
        Loaded,
        NoBtFound,
        DailyReport
    }

    /// <summary>
    /// Numbered implicitly from 0, so Bluetooth is the default kind.
    /// </summary>
    public enum DeviceKind
    {
        Bluetooth,
        Comport,
        Simulated
    }

    public enum DeviceUsedAs
    {
        None = 0,
        Primary = 1,
        Secondary = 2
    }

    public enum OnOff
    {
        Off = 0,
        On = 1
    }

    /// <summary>
    /// Starts at 1, so default(PhaseType) is 0, which names no member.
    /// </summary>
    public enum PhaseType
    {
        Empty = 1,
        Emg = 2,
        Ets = 3,
        StimCon = 4,
        StimSyn = 5,
        StimAlt = 6,
        StimMod = 7,
        StimBst = 8,
        StimHan = 9,
        StimConWarmup = 10
    }

    public enum RemoteSwitchStatus
    {
        Disabled = 0,
        Disconnected = 1,
        Connected = 2,
        Pressed = 3
    }

    /// <summary>
    /// Values run consecutively from 0 to 22, so an index cast directly selects the member at that
    /// position.
    /// </summary>
    public enum SettingType
    {
        PhaseType = 0,
        FrequencyHI = 1,
        FrequencyLO = 2,
        PulseLO = 3,
        PulseHI = 4,
        PhaseTime = 5,
        WorkTime = 6,
        RestTime = 7,
        Delay = 8,
        RampUp = 9,
        RampDown = 10,
        Frequency = 11,
        Pulse = 12,
        SoundVolume = 13,
        Trials = 14,
        Threshold = 15,
        SoundMode = 16,
        Emg1 = 17,
        Emg2 = 18,
        StimTime = 19,
        StimLimit = 20,
        BargraphAveraging = 21,
        Unused = 22
    }

    public enum SettingsScreen
    {
        Settings = 0,
        RTC = 1,
        Language = 2
    }

    public enum StimFError
    {
        Ok = 0,
        Open = 1,
        Short = 2
    }

    public enum SoundMode
    {
        Below = 0,
        Continuous = 1,
        Above = 2,
        Off = 3
    }

    public enum StimType
    {
        None = 0,
        Con = 1,
        Syn = 2,
        Alt = 3,
        Mod = 4,
        Bst = 5,
        Han = 6
    }

    public enum ThresholdRatio
    {
        Ratio = 0,
        Threshold = 1
    }

    /// <summary>
    /// NeverOccurs holds 0, so a default Warning is NeverOccurs rather than NoWarning.
    /// </summary>
    public enum Warning
    {
        NeverOccurs = 0,
        NoWarning = 1,
        StimF = 2,
        Output = 3
    }

    public enum WideNarrow
    {
        Narrow = 0,
        Wide = 1
    }

    public enum WorkRest
    {
        Rest = 0,
        Work = 1
    }
}
