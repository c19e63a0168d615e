namespace ObnoTec.Framework
{
    using System;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Base of the program's application: its title and version, the UI thread for Execute, and
    /// the handling of exceptions that reach the UI.
    /// </summary>
    public class FrameworkApplication : Application
    {
        public static FrameworkApplication CurrentApp => (FrameworkApplication)Current;

        public static String Title => Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyProductAttribute>().Product;

        public static String FullVersion => Assembly.GetEntryAssembly().GetName().Version.ToString();

        public static Boolean IsRestarting { get; protected set; }

        public FrameworkApplication()
        {
            DispatcherUnhandledException += (s, e) =>
            {
                HandleException(e.Exception);
                e.Handled = true;
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            Execute.SetUIThread(new DispatcherSynchronizationContext(Dispatcher));
            base.OnStartup(e);
        }

        public virtual void HandleException(Exception e)
        {
            MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
