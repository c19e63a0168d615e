/*
 * Holds the observable state of one connectable unit for bindings: identity, pin, type and
 * connection flags. Setters backed by fields compare the incoming value with the stored one before
 * they store it and notify. Setters whose value feeds a computed property (DisplayName,
 * DisplayNameNotEmpty, DeviceTypeIdNotEmpty) also announce that property, because computed
 * properties have no setter of their own to raise it. Kind is fixed by the subclass through the
 * protected constructor, and opening a transport is left to each subclass's Connect.
 */
using System;
using System.ComponentModel;

namespace ObnoTec.Communication
{
    /// <summary>
    /// Base for every connectable unit; each property setter raises change notifications only when
    /// the value actually differs, so bindings are not refreshed by repeated assignments.
    /// </summary>
    public abstract class BaseDevice : NotifyPropertyChanged, IDevice
    {
        /// <summary>
        /// Each backing field is read and written only through its matching property, so every
        /// change passes through that property's comparison and notification.
        /// </summary>
        private string _id;
        private string _name;
        private string _pin;
        private bool _isConnecting;
        private bool _isConnected;
        private DeviceType _deviceType;
        private bool _isPinRequired;
        private bool _isPinInvalid;
        private string _connectionStatus;
        private string _deviceTypeId;

        /// <summary>
        /// Each kind of device opens its own transport and returns the live connection; callers own
        /// the returned object and must dispose it.
        /// </summary>
        public abstract IConnection Connect();

        /// <summary>
        /// Assigned once in the constructor and never announced, so bindings read it as constant
        /// for the object's lifetime.
        /// </summary>
        public DeviceKind Kind { get; private set; }

        public string Id
        {
            get { return _id; }
            set
            {
                // String == compares by value, so assigning an equal string is ignored, but null
                // and the empty string count as different and switching between them does notify.
                if (_id != value)
                {
                    _id = value;
                    NotifyChange(() => Id);
                }
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    NotifyChange(() => Name);
                    // DisplayName shows Name only while DeviceType is Unknown, yet both derived
                    // properties are announced on every name change whatever the type.
                    NotifyChange(() => DisplayName);
                    NotifyChange(() => DisplayNameNotEmpty);
                }
            }
        }

        public virtual string DisplayName
        {
            // With DeviceType Unknown and Name "A", the result is "A"; with any known type the
            // name comes from DeviceTypeUtility and Name is ignored.
            get { return DeviceType == DeviceType.Unknown ? Name : DeviceTypeUtility.GetDeviceName(DeviceType); }
        }

        public bool DisplayNameNotEmpty
        {
            // False when DisplayName is null, empty or only whitespace, so a known type whose
            // utility name is blank also yields false.
            get { return !string.IsNullOrWhiteSpace(DisplayName); }
        }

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

        public DeviceType DeviceType
        {
            get { return _deviceType; }
            set
            {
                if (_deviceType != value)
                {
                    _deviceType = value;
                    NotifyChange(() => DeviceType);
                    // A type change can switch DisplayName between Name and the type-derived name,
                    // so both dependent properties must be re-announced here.
                    NotifyChange(() => DisplayName);
                    NotifyChange(() => DisplayNameNotEmpty);
                }
            }
        }

        public string DeviceTypeId
        {
            get { return _deviceTypeId; }
            set
            {
                if (_deviceTypeId != value)
                {
                    _deviceTypeId = value;
                    NotifyChange(() => DeviceTypeId);
                    // DeviceTypeIdNotEmpty depends only on DeviceTypeId, so this setter is the
                    // only place it needs announcing.
                    NotifyChange(() => DeviceTypeIdNotEmpty);
                }
            }
        }

        public bool DeviceTypeIdNotEmpty
        {
            get { return !string.IsNullOrWhiteSpace(DeviceTypeId); }
        }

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

        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    NotifyChange(() => IsConnected);
                }
            }
        }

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

        public bool IsPinInvalid
        {
            get { return _isPinInvalid; }
            set
            {
                if (_isPinInvalid != value)
                {
                    _isPinInvalid = value;
                    NotifyChange(() => IsPinInvalid);
                }
            }
        }

        /// <summary>
        /// LastSeen, LastConnected and Aborted are plain properties and raise no change
        /// notification.
        /// </summary>
        public DateTime LastSeen { get; set; }
        public DateTime LastConnected { get; set; }
        public bool Aborted { get; set; }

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
        /// Protected, so only subclasses can create instances, and each one must supply its kind
        /// here.
        /// </summary>
        protected BaseDevice(DeviceKind kind)
        {
            Kind = kind;
        }

        /// <summary>
        /// Does nothing by default; subclasses that track retry state override it to clear that
        /// state.
        /// </summary>
        public virtual void Reset()
        {

        }
    }
}
