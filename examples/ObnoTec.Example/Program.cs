// Connects one device through a DeviceManager and prints its state and events as they arrive:
//   file [recording]        replays a recording (multi-device mode, Connect_)
//   mouse                   the mouse simulator (single-device mode, ConnectToDevice)
//   bluetooth ADDRESS [PIN] a Bluetooth device in range (single-device mode)
using System;
using System.Linq;
using System.Threading;
using ObnoTec.Communication;
using ObnoTec.Communication.Devices;

// Picks a mode from the first argument, defaulting to file, starts a DeviceManager that writes its
// errors to the console, then connects one device in that mode. Watch hooks the device's events
// before any connect call, so the state changes while connecting are printed too. After four
// seconds the program prints one summary line and stops the manager.
var mode = args.FirstOrDefault() ?? "file";
var manager = new DeviceManager(null, experimental: mode == "file") { UsbSerialDevicesEnabled = false, UseBluetooth = true };
manager.HandleError = e => Console.WriteLine("Error: " + e.Message);
manager.Start();

Device device;
if (mode == "file")
{
    device = new FileDevice(args.ElementAtOrDefault(1) ?? "examples/recording.txt");
    Watch(device);
    manager.Devices.Add(device);
    manager.Connect_(device);
}
else
{
    device = manager.Device;
    Watch(device);
    if (mode == "mouse")
    {
        // The first value swings between 0 and 1 with the clock: (1 + sin t) / 2 gives 0.5 at t =
        // 0 s and 1 at t ≈ 1.57 s; the second stays at 0.5.
        manager.ConnectToDevice(new MouseDevice(() => (1 + Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds)) / 2, () => 0.5));
    }
    else
    {
        // The address is read as hexadecimal, so "00A0" gives 160.
        var address = Convert.ToInt64(args[1], 16);
        BluetoothDevice found;
        // Polls once a second with no limit, so an address that never appears keeps the program in
        // this loop.
        while ((found = manager.BluetoothDevices.FirstOrDefault(d => d.Address == address)) == null)
        {
            Console.WriteLine("Searching for Bluetooth device " + args[1] + "...");
            Thread.Sleep(1000);
        }
        found.Pin = args.ElementAtOrDefault(2);
        found.PropertyChanged += (s, e) => Console.WriteLine(e.PropertyName + ": " + found.ConnectionStatus);
        manager.ConnectToDevice(found);
    }
}

Thread.Sleep(TimeSpan.FromSeconds(4));
Console.WriteLine($"{device.Name}: {device.State}, channel 1 {device.Channel1:0.0}, channel 2 {device.Channel2:0.0}, {device.TotalPackets} packets, {device.ErrorPackets} errors");
// Only the file device, joined with Connect_, is left with Disconnect_.
if (mode == "file")
    manager.Disconnect_(device);
manager.Stop();

static void Watch(Device device)
{
    device.PropertyChanged += (s, e) =>
    {
        if (e.PropertyName == "State" || e.PropertyName == "Name")
            Console.WriteLine($"{e.PropertyName}: {device.State}, {device.Name}");
    };
    device.EmgReceived += (time, channel1, channel2) => Console.WriteLine($"EMG {channel1:0.0} {channel2:0.0}");
    device.StimReceived += (time, stim1, stim2, stim3, stim4) => Console.WriteLine($"Stim {stim1} {stim2} {stim3} {stim4}");
    device.DebugReceived += message => Console.WriteLine("Debug: " + message);
}
