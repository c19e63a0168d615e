/*
 * Handles Bluetooth discovery and adapter management on Windows. GetDevices runs a one-shot
 * inquiry for Health-class devices. StartDeviceMonitoring loads every Bluetooth PnP entity into a
 * DeviceID-keyed dictionary, watches WMI for later PnP changes, and opens a named-pipe WCF channel
 * to a helper service that can enable or disable devices. Each change event restarts a one-second
 * timer. When it fires, the callback receives the current set and UpdateDevices applies the
 * adapter preference policy. A single lock covers the dictionary, the watcher, the channel and the
 * callback across the WMI, timer and caller threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceModel;
using System.Timers;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace ObnoTec.Communication
{
    public static class BluetoothUtility
    {
        /// <summary>
        /// Guards devices, watcher, channel and devicesChange. The WMI event thread, the timer
        /// thread and public callers all take it.
        /// </summary>
        private static readonly object deviceLocker;
        private static readonly Dictionary<string, UsbBluetoothDevice> devices;
        /// <summary>
        /// Debounce timer with a 1000 ms interval. TimerElapsed stops it, so each burst of events
        /// produces one update.
        /// </summary>
        private static readonly Timer timer;
        private static ManagementEventWatcher watcher;
        private static Action<IEnumerable<UsbBluetoothDevice>> devicesChange;
        private static ChannelFactory<IBluetoothHelperService> pipeFactory;
        private static IBluetoothHelperService channel;
        private const string pipeUri = "net.pipe://localhost/DeviceVendor.BluetoothHelperServicePipe";

        public static readonly TimeSpan InquiryLength;
        /// <summary>
        /// In milliseconds. Helper.Connect uses it for both the receive and send timeouts of the
        /// socket.
        /// </summary>
        public static readonly int ReceiveTimeout;

        static BluetoothUtility()
        {
            deviceLocker = new object();
            devices = new Dictionary<string, UsbBluetoothDevice>();
            timer = new Timer(1000);
            InquiryLength = TimeSpan.FromSeconds(3);
            ReceiveTimeout = 1000;
            timer.Elapsed += TimerElapsed;
        }

        public static bool IsBluetoothAvailable()
        {
            return BluetoothRadio.IsSupported;
        }

        /// <summary>
        /// Blocking inquiry. Any exception, including an unsupported platform, yields an empty
        /// array, so the caller cannot tell a failure from no devices found.
        /// </summary>
        public static BluetoothDevice[] GetDevices()
        {
            try
            {
                using (var client = new BluetoothClient())
                {
                    var allDevices = client.DiscoverDevicesInRange();
                    // Keeps only devices whose class of device is Health.
                    var myodevices = allDevices.Where(x => x.ClassOfDevice.Device == DeviceClass.Health);
                    var myobluetoothdevices = myodevices.Select(x => new BluetoothDevice(x.DeviceName, x.DeviceAddress.ToInt64()));
                    return myobluetoothdevices.ToArray();
                }
            }
            catch (PlatformNotSupportedException)
            {
            }
            catch
            {
            }
            return new BluetoothDevice[] { };
        }


        /// <summary>
        /// Restarting is allowed: the previous watcher, dictionary contents and channel are torn
        /// down first. Lock re-entry by the same thread is permitted, so the nested
        /// StopDeviceMonitoring call does not deadlock.
        /// </summary>
        public static void StartDeviceMonitoring(Action<IEnumerable<UsbBluetoothDevice>> change = null)
        {
            lock (deviceLocker)
            {
                StopDeviceMonitoring();
                devicesChange = change;

                // WITHIN 10 makes WMI poll for PnP creation, deletion and modification every 10
                // seconds.
                watcher = new ManagementEventWatcher("SELECT * FROM __InstanceOperationEvent WITHIN 10 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                watcher.EventArrived += EventArrived;
                watcher.Start();

                pipeFactory = new ChannelFactory<IBluetoothHelperService>(new NetNamedPipeBinding(), new EndpointAddress(pipeUri));
                // Created before the initial scan, because UpdateDevices may call through the
                // channel immediately.
                channel = pipeFactory.CreateChannel();
                using (var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity"))
                {
                    foreach (var queryObj in searcher.Get())
                    {
                        // Entries without a ClassGuid are skipped before a UsbBluetoothDevice is
                        // built. Dictionary.Add throws if two entries share a DeviceID.
                        if (queryObj["ClassGuid"] != null)
                        {
                            var device = new UsbBluetoothDevice(queryObj);
                            if (device.IsBluetooth)
                            {
                                devices.Add(device.DeviceID, device);
                            }
                        }
                    }
                }
                // Applies the policy right away. The change callback is not invoked for this
                // initial set; only TimerElapsed invokes it.
                UpdateDevices();
            }
        }

        public static void StopDeviceMonitoring()
        {
            lock (deviceLocker)
            {
                // A non-null watcher marks monitoring as active, so calling Stop twice is
                // harmless.
                if (watcher != null)
                {
                    devicesChange = null;
                    watcher.Dispose();
                    watcher = null;
                    devices.Clear();
                    timer.Stop();
                    pipeFactory.Close();
                    channel = null;
                }
            }
        }

        /// <summary>
        /// Runs on the WMI thread. Deletions remove the entry; creations and modifications insert
        /// or replace it. Exceptions are swallowed so the watcher keeps running.
        /// </summary>
        private static void EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                lock (deviceLocker)
                {
                    var newEvent = e.NewEvent["TargetInstance"] as ManagementBaseObject;
                    var pnpEvent = e.NewEvent.ClassPath.ClassName;

                    var device = new UsbBluetoothDevice(newEvent);
                    if (device.IsBluetooth)
                    {
                        if (pnpEvent == "__InstanceDeletionEvent")
                        {
                            devices.Remove(device.DeviceID);
                        }
                        else
                        {
                            devices[device.DeviceID] = device;
                        }
                        // Stop followed by Start restarts the one-second countdown, so updates
                        // wait until events have been quiet for a second.
                        timer.Stop();
                        timer.Start();
                    }
                }
            }
            catch { }
        }

        private static void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (deviceLocker)
            {
                // Stopped first, so a failing update doesn't leave the timer firing every second.
                timer.Stop();
                if (devicesChange != null)
                {
                    // Invoked while the lock is held and given the dictionary's live Values
                    // collection.
                    devicesChange(devices.Values);
                }
                UpdateDevices();
            }
        }

        /// <summary>
        /// Error code 0 counts as enabled here. Example: if one "our stick" and one other adapter
        /// are both enabled, the other is disabled. If our sticks exist but none is enabled, the
        /// first one goes to EnableDevice. With no stick and no enabled others, the first other
        /// adapter goes to EnableDevice.
        /// </summary>
        private static void UpdateDevices()
        {
            var usbs = devices.Values;
            var ours = usbs.Where(x => x.IsOurStick).ToList();
            var others = usbs.Where(x => !x.IsOurStick).ToList();
            var oursEnabled = ours.Where(x => x.ConfigManagerErrorCode == 0).ToList();
            var othersEnabled = others.Where(x => x.ConfigManagerErrorCode == 0).ToList();

            if (ours.Count > 0 && othersEnabled.Count > 0)
            {
                othersEnabled.ForEach(d => SetDeviceEnabled(d.ClassGuid, d.DeviceID, false));
            }

            if (ours.Count > 0 && oursEnabled.Count == 0)
            {
                EnableDevice(ours.First(), "our");
            }

            if (ours.Count == 0 && othersEnabled.Count == 0 && others.Count > 0)
            {
                EnableDevice(others.First(), "other");
            }
        }

        /// <summary>
        /// Only codes 10 and 22 lead to a call: 10 sends a disable request and 22 an enable
        /// request. Any other code leaves the device untouched.
        /// </summary>
        private static void EnableDevice(UsbBluetoothDevice d, string type)
        {
            if (d.ConfigManagerErrorCode == 10)
            {
                SetDeviceEnabled(d.ClassGuid, d.DeviceID, false);
            }
            else if (d.ConfigManagerErrorCode == 22)
            {
                SetDeviceEnabled(d.ClassGuid, d.DeviceID, true);
            }
        }

        /// <summary>
        /// Forwards the request over the named pipe. It depends on channel, which exists only while
        /// monitoring is active.
        /// </summary>
        private static void SetDeviceEnabled(Guid classGuid, string instanceId, bool enable)
        {
            channel.SetDeviceEnabled(classGuid, instanceId, enable);
        }
    }
}
