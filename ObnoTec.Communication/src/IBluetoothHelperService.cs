/*
 * A WCF contract whose single operation enables or disables a device and returns text.
 */
using System;
using System.ServiceModel;

namespace ObnoTec.Communication
{
    [ServiceContract]
    interface IBluetoothHelperService
    {
        [OperationContract]
        string SetDeviceEnabled(Guid classGuid, string instanceId, bool enable);
    }
}
