/*
 * Lets callers sync either of two Bluetooth device types through overloads.
 */
using System.ServiceModel;

namespace ObnoTec.Communication
{
	public interface IDeviceService
	{
		void Sync(BluetoothDevice device);
		void Sync(BluetoothDevice_ device);
	}
}
