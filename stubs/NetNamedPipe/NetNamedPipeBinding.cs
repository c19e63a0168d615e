// Stand-in for NetNamedPipeBinding (package System.ServiceModel.NetNamedPipe), which no package
// registry here serves. The named-pipe transport exists on Windows only; here the binding
// refuses with the platform's exception when a channel is built on it.
using System;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    public class NetNamedPipeBinding : Binding
    {
        public override string Scheme => "net.pipe";

        public override BindingElementCollection CreateBindingElements()
        {
            throw new PlatformNotSupportedException("The named-pipe transport is available on Windows only.");
        }
    }
}
