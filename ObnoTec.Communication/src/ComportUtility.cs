/*
 * Finds the COM ports of USB serial devices and reads the installed Silicon Laboratories driver
 * version. GetDevices runs a WMI query for PnP entities whose device ID contains one of three
 * product IDs, takes the "COMn" name from each device's friendly name, and flags devices whose ID
 * contains PID_6001. GetDriverVersion first scans the uninstall entries for the driver package,
 * then falls back to the vendor's own registry keys; it keeps the highest version found and
 * returns null if neither source yields one.
 */
namespace ObnoTec.Communication
{
    using Microsoft.Win32;

    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Management;
    using System.Text.RegularExpressions;

    public static class ComportUtility
    {
        private static readonly object locker = new();
        
        /// <summary>
        /// The WMI query string repeats these three IDs literally, so a change here must also be
        /// made in that query.
        /// </summary>
        private const string DevicePID1 = "EA60";
        private const string DevicePID2 = "8738";
        private const string DevicePID3 = "6001";

        public static IEnumerable<ComportDevice> GetDevices()
        {
            var searchQuery = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%PID_EA60%' OR DeviceID LIKE '%PID_8738%' OR DeviceID LIKE '%PID_6001%'";
            // Results are copied into a list so they stay usable after the searcher is disposed
            // and the lock is released.
            var ports = new List<ComportDevice>();

            // WMI Query is not thread safe!
            lock (locker)
            using (var searcher = new ManagementObjectSearcher(searchQuery))
            using (var results = searcher.Get())
            {
                foreach (var device in results)
                using (device)
                {
                    string name = device.GetPropertyValue("Name").ToString();

                    bool isSilabVCP = device.GetPropertyValue("DeviceID").ToString().Contains("PID_" + DevicePID3);

                    // A name such as "USB Serial Device (COM5)" yields "COM5"; devices whose name
                    // has no "(COMn)" part are skipped.
                    var match = Regex.Match(name, @"\((COM\d+)\)");
                    if (match.Success)
                    {
                        ports.Add(new ComportDevice(match.Groups[1].Value, isSilabVCP));
                    }
                }
            }

            return ports;
        }


        public static Version GetDriverVersion()
        {
            Version result, driverVersion = null;

            // Ugly way to parse installed driver version from the uninstall section in the registry
            try
            {
                // Picks the registry view that matches the OS bitness, so a 32-bit process on
                // 64-bit Windows still sees the 64-bit uninstall entries.
                using (var localhost = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (var uninstall64 = localhost.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    foreach (var name in uninstall64.GetSubKeyNames())
                    using (var app = uninstall64.OpenSubKey(name))
                    {
                        var displayName = app.GetValue("DisplayName");
                        if (displayName == null || !displayName.ToString().StartsWith("Windows Driver Package - Silicon Laboratories"))
                            continue;
                        var dv = app.GetValue("DisplayVersion");
                        if (dv == null)
                            continue;
                        string str = dv.ToString();
                        // Parses the text after the first space, so "x 1.2.3" gives 1.2.3; with no
                        // space, IndexOf returns -1 and the whole string is parsed.
                        if (Version.TryParse(str.Substring(str.IndexOf(' ') + 1), out result))
                        {
                            // When several packages match, the highest version wins.
                            if (driverVersion == null || driverVersion < result)
                                driverVersion = result;
                        }
                    }
            }
            catch { }

            // If the ugly way fails, try another approach
            if (driverVersion == null)
            {
                // Under the vendor key, the subkey names are themselves version strings; subKey1
                // is tried first, and subKey2 only when subKey1 is absent.
                string key = "SOFTWARE\\Silicon Laboratories, Inc.";
                string subKey1 = "Silicon Laboratories CP210x VCP Drivers for Windows XP/2003";
                string subKey2 = "Silicon Laboratories CP210x VCP Drivers for Windows XP/2003 Server/Vista/7";
                using (var baseKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (baseKey != null)
                    {
                        using (var vcpKey = baseKey.OpenSubKey(subKey1) ?? baseKey.OpenSubKey(subKey2))
                        {
                            if (vcpKey != null)
                            {
                                foreach (var name in vcpKey.GetSubKeyNames())
                                {
                                    // Subkey names that are not versions are ignored.
                                    if (Version.TryParse(name, out result))
                                    {
                                        if (driverVersion == null || driverVersion < result)
                                            driverVersion = result;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Returns null when neither registry source gave a parsable version.
            return driverVersion;
        }
    }
}
