/*
 * Routes protocol calls to a MouseDevice: Initialize and ReadPacket forward the Device to it, and
 * the connection argument is never read.
 */
using System.Management;

namespace ObnoTec.Communication.Protocols
{
	public class SimulatorProtocol : Protocol
	{
		private MouseDevice device;

		public SimulatorProtocol(MouseDevice device)
		{
			this.device = device;
		}

		public override void Initialize(Device device, IConnection reader)
		{
			this.device.Connected(device);
		}

		public override void ReadPacket(Device device, IConnection reader)
		{
			this.device.ReadPacket(device);
		}
	}
}
