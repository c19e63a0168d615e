using System;

namespace ObnoTec.Communication
{
    /// <summary>
    /// Runs its action when disposed.
    /// </summary>
    public class Disposer : IDisposable
    {
        private readonly Action action;

        public Disposer(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            action();
        }
    }
}
