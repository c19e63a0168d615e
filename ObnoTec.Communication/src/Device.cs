/*
 * Holds the observable state of one stimulation and EMG device, and routes incoming data and
 * downloads to their consumers. Almost every setter compares the new value, stores it and raises
 * change notifications for itself and for each derived property that reads it, so bindings to
 * display strings stay current. Values reported through SetDeviceInfo override the defaults
 * derived from Type until Reset clears them. Callers on other threads hand data to the Invoke and
 * Trigger methods, which queue the matching event onto the UI thread through Execute.OnUIThread.
 * Connected installs ProtocolV4 and initializes it before ReadPacket delegates each read to that
 * protocol; statistics downloads swap a collector under a lock and return a disposer that cancels
 * them.
 */
using System;
using System.Collections.Generic;
using ObnoTec.Communication.Protocols;
using System.Threading;
using Action = System.Action;

namespace ObnoTec.Communication
{
    /// <summary>
    /// Handles the I/O and protocol of a device.
    /// </summary>
    public partial class Device : NotifyPropertyChanged
    {
        /// <summary>
        /// The session handlers below pass the position within the download (index out of total)
        /// along with each session's data.
        /// </summary>
        public delegate void VitalStimSessionHandler(int index, int total, string clinicName, Packet190v1.PatientData patient, Packet190v1.SessionStatistics session);
        /// <summary>
        /// Unlike the VitalStim handler, this one carries no clinic name, and its patient and
        /// statistics types come from Packet191v1 instead of Packet190v1. Both handlers are raised
        /// through the Trigger methods near the end of the class.
        /// </summary>
        public delegate void DeNovoSessionHandler(int index, int total, Packet191v1.PatientData patient, Packet191v1.SessionStatistics session);

        #region Properties

        /// <summary>
        /// Reset sets this to 10 and clears DeviceTypeFromPacket in the same step. No other member
        /// in this class reads or changes the counter, so it carries no notification.
        /// </summary>
        public int DeviceTypeCounter { get; set; }
        /// <summary>
        /// Becomes true in SetDeviceInfo and false in Reset. It only records where the type came
        /// from: the getters in this class test _name and the nullable fields, not this flag.
        /// </summary>
        public bool DeviceTypeFromPacket { get; set; }

        /// <summary>
        /// Only its null state matters. Name never shows this text: a non-null value just switches
        /// Name to the branch for reported device info.
        /// </summary>
        string _name;
        /// <summary>
        /// While non-null, this masks _firmwareVersion in the FirmwareVersion getter. Only
        /// SetDeviceInfo sets it and only Reset clears it.
        /// </summary>
        string _version;

        /// <summary>
        /// Stores values that the device reported about itself. They take precedence over the
        /// defaults that are derived from Type, until Reset clears them. Type is set after the
        /// fields, so the notifications raised by the Type setter already see the new values. The
        /// explicit notifications below still run when Type is unchanged.
        /// </summary>
        public void SetDeviceInfo(DeviceType type, DeviceFlags flags, int emgChannels, int stimChannels, string name, string version)
        {
            _name = name;
            _version = version;
            _emgChannels = emgChannels;
            _stimChannels = stimChannels;
            // Each flag is tested against its own bit, so a flags value with neither bit set
            // stores false for both, not null. From then on the type-based fallbacks are bypassed
            // until Reset.
            _supportsDeviceControlled = ((flags & DeviceFlags.SupportsDeviceControlled) != 0);
            _supportsHomeReport = ((flags & DeviceFlags.SupportsHomeReport) != 0);
            Type = type;
            DeviceTypeFromPacket = true;
            // Name and FirmwareVersion are notified by name here because their values hinge on
            // _name and _version, which have no setters of their own to raise notifications.
            NotifyChange(() => Name);
            NotifyChange(() => FirmwareVersion);
            NotifyChange(() => EmgChannels);
            NotifyChange(() => StimChannels);
            NotifyChange(() => HasTwoChannels);
            NotifyChange(() => HasFourChannels);
            NotifyChange(() => SupportsDeviceControlled);
            NotifyChange(() => SupportsHomeReport);
        }

        /// <summary>
        /// The display name is built from Type, even after SetDeviceInfo has run. For example, a
        /// type name "X" with firmware "2.3" gives "X v2.3". Once device info has come from a
        /// packet, an Unknown type still shows the type name instead of "Not Connected". Without
        /// device info, NoDevice never gets a version suffix.
        /// </summary>
        public string Name
        {
            get
            {
                // The type name is looked up on every read, even for Unknown and NoDevice. It is
                // discarded only on the "Not Connected" path.
                var rawName = DeviceTypeUtility.GetDeviceName(Type);
                // A non-null _name means device info came from a packet. Then only a blank
                // firmware version drops the suffix, whatever the type.
                if (_name != null)
                    return string.IsNullOrWhiteSpace(FirmwareVersion) ? rawName : string.Format("{0} v{1}", rawName, FirmwareVersion);
                if (Type == DeviceType.Unknown)
                    return "Not Connected";
                // For example, NoDevice with FirmwareVersion "1.0", as Reset leaves it, gives just
                // the type name, while any other known type gives "name v1.0".
                return Type == DeviceType.NoDevice || string.IsNullOrWhiteSpace(FirmwareVersion) ? rawName : string.Format("{0} v{1}", rawName, FirmwareVersion);
            }
        }

        /// <summary>
        /// The mode names depend on both the clinical mode and the program. Both setters notify
        /// these names.
        /// </summary>
        public string ModeName { get { return DeviceHelper.GetProgramName(ClinicalMode, Program); } }
        public string ShortModeName { get { return DeviceHelper.GetShortModeName(ClinicalMode, Program); } }
        public string ModeOnly { get { return DeviceHelper.GetModeName(ClinicalMode, Program); } }
        /// <summary>
        /// Depends only on CurrentPhase, so a phase of Ets gives "VitalStim_Ets". The CurrentPhase
        /// setter notifies it.
        /// </summary>
        public string VitalStimModeName { get { return "VitalStim_" + CurrentPhase.ToString(); } }

        ClinicalMode _clinicalMode;
        public ClinicalMode ClinicalMode
        {
            get { return _clinicalMode; }
            set
            {
                // The equality check means assigning the same mode again raises nothing, so the
                // derived names refresh only on a real change.
                if (_clinicalMode != value)
                {
                    _clinicalMode = value;
                    NotifyChange(() => ClinicalMode);
                    NotifyChange(() => ModeName);
                    NotifyChange(() => ShortModeName);
                    NotifyChange(() => ModeOnly);
                    NotifyChange(() => StimType);
                    NotifyChange(() => IsCustomMode);
                }
            }
        }

        /// <summary>
        /// Starts at the enum's default value until SetDeviceInfo or Reset assigns a type.
        /// </summary>
        DeviceType _type;
        public DeviceType Type
        {
            get { return _type; }
            set
            {
                if (_type != value)
                {
                    // The field is stored before any notification, so handlers reading the derived
                    // flags already see the new type.
                    _type = value;
                    // Every property listed here reads Type directly or indirectly. A new
                    // Type-dependent property must be added here, or bindings to it will go stale.
                    NotifyChange("Type");
                    NotifyChange("Name");
                    NotifyChange("IsSimplex");
                    NotifyChange("IsSimplexPro");
                    NotifyChange("IsSimulator");
                    NotifyChange("IsChannel2On");
                    NotifyChange("EmgChannels");
                    NotifyChange("StimChannels");
                    NotifyChange("HasTwoChannels");
                    NotifyChange("HasFourChannels");
                    NotifyChange("SupportsHomeReport");
                    NotifyChange("SupportsDeviceControlled");
                    NotifyChange("BargraphAveraging");
                    NotifyChange("IsPressureModeOnChannelA");
                    NotifyChange("IsPumpActive");
                    NotifyChange("IsPressureModeOfSimplexProOnChannelA");
                    NotifyChange("IsPressureModeOfSimplexProOnChannelB");
                }
            }
        }

        string _typeId;
        /// <summary>
        /// Reset sets TypeId to null. Nothing else in this class reads it.
        /// </summary>
        public string TypeId
        {
            get { return _typeId; }
            set
            {
                if (_typeId != value)
                {
                    _typeId = value;
                    NotifyChange("TypeId");
                }
            }
        }

