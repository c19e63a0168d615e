using System;
using System.Threading;

namespace ObnoTec
{
    /// <summary>
    /// Runs actions on the program's UI thread. Until a program hands in its UI thread's context,
    /// and on that thread itself, the action runs at once; from any other thread it is queued.
    /// </summary>
    public static class Execute
    {
        private static SynchronizationContext context;
        private static Thread uiThread;

        public static void SetUIThread(SynchronizationContext uiContext)
        {
            context = uiContext;
            uiThread = Thread.CurrentThread;
        }

        public static void OnUIThread(Action action)
        {
            if (context == null || Thread.CurrentThread == uiThread)
                action();
            else
                context.Post(_ => action(), null);
        }
    }
}
