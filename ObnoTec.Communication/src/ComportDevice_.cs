/*
 * Serial port device built on Device. It stores the port name separately in Comport and marks the
 * device neither connectable nor pin-protected, with the "usbIcon" icon. Connect opens that port
 * at the static BaudRate with 2000 ms read and 1000 ms write timeouts and returns a ComportReader.
 * Any failure from Open reaches the caller.
 */
using System;
using System.IO.Ports;

namespace ObnoTec.Communication
{
    public class ComportDevice_ : Device
    {
        public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(1);

        public static int BaudRate = 9600;
        public string Comport { get; private set; }
        /// <summary>
        /// Example: Comport "COM3" gives "[Port]: COM3".
        /// </summary>
        public override string Description { get { return "[Port]: " + Comport; } }

        public ComportDevice_(string comport)
        {
            IsConnectable = false;
            Comport = comport;
            IsPinRequired = false;
            Icon = "usbIcon";
        }

        public override IConnection Connect()
        {
            var serialPort = new SerialPort(Comport, BaudRate)
            {
                ReadTimeout = (int)ReadTimeout.TotalMilliseconds,
                WriteTimeout = (int)WriteTimeout.TotalMilliseconds,
            };
            serialPort.Open();
            return new ComportReader(serialPort);
        }
    }
}
