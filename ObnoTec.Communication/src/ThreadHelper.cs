using System;
using System.Threading;

namespace Core.Common
{
    /// <summary>
    /// Starts background threads whose exceptions end only that thread: they go to onError when
    /// one is given and are dropped otherwise.
    /// </summary>
    public static class ThreadHelper
    {
        private static readonly TimeSpan stopTimeout = TimeSpan.FromSeconds(5);

        public static Thread Start(Action body, Action<Exception> onError, string name = null, ThreadPriority priority = ThreadPriority.Normal)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    onError?.Invoke(e);
                }
            })
            {
                Name = name,
                Priority = priority,
                IsBackground = true,
            };
            thread.Start();
            return thread;
        }

        /// <summary>
        /// The thread's loop must end by itself (the callers clear IsRunning first); this waits
        /// for it and clears the reference.
        /// </summary>
        public static void Abort(ref Thread thread)
        {
            var stopping = thread;
            thread = null;
            if (stopping != null && stopping != Thread.CurrentThread)
                stopping.Join(stopTimeout);
        }
    }
}
