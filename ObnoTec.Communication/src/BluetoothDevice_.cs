/*
 * Bluetooth device model built on Device rather than BaseDevice. The constructor marks it
 * connectable and Bluetooth and gives it the "btIcon" icon. Name parsing and connecting go through
 * the same Helper.ParseName and Helper.Connect path as BluetoothDevice, and ResetConnection clears
 * the same retry state. It also carries the Aborted flag that Helper.Connect polls during the pin
 * loop, and IsPinInvalid for the UI. Description is built from Id, and IdChanged re-raises it so
 * bound views refresh whenever the Id changes.
 */
using System;
using System.Net.Sockets;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.ComponentModel;

namespace ObnoTec.Communication
{
    public class BluetoothDevice_ : Device, IBluetoothDevice
    {
        private string _bluetoothName;
        private bool _isInRange;
        private bool _isPinInvalid;
        private readonly BluetoothAddress address = null;

        public long Address { get { return address.ToInt64(); } }

        public string BluetoothName
        {
            get { return _bluetoothName; }
            set
            {
                if (_bluetoothName != value)
                {
                    _bluetoothName = value;
                    NotifyChange(() => BluetoothName);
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
        /// Strips colons from BluetoothName and compares the result with address.ToString(). Any
        /// difference counts as having a name.
        /// </summary>
        public bool HasName => BluetoothName.Replace(":", "") != address.ToString();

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

        /// <summary>
        /// Computed from Id, so its change notification comes from IdChanged and not from a backing
        /// field.
        /// </summary>
        public override string Description { get { return "[DeviceId]: " + Id; } }
        public int Retries { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Set by a caller to cancel an attempt in progress. Helper.Connect clears it at the start
        /// of each attempt and checks it every 500 ms while sending the pin.
        /// </summary>
        public bool Aborted { get; set; }

        public BluetoothDevice_(string name, long address)
        {
            IsConnectable = true;
            IsBluetooth = true;
            Icon = "btIcon";
            // Must precede SetName, because ParseName needs the address to detect a name that is
            // only the address.
            this.address = new BluetoothAddress(address);
            SetName(name);
        }

        public void SetName(string name)
        {
            var idNameType = Helper.ParseName(address, name);
            Id = idNameType.Id;
            BluetoothName = idNameType.Name;
            Type = idNameType.DeviceType;
        }

        public string GetName()
        {
            if (!HasName) return BluetoothName;
            return BluetoothName + "-" + Id;
        }

        public override IConnection Connect()
        {
            return Helper.Connect(this, address);
        }

        public override void ResetConnection()
        {
            Retries = 0;
            Reason = null;
        }

        protected override void IdChanged()
        {
            NotifyChange(() => Description);
        }
    }
}
