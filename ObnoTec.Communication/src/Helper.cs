/*
 * Shared Bluetooth support. ParseName turns an advertised name into an id, a display name and a
 * device type. Connect opens the RFCOMM serial link, repeats the pin handshake until the device
 * accepts it, and records progress and failure reasons on the device. UnixTimeStampToDateTime
 * converts seconds since the epoch. Log is a replaceable trace hook.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading;

namespace ObnoTec.Communication
{
    internal static class Helper
    {
        /// <summary>
        /// Defaults to a method that does nothing. Assign a delegate to capture the connection
        /// trace.
        /// </summary>
        public static Action<string> Log = DefaultLog;
        /// <summary>
        /// Maps short advertised names to the names that ParseName then tries as DeviceType
        /// members.
        /// </summary>
        private static Dictionary<string, string> secondNames = new Dictionary<string, string>
        {
            { "MyoPro", "MyoPlus1Pro" },
            { "Myo2Pro", "MyoPlus2Pro" },
            { "Myo4Pro", "MyoPlus4Pro" }
        };

        private static void DefaultLog(string message)
        {

        }

        /// <summary>
        /// Example: "Myo4Pro_v2.1-1a2b" splits at '-' into "Myo4Pro_v2.1" and "1a2b". The regex
        /// removes "_v2.1", and the map turns "Myo4Pro" into "MyoPlus4Pro". Id becomes "1A2B". Only
        /// the first two dash-separated parts are used.
        /// </summary>
        public static IdNameType ParseName(BluetoothAddress address, string name)
        {
            var nt = new IdNameType();
            // A name that is only the colon-formatted address becomes empty, which gives an empty
            // Name and Id and, because parsing "" fails, DeviceType.Unknown.
            name = name == address.ToString("C") ? "" : name;
            var split = name.Split('-');
            nt.Name = Regex.Replace(split[0], "_v.+$", "");
            nt.Id = split.Length > 1 ? split[1].ToUpper() : "";

            if (secondNames.ContainsKey(nt.Name))
            {
                nt.Name = secondNames[nt.Name];
            }

            if (Enum.TryParse(nt.Name, out DeviceType dt))
            {
                nt.DeviceType = dt;
            }
            else
            {
                nt.DeviceType = DeviceType.Unknown;
            }
            return nt;

        }

        /// <summary>
        /// Each call counts as one attempt. Retries rises, and Reason from the previous failure
        /// prefixes the status. Example: Reason "Timeout" on the third attempt gives "[Timeout] -
        /// [Reconnecting] (3)".
        /// </summary>
        public static IConnection Connect(IBluetoothDevice device, BluetoothAddress address)
        {
            BluetoothClient bluetoothClient = null;

            try
            {
                device.Retries++;
                device.Aborted = false;
                var statusText = "";
                if (device.Reason != null) statusText += $"[{device.Reason}] - ";
                if (device.Retries > 1)
                {
                    statusText += $"[Reconnecting] ({device.Retries})";
                }
                else
                {
                    statusText += "[Connecting]";
                }
                device.ConnectionStatus = statusText;

                bluetoothClient = new BluetoothClient
                {
                    Client =
                    {
                        ReceiveTimeout = BluetoothUtility.ReceiveTimeout,
                        SendTimeout = BluetoothUtility.ReceiveTimeout
                    }
                };

                Log(">>> Pair request...");
                // Pairs with the fixed pin "1234" before the socket connect.
                BluetoothSecurity.PairRequest(address, "1234");
                Log(">>> Connecting...");

                var start = DateTime.Now;
                bluetoothClient.Connect(new BluetoothEndPoint(address, BluetoothService.SerialPort));
                var span = DateTime.Now - start;
                Log($">>> Connected after {span.TotalSeconds}s");

                var reader = new BluetoothReader(bluetoothClient);

                device.ConnectionStatus = "SendingPinCode";
                Log(">>> Sending Pin Code " + device.Pin);

                // If device.Pin is unchanged since the last pass, the pin is treated as wrong and
                // IsPinRequired is raised so the user can supply a new one. The loop ends when
                // InitializeWithPin succeeds or when IsPinAccepted reports success after a Ping.
                string lastPin = null;
                do
                {
                    if (lastPin == device.Pin)
                    {
                        device.IsPinRequired = true;
                    }
                    else
                    {
                        lastPin = device.Pin;
                    }
                    if (reader.InitializeWithPin(device.Pin))
                        break;
                    Thread.Sleep(500);
                    if (device.Aborted)
                    {
                        device.Reason = null;
                        device.Retries = 0;
                        device.ConnectionStatus = "";
                        // AbortedException derives from SocketException, so it passes through the
                        // SocketException handler below before being rethrown.
                        throw new AbortedException();
                    }
                    reader.Ping();
                }
                while (!reader.IsPinAccepted());

                device.Reason = null;
                device.Retries = 0;
                device.ConnectionStatus = "";

                // The reader now owns the client. Clearing the local keeps the finally block from
                // disposing it, so disposal there happens only on failure paths.
                bluetoothClient = null;
                return reader;
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.InvalidArgument)
                {
                    device.Reason = "ConnectionError";
                    // Linear backoff capped at 5000 ms. Example: the fourth retry sleeps 2000 ms,
                    // and the twelfth sleeps the full 5000 ms.
                    Thread.Sleep(Math.Min(device.Retries * 500, 5000));
                }
                else if (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    device.Reason = "Timeout";
                }
                else
                {
                    device.Reason = "UnknownError";
                }
                throw;
            }
            catch (TimeoutException)
            {
                device.Reason = "ConnectionTimeout";
                throw;
            }
            catch (System.IO.IOException)
            {
                device.Reason = "TransmissionError";
                throw;
            }
            catch (Exception ex) when (!(ex is AbortedException))
            {
                device.Reason = "UnknownError";
                throw;
            }
            finally
            {
                bluetoothClient?.Dispose();
            }
        }

        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // The epoch is created with Local kind, so ToLocalTime returns it unchanged and the
            // seconds count from local midnight. For example, 86400 gives one day after that local
            // start.
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Local);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dtDateTime;
        }
    }
}
