using System;

namespace ObnoTec.Communication
{
    public partial class Device
    {
        public bool IsSimplex { get { return Type == DeviceType.ObnoTecSimplex; } }
        public bool IsSimplexPro { get { return Type == DeviceType.ObnoTecSimplexPro; } }

        /// <summary>
        /// Each kind of device opens its own transport; a plain Device has none.
        /// </summary>
        public virtual IConnection Connect()
        {
            throw new NotSupportedException();
        }
    }
}
