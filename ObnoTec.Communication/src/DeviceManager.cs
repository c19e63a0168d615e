/*
 * Finds serial-port and Bluetooth devices on background threads, runs a connect, read and
 * disconnect cycle for them, and publishes the connection state through change-notifying
 * properties. Start stops any earlier run and sets IsRunning. It then starts a serial-port thread,
 * a Bluetooth scan thread and a one-time driver-version check; every loop ends once IsRunning is
 * false. In the default mode one Device object is reused: the serial thread tries the chosen
 * Bluetooth entry and each found port in turn, and blocks in ConnectDevice while packets are read.
 * In the experimental mode every found port or Bluetooth address becomes its own entry in Devices
 * with its own reader thread, and the first two to connect take the Device and SecondDevice slots.
 * connectionLocker guards the handoff of connections between caller-facing methods and reader
 * threads.
 */
using Core.Common;
using InTheHand.Net.Sockets;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Threading;

namespace ObnoTec.Communication
{
    public class DeviceManager : NotifyPropertyChanged
    {
        /// <summary>
        /// The primary slot. In the default mode the constructor fills it once and ComportThread
        /// reuses it for every session; in the experimental mode it holds whichever entry
        /// DeviceConnected or MakePrimary put there, or null.
        /// </summary>
        private Device _device;
        /// <summary>
        /// Every thread loop checks this flag on each pass. Stop clears it so loops that are not
        /// aborted end at their next check.
        /// </summary>
        public bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                if (_isRunning != value)
                {
                    _isRunning = value;
                    NotifyChange(() => IsRunning);
                }
            }
        }
        /// <summary>
        /// Set to true only when opening a port fails with UnauthorizedAccessException; any other
        /// failure or a successful open sets it back to false.
        /// </summary>
        public bool IsPortInUse
        {
            get { return _isPortInUse; }
            set
            {
                if (_isPortInUse != value)
                {
                    _isPortInUse = value;
                    NotifyChange(() => IsPortInUse);
                }
            }
        }
        public string PortName
        {
            get { return _portName; }
            set
            {
                if (_portName != value)
                {
                    _portName = value;
                    NotifyChange(() => PortName);
                }
            }
        }
        /// <summary>
        /// Derived with no backing field, so the setters of HasBluetooth and IsConnected raise its
        /// change notification.
        /// </summary>
        public bool IsSearchingForBluetooth
        {
            get { return HasBluetooth && !IsConnected; }
        }
        /// <summary>
        /// Also depends on BluetoothDevices.Count. Collection changes are not watched, so
        /// AddBluetoothDevice and the removal in BluetoothThread raise this notification
        /// themselves.
        /// </summary>
        public bool ShouldShowConnectivityMessage
        {
            get { return HasBluetooth && !IsConnected && BluetoothDevices.Count == 0; }
        }
        public bool IsConnectedToBluetooth
        {
            get { return IsConnected && IsBluetooth; }
        }
        /// <summary>
        /// Raising the three derived properties here keeps bound views in step; a new property that
        /// depends on IsConnected needs its notification added in this setter too.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    NotifyChange(() => IsConnected);
                    NotifyChange(() => IsSearchingForBluetooth);
                    NotifyChange(() => IsConnectedToBluetooth);
                    NotifyChange(() => ShouldShowConnectivityMessage);
                }
            }
        }
        public bool IsBluetooth
        {
            get { return _isBluetooth; }
            set
            {
                if (_isBluetooth != value)
                {
                    _isBluetooth = value;
                    NotifyChange(() => IsBluetooth);
                    NotifyChange(() => IsConnectedToBluetooth);
                }
            }
        }
        /// <summary>
        /// In the default mode this is recomputed every Bluetooth pass from usbChecked,
        /// HasUsbStick, UseBluetooth and adapter availability; in the experimental mode only
        /// adapter availability counts.
        /// </summary>
        public bool HasBluetooth
        {
            get { return _hasBluetooth; }
            set
            {
                if (_hasBluetooth != value)
                {
                    _hasBluetooth = value;
                    NotifyChange(() => HasBluetooth);
                    NotifyChange(() => IsSearchingForBluetooth);
                    NotifyChange(() => ShouldShowConnectivityMessage);
                }
            }
        }
        public bool HasUsbStick
        {
            get { return _hasUsbStick; }
            set
            {
                if (_hasUsbStick != value)
                {
                    _hasUsbStick = value;
                    NotifyChange(() => HasUsbStick);
                }
            }
        }
        /// <summary>
        /// Defaults to false, so the default-mode Bluetooth thread never reports HasBluetooth until
        /// this is set; BluetoothThread_ ignores it.
        /// </summary>
        public bool UseBluetooth
        {
            get { return _useBluetooth; }
            set
            {
                if (_useBluetooth != value)
                {
                    _useBluetooth = value;
                    NotifyChange(() => UseBluetooth);
                }
            }
        }
        /// <summary>
        /// False both when no driver was found and before the check has run; IsDriverChecked tells
        /// the two cases apart.
        /// </summary>
        public bool IsDriverInstalled
        {
            get { return DriverVersion != null; }
        }
        public bool IsDriverChecked
        {
            get { return _isDriverChecked; }
            set
            {
                if (_isDriverChecked != value)
                {
                    _isDriverChecked = value;
                    NotifyChange(() => IsDriverChecked);
                }
            }
        }
        public Version DriverVersion
        {
            get { return _driverVersion; }
            set
            {
                if (_driverVersion != value)
                {
                    _driverVersion = value;
                    NotifyChange(() => DriverVersion);
                    NotifyChange(() => IsDriverInstalled);
                }
            }
        }


        /// <summary>
        /// Fixed at construction; selects the slot setup in the constructor and the thread pair
        /// that Start launches.
        /// </summary>
        private bool experimental;

        /// <summary>
        /// Used by the default-mode Bluetooth scan and changed on the UI thread through
        /// Execute.OnUIThread.
        /// </summary>
        public ObservableCollection<BluetoothDevice> BluetoothDevices { get; private set; }
        /// <summary>
        /// Entries for the experimental mode, added and removed inside Execute.OnUIThread
        /// callbacks; StartDevice_ keeps reading an entry only while it is still listed.
        /// </summary>
        public ObservableCollection<Device> Devices { get; private set; }
        /// <summary>
        /// The device chosen for the default-mode session. It holds any BaseDevice, not only
        /// Bluetooth ones, and ComportThread adds it to its candidate list on every pass while it
        /// is set.
        /// </summary>
        public BaseDevice ConnectedBluetoothDevice
        {
            get { return _bluetoothDevice; }
            private set
            {
                if (_bluetoothDevice != value)
                {
                    _bluetoothDevice = value;
                    NotifyChange(() => ConnectedBluetoothDevice);
                }
            }
        }
        public Device Device
        {
            get { return _device; }
            private set
            {
                if (_device != value)
                {
                    _device = value;
                    NotifyChange(() => Device);
                }
            }
        }
        private Device _secondDevice;
        public Device SecondDevice
        {
            get
            {
                return _secondDevice;
            }
            private set
            {
                if (_secondDevice != value)
                {
                    _secondDevice = value;
                    NotifyChange(() => SecondDevice);
                }
            }
        }

        /// <summary>
        /// The thread fields are kept so that Stop can abort them; ThreadHelper.Abort takes them by
        /// ref.
        /// </summary>
        private Thread comportThread;
        private Thread bluetoothThread;
        private Thread driverThread;

        /// <summary>
        /// A pending request to connect as soon as a scan reports a device with this Address;
        /// ConnectToDevice clears it.
        /// </summary>
        private BluetoothDevice connectIfSeenDevice;

        /// <summary>
        /// Called from the reader threads for exceptions that the loops do not expect; it is
        /// invoked directly on that thread, not marshalled to the UI.
        /// </summary>
        public Action<Exception> HandleError;

        /// <summary>
        /// Optional; when null, every Sync call is skipped.
        /// </summary>
        private IDeviceService service;

        /// <summary>
        /// The default mode needs non-null Device and SecondDevice because ComportThread writes
        /// straight into Device; the experimental mode leaves both slots empty for DeviceConnected
        /// to fill.
        /// </summary>
        public DeviceManager(IDeviceService service, bool experimental = false)
        {
            this.service = service;

            this.experimental = experimental;
            if (experimental)
            {
                Device = null;
                SecondDevice = null;
            }
            else
            {
                Device = new Device();
                SecondDevice = new Device();
            }

            Devices = new ObservableCollection<Device>();
            BluetoothDevices = new ObservableCollection<BluetoothDevice>();
        }

        public virtual void Start()
        {
            // Stopping first means a repeated Start does not leave the threads of an earlier run
            // alive next to the new ones.
            Stop();
            IsRunning = true;

            if (experimental)
            {
                comportThread = ThreadHelper.Start(ComportThread_, null, "DeviceManager.ComportThread");
                bluetoothThread = ThreadHelper.Start(BluetoothThread_, null, "DeviceManager.BluetoothThread");
            }
            else
            {
                comportThread = ThreadHelper.Start(ComportThread, null, "DeviceManager.ComportThread", ThreadPriority.Highest);
                bluetoothThread = ThreadHelper.Start(BluetoothThread, null, "DeviceManager.BluetoothThread");
            }

            // The driver check runs once, off the caller's thread. IsDriverChecked is set after
            // DriverVersion, so an observer that sees it true reads the final version.
            driverThread = ThreadHelper.Start(() =>
            {
                DriverVersion = ComportUtility.GetDriverVersion();
                IsDriverChecked = true;
            }, null);
        }

        public virtual void Stop()
        {
            // Disconnecting first sets the disconnect flag and disposes the current connection
            // before the threads are aborted.
            DisconnectFromDevice();
            Execute.OnUIThread(() => BluetoothDevices.Clear());
            // Clearing IsRunning before aborting means any loop still running exits at its next
            // check.
            IsRunning = false;
            ThreadHelper.Abort(ref comportThread);
            ThreadHelper.Abort(ref bluetoothThread);
            ThreadHelper.Abort(ref driverThread);
        }

        /// <summary>
        /// Guards ConnectedBluetoothDevice, connectIfSeenDevice, disconnect and the connection
        /// fields that are shared between caller threads and reader threads.
        /// </summary>
        private object connectionLocker = new object();
        /// <summary>
        /// When false, the default-mode serial thread sees no ports, so only
        /// ConnectedBluetoothDevice can be tried; ComportThread_ does not read this flag.
        /// </summary>
        public bool UsbSerialDevicesEnabled { get; set; } = true;

        /// <summary>
        /// Only records the choice; the serial thread picks it up on its next pass. Clearing
        /// disconnect keeps an earlier DisconnectFromDevice from ending the new session at once,
        /// and the previous choice loses its connecting mark.
        /// </summary>
        public void ConnectToDevice(BaseDevice device)
        {
            lock (connectionLocker)
            {
                disconnect = false;
                if (ConnectedBluetoothDevice != null)
                    ConnectedBluetoothDevice.IsConnecting = false;
                device.IsConnecting = true;
                ConnectedBluetoothDevice = device;
                connectIfSeenDevice = null;
            }
        }

        /// <summary>
        /// Defers the connection: AddBluetoothDevice in the default mode, or BluetoothThread_ in
        /// the experimental mode, compares each newly added device by Address and connects on a
        /// match.
        /// </summary>
        public void ConnectToDeviceIfSeen(BluetoothDevice device)
        {
            lock (connectionLocker)
            {
                connectIfSeenDevice = device;
            }
        }

        /// <summary>
        /// The read loop in ConnectDevice sees the flag once per packet. Clearing
        /// ConnectedBluetoothDevice stops ComportThread from offering it again on its next pass.
        /// </summary>
        public void DisconnectFromDevice()
        {
            lock (connectionLocker)
            {
                disconnect = true;
                if (Device != null && Device.Connection != null)
                    Device.Connection.Dispose();
                if (ConnectedBluetoothDevice != null)
                {
                    ConnectedBluetoothDevice.ConnectionStatus = "";
                    ConnectedBluetoothDevice.IsConnecting = false;
                    ConnectedBluetoothDevice.IsConnected = false;
                    ConnectedBluetoothDevice.Aborted = true;
                    ConnectedBluetoothDevice.Reset();
                    ConnectedBluetoothDevice = null;
                }
            }
        }

        /// <summary>
        /// Syncs with the service before listing the device and raises the notification because
        /// Count changed. Monitor locks are reentrant, so the nested ConnectToDevice can take
        /// connectionLocker again while this method holds it.
        /// </summary>
        public void AddBluetoothDevice(BluetoothDevice device)
        {
            if (service != null) service.Sync(device);
            BluetoothDevices.Add(device);
            NotifyChange(() => ShouldShowConnectivityMessage);
            lock (connectionLocker)
            {
                if (connectIfSeenDevice != null && device.Address == connectIfSeenDevice.Address)
                {
                    ConnectToDevice(device);
                }
            }
        }

        /// <summary>
        /// False until the serial thread finishes its first scan. It gates HasBluetooth in the
        /// default mode, so Bluetooth is not offered before it is known whether a USB stick is
        /// present.
        /// </summary>
        private bool usbChecked;
        private object usbCheckedLocker = new object();

        private bool _isConnected;
        private bool _isBluetooth;
        private bool _hasBluetooth;
        private bool _hasUsbStick;
        private BaseDevice _bluetoothDevice;
        private Version _driverVersion;
        private bool _useBluetooth;
        private string _portName;
        private bool _isRunning;
        private bool _isPortInUse;
        private bool _isDriverChecked;

        /// <summary>
        /// Default-mode scan loop. It runs every 500 ms while Bluetooth is available and every 2 s
        /// otherwise, and scans only while nothing is connected and no chosen device is in the
        /// middle of connecting.
        /// </summary>
        protected void BluetoothThread()
        {
            while (IsRunning)
            {
                lock (usbCheckedLocker)
                {
                    // Example: once a USB stick is found, HasUsbStick is true, HasBluetooth
                    // becomes false and scanning stops until the stick is gone.
                    HasBluetooth = usbChecked && !HasUsbStick && UseBluetooth && BluetoothUtility.IsBluetoothAvailable();
                }
                if (HasBluetooth && IsConnected && ConnectedBluetoothDevice != null)
                {
                    // While a session runs, the device type that the protocol read into Device is
                    // copied onto the listed entry.
                    UpdateConnectedBluetoothDeviceNameFromDevice();
                }
                if (HasBluetooth && (ConnectedBluetoothDevice == null || !ConnectedBluetoothDevice.IsConnecting))
                {
                    if (!IsConnected)
                    {
                        // The scan runs on this thread; only the list update is sent to the UI
                        // thread, since BluetoothDevices is bound there.
                        BluetoothDevice[] devices = BluetoothUtility.GetDevices();
                        Execute.OnUIThread(() =>
                        {
                            // The loop runs backwards because entries may be removed inside it.
                            for (int i = BluetoothDevices.Count - 1; i >= 0; i--)
                            {
                                var device = BluetoothDevices[i];
                                var found = devices.SingleOrDefault(d => d.Address == device.Address);
                                if (found != null)
                                {
                                    device.LastSeen = DateTime.Now;
                                    device.IsInRange = true;
                                    // Name and type are only overwritten when the scan returned a
                                    // name, so an unnamed result does not erase a known name.
                                    if (found.HasName)
                                    {
                                        device.Id = found.Id;
                                        device.Name = found.Name;
                                        device.DeviceType = found.DeviceType;
                                    }
                                    if (service != null) service.Sync(device);
                                }
                                else
                                {
                                    // Example: last seen 20 s ago gives IsInRange false while the
                                    // entry stays listed; after 31 s the entry is removed unless
                                    // it is connecting or is the chosen device.
                                    double rangeDelta = (DateTime.Now - device.LastSeen).TotalSeconds;
                                    if (rangeDelta > 15)
                                    {
                                        device.IsInRange = false;
                                    }
                                    if (rangeDelta > 30 && !device.IsConnecting && device != ConnectedBluetoothDevice)
                                    {
                                        BluetoothDevices.Remove(device);
                                        NotifyChange(() => ShouldShowConnectivityMessage);
                                    }
                                }
                            }
                            // Addresses that are not listed yet go through AddBluetoothDevice,
                            // which may start a pending connect-if-seen.
                            foreach (var device in devices)
                            {
                                if (!BluetoothDevices.Any(d => d.Address == device.Address))
                                {
                                    device.LastSeen = DateTime.Now;
                                    device.IsInRange = true;
                                    AddBluetoothDevice(device);
                                }
                            }
                        });
                    }
                }
                Thread.Sleep(HasBluetooth ? 500 : 2000);
            }
        }

        /// <summary>
        /// Default-mode connection loop. Each pass builds a candidate list, the chosen device first
        /// and then the found serial ports, and tries the candidates one after another.
        /// ConnectDevice blocks for a whole session, so the next candidate is only tried after the
        /// previous one fails or ends.
        /// </summary>
        protected void ComportThread()
        {
            List<IDevice> devices = new List<IDevice>();
            while (IsRunning)
            {
                devices.Clear();
                var comDevices = UsbSerialDevicesEnabled ? ComportUtility.GetDevices() : Enumerable.Empty<ComportDevice>();
                HasUsbStick = comDevices.Count() > 0;

                // Set after HasUsbStick so that the Bluetooth thread, gated on usbChecked, reads a
                // real stick result.
                lock (usbCheckedLocker) { usbChecked = true; }

                lock (connectionLocker)
                {
                    if (ConnectedBluetoothDevice != null)
                    {
                        // The chosen device is used only when no serial port was found, except a
                        // MouseDevice, which is always added.
                        if (usbChecked && !HasUsbStick)
                            devices.Add(ConnectedBluetoothDevice);
                        else if (ConnectedBluetoothDevice is MouseDevice)
                            devices.Add(ConnectedBluetoothDevice);
                    }
                }
                devices.AddRange(comDevices);
                if (devices.Count > 0)
                {
                    // Loaded when a serial port exists; NoBtFound when only the chosen device is
                    // being tried.
                    Device.State = HasUsbStick ? DeviceState.Loaded : DeviceState.NoBtFound;
                    foreach (var device in devices)
                    {
                        try
                        {
                            // PortName shows the candidate currently being tried: for a BaseDevice
                            // its Name, for a port its port name.
                            PortName = device.Name;
                            device.IsConnecting = true;
                            ConnectDevice(device, Device);
                        }
                        catch (AbortedException)
                        {
                            IsPortInUse = false;
                        }
                        catch (TimeoutException)
                        {
                            IsPortInUse = false;
                        }
                        catch (IOException)
                        {
                            IsPortInUse = false;
                        }
                        catch (SocketException)
                        {
                            IsPortInUse = false;
                        }
                        catch (InvalidOperationException)
                        {
                            IsPortInUse = false;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            IsPortInUse = true;
                        }
                        catch (Exception e)
                        {
                            IsPortInUse = false;
                            if (HandleError != null) HandleError(e);
                        }
                    }
                    // Runs after every candidate has been tried, so the state goes back to
                    // disconnected before the one-second wait and the next scan.
                    IsConnected = false;
                    Device.Reset(HasUsbStick ? DeviceState.Loaded : DeviceState.NoBtFound, DeviceType.Unknown);
                }
                else
                {
                    // With no candidates the shared Device shows NoUsbStick and the port name is
                    // cleared.
                    Device.Reset(DeviceState.NoUsbStick, DeviceType.Unknown);
                    PortName = null;
                }
                // The sleep is skipped once stopping so that the loop exits promptly.
                if (IsRunning)
                    Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Set by DisconnectFromDevice, cleared by ConnectToDevice and by the read loop when it
        /// acts on it; always read and written under connectionLocker.
        /// </summary>
        private bool disconnect;

        /// <summary>
        /// Opens d and stores the connection on device. If it can be read, it picks a protocol and
        /// reads packets until the manager stops or a disconnect is asked for. The inner finally
        /// disposes the connection and the outer one clears the connection state even when Connect
        /// throws; exceptions still go up to ComportThread.
        /// </summary>
        protected void ConnectDevice(IDevice d, Device device)
        {
            try
            {
                var connection = device.Connection = d.Connect();
                try
                {
                    IsPortInUse = false;

                    // If the connection cannot be read, no session starts and the method returns,
                    // so the caller moves on to its next candidate.
                    if (device.Connection.CanRead())
                    {
                        // Whether the session counts as Bluetooth is decided by the type of the
                        // reader returned, not by the type of the candidate.
                        IsBluetooth = device.Connection is BluetoothReader;
                        IsConnected = true;
                        lock (connectionLocker)
                        {
                            d.IsConnecting = false;
                            d.IsConnected = true;
                        }
                        if (IsBluetooth)
                        {
                            d.LastConnected = DateTime.Now;
                            if (service != null) service.Sync(d as BluetoothDevice);
                        }

                        // A MouseDevice gets the simulator protocol built around it; every other
                        // candidate uses ProtocolV4.
                        var mouse = d as MouseDevice;
                        if (mouse != null)
                        {
                            device.SwitchProtocol(new Protocols.SimulatorProtocol(mouse));
                        }
                        else
                        {
                            device.SwitchProtocol(new Protocols.ProtocolV4());
                        }
                        device.Protocol.Initialize(device, device.Connection);

                        while (IsRunning)
                        {
                            // Checked once per packet under the lock, so a disconnect request
                            // takes effect only after the current ReadPacket returns.
                            lock (connectionLocker)
                            {
                                if (disconnect)
                                {
                                    disconnect = false;
                                    d.Reset();
                                    break;
                                }
                            }

                            device.Protocol.ReadPacket(device, device.Connection);
                            d.LastSeen = DateTime.Now;
                        }
                    }
                }
                finally
                {
                    if (connection != null) connection.Dispose();
                }
            }
            finally
            {
                // The Connection cleared is the one on the manager's Device property, which in the
                // default mode is the same object ComportThread passes in.
                lock (connectionLocker)
                {
                    Device.Connection = null;
                    d.IsConnected = false;
                }
            }
        }


        /// <summary>
        /// Only BluetoothDevice entries take the type; other BaseDevice kinds, such as MouseDevice,
        /// are left unchanged.
        /// </summary>
        private void UpdateConnectedBluetoothDeviceNameFromDevice()
        {
            if (ConnectedBluetoothDevice is BluetoothDevice)
            {
                BluetoothDevice device = ConnectedBluetoothDevice as BluetoothDevice;
                device.DeviceType = Device.Type;
                device.DeviceTypeId = Device.TypeId;
            }
        }

        /// <summary>
        /// Example: with Device A and SecondDevice B, MakePrimary(B) clears the second slot, moves
        /// A into it and makes B primary, so the two swap. MakePrimary(C) with A and B set drops A
        /// to None, keeps B secondary and makes C primary. device must not be null, because UsedAs
        /// is set on it.
        /// </summary>
        public void MakePrimary(Device device)
        {
            if (Device != device)
            {
                if (SecondDevice == device)
                    SecondDevice = null;
                if (Device != null)
                {
                    if (SecondDevice == null)
                    {
                        SecondDevice = Device;
                        SecondDevice.UsedAs = DeviceUsedAs.Secondary;
                    }
                    else
                    {
                        Device.UsedAs = DeviceUsedAs.None;
                    }
                }
                Device = device;
                Device.UsedAs = DeviceUsedAs.Primary;
            }
        }

        /// <summary>
        /// Mirror of MakePrimary: the displaced secondary moves to primary only when the primary
        /// slot is empty, otherwise it is dropped to None; device must not be null.
        /// </summary>
        public void MakeSecondary(Device device)
        {
            if (SecondDevice != device)
            {
                if (Device == device)
                    Device = null;
                if (SecondDevice != null)
                {
                    if (Device == null)
                    {
                        Device = SecondDevice;
                        Device.UsedAs = DeviceUsedAs.Primary;
                    }
                    else
                    {
                        SecondDevice.UsedAs = DeviceUsedAs.None;
                    }
                }
                SecondDevice = device;
                SecondDevice.UsedAs = DeviceUsedAs.Secondary;
            }
        }

        /// <summary>
        /// Starts a reader thread only when the device has none. When a thread is still running,
        /// clearing ShouldDisconnect is enough to keep its loop going.
        /// </summary>
        public void Connect_(Device device)
        {
            device.IsConnecting = true;
            device.ShouldDisconnect = false;
            if (device.Thread == null)
            {
                device.Thread = ThreadHelper.Start(() => StartDevice_(device), null, "StartDevice: ", ThreadPriority.Highest);
            }
        }

        /// <summary>
        /// ShouldDisconnect makes StartDevice_ leave both its read loop and its retry loop, so the
        /// device's thread ends; Connect_ must be called to read again.
        /// </summary>
        public void Disconnect_(Device device)
        {
            lock (connectionLocker)
            {
                if (device.Connection != null)
                    device.Connection.Dispose();
                device.ShouldDisconnect = true;
                device.ConnectionStatus = "";
                device.IsConnecting = false;
                device.State = DeviceState.NotConnected;
                device.ResetConnection();
            }
        }

        /// <summary>
        /// Experimental scan loop. Unlike BluetoothThread, it needs only an available adapter and
        /// ignores UseBluetooth and usbChecked. It pauses while any entry is connecting and never
        /// renames or removes an entry that is connected.
        /// </summary>
        private void BluetoothThread_()
        {
            while (IsRunning)
            {
                lock (usbCheckedLocker)
                {
                    HasBluetooth = BluetoothUtility.IsBluetoothAvailable();
                }
                if (HasBluetooth)
                {
                    // Scanning waits while any entry is connecting.
                    if (!Devices.Any(d => d.IsConnecting))
                    {
                        BluetoothDevice[] devices = BluetoothUtility.GetDevices();
                        Execute.OnUIThread(() =>
                        {
                            for (int i = Devices.Count - 1; i >= 0; i--)
                            {
                                var device = Devices[i] as BluetoothDevice_;
                                if (device != null)
                                {
                                    var found = devices.SingleOrDefault(d => d.Address == device.Address);
                                    if (found != null)
                                    {
                                        device.LastSeen = DateTime.Now;
                                        device.IsInRange = true;
                                        // Connected entries keep their current name and type.
                                        if (found.HasName && !device.IsConnected)
                                        {
                                            device.Id = found.Id;
                                            device.BluetoothName = found.GetName();
                                            device.Type = found.DeviceType;
                                        }
                                        if (service != null) service.Sync(device);
                                    }
                                    else
                                    {
                                        double rangeDelta = (DateTime.Now - device.LastSeen).TotalSeconds;
                                        if (rangeDelta > 15)
                                        {
                                            device.IsInRange = false;
                                        }
                                        // The same 15 s and 30 s ageing as the default mode, but
                                        // removal also spares any entry that is connected.
                                        if (rangeDelta > 30 && !device.IsConnecting && !device.IsConnected)
                                        {
                                            RemoveDevice(device);
                                        }
                                    }
                                }
                            }
                            foreach (var d in devices)
                            {
                                // New addresses become BluetoothDevice_ entries. They get no
                                // reader thread unless they match the pending connect-if-seen
                                // address, in which case Connect_ starts one.
                                if (!Devices.Any(x => (x is BluetoothDevice_) && ((BluetoothDevice_)x).Address == d.Address))
                                {
                                    var device = new BluetoothDevice_(d.GetName(), d.Address);
                                    device.LastSeen = DateTime.Now;
                                    device.IsInRange = true;
                                    device.State = DeviceState.NotConnected;
                                    if (service != null) service.Sync(device);
                                    AddDevice(device);
                                    if (connectIfSeenDevice != null && device.Address == connectIfSeenDevice.Address)
                                    {
                                        Connect_(device);
                                    }
                                }
                            }
                        });
                    }
                }
                Thread.Sleep(HasBluetooth ? 500 : 2000);
            }
        }

        /// <summary>
        /// Experimental serial loop. Each new port name becomes a ComportDevice_ entry that gets
        /// its own StartDevice_ thread at once, and entries whose port has vanished are removed,
        /// which ends their thread's loop through the Devices.Contains check.
        /// </summary>
        private void ComportThread_()
        {
            while (IsRunning)
            {
                var comDevices = ComportUtility.GetDevices();
                HasUsbStick = comDevices.Count() > 0;
                lock (usbCheckedLocker) { usbChecked = true; }
                Execute.OnUIThread(() =>
                {
                    foreach (var d in comDevices)
                    {
                        if (!Devices.Any(x => (x is ComportDevice_) && ((ComportDevice_)x).Comport == d.Name))
                        {
                            var device = new ComportDevice_(d.Name);
                            AddDevice(device);
                            device.Thread = ThreadHelper.Start(() => StartDevice_(device), null, "Comport: " + d.Name, ThreadPriority.Highest);
                        }
                    }
                    for (int i = Devices.Count - 1; i >= 0; i--)
                    {
                        var device = Devices[i] as ComportDevice_;
                        // Entries that report IsBluetooth are kept even when their port is missing
                        // from the scan.
                        if (device != null && !Devices[i].IsBluetooth)
                        {
                            if (!comDevices.Any(x => x.Name == device.Comport))
                            {
                                RemoveDevice(device);
                            }
                        }
                    }
                });
                if (IsRunning)
                    Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Per-device reader thread. It retries about once a second while the manager runs, the
        /// device is not asked to disconnect, and the device is still in Devices. A device that
        /// needs a PIN is never opened, but the loop still runs its reset and wait steps.
        /// </summary>
        private void StartDevice_(Device device)
        {
            while (IsRunning && !device.ShouldDisconnect && Devices.Contains(device))
            {
                device.State = DeviceState.NotConnected;
                if (device is ComportDevice_)
                    device.Type = DeviceType.UsbDevice;
                try
                {
                    if (!device.IsPinRequired)
                    {
                        var connection = device.Connection = device.Connect();
                        try
                        {
                            device.IsComportInUse = false;
                            if (device.Connection.CanRead())
                            {
                                // The slot is assigned before IsConnecting is cleared, so by the
                                // time the device stops showing as connecting, its primary or
                                // secondary role is already set.
                                DeviceConnected(device);
                                lock (connectionLocker)
                                {
                                    device.IsConnecting = false;
                                }
                                device.Connected();
                                while (IsRunning)
                                {
                                    lock (connectionLocker)
                                    {
                                        // Checked once per packet under the lock, so Disconnect_
                                        // takes effect after the current ReadPacket returns.
                                        if (device.ShouldDisconnect)
                                        {
                                            device.ResetConnection();
                                            break;
                                        }
                                    }

                                    device.ReadPacket();
                                }
                            }
                        }
                        finally
                        {
                            if (connection != null) connection.Dispose();
                        }
                    }
                }
                catch (TimeoutException e)
                {
                    Log(device, e);
                    device.IsComportInUse = false;
                }
                catch (IOException e)
                {
                    Log(device, e);
                    device.IsComportInUse = false;
                }
                catch (SocketException e)
                {
                    Log(device, e);
                    device.IsComportInUse = false;
                }
                catch (InvalidOperationException e)
                {
                    Log(device, e);
                    device.IsComportInUse = false;
                }
                catch (UnauthorizedAccessException e)
                {
                    Log(device, e);
                    device.IsComportInUse = true;
                }
                catch (Exception e)
                {
                    device.IsComportInUse = false;
                    if (HandleError != null) HandleError(e);
                }
                finally
                {
                    lock (connectionLocker)
                    {
                        device.State = DeviceState.NotConnected;
                        device.Connection = null;
                    }
                }
                // Frees the device's slot and recomputes IsConnected before the device is reset.
                DeviceDisconnected(device);
                device.Reset(DeviceState.NotConnected, DeviceType.Unknown);
                // Reset sets Type to Unknown, so serial entries get their UsbDevice type back for
                // display.
                if (device is ComportDevice_)
                    device.Type = DeviceType.UsbDevice;
                if (IsRunning && !device.ShouldDisconnect && Devices.Contains(device))
                {
                    Thread.Sleep(1000);
                }
            }
            // Clearing Thread lets a later Connect_ start a new reader thread.
            device.Thread = null;
        }

        private void Log(Device device, Exception e)
        {
        }

        private void AddDevice(Device device)
        {
            Devices.Add(device);
        }

        /// <summary>
        /// Removing an entry also vacates its slot and makes its StartDevice_ loop stop at the next
        /// check.
        /// </summary>
        private void RemoveDevice(Device device)
        {
            Devices.Remove(device);
            if (Device == device)
                Device = null;
            if (SecondDevice == device)
                SecondDevice = null;
        }

        /// <summary>
        /// The first device to connect takes the primary slot and the second the secondary slot;
        /// any further device gets None but keeps reading.
        /// </summary>
        private void DeviceConnected(Device device)
        {
            if (Device == null)
            {
                Device = device;
                device.UsedAs = DeviceUsedAs.Primary;
            }
            else if (SecondDevice == null)
            {
                SecondDevice = device;
                device.UsedAs = DeviceUsedAs.Secondary;
            }
            else
            {
                device.UsedAs = DeviceUsedAs.None;
            }
            IsConnected = true;
        }

        private void DeviceDisconnected(Device device)
        {
            device.UsedAs = DeviceUsedAs.None;
            if (Device == device)
                Device = null;
            if (SecondDevice == device)
                SecondDevice = null;
            // Example: with two connected entries, after one disconnects IsConnected stays true
            // because the other still reports IsConnected.
            IsConnected = Devices.Any(d => d.IsConnected);
        }
    }
}
