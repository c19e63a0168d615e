// Stand-in for 32feet.NET (InTheHand.Net), which no package registry here serves: only the members
// the communication library calls. There is no radio either: the devices in range are the
// stand-in devices named in a setting (see StandInDevice.cs).
using System;
using System.Linq;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly long address;

        public BluetoothAddress(long address)
        {
            this.address = address;
        }

        public long ToInt64() => address;

        /// <summary>
        /// Twelve hex digits; format "C" puts colons between the bytes.
        /// </summary>
        public string ToString(string format)
        {
            var hex = address.ToString("X12");
            return format == "C" ? string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(2 * i, 2))) : hex;
        }

        public override string ToString() => ToString(null);
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
        }

        public BluetoothAddress Address { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public static class BluetoothRadio
    {
        public static bool IsSupported => Environment.GetEnvironmentVariable(StandInDevice.Setting) != null;
    }

    public static class BluetoothSecurity
    {
        public static bool PairRequest(BluetoothAddress device, string pin) => StandInDevice.Find(device) != null;
    }

    public enum DeviceClass
    {
        Health = 0x900,
    }

    public class ClassOfDevice
    {
        public ClassOfDevice(DeviceClass device)
        {
            Device = device;
        }

        public DeviceClass Device { get; }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(string name, BluetoothAddress address)
        {
            DeviceName = name;
            DeviceAddress = address;
        }

        public string DeviceName { get; }
        public BluetoothAddress DeviceAddress { get; }
        public ClassOfDevice ClassOfDevice { get; } = new ClassOfDevice(DeviceClass.Health);
    }

    public class BluetoothClient : IDisposable
    {
        public Socket Client { get; } = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        public BluetoothDeviceInfo[] DiscoverDevicesInRange()
        {
            return StandInDevice.All().Select(d => new BluetoothDeviceInfo(d.Name, new BluetoothAddress(d.Address))).ToArray();
        }

        /// <summary>
        /// A device that is not in range does not answer: the attempt times out.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            var device = StandInDevice.Find(remoteEP.Address) ?? throw new SocketException((int)SocketError.TimedOut);
            device.Accept(Client);
        }

        public NetworkStream GetStream() => new NetworkStream(Client, true);

        public void Dispose() => Client.Dispose();
    }
}
