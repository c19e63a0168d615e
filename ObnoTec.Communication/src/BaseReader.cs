/*
 * Base class for connection readers. Every member is a virtual default that does nothing, except
 * ReadBytes, which throws NotSupportedException, so a subclass overrides only what its transport
 * supports. Dispose routes to the overridable Dispose(bool) and suppresses finalization.
 */
using System;

namespace ObnoTec.Communication
{
    public abstract class BaseReader : IConnection, IDisposable
    {
        public virtual bool CanRead() => true;
        public virtual void WriteBytes(byte[] buffer, int offset, int count) { }
        public virtual int ReadBytes(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public virtual bool SwitchBaudRate() { return false; }
        public virtual void Ping() { }
        public virtual void Name() { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }
}
