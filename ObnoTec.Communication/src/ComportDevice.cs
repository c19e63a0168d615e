/*
 * Serial port device on top of BaseDevice, where Name is the port name. Connect opens a SerialPort
 * at the shared BaudRate, with a 2000 ms read and 1000 ms write timeout, and wraps it in a
 * ComportReader. If SerialPort.Open fails, the exception propagates to the caller. IsInUse raises
 * a change notification only when its value changes.
 */
using System;
using System.IO.Ports;

namespace ObnoTec.Communication
{
    public class ComportDevice : BaseDevice
    {
        public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(1);
        private bool _isInUse;

        /// <summary>
        /// Static and mutable, so changing it affects every later Connect on every instance.
        /// </summary>
        public static int BaudRate = 9600;

        public bool IsInUse
        {
            get { return _isInUse; }
            set
            {
                if (_isInUse != value)
                {
                    _isInUse = value;
                    NotifyChange(() => IsInUse);
                }
            }
        }

        public bool IsBluetooth { get; private set; }

        public ComportDevice(string name, bool isBluetooth)
            : base(DeviceKind.Comport)
        {
            Name = name;
            IsBluetooth = isBluetooth;
        }

        public override IConnection Connect()
        {
            // TotalMilliseconds is cast to int: 2 s becomes 2000 and 1 s becomes 1000.
            var serialPort = new SerialPort(Name, BaudRate)
            {
                ReadTimeout = (int)ReadTimeout.TotalMilliseconds,
                WriteTimeout = (int)WriteTimeout.TotalMilliseconds,
            };
            serialPort.Open();
            return new ComportReader(serialPort);
        }
    }
}
