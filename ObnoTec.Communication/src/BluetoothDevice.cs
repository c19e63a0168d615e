/*
 * Models a discovered Bluetooth device on top of BaseDevice. The advertised name goes through
 * Helper.ParseName, which splits it into Name, Id and DeviceType. Connect hands the device and its
 * address to Helper.Connect, which reads and updates Retries and Reason while it retries and
 * exchanges the pin. Reset clears that retry state. IsInRange and PinPreview raise a change
 * notification only when the value actually differs, so repeated scans that set the same value
 * stay silent.
 */
using InTheHand.Net;

namespace ObnoTec.Communication
{
    public class BluetoothDevice : BaseDevice, IBluetoothDevice
    {
        /// <summary>
        /// False when ParseName blanked the name because it equalled the device address.
        /// </summary>
        public bool HasName => !string.IsNullOrEmpty(Name);

        private bool _isInRange;
        private string _pinPreview;
        private readonly BluetoothAddress address;

        public bool IsInRange
        {
            get { return _isInRange; }
            set
            {
                if (_isInRange != value)
                {
                    _isInRange = value;
                    NotifyChange(() => IsInRange);
                }
            }
        }

        public long Address { get { return address.ToInt64(); } }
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
        public int Retries { get; set; }
        public string Reason { get; set; }

        public BluetoothDevice(string name, long address)
            : base(DeviceKind.Bluetooth)
        {
            // Assigned before SetName, because ParseName compares the name against this address.
            this.address = new BluetoothAddress(address);
            SetName(name);
        }

        public void SetName(string name)
        {
            var idNameType = Helper.ParseName(address, name);
            Id = idNameType.Id;
            Name = idNameType.Name;
            DeviceType = idNameType.DeviceType;
        }

        public string GetName()
        {
            // Example: advertised "Myo2Pro-ab12" parses to Name "MyoPlus2Pro" and Id "AB12", so
            // this returns "MyoPlus2Pro-AB12".
            if (!HasName) return Name;
            return Name + "-" + Id;
        }

        public override IConnection Connect()
        {
            return Helper.Connect(this, address);
        }

        public override void Reset()
        {
            // With Retries at zero and Reason null, the next Connect shows plain "[Connecting]"
            // with no reason prefix.
            Retries = 0;
            Reason = null;
        }
    }
}
