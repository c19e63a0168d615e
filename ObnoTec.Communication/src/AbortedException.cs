/*
 * Socket exception that Helper.Connect throws when the device's Aborted flag cancels the pin
 * exchange.
 */
using System;
using System.Net.Sockets;

namespace ObnoTec.Communication
{
    [Serializable]
    public class AbortedException : SocketException
    {
        public AbortedException() { }
    }
}