        DeviceState _state;
        public DeviceState State
        {
            get { return _state; }
            set
            {
                if (_state != value)
                {
                    // Captures the derived flags before assigning, so change notifications go out
                    // only for flags whose value actually flips.
                    var wasUsbConnected = IsUsbConnected;
                    var wasConnected = IsConnected;

                    // Stored before notifying, so handlers reading IsConnected or IsUsbConnected
                    // already see the new state.
                    _state = value;
                    NotifyChange(() => State);

                    // For example, going from NotConnected to Paired leaves IsConnected false, so
                    // no connection notification goes out, but IsUsbConnected flips from true to
                    // false and is notified.
                    if (wasConnected != IsConnected)
                    {
                        NotifyChange(() => IsConnected);
                        NotifyChange(() => IsNotConnected);
                    }
                    if (wasUsbConnected != IsUsbConnected)
                        NotifyChange(() => IsUsbConnected);
                }
            }
        }

        DeviceMode _mode;
        /// <summary>
        /// Assigning Mode alone does not touch State. SetMode assigns both together.
        /// </summary>
        public DeviceMode Mode
        {
            get { return _mode; }
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    NotifyChange("Mode");
                }
            }
        }

        WorkRest _workRest;
        /// <summary>
        /// Plain notifying property. No derived value in this class reads it.
        /// </summary>
        public WorkRest WorkRest
        {
            get { return _workRest; }
            set
            {
                if (_workRest != value)
                {
                    _workRest = value;
                    NotifyChange("WorkRest");
                }
            }
        }

        EmgStim _emgStim;
        /// <summary>
        /// Separate from the per-channel statuses further down. Nothing here derives ChannelStatus
        /// from this value.
        /// </summary>
        public EmgStim EmgStim
        {
            get { return _emgStim; }
            set
            {
                if (_emgStim != value)
                {
                    _emgStim = value;
                    NotifyChange("EmgStim");
                }
            }
        }

        RemoteSwitchStatus _remoteSwitch;
        /// <summary>
        /// Reset puts this back to Disconnected.
        /// </summary>
        public RemoteSwitchStatus RemoteSwitch
        {
            get { return _remoteSwitch; }
            set
            {
                if (_remoteSwitch != value)
                {
                    _remoteSwitch = value;
                    NotifyChange(() => RemoteSwitch);
                }
            }
        }

        CriticalError _criticalError;
        /// <summary>
        /// Reset restores None.
        /// </summary>
        public CriticalError CriticalError
        {
            get { return _criticalError; }
            set
            {
                if (_criticalError != value)
                {
                    _criticalError = value;
                    NotifyChange(() => CriticalError);
                }
            }
        }
        StimFError[] _stimFErrors;
        /// <summary>
        /// Compared by reference, so assigning a new array with the same contents still notifies,
        /// and changing elements in place raises nothing. Reset sets it to null.
        /// </summary>
        public StimFError[] StimFErrors
        {
            get { return _stimFErrors; }
            set
            {
                if (_stimFErrors != value)
                {
                    _stimFErrors = value;
                    NotifyChange(() => StimFErrors);
                }
            }
        }

        /// <summary>
        /// A null value means "not reported by the device". The getter then falls back to a rule
        /// based on the device type.
        /// </summary>
        bool? _supportsDeviceControlled;
        /// <summary>
        /// Read-only. The stored flag can only be set by SetDeviceInfo and cleared back to null by
        /// Reset.
        /// </summary>
        public bool SupportsDeviceControlled
        {
            get
            {
                // Without a reported flag, every type except NoDevice and VitalStim counts as
                // supporting device-controlled operation.
                return _supportsDeviceControlled ?? !(Type == DeviceType.NoDevice || Type == DeviceType.VitalStim);
            }
        }

        /// <summary>
        /// Null until SetDeviceInfo reports it, and null again after Reset.
        /// </summary>
        bool? _supportsHomeReport;
        public bool SupportsHomeReport
        {
            get
            {
                // Without a reported flag, NoDevice, both Simplex variants and Emg1 count as
                // lacking home reports.
                return _supportsHomeReport ?? !(Type == DeviceType.NoDevice || IsSimplex || IsSimplexPro || Type == DeviceType.Emg1);
            }
        }

        /// <summary>
        /// SetDeviceInfo stores the count as given, so a reported 0 stays 0 and makes
        /// HasTwoChannels and HasFourChannels false instead of falling back to the type.
        /// </summary>
        int? _emgChannels;
        public int EmgChannels
        {
            // Without a reported count, the type's channel count is used. The same count from that
            // lookup also serves as the stim channel fallback.
            get { return _emgChannels ?? DeviceTypeUtility.GetChannelCount(Type); }
        }
        /// <summary>
        /// Filled and cleared together with _emgChannels. No flag in this class is derived from the
        /// stim channel count.
        /// </summary>
        int? _stimChannels;
        public int StimChannels
        {
            get { return _stimChannels ?? DeviceTypeUtility.GetChannelCount(Type); }
        }

        /// <summary>
        /// Both flags use EmgChannels, not StimChannels. For example, 3 EMG channels gives
        /// HasTwoChannels true and HasFourChannels false.
        /// </summary>
        public bool HasTwoChannels { get { return EmgChannels >= 2; } }
        public bool HasFourChannels { get { return EmgChannels >= 4; } }
        /// <summary>
        /// Only the Simulator type gives true. The Type setter notifies this flag.
        /// </summary>
        public bool IsSimulator { get { return Type == DeviceType.Simulator; } }

        /// <summary>
        /// Paired counts as not connected, just like NotConnected.
        /// </summary>
        public bool IsConnected { get { return State != DeviceState.NotConnected && State != DeviceState.Paired; } }
        /// <summary>
        /// Always the inverse of IsConnected. The State setter notifies both in the same step.
        /// </summary>
        public bool IsNotConnected { get { return !IsConnected; } }
        /// <summary>
        /// This flag is only false for Paired. NotConnected still reports true here, so it is not
        /// the inverse of IsConnected.
        /// </summary>
        public bool IsUsbConnected { get { return State != DeviceState.Paired; } }

        bool _isStarted;
        /// <summary>
        /// Reset clears it to false.
        /// </summary>
        public bool IsStarted
        {
            get { return _isStarted; }
            set
            {
                if (_isStarted != value)
                {
                    _isStarted = value;
                    NotifyChange("IsStarted");
                }
            }
        }

        bool _isPaused;
        /// <summary>
        /// Reset does not touch this flag, so a paused state is kept across a reset.
        /// </summary>
        public bool IsPaused
        {
            get { return _isPaused; }
            set
            {
                if (_isPaused != value)
                {
                    _isPaused = value;
                    NotifyChange(() => IsPaused);
                }
            }
        }

        double _channel1;
        /// <summary>
        /// Compared with exact double equality, so any tiny change notifies. Reset sets both EMG
        /// channel readings to 0.
        /// </summary>
        public double Channel1
        {
            get { return _channel1; }
            set
            {
                if (_channel1 != value)
                {
                    _channel1 = value;
                    NotifyChange("Channel1");
                }
            }
        }

        double _channel2;
        /// <summary>
        /// Same rules as Channel1. Reset sets it to 0.
        /// </summary>
        public double Channel2
        {
            get { return _channel2; }
            set
            {
                if (_channel2 != value)
                {
                    _channel2 = value;
                    NotifyChange("Channel2");
                }
            }
        }

        double _threshold1;
        /// <summary>
        /// Reset sets both thresholds to 0. The displayed threshold type is a separate property
        /// further down.
        /// </summary>
        public double Threshold1
        {
            get { return _threshold1; }
            set
            {
                if (_threshold1 != value)
                {
                    _threshold1 = value;
                    NotifyChange(() => Threshold1);
                }
            }
        }

        double _threshold2;
        /// <summary>
        /// Same rules as Threshold1.
        /// </summary>
        public double Threshold2
        {
            get { return _threshold2; }
            set
            {
                if (_threshold2 != value)
                {
                    _threshold2 = value;
                    NotifyChange(() => Threshold2);
                }
            }
        }

        TimeSpan _workTime;
        /// <summary>
        /// Work and rest times are plain notifying values. Reset leaves both unchanged.
        /// </summary>
        public TimeSpan WorkTime
        {
            get { return _workTime; }
            set
            {
                if (_workTime != value)
                {
                    _workTime = value;
                    NotifyChange(() => WorkTime);
                }
            }
        }

        TimeSpan _restTime;
        /// <summary>
        /// Reset does not clear this value.
        /// </summary>
        public TimeSpan RestTime
        {
            get { return _restTime; }
            set
            {
                if (_restTime != value)
                {
                    _restTime = value;
                    NotifyChange(() => RestTime);
                }
            }
        }

        TimeSpan _etsStimTime;
        /// <summary>
        /// Plain notifying value. EtsStimCountdown further down is a separate integer and is not
        /// derived from it.
        /// </summary>
        public TimeSpan EtsStimTime
        {
            get { return _etsStimTime; }
            set
            {
                if (_etsStimTime != value)
                {
                    _etsStimTime = value;
                    NotifyChange(() => EtsStimTime);
                }
            }
        }

        TimeSpan _time;
        /// <summary>
        /// Reset leaves this value in place.
        /// </summary>
        public TimeSpan Time
        {
            get { return _time; }
            set
            {
                if (_time != value)
                {
                    _time = value;
                    NotifyChange(() => Time);
                }
            }
        }

        int _trials;
        /// <summary>
        /// Reset leaves this count unchanged. TrialsCountdown further down is a separate byte.
        /// </summary>
        public int Trials
        {
            get { return _trials; }
            set
            {
                if (_trials != value)
                {
                    _trials = value;
                    NotifyChange(() => Trials);
                }
            }
        }

        int _soundVolume;
        /// <summary>
        /// No range is enforced here. SoundVolumeText multiplies this value by ten for display.
        /// </summary>
        public int SoundVolume
        {
            get { return _soundVolume; }
            set
            {
                if (_soundVolume != value)
                {
                    _soundVolume = value;
                    NotifyChange(() => SoundVolume);
                    // SoundVolumeText is derived from this value, so it is notified in the same
                    // step.
                    NotifyChange(() => SoundVolumeText);
                }
            }
        }
        /// <summary>
        /// The volume is shown as a tenfold percentage, so 7 gives "70%". The text is null during a
        /// stim phase, which hides it there.
        /// </summary>
        public string SoundVolumeText { get { return CurrentPhase == EmgEtsStim.Stim ? null : (SoundVolume * 10) + "%"; } }

        string _firmwareVersion;
        public string FirmwareVersion
        {
            // The version reported through SetDeviceInfo wins over the assigned one. While it is
            // set, assigning this property raises notifications but does not change what the
            // getter returns.
            get { return _version ?? _firmwareVersion; }
            set
            {
                // The comparison is against the assigned field, not the getter, so an assignment
                // is recorded even while _version masks it.
                if (_firmwareVersion != value)
                {
                    _firmwareVersion = value;
                    NotifyChange(() => FirmwareVersion);
                    // Name reads FirmwareVersion, so it must be refreshed too.
                    NotifyChange(() => Name);
                }
            }
        }

        /// <summary>
        /// Backing fields for properties declared further down. Their setters follow the same
        /// compare, store and notify pattern as the properties above.
        /// </summary>
        byte _soundForStim;
        ushort _stimWidth;
        byte _stimRate;
        byte _electrodeDischargeTime;
        byte _program;
        double _battery;
        int _currentPhaseNumber;
        CurrentPhaseType _currentPhaseType;
        EmgEtsStim _currentPhase;
        EmgStim _channel1Status;
        EmgStim _channel2Status;
        EmgStim _channel3Status;
        EmgStim _channel4Status;

        /// <summary>
        /// Both countdowns are bytes, so they hold 0 to 255.
        /// </summary>
        byte _segmentCountdown;
        byte _trialsCountdown;

        bool _isLocked;
        bool _isLockedEmg;
        bool _isLockedStim;
        bool _isLockedStimProg;
        bool _isChannel2OnStim;
        AlternatingSynchronous _alternatingSynchronous;
        int _phaseCount;

        /// <summary>
        /// Plain notifying setter. No derived value here reads it.
        /// </summary>
        public byte SoundForStim
        {
            get { return _soundForStim; }
            set
            {
                if (_soundForStim != value)
                {
                    _soundForStim = value;
                    NotifyChange(() => SoundForStim);
                }
            }
        }

        /// <summary>
        /// Plain notifying setter. Reset leaves it unchanged.
        /// </summary>
        public byte ElectrodeDischargeTime
        {
            get { return _electrodeDischargeTime; }
            set
            {
                if (_electrodeDischargeTime != value)
                {
                    _electrodeDischargeTime = value;
                    NotifyChange(() => ElectrodeDischargeTime);
                }
            }
        }

        /// <summary>
        /// Program is the second input of the DeviceHelper lookups, so it notifies the same derived
        /// names as ClinicalMode.
        /// </summary>
        public byte Program
        {
            get { return _program; }
            set
            {
                if (_program != value)
                {
                    _program = value;
                    NotifyChange(() => Program);
                    NotifyChange(() => ModeName);
                    NotifyChange(() => ShortModeName);
                    NotifyChange(() => StimType);
                    NotifyChange(() => IsCustomMode);
                    NotifyChange(() => ModeOnly);
                }
            }
        }

        /// <summary>
        /// Compared with exact double equality. BatteryStatus reads from this value.
        /// </summary>
        public double Battery
        {
            get { return _battery; }
            set
            {
                if (_battery != value)
                {
                    _battery = value;
                    NotifyChange(() => Battery);
                    // Notified on every change, even when the status stays in the same band, for
                    // example 0.5 to 0.6.
                    NotifyChange(() => BatteryStatus);
                }
            }
        }

        public BatteryStatus BatteryStatus
        {
            get
            {
                // The thresholds are checked from the lowest upward. For example, 0.05 gives Flat,
                // 0.2 gives Low, and 0.3 already gives OK.
                if (Battery < 0.1) return BatteryStatus.BatteryFlat;
                if (Battery < 0.3) return BatteryStatus.BatteryLow;
                return BatteryStatus.BatteryOK;
            }
        }

        /// <summary>
        /// Plain notifying byte. Reset does not clear it.
        /// </summary>
        public byte SegmentCountdown
        {
            get { return _segmentCountdown; }
            set
            {
                if (_segmentCountdown != value)
                {
                    _segmentCountdown = value;
                    NotifyChange(() => SegmentCountdown);
                }
            }
        }

        public byte TrialsCountdown
        {
            get { return _trialsCountdown; }
            set
            {
                if (_trialsCountdown != value)
                {
                    _trialsCountdown = value;
                    NotifyChange(() => TrialsCountdown);
                }
            }
        }

        /// <summary>
        /// No backing field. Both the ClinicalMode and Program setters notify it.
        /// </summary>
        public bool IsCustomMode
        {
            get { return DeviceHelper.IsCustomMode(ClinicalMode, Program); }
        }

        /// <summary>
        /// The four lock flags are independent. Setting one does not change or notify the others.
        /// </summary>
        public bool IsLocked
        {
            get { return _isLocked; }
            set
            {
                if (_isLocked != value)
                {
                    _isLocked = value;
                    NotifyChange(() => IsLocked);
                }
            }
        }

        /// <summary>
        /// Independent of IsLocked and the other lock flags.
        /// </summary>
        public bool IsLockedEmg
        {
            get { return _isLockedEmg; }
            set
            {
                if (_isLockedEmg != value)
                {
                    _isLockedEmg = value;
                    NotifyChange(() => IsLockedEmg);
                }
            }
        }

        /// <summary>
        /// Independent of IsLockedStimProg.
        /// </summary>
        public bool IsLockedStim
        {
            get { return _isLockedStim; }
            set
            {
                if (_isLockedStim != value)
                {
                    _isLockedStim = value;
                    NotifyChange(() => IsLockedStim);
                }
            }
        }

        /// <summary>
        /// Plain notifying flag. Reset leaves it unchanged.
        /// </summary>
        public bool IsLockedStimProg
        {
            get { return _isLockedStimProg; }
            set
            {
                if (_isLockedStimProg != value)
                {
                    _isLockedStimProg = value;
                    NotifyChange(() => IsLockedStimProg);
                }
            }
        }

        /// <summary>
        /// Separate from Channel2State and IsChannel2On. Neither of those reads this flag.
        /// </summary>
        public bool IsChannel2OnStim
        {
            get { return _isChannel2OnStim; }
            set
            {
                if (_isChannel2OnStim != value)
                {
                    _isChannel2OnStim = value;
                    NotifyChange(() => IsChannel2OnStim);
                }
            }
        }

        /// <summary>
        /// Plain notifying setter. Nothing in this class reads it.
        /// </summary>
        public AlternatingSynchronous AlternatingSynchronous
        {
            get { return _alternatingSynchronous; }
            set
            {
                if (_alternatingSynchronous != value)
                {
                    _alternatingSynchronous = value;
                    NotifyChange(() => AlternatingSynchronous);
                }
            }
        }

        /// <summary>
        /// No check ties this count to CurrentPhaseNumber.
        /// </summary>
        public int PhaseCount
        {
            get { return _phaseCount; }
            set
            {
                if (_phaseCount != value)
                {
                    _phaseCount = value;
                    NotifyChange(() => PhaseCount);
                }
            }
        }

        /// <summary>
        /// Plain phase counter with no range check. No value in this class is computed from it.
        /// </summary>
        public int CurrentPhaseNumber
        {
            get { return _currentPhaseNumber; }
            set
            {
                if (_currentPhaseNumber != value)
                {
                    _currentPhaseNumber = value;
                    NotifyChange("CurrentPhaseNumber");
                    NotifyChange("StimType");
                }
            }
        }

        public CurrentPhaseType CurrentPhaseType
        {
            get { return _currentPhaseType; }
            set
            {
                if (_currentPhaseType != value)
                {
                    _currentPhaseType = value;
                    NotifyChange("CurrentPhaseType");
                    // CurrentPhaseTypeNumber is the enum cast to int, so it changes whenever the
                    // type does.
                    NotifyChange("CurrentPhaseTypeNumber");
                    NotifyChange("StimType");
                    // Width and Rate switch their format on StimType, which depends on the phase
                    // type, so they need a refresh too.
                    NotifyChange("Width");
                    NotifyChange("Rate");
                    // Setting the phase type also sets the coarse phase. This in turn refreshes
                    // the filter, threshold and volume texts. Any type not listed falls to Stim.
                    switch (value)
                    {
                        case CurrentPhaseType.EmgWorkRest:
                        case CurrentPhaseType.OpenDisplay:
                        case CurrentPhaseType.Emg:
                            // The coarse phase is set through its property, so its own
                            // notifications run in the middle of this setter.
                            CurrentPhase = EmgEtsStim.Emg;
                            break;
                        case CurrentPhaseType.Ets:
                        case CurrentPhaseType.NEts:
                        case CurrentPhaseType.IEts:
                        case CurrentPhaseType.REts:
                        case CurrentPhaseType.FEts:
                        case CurrentPhaseType.UEts:
                        case CurrentPhaseType.Ets3:
                        case CurrentPhaseType.Ets2:
                            CurrentPhase = EmgEtsStim.Ets;
                            break;
                        // For example, StimCon or StimHan land here and set the coarse phase to
                        // Stim.
                        default:
                            CurrentPhase = EmgEtsStim.Stim;
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// The raw numeric value of the enum, for bindings that need a number instead of a name.
        /// </summary>
        public int CurrentPhaseTypeNumber { get { return (int)CurrentPhaseType; } }

        public EmgEtsStim CurrentPhase
        {
            get { return _currentPhase; }
            set
            {
                if (_currentPhase != value)
                {
                    // Setting CurrentPhase directly is allowed and leaves CurrentPhaseType
                    // unchanged. The texts notified below hide themselves during Stim.
                    _currentPhase = value;
                    NotifyChange("CurrentPhase");
                    NotifyChange("VitalStimModeName");
                    NotifyChange("SoundVolumeText");
                    NotifyChange("FilterText");
                    NotifyChange("ThresholdTypeText");
                }
            }
        }

        /// <summary>
        /// Only the stim phase types listed here map to a stim type. All EMG and ETS types give
        /// None. Both Rate and Width depend on the result.
        /// </summary>
        public StimType StimType
        {
            get
            {
                // For example, StimConWarmup and StimCon2 both show as Con, while any Ets phase
                // type falls through to None.
                switch (CurrentPhaseType)
                {
                    case CurrentPhaseType.StimWorkRest:
                        return StimType.Alt;
                    case CurrentPhaseType.StimSyn:
                        return StimType.Syn;
                    case CurrentPhaseType.StimCon:
                    case CurrentPhaseType.StimConWarmup:
                    case CurrentPhaseType.StimCon2:
                        return StimType.Con;
                    case CurrentPhaseType.StimMod:
                        return StimType.Mod;
                    case CurrentPhaseType.StimBst:
                        return StimType.Bst;
                    case CurrentPhaseType.StimHan:
                        return StimType.Han;
                }
                return StimType.None;
            }
        }

        public EmgStim Channel1Status
        {
            get { return _channel1Status; }
            set
            {
                if (_channel1Status != value)
                {
                    _channel1Status = value;
                    NotifyChange(() => Channel1Status);
                    // ChannelStatus joins the channel states into one string, so each channel
                    // setter re-notifies it.
                    NotifyChange(() => ChannelStatus);
                }
            }
        }

        public EmgStim Channel2Status
        {
            get { return _channel2Status; }
            set
            {
                if (_channel2Status != value)
                {
                    _channel2Status = value;
                    NotifyChange(() => Channel2Status);
                    NotifyChange(() => ChannelStatus);
                }
            }
        }

        public EmgStim Channel3Status
        {
            get { return _channel3Status; }
            set
            {
                if (_channel3Status != value)
                {
                    _channel3Status = value;
                    NotifyChange(() => Channel3Status);
                    NotifyChange(() => ChannelStatus);
                }
            }
        }

        public EmgStim Channel4Status
        {
            get { return _channel4Status; }
            set
            {
                if (_channel4Status != value)
                {
                    _channel4Status = value;
                    NotifyChange(() => Channel4Status);
                    NotifyChange(() => ChannelStatus);
                }
            }
        }

        /// <summary>
        /// The format is chosen by the EMG channel count. For example, a four-channel device gives
        /// "A / B / C / D", while a single-channel device shows only channel 1.
        /// </summary>
        public string ChannelStatus
        {
            get
            {
                if (HasFourChannels)
                    return string.Format("{0} / {1} / {2} / {3}", Channel1Status, Channel2Status, Channel3Status, Channel4Status);
                if (HasTwoChannels)
                    return string.Format("{0} / {1}", Channel1Status, Channel2Status);
                // With fewer than two EMG channels, channels 2 to 4 are left out even if their
                // statuses were set.
                return Channel1Status.ToString();
            }
        }

        SoundMode _biofeedbackSound;
        /// <summary>
        /// Plain notifying setter. Reset leaves the sound mode unchanged.
        /// </summary>
        public SoundMode BiofeedbackSound
        {
            get { return _biofeedbackSound; }
            set
            {
                if (_biofeedbackSound != value)
                {
                    _biofeedbackSound = value;
                    NotifyChange(() => BiofeedbackSound);
                }
            }
        }

        AutoManual _thresholdType;
        /// <summary>
        /// ThresholdTypeText shows this value as its enum name, except during a stim phase.
        /// </summary>
        public AutoManual ThresholdType
        {
            get { return _thresholdType; }
            set
            {
                if (_thresholdType != value)
                {
                    _thresholdType = value;
                    NotifyChange(() => ThresholdType);
                    NotifyChange(() => ThresholdTypeText);
                }
            }
        }
        public string ThresholdTypeText
        {
            // The text is null during a stim phase, because thresholds only apply to EMG and ETS
            // phases.
            get { return CurrentPhase == EmgEtsStim.Stim ? null : ThresholdType.ToString(); }
        }

        WideNarrow _filter1;
        /// <summary>
        /// Only Filter1 drives FilterText. Filter2 feeds Emg2 instead.
        /// </summary>
        public WideNarrow Filter1
        {
            get { return _filter1; }
            set
            {
                if (_filter1 != value)
                {
                    _filter1 = value;
                    NotifyChange(() => Filter1);
                    NotifyChange(() => FilterText);
                }
            }
        }
        public string FilterText
        {
            // A Wide filter is shown as "Off" and Narrow as "On". The text is null during a stim
            // phase.
            get { return CurrentPhase == EmgEtsStim.Stim ? null : (Filter1 == WideNarrow.Wide ? "Off" : "On"); }
        }

        WideNarrow _filter2;
        /// <summary>
        /// Emg2 reads this filter, so it is notified in the same step.
        /// </summary>
        public WideNarrow Filter2
        {
            get { return _filter2; }
            set
            {
                if (_filter2 != value)
                {
                    _filter2 = value;
                    NotifyChange(() => Filter2);
                    NotifyChange(() => Emg2);
                }
            }
        }

        /// <summary>
        /// Channel 2 counts as on only if the device has at least two EMG channels. A stored On
        /// state alone is not enough.
        /// </summary>
        public bool IsChannel2On { get { return HasTwoChannels && Channel2State == OnOff.On; } }

        OnOff _channel2State;
        /// <summary>
        /// Reset sets this to On, so after a reset IsChannel2On depends only on the channel count.
        /// </summary>
        public OnOff Channel2State
        {
            get { return _channel2State; }
            set
            {
                if (_channel2State != value)
                {
                    _channel2State = value;
                    NotifyChange(() => Channel2State);
                    NotifyChange(() => IsChannel2On);
                    // Emg2 switches to Off when this state is Off, so it needs the refresh too.
                    NotifyChange(() => Emg2);
                }
            }
        }

        OnOff _feedbackInhibit;
        /// <summary>
        /// Plain notifying setter. Nothing here reads it.
        /// </summary>
        public OnOff FeedbackInhibit
        {
            get { return _feedbackInhibit; }
            set
            {
                if (_feedbackInhibit != value)
                {
                    _feedbackInhibit = value;
                    NotifyChange(() => FeedbackInhibit);
                }
            }
        }

        DeviceLang _lang;
        /// <summary>
        /// Plain notifying setter. Reset leaves the language unchanged.
        /// </summary>
        public DeviceLang Lang
        {
            get { return _lang; }
            set
            {
                if (_lang != value)
                {
                    _lang = value;
                    NotifyChange(() => Lang);
                }
            }
        }

        ThresholdRatio _thresholdRatio;
        /// <summary>
        /// Plain notifying setter. No threshold here is scaled by it.
        /// </summary>
        public ThresholdRatio ThresholdRatio
        {
            get { return _thresholdRatio; }
            set
            {
                if (_thresholdRatio != value)
                {
                    _thresholdRatio = value;
                    NotifyChange(() => ThresholdRatio);
                }
            }
        }

        double _rampUp;
        /// <summary>
        /// Ramp times are compared with exact double equality. Reset leaves both unchanged.
        /// </summary>
        public double RampUp
        {
            get { return _rampUp; }
            set
            {
                if (_rampUp != value)
                {
                    _rampUp = value;
                    NotifyChange(() => RampUp);
                }
            }
        }

        double _rampDown;
        /// <summary>
        /// Same rules as RampUp.
        /// </summary>
        public double RampDown
        {
            get { return _rampDown; }
            set
            {
                if (_rampDown != value)
                {
                    _rampDown = value;
                    NotifyChange(() => RampDown);
                }
            }
        }

        int _totalPackets;
        /// <summary>
        /// Reset clears TotalPackets and ErrorPackets. ErrorRate is not cleared, and nothing here
        /// computes it from the two counts.
        /// </summary>
        public int TotalPackets
        {
            get { return _totalPackets; }
            set
            {
                if (_totalPackets != value)
                {
                    _totalPackets = value;
                    NotifyChange("TotalPackets");
                }
            }
        }
        int _errorPackets;
        /// <summary>
        /// Reset sets it to 0.
        /// </summary>
        public int ErrorPackets
        {
            get { return _errorPackets; }
            set
            {
                if (_errorPackets != value)
                {
                    _errorPackets = value;
                    NotifyChange("ErrorPackets");
                }
            }
        }
        double _errorRate;
        /// <summary>
        /// Assigned from outside and notified like the counts. Not recalculated in this class.
        /// </summary>
        public double ErrorRate
        {
            get { return _errorRate; }
            set
            {
                if (_errorRate != value)
                {
                    _errorRate = value;
                    NotifyChange("ErrorRate");
                }
            }
        }

        double _stim1;
        /// <summary>
        /// Stim1 to Stim4 hold one value per stim channel, are compared exactly and are reset to 0
        /// by Reset.
        /// </summary>
        public double Stim1
        {
            get { return _stim1; }
            set
            {
                if (_stim1 != value)
                {
                    _stim1 = value;
                    NotifyChange(() => Stim1);
                }
            }
        }

        double _stim2;
        /// <summary>
        /// Same rules as Stim1.
        /// </summary>
        public double Stim2
        {
            get { return _stim2; }
            set
            {
                if (_stim2 != value)
                {
                    _stim2 = value;
                    NotifyChange(() => Stim2);
                }
            }
        }

        double _stim3;
        /// <summary>
        /// Same rules as Stim1.
        /// </summary>
        public double Stim3
        {
            get { return _stim3; }
            set
            {
                if (_stim3 != value)
                {
                    _stim3 = value;
                    NotifyChange(() => Stim3);
                }
            }
        }

        double _stim4;
        /// <summary>
        /// Same rules as Stim1.
        /// </summary>
        public double Stim4
        {
            get { return _stim4; }
            set
            {
                if (_stim4 != value)
                {
                    _stim4 = value;
                    NotifyChange(() => Stim4);
                }
            }
        }

        TimeSpan _programTime;
        /// <summary>
        /// Plain notifying setter. Reset leaves it unchanged.
        /// </summary>
        public TimeSpan ProgramTime
        {
            get { return _programTime; }
            set
            {
                if (_programTime != value)
                {
                    _programTime = value;
                    NotifyChange(() => ProgramTime);
                }
            }
        }

        TimeSpan _phaseTime;
        /// <summary>
        /// Separate from ProgramTime. No check keeps the two consistent.
        /// </summary>
        public TimeSpan PhaseTime
        {
            get { return _phaseTime; }
            set
            {
                if (_phaseTime != value)
                {
                    _phaseTime = value;
                    NotifyChange(() => PhaseTime);
                }
            }
        }

        ushort _tensTimeCounter;
        /// <summary>
        /// A ushort, so it holds 0 to 65535.
        /// </summary>
        public ushort TensTimeCounter
        {
            get { return _tensTimeCounter; }
            set
            {
                if (_tensTimeCounter != value)
                {
                    _tensTimeCounter = value;
                    NotifyChange(() => TensTimeCounter);
                }
            }
        }

        byte _powerOffCounter;
        /// <summary>
        /// A byte, so it holds 0 to 255.
        /// </summary>
        public byte PowerOffCounter
        {
            get { return _powerOffCounter; }
            set
            {
                if (_powerOffCounter != value)
                {
                    _powerOffCounter = value;
                    NotifyChange(() => PowerOffCounter);
                }
            }
        }

        double _delay;
        /// <summary>
        /// Plain notifying double. Reset leaves it unchanged.
        /// </summary>
        public double Delay
        {
            get { return _delay; }
            set
            {
                if (_delay != value)
                {
                    _delay = value;
                    NotifyChange(() => Delay);
                }
            }
        }

        public ushort StimWidth
        {
            get { return _stimWidth; }
            set
            {
                if (_stimWidth != value)
                {
                    _stimWidth = value;
                    NotifyChange(() => StimWidth);
                    // Width shows StimWidth for every stim type except Mod, so it is refreshed
                    // here.
                    NotifyChange(() => Width);
                }
            }
        }

        ushort _stimWidthMin;
        /// <summary>
        /// The minimum and maximum only show up in Width when StimType is Mod.
        /// </summary>
        public ushort StimWidthMin
        {
            get { return _stimWidthMin; }
            set
            {
                if (_stimWidthMin != value)
                {
                    _stimWidthMin = value;
                    NotifyChange(() => StimWidthMin);
                    NotifyChange(() => Width);
                }
            }
        }

        ushort _stimWidthMax;
        /// <summary>
        /// Same rule as StimWidthMin.
        /// </summary>
        public ushort StimWidthMax
        {
            get { return _stimWidthMax; }
            set
            {
                if (_stimWidthMax != value)
                {
                    _stimWidthMax = value;
                    NotifyChange(() => StimWidthMax);
                    NotifyChange(() => Width);
                }
            }
        }

        public byte StimRate
        {
            get { return _stimRate; }
            set
            {
                if (_stimRate != value)
                {
                    _stimRate = value;
                    NotifyChange(() => StimRate);
                    // Rate shows StimRate for every stim type except Mod.
                    NotifyChange(() => Rate);
                }
            }
        }

        byte _stimRateMin;
        /// <summary>
        /// Used by Rate only in the Mod case.
        /// </summary>
        public byte StimRateMin
        {
            get { return _stimRateMin; }
            set
            {
                if (_stimRateMin != value)
                {
                    _stimRateMin = value;
                    NotifyChange(() => StimRateMin);
                    NotifyChange(() => Rate);
                }
            }
        }

        byte _stimRateMax;
        /// <summary>
        /// Same rule as StimRateMin.
        /// </summary>
        public byte StimRateMax
        {
            get { return _stimRateMax; }
            set
            {
                if (_stimRateMax != value)
                {
                    _stimRateMax = value;
                    NotifyChange(() => StimRateMax);
                    NotifyChange(() => Rate);
                }
            }
        }

        public string Rate
        {
            // For the Mod type the range is shown as maximum first, then minimum. For example, a
            // maximum of 80 and a minimum of 20 gives "80 - 20". Every other type shows the single
            // rate.
            get { return StimType == StimType.Mod ? string.Format("{0:0.#} - {1:0.#}", StimRateMax, StimRateMin) : StimRate.ToString(); }
        }
        public string Width
        {
            // Same rule as Rate. For example, a maximum width of 300 and a minimum of 100 gives
            // "300 - 100". Other types show StimWidth alone.
            get { return StimType == StimType.Mod ? string.Format("{0:0.#} - {1:0.#}", StimWidthMax, StimWidthMin) : StimWidth.ToString(); }
        }

        SettingsScreen _settingsScreen;
        /// <summary>
        /// Plain notifying setter. Nothing here reads it.
        /// </summary>
        public SettingsScreen SettingsScreen
        {
            get { return _settingsScreen; }
            set
            {
                if (_settingsScreen != value)
                {
                    _settingsScreen = value;
                    NotifyChange(() => SettingsScreen);
                }
            }
        }

        SettingType _setting;
        public SettingType Setting
        {
            get { return _setting; }
            set
            {
                if (_setting != value)
                {
                    _setting = value;
                    NotifyChange(() => Setting);
                    // SettingValueString decodes SettingValue according to Setting, so a change to
                    // either refreshes it.
                    NotifyChange(() => SettingValueString);
                }
            }
        }

        int _settingValue;
        public int SettingValue
        {
            get { return _settingValue; }
            set
            {
                if (_settingValue != value)
                {
                    _settingValue = value;
                    NotifyChange(() => SettingValue);
                    // The raw number appears in the string either way, so the string changes too.
                    NotifyChange(() => SettingValueString);
                }
            }
        }

        DateTime _settingsDateTime;
        /// <summary>
        /// SettingsDateTime and SettingsDate are stored separately. Neither setter updates the
        /// other.
        /// </summary>
        public DateTime SettingsDateTime
        {
            get { return _settingsDateTime; }
            set
            {
                if (_settingsDateTime != value)
                {
                    _settingsDateTime = value;
                    NotifyChange(() => SettingsDateTime);
                }
            }
        }
        string _settingsDate;
        /// <summary>
        /// Compared by string value, so assigning equal text raises nothing.
        /// </summary>
        public string SettingsDate
        {
            get { return _settingsDate; }
            set
            {
                if (_settingsDate != value)
                {
                    _settingsDate = value;
                    NotifyChange(() => SettingsDate);
                }
            }
        }

        DatePart _settingsDatePart;
        /// <summary>
        /// Plain notifying setter. Not tied to SettingsDate here.
        /// </summary>
        public DatePart SettingsDatePart
        {
            get { return _settingsDatePart; }
            set
            {
                if (_settingsDatePart != value)
                {
                    _settingsDatePart = value;
                    NotifyChange(() => SettingsDatePart);
                }
            }
        }

        int _etsStimCountdown;
        /// <summary>
        /// Plain notifying integer, separate from EtsStimTime.
        /// </summary>
        public int EtsStimCountdown
        {
            get { return _etsStimCountdown; }
            set
            {
                if (_etsStimCountdown != value)
                {
                    _etsStimCountdown = value;
                    NotifyChange(() => EtsStimCountdown);
                }
            }
        }

        public string SettingValueString
        {
            get
            {
                // Turns the raw number into a value for the current Setting. A null result means
                // no mapping.
                var value = DeviceHelper.GetSettingValueToObject(Setting, SettingValue);
                // Shows the decoded value with the raw number in brackets, for example "High ( 3
                // )". When the helper finds no mapping, only the raw number is shown.
                return value != null ? string.Format("{0} ( {1} )", value, SettingValue) : SettingValue.ToString();
            }
        }

        bool _arrow1Flashing;
        /// <summary>
        /// Reset clears both arrow flags.
        /// </summary>
        public bool Arrow1Flashing
        {
            get { return _arrow1Flashing; }
            set
            {
                if (_arrow1Flashing != value)
                {
                    _arrow1Flashing = value;
                    NotifyChange(() => Arrow1Flashing);
                }
            }
        }

        bool _arrow2Flashing;
        /// <summary>
        /// Same rules as Arrow1Flashing.
        /// </summary>
        public bool Arrow2Flashing
        {
            get { return _arrow2Flashing; }
            set
            {
                if (_arrow2Flashing != value)
                {
                    _arrow2Flashing = value;
                    NotifyChange(() => Arrow2Flashing);
                }
            }
        }

        Warning _warning;
        /// <summary>
        /// Plain notifying setter. WarningDetails is stored separately and is not checked against
        /// it.
        /// </summary>
        public Warning Warning
        {
            get { return _warning; }
            set
            {
                if (_warning != value)
                {
                    _warning = value;
                    NotifyChange(() => Warning);
                }
            }
        }

        int _warningDetails;
        /// <summary>
        /// Raw number with no decoding in this class.
        /// </summary>
        public int WarningDetails
        {
            get { return _warningDetails; }
            set
            {
                if (_warningDetails != value)
                {
                    _warningDetails = value;
                    NotifyChange(() => WarningDetails);
                }
            }
        }

        int _settingNumber;
        /// <summary>
        /// Plain notifying setter. Nothing here reads it.
        /// </summary>
        public int SettingNumber
        {
            get { return _settingNumber; }
            set
            {
                if (_settingNumber != value)
                {
                    _settingNumber = value;
                    NotifyChange(() => SettingNumber);
                }
            }
        }

        PhaseType _settingsPhaseType;
        /// <summary>
        /// Plain notifying setter. No link to CurrentPhaseType.
        /// </summary>
        public PhaseType SettingsPhaseType
        {
            get { return _settingsPhaseType; }
            set
            {
                if (_settingsPhaseType != value)
                {
                    _settingsPhaseType = value;
                    NotifyChange(() => SettingsPhaseType);
                }
            }
        }

        public object Emg2
        {
            // The result is either the OnOff value Off or the channel-2 filter value. Consumers
            // must handle both enum types.
            get { return Channel2State == OnOff.Off ? OnOff.Off : Filter2; }
        }

        double _stimLimit;
        /// <summary>
        /// Plain notifying double. Reset leaves it unchanged.
        /// </summary>
        public double StimLimit
        {
            get { return _stimLimit; }
            set
            {
                if (_stimLimit != value)
                {
                    _stimLimit = value;
                    NotifyChange(() => StimLimit);
                }
            }
        }

        byte _bargraphAveraging;
        /// <summary>
        /// Reset puts it back to 0. The Type setter also notifies it.
        /// </summary>
        public byte BargraphAveraging
        {
            get { return _bargraphAveraging; }
            set
            {
                if (_bargraphAveraging != value)
                {
                    _bargraphAveraging = value;
                    NotifyChange(() => BargraphAveraging);
                }
            }
        }

        bool _isPressureModeOnChannelA;
        public bool IsPressureModeOnChannelA
        {
            get { return _isPressureModeOnChannelA; }
            set
            {
                if (_isPressureModeOnChannelA != value)
                {
                    _isPressureModeOnChannelA = value;
                    NotifyChange(() => IsPressureModeOnChannelA);
                    // Both Simplex Pro flags read this value, so both are re-notified. Type
                    // changes notify them too, because they also read IsSimplexPro.
                    NotifyChange(() => IsPressureModeOfSimplexProOnChannelA);
                    NotifyChange(() => IsPressureModeOfSimplexProOnChannelB);
                }
            }
        }

        bool _isPumpActive;
        /// <summary>
        /// This flag and the PumpActivity event are separate. Setting it raises only a property
        /// change, and Reset clears it.
        /// </summary>
        public bool IsPumpActive
        {
            get { return _isPumpActive; }
            set
            {
                if (_isPumpActive != value)
                {
                    _isPumpActive = value;
                    NotifyChange(() => IsPumpActive);
                }
            }
        }

        /// <summary>
        /// For example, a Simplex Pro with pressure mode on channel A gives true here and false for
        /// channel B. Any other type gives false for both.
        /// </summary>
        public bool IsPressureModeOfSimplexProOnChannelA { get { return IsSimplexPro && IsPressureModeOnChannelA; } }
        /// <summary>
        /// Channel B is in pressure mode exactly when channel A is not, and only on a two-channel
        /// Simplex Pro.
        /// </summary>
        public bool IsPressureModeOfSimplexProOnChannelB { get { return IsSimplexPro && !IsPressureModeOnChannelA && HasTwoChannels; } }
        #endregion Properties

        #region Action Invocation

        /// <summary>
        /// Starts at 16. Reset restores the same value.
        /// </summary>
        int _emgPerSecond = 16;
        /// <summary>
        /// Plain notifying setter. Nothing in this class uses the rate to time anything.
        /// </summary>
        public int EmgPerSecond
        {
            get { return _emgPerSecond; }
            set
            {
                if (_emgPerSecond != value)
                {
                    _emgPerSecond = value;
                    NotifyChange(() => EmgPerSecond);
                }
            }
        }

        bool _channel1Active;
        /// <summary>
        /// The channel activity flags all start and reset to false.
        /// </summary>
        public bool Channel1Active
        {
            get { return _channel1Active; }
            set
            {
                if (_channel1Active != value)
                {
                    _channel1Active = value;
                    NotifyChange(() => Channel1Active);
                }
            }
        }

        bool _channel2Active;
        /// <summary>
        /// Same rules as Channel1Active.
        /// </summary>
        public bool Channel2Active
        {
            get { return _channel2Active; }
            set
            {
                if (_channel2Active != value)
                {
                    _channel2Active = value;
                    NotifyChange(() => Channel2Active);
                }
            }
        }

        bool _channel3Active;
        /// <summary>
        /// Same rules as Channel1Active.
        /// </summary>
        public bool Channel3Active
        {
            get { return _channel3Active; }
            set
            {
                if (_channel3Active != value)
                {
                    _channel3Active = value;
                    NotifyChange(() => Channel3Active);
                }
            }
        }

        bool _channel4Active;
        /// <summary>
        /// Same rules as Channel1Active.
        /// </summary>
        public bool Channel4Active
        {
            get { return _channel4Active; }
            set
            {
                if (_channel4Active != value)
                {
                    _channel4Active = value;
                    NotifyChange(() => Channel4Active);
                }
            }
        }

        /// <summary>
        /// The Invoke methods below raise these events by queuing each call onto the UI thread, so
        /// handlers never run on the caller's thread.
        /// </summary>
        public event Action<DateTime, bool, byte[]> PacketReceived;
        public event Action<DateTime, double, double> EmgReceived;
        public event Action<DateTime, double, double, double, double> StimReceived;
        public event Action<string> DebugReceived;
        public event Action<bool> PumpActivity;

        /// <summary>
        /// Copies the slice of the incoming buffer before queuing to the UI thread. The handler
        /// runs later, and the caller may refill or reuse its buffer in the meantime. Subscribers
        /// get a fresh array of exactly length bytes.
        /// </summary>
        public void InvokePacketReceived(DateTime time, bool parityOk, byte[] buffer, int offset, int length)
        {
            // When nobody is subscribed, the method returns without copying or queuing.
            if (PacketReceived != null)
            {
                var newBuffer = new byte[length];
                // Array.Copy throws if offset plus length runs past the end of buffer. That
                // exception reaches the caller before anything is queued.
                Array.Copy(buffer, offset, newBuffer, 0, length);
                Execute.OnUIThread(() =>
                    {
                        // Checks the event again on the UI thread because a subscriber may have
                        // detached between queuing and running. Without this check the call could
                        // hit a null delegate.
                        if (PacketReceived != null)
                            PacketReceived(time, parityOk, newBuffer);
                    });
            }
        }
        /// <summary>
        /// The values are captured by value in the closure, so unlike InvokePacketReceived no copy
        /// is needed.
        /// </summary>
        public void InvokeEmgReceived(DateTime time, double channel1, double channel2)
        {
            if (EmgReceived != null)
                Execute.OnUIThread(() =>
                {
                    if (EmgReceived != null)
                        EmgReceived(time, channel1, channel2);
                });
        }
        /// <summary>
        /// Same pattern as InvokeEmgReceived, with one value per stim channel.
        /// </summary>
        public void InvokeStimReceived(DateTime time, double channel1, double channel2, double channel3, double channel4)
        {
            if (StimReceived != null)
                Execute.OnUIThread(() =>
                {
                    if (StimReceived != null)
                        StimReceived(time, channel1, channel2, channel3, channel4);
                });
        }
        public void InvokeDebug(string message)
        {
            // The handler list is captured once here. Unlike the other invoke methods, a
            // subscriber that detaches after queuing is still called with this message.
            var handler = DebugReceived;
            if (handler != null)
                Execute.OnUIThread(() => handler(message));
        }
        /// <summary>
        /// Same double null check as the EMG and stim events.
        /// </summary>
        public void InvokePumpActivity(bool isActive)
        {
            if (PumpActivity != null)
                Execute.OnUIThread(() =>
                {
                    if (PumpActivity != null)
                        PumpActivity(isActive);
                });
        }
        #endregion Action Invocation


        #region Statistics
        /// <summary>
        /// Guards each swap of StatisticsCollector in this class. The property getter itself reads
        /// without this lock.
        /// </summary>
        object dailyLocker = new object();

        /// <summary>
        /// Private setter. In this class, only the download methods and CancelDownload assign it.
        /// </summary>
        public StatisticsCollector StatisticsCollector { get; private set; }

        /// <summary>
        /// Replaces the current collector under the lock, so a report download and a session
        /// download never run side by side. The returned disposer cancels the download by setting
        /// the collector to Inactive.
        /// </summary>
        public IDisposable DownloadReport(Action<Dictionary<DateTime, DailyEntry>> callback, Action<int> progressCallback)
        {
            // The collector is built outside the lock. Only the swap is guarded.
            var collector = StatisticsCollector.ForReport(callback, progressCallback);
            lock (dailyLocker)
            {
                StatisticsCollector = collector;
            }
            // Disposing this cancels only its own download, not a newer one started since.
            return new Disposer(() => CancelDownload(collector));
        }

        public IDisposable DownloadSession(Action<DailyEntry> callback)
        {
            // Same flow as DownloadReport, with only a completion callback and no progress
            // callback.
            var collector = StatisticsCollector.ForSession(callback);
            lock (dailyLocker)
            {
                StatisticsCollector = collector;
            }
            // Captures this collector, so a later download is not cancelled by disposing this one.
            return new Disposer(() => CancelDownload(collector));
        }

        /// <summary>
        /// Takes the same lock as the download starters, so a cancel can't interleave with a new
        /// collector being installed.
        /// </summary>
        private void CancelDownload(StatisticsCollector collector)
        {
            // If a newer download has already replaced the collector, the reference test fails and
            // nothing changes.
            lock(dailyLocker)
                if (StatisticsCollector == collector)
                    StatisticsCollector = StatisticsCollector.Inactive;
        }

        public void InvokeReportProgress(int progress)
        {
            // Reads the field into a local once, so clearing it on another thread can't leave a
            // null delegate inside the queued call.
            var callback = progressCallback;
            if (callback != null)
                Execute.OnUIThread(() => callback(progress));
        }

        /// <summary>
        /// Read by InvokeReportProgress and cleared, together with completeCallback, by
        /// InvokeReportComplete.
        /// </summary>
        Action<int> progressCallback;
        Action<Dictionary<DateTime, DailyEntry>> completeCallback;

        /// <summary>
        /// Clears both callbacks before dispatching, so a second completion does not call the
        /// consumer again. Progress reports that arrive later are dropped.
        /// </summary>
        public void InvokeReportComplete(Dictionary<DateTime, DailyEntry> entries)
        {
            // Takes a local copy first, so clearing the field on the next line does not affect the
            // queued call.
            var callback = completeCallback;
            progressCallback = null;
            completeCallback = null;
            if (callback != null)
                Execute.OnUIThread(() => callback(entries));
        }
        #endregion Statistics


        #region UI Cruft

        /// <summary>
        /// Handed to the protocol on each Initialize and ReadPacket call, so it must be set before
        /// Connected runs.
        /// </summary>
        public IConnection Connection { get; set; }

        /// <summary>
        /// LastSeen moves with each successful ReadPacket, LastConnected only with Connected. Both
        /// use local time.
        /// </summary>
        public DateTime LastSeen { get; set; }
        public DateTime LastConnected { get; set; }
        /// <summary>
        /// Plain reference. Nothing in this class starts or joins it.
        /// </summary>
        public Thread Thread { get; set; }

        /// <summary>
        /// Derived from UsedAs, whose setter raises notifications for both flags.
        /// </summary>
        public bool IsPrimary { get { return UsedAs == DeviceUsedAs.Primary; } }
        /// <summary>
        /// When UsedAs is neither Primary nor Secondary, both flags are false.
        /// </summary>
        public bool IsSecondary { get { return UsedAs == DeviceUsedAs.Secondary; } }

        /// <summary>
        /// These flags can only be set from this class or a subclass.
        /// </summary>
        public bool IsBluetooth { get; protected set; }
        public bool IsConnectable { get; protected set; }
        /// <summary>
        /// Plain settable flag with no notification.
        /// </summary>
        public bool ShouldDisconnect { get; set; }

        /// <summary>
        /// Settable only from this class or a subclass, and it raises no notification.
        /// </summary>
        public string Icon { get; protected set; }

        bool _isComportInUse;
        /// <summary>
        /// Plain notifying flag.
        /// </summary>
        public bool IsComportInUse
        {
            get { return _isComportInUse; }
            set
            {
                if (_isComportInUse != value)
                {
                    _isComportInUse = value;
                    NotifyChange(() => IsComportInUse);
                }
            }
        }

        DeviceUsedAs _usedAs;
        public DeviceUsedAs UsedAs
        {
            get { return _usedAs; }
            set
            {
                if (_usedAs != value)
                {
                    _usedAs = value;
                    NotifyChange(() => UsedAs);
                    NotifyChange(() => IsPrimary);
                    NotifyChange(() => IsSecondary);
                }
            }
        }

        string _id;
        /// <summary>
        /// Compared as a string, so assigning equal text skips both the hook and the notification.
        /// </summary>
        public string Id
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    // Subclass hook. It runs before the Id notification, so observers see state
                    // that was updated by the hook.
                    IdChanged();
                    NotifyChange(() => Id);
                }
            }
        }

        string _pin;
        /// <summary>
        /// Pin, IsPinRequired and PinPreview are plain notifying properties. No member here checks
        /// one against another.
        /// </summary>
        public string Pin
        {
            get { return _pin; }
            set
            {
                if (_pin != value)
                {
                    _pin = value;
                    NotifyChange(() => Pin);
                }
            }
        }

        bool _isPinRequired;
        public bool IsPinRequired
        {
            get { return _isPinRequired; }
            set
            {
                if (_isPinRequired != value)
                {
                    _isPinRequired = value;
                    NotifyChange(() => IsPinRequired);
                }
            }
        }

        string _pinPreview;
        public string PinPreview
        {
            get { return _pinPreview; }
            set
            {
                if (_pinPreview != value)
                {
                    _pinPreview = value;
                    NotifyChange(() => PinPreview);
                }
            }
        }

        bool _isConnecting;
        /// <summary>
        /// Plain notifying flag, separate from State.
        /// </summary>
        public bool IsConnecting
        {
            get { return _isConnecting; }
            set
            {
                if (_isConnecting != value)
                {
                    _isConnecting = value;
                    NotifyChange(() => IsConnecting);
                }
            }
        }

        string _connectionStatus;
        /// <summary>
        /// Free text. No member here derives it from State.
        /// </summary>
        public string ConnectionStatus
        {
            get { return _connectionStatus; }
            set
            {
                if (_connectionStatus != value)
                {
                    _connectionStatus = value;
                    NotifyChange(() => ConnectionStatus);
                }
            }
        }

        /// <summary>
        /// Returns null here. Subclasses may override it.
        /// </summary>
        public virtual string Description { get { return null; } }

        /// <summary>
        /// Every connection starts on ProtocolV4. The protocol must be switched before Initialize,
        /// so that initialization runs against the protocol that is current.
        /// </summary>
        public virtual void Connected()
        {
            // Taken before protocol setup, so it records the attempt even if Initialize throws.
            LastConnected = DateTime.Now;
            SwitchProtocol(new Protocols.ProtocolV4());
            // Initialize receives both the device and its connection, and runs on the caller's
            // thread.
            Protocol.Initialize(this, Connection);
        }

        public virtual void ReadPacket()
        {
            // LastSeen is updated only after a read that returns normally. A read that throws
            // leaves the previous time in place.
            Protocol.ReadPacket(this, Connection);
            LastSeen = DateTime.Now;
        }

        /// <summary>
        /// Does nothing here. Subclasses may override it.
        /// </summary>
        public virtual void ResetConnection()
        {

        }

        /// <summary>
        /// Empty here. The Id setter calls it on each real change.
        /// </summary>
        protected virtual void IdChanged()
        {
        }

        #endregion

        #region Internal Events

        /// <summary>
        /// Raised only through the Trigger methods below, which queue each call onto the UI thread.
        /// </summary>
        public event VitalStimSessionHandler OnVitalStimSession;
        public event DeNovoSessionHandler OnDeNovoSession;

        /// <summary>
        /// Raised on the UI thread. The delegate is checked again there, because a subscriber may
        /// have detached in the meantime.
        /// </summary>
        public void TriggerVitalStimSession(int index, int total, string clinicName, Packet190v1.PatientData patient, Packet190v1.SessionStatistics session)
        {
            if (OnVitalStimSession != null)
                Execute.OnUIThread(() =>
                {
                    if (OnVitalStimSession != null)
                        OnVitalStimSession(index, total, clinicName, patient, session);
                });
        }

        /// <summary>
        /// Same double null check as TriggerVitalStimSession, without the clinic name.
        /// </summary>
        public void TriggerDeNovoSession(int index, int total, Packet191v1.PatientData patient, Packet191v1.SessionStatistics session)
        {
            if (OnDeNovoSession != null)
                Execute.OnUIThread(() =>
                {
                    if (OnDeNovoSession != null)
                        OnDeNovoSession(index, total, patient, session);
                });
        }
        #endregion

        /// <summary>
        /// Returns the object to its disconnected defaults. The reported-info fields are cleared
        /// before Type is set, so the notifications from the Type setter already see the fallback
        /// values.
        /// </summary>
        public void Reset(DeviceState state, DeviceType type = DeviceType.NoDevice)
        {
            // State goes first, so its connection notifications fire before the other fields are
            // cleared.
            State = state;
            IsStarted = false;
            // Channel 2 is switched on, not off. With a one-channel type, IsChannel2On still stays
            // false.
            Channel2State = OnOff.On;

            _name = null;
            _version = null;
            _emgChannels = null;
            _stimChannels = null;
            _supportsDeviceControlled = null;
            _supportsHomeReport = null;
            Type = type;
            // Unknown drives the DeviceHelper mode lookups, and its setter refreshes the mode
            // names.
            ClinicalMode = ClinicalMode.Unknown;
            // Because _version was just cleared, this value now shows through the getter. With the
            // default NoDevice type, Name still shows no suffix.
            FirmwareVersion = "1.0";
            Channel1 = 0;
            Channel2 = 0;
            Threshold1 = 0;
            Threshold2 = 0;
            Stim1 = 0;
            Stim2 = 0;
            Stim3 = 0;
            Stim4 = 0;
            Arrow1Flashing = false;
            Arrow2Flashing = false;
            TotalPackets = 0;
            ErrorPackets = 0;
            // This restarts the counter that is kept while the device type is not yet known from a
            // packet. DeviceTypeFromPacket is cleared in the same step.
            DeviceTypeCounter = 10;
            DeviceTypeFromPacket = false;
            // Matches the field's initial value of 16 EMG readings per second.
            EmgPerSecond = 16;
            // The channel activity flags all go back to false.
            Channel1Active = false;
            Channel2Active = false;
            Channel3Active = false;
            Channel4Active = false;
            // Status fields go back to their neutral values: Disconnected, None and null.
            RemoteSwitch = RemoteSwitchStatus.Disconnected;
            CriticalError = CriticalError.None;
            StimFErrors = null;
            BargraphAveraging = 0;
            IsPressureModeOnChannelA = false;
            IsPumpActive = false;
            // TypeId is cleared last.
            TypeId = null;
        }

        /// <summary>
        /// Keeps State consistent with the mode. The report menus and any unlisted mode count as
        /// EMG.
        /// </summary>
        public void SetMode(DeviceMode mode)
        {
            // Mode is set before State, so Mode observers see the new mode before the state
            // change.
            Mode = mode;
            switch (mode)
            {
                case DeviceMode.Emg:
                case DeviceMode.HomeReportMenu:
                case DeviceMode.SessionReportMenu:
                    State = DeviceState.Emg;
                    break;
                case DeviceMode.Stim:
                case DeviceMode.StimProg:
                case DeviceMode.StimPhase:
                    State = DeviceState.Stim;
                    break;
                case DeviceMode.Ets:
                case DeviceMode.EtsPhase:
                    State = DeviceState.Ets;
                    break;
                default:
                    State = DeviceState.Emg;
                    break;
            }
        }

        /// <summary>
        /// Connected installs a fresh ProtocolV4 here on each connection, so protocol state from an
        /// earlier connection is not carried over.
        /// </summary>
        public Protocol Protocol { get; private set; }
        /// <summary>
        /// Replacing the protocol is only done through this method, and it raises a notification so
        /// bindings follow the change.
        /// </summary>
        public void SwitchProtocol(Protocol protocol)
        {
            Protocol = protocol;
            // Raised even when the same instance is passed again, because no equality check is
            // made.
            NotifyChange(() => Protocol);
        }
    }
}
