/*
 * Tests the DeviceManager with recorded, simulated and Bluetooth devices: switching primary and
 * secondary roles, retrying a connection, producing EMG from mouse functions, and starting up on a
 * platform without the Windows device calls. Each test starts a manager and hands it devices.
 * Because connecting and reading run on background threads, the tests poll with WaitUntil rather
 * than asserting right away. Every test ends with Stop.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ObnoTec.Communication.Devices;
using ObnoTec.Communication.Protocols;
using Xunit;
using static ObnoTec.Communication.Tests.Packets;

namespace ObnoTec.Communication.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void MultiDeviceModeConnectsRecordingsAsPrimaryAndSecondary()
        {
            var recording = Recording(Info(DeviceType.MyoPlus2Pro, "MP2"), Emg(100, 200));
            // Experimental mode is passed here and in the retry test, the two tests that add
            // devices to the list and connect them by hand.
            var manager = new DeviceManager(null, experimental: true);
            manager.Start();
            var first = new FileDevice(recording);
            var second = new FileDevice(recording);
            manager.Devices.Add(first);
            manager.Connect_(first);
            // The test expects Channel2 to read 20 from the recorded Emg(100, 200) packet, so this
            // waits until data has actually flowed from the device.
            WaitUntil(() => manager.Device == first && first.Channel2 == 20);
            Assert.True(first.IsPrimary);
            Assert.Equal("MyoPlus 2 Pro v2.3", first.Name);

            manager.Devices.Add(second);
            manager.Connect_(second);
            WaitUntil(() => manager.SecondDevice == second);
            // MakePrimary swaps the roles so the former primary becomes SecondDevice, and
            // MakeSecondary swaps them back.
            manager.MakePrimary(second);
            Assert.Same(first, manager.SecondDevice);
            Assert.True(second.IsPrimary && first.IsSecondary);
            manager.MakeSecondary(second);
            Assert.Same(first, manager.Device);
            Assert.True(second.IsSecondary);

            manager.Disconnect_(second);
            // The thread being cleared marks the end of the disconnect, so State and SecondDevice
            // are checked only after it.
            WaitUntil(() => second.Thread == null);
            Assert.Equal(DeviceState.NotConnected, second.State);
            Assert.Null(manager.SecondDevice);

            // A Bluetooth device that is disconnected and unseen for over 30 s leaves the list.
            Environment.SetEnvironmentVariable(BluetoothTests.Setting, $"Myo2Pro-x1,00112233AABB,,{recording}");
            WaitUntil(() => manager.Devices.Any(d => d is BluetoothDevice_));
            var unseen = manager.Devices.OfType<BluetoothDevice_>().Single();
            manager.Connect_(unseen);
            WaitUntil(() => unseen.Channel2 == 20);
            manager.Disconnect_(unseen);
            // An empty device list stops the device from being seen again.
            Environment.SetEnvironmentVariable(BluetoothTests.Setting, ";");
            // LastSeen is set inside the poll, so every check sees it more than 30 s old.
            WaitUntil(() => { unseen.LastSeen = DateTime.Now.AddSeconds(-31); return !manager.Devices.Contains(unseen); });
            // Clearing the variable keeps the fake Bluetooth list out of later tests.
            Environment.SetEnvironmentVariable(BluetoothTests.Setting, null);
            manager.Stop();
        }

        [Fact]
        public void DeviceIsConnectedAgainUntilItAnswers()
        {
            var recording = Recording(Emg(50, 60));
            // The device points at a file that does not exist yet, so its first connection
            // attempts cannot succeed.
            var missing = recording + ".later";
            var manager = new DeviceManager(null, experimental: true);
            manager.Start();
            var device = new FileDevice(missing);
            manager.Devices.Add(device);
            manager.Connect_(device);
            Thread.Sleep(300);
            Assert.True(device.IsConnecting);
            Assert.Null(manager.Device);

            // Once the file exists, a later retry connects and data arrives without calling
            // Connect_ again.
            File.Move(recording, missing);
            WaitUntil(() => device.Channel1 == 5 && manager.Device == device);
            manager.Stop();
        }

        [Fact]
        public void MouseSimulatorMakesEmgFromItsFunctions()
        {
            var manager = new DeviceManager(null) { UsbSerialDevicesEnabled = false };
            manager.Start();
            manager.ConnectToDevice(new MouseDevice(() => 0.25, () => 0.5));
            // The expected channels are 400 times the function results: 0.25 gives 100 and 0.5
            // gives 200.
            WaitUntil(() => manager.Device.Channel1 == 100 && manager.Device.Channel2 == 200);
            Assert.IsType<SimulatorProtocol>(manager.Device.Protocol);
            Assert.Equal("Mouse Simulator", manager.Device.Name);
            manager.DisconnectFromDevice();
            WaitUntil(() => !manager.IsConnected);
            manager.Stop();

            // MouseDevice_ is driven without a manager: Connected, then one ReadPacket fills both
            // channels, 0.5 and 1 giving 200 and 400.
            var mouse = new MouseDevice_(() => 0.5, () => 1);
            mouse.Connected();
            mouse.ReadPacket();
            Assert.Equal((200.0, 400.0), (mouse.Channel1, mouse.Channel2));
        }

        [Fact]
        public void WindowsOnlyCallsFailWithThePlatformsExceptionAndTheManagerGoesOn()
        {
            // These asserts expect a non-Windows run, where both calls throw.
            Assert.Throws<PlatformNotSupportedException>(() => BluetoothUtility.StartDeviceMonitoring());
            Assert.Throws<PlatformNotSupportedException>(() => ComportUtility.GetDevices());

            var manager = new DeviceManager(null);
            manager.Start();
            Thread.Sleep(500);
            Assert.True(manager.IsRunning);
            // The manager keeps running even though no driver check has completed.
            Assert.False(manager.IsDriverChecked);
            manager.Stop();
        }
    }
}
