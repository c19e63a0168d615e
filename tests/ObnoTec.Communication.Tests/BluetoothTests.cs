/*
 * Tests Bluetooth connecting, PIN handling, timeouts, name parsing and the device manager against
 * devices listed in an environment variable. xUnit makes a new instance for each test, so the
 * constructor sets the variable before every test and Dispose clears it after. The list entry
 * gives an advertised name, an address, a PIN and a recorded packet stream whose EMG values 123
 * and 45 come out as 12.3 and 4.5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;
using Xunit;
using static ObnoTec.Communication.Tests.Packets;

namespace ObnoTec.Communication.Tests
{
    public class BluetoothTests : IDisposable
    {
        internal const string Setting = "BLUETOOTH_STANDIN_DEVICES";
        /// <summary>
        /// Written with the same hex digits as the address in the listed entry.
        /// </summary>
        private const long Address = 0x00112233AABB;

        public BluetoothTests()
        {
            var recording = Recording(Info(DeviceType.MyoPlus2Pro, "MP2"), Emg(123, 45));
            Environment.SetEnvironmentVariable(Setting, $"MyoPro_v2-ab12,00112233AABB,1234,{recording}");
        }

        public void Dispose() => Environment.SetEnvironmentVariable(Setting, null);

        /// <summary>
        /// Records every device the manager syncs, for both device classes.
        /// </summary>
        private class Service : IDeviceService
        {
            public List<object> Synced { get; } = new List<object>();
            public void Sync(BluetoothDevice device) => Synced.Add(device);
            public void Sync(BluetoothDevice_ device) => Synced.Add(device);
        }

        [Fact]
        public void RightPinConnectsAndPacketsAreDecoded()
        {
            var bluetooth = new BluetoothDevice("MyoPro_v2-ab12", Address) { Pin = "1234" };
            var device = new Device { Connection = bluetooth.Connect() };
            device.Connected();
            // Reads packets until the first EMG value arrives.
            while (device.Channel1 == 0)
                device.ReadPacket();

            Assert.IsType<BluetoothReader>(device.Connection);
            Assert.Equal((12.3, 4.5), (device.Channel1, device.Channel2));
            Assert.Equal("MyoPlus 2 Pro v2.3", device.Name);
            // A successful connect leaves no status text and no retries.
            Assert.Equal(("", 0), (bluetooth.ConnectionStatus, bluetooth.Retries));
            device.Connection.Dispose();
        }

        [Fact]
        public async Task WrongPinAsksForThePinUntilAborted()
        {
            var bluetooth = new BluetoothDevice_("MyoPro_v2-ab12", Address) { Pin = "9999" };
            // Connect blocks while it waits for a PIN, so it runs on a worker task.
            var attempt = Task.Run(() => bluetooth.Connect());
            WaitUntil(() => bluetooth.IsPinRequired);
            Assert.Equal(("SendingPinCode", 1), (bluetooth.ConnectionStatus, bluetooth.Retries));

            // Aborting makes the pending Connect throw AbortedException and resets status and
            // retries.
            bluetooth.Aborted = true;
            await Assert.ThrowsAsync<AbortedException>(() => attempt);
            Assert.Equal(("", 0), (bluetooth.ConnectionStatus, bluetooth.Retries));
        }

        [Fact]
        public async Task DeviceThatDoesNotAnswerTimesOutAndIsRetried()
        {
            // This address isn't in the list, so connecting times out.
            var bluetooth = new BluetoothDevice("MyoPro", 0x0000000000AB);
            Assert.Throws<SocketException>(() => bluetooth.Connect());
            Assert.Equal("Timeout", bluetooth.Reason);
            Assert.Throws<SocketException>(() => bluetooth.Connect());
            // A second attempt reports the reason and counts the retry; Reset clears both.
            Assert.Equal("[Timeout] - [Reconnecting] (2)", bluetooth.ConnectionStatus);
            bluetooth.Reset();
            Assert.Throws<SocketException>(() => bluetooth.Connect());
            Assert.Equal("[Connecting]", bluetooth.ConnectionStatus);

            // A device that stalls in the middle of its handshake reply.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sock");
            using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(1);
            var client = new BluetoothClient();
            client.Client.Connect(new UnixDomainSocketEndPoint(path));
            using var device = listener.Accept();
            // The connection is made, so the socket file is no longer needed.
            File.Delete(path);
            // The peer sends only the start of a reply and then stays silent.
            device.Send(Encoding.ASCII.GetBytes("PIN"));

            var handshake = Task.Run(() => new BluetoothReader(client).InitializeWithPin("1234"));
            // Checks that the handshake gives up within five seconds rather than waiting forever.
            Assert.Same(handshake, await Task.WhenAny(handshake, Task.Delay(5000)));
            await Assert.ThrowsAsync<TimeoutException>(() => handshake);
            client.Dispose();
        }

        [Fact]
        public void NamesAreParsedFromTheAdvertisedName()
        {
            var bluetooth = new BluetoothDevice("MyoPro_v2-ab12", Address);
            // The part after the dash becomes the upper-case Id; the part before it maps to a type
            // and its name.
            Assert.Equal(("MyoPlus1Pro", "AB12", DeviceType.MyoPlus1Pro), (bluetooth.Name, bluetooth.Id, bluetooth.DeviceType));
            Assert.Equal("MyoPlus1Pro-AB12", bluetooth.GetName());
            bluetooth.SetName("Gadget-7");
            Assert.Equal(("Gadget", "7", DeviceType.Unknown), (bluetooth.Name, bluetooth.Id, bluetooth.DeviceType));
            // An address used as a name counts as no name, with or without colons.
            bluetooth.SetName("00:11:22:33:AA:BB");
            Assert.False(bluetooth.HasName);
            Assert.Equal("", bluetooth.GetName());

            var device = new BluetoothDevice_("Myo4Pro-c3", Address);
            Assert.Equal(("MyoPlus4Pro", "C3", DeviceType.MyoPlus4Pro), (device.BluetoothName, device.Id, device.Type));
            Assert.Equal("MyoPlus4Pro-C3", device.GetName());
            Assert.Equal("[DeviceId]: C3", device.Description);
            device.SetName("00112233AABB");
            Assert.False(device.HasName);
        }

        [Fact]
        public void ManagerListsConnectsAndDropsDevicesInRange()
        {
            var service = new Service();
            // USB is off, so only the listed Bluetooth device can be found.
            var manager = new DeviceManager(service) { UsbSerialDevicesEnabled = false, UseBluetooth = true };
            manager.ConnectToDeviceIfSeen(new BluetoothDevice("MyoPro", Address));
            manager.Start();

            WaitUntil(() => manager.IsConnectedToBluetooth && manager.Device.Channel1 == 12.3);
            var found = manager.BluetoothDevices.Single();
            Assert.True(found.IsInRange);
            Assert.Same(found, manager.ConnectedBluetoothDevice);
            Assert.Contains(found, service.Synced);

            manager.DisconnectFromDevice();
            // A lone semicolon lists no devices, so the found device drops out of range.
            Environment.SetEnvironmentVariable(Setting, ";");
            WaitUntil(() => !manager.IsConnected);
            // LastSeen is set again on each poll: 20 seconds old is out of range but still listed,
            // 31 seconds old is removed.
            WaitUntil(() => { found.LastSeen = DateTime.Now.AddSeconds(-20); return !found.IsInRange; });
            Assert.Contains(found, manager.BluetoothDevices);
            WaitUntil(() => { found.LastSeen = DateTime.Now.AddSeconds(-31); return manager.BluetoothDevices.Count == 0; });
            manager.Stop();
        }
    }
}
