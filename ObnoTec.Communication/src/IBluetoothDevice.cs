/*
 * Settable Bluetooth connection state: retry count, abort flag, PIN need, PIN, reason and status
 * text.
 */
namespace ObnoTec.Communication
{
    interface IBluetoothDevice
    {
        int Retries { get; set; }
        bool Aborted { get; set; }
        bool IsPinRequired { get; set; }
        string Reason { get; set; }
        string ConnectionStatus { get; set; }
        string Pin { get; set; }
    }
}
