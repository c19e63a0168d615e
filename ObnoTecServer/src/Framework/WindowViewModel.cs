namespace ObnoTec.Framework
{
    using System;
    using System.Windows;

    /// <summary>
    /// View model of a window: Activate runs when the window opens, CanClose is asked before it
    /// closes.
    /// </summary>
    public abstract class WindowViewModel : NotifyPropertyChanged
    {
        private Window window;

        public virtual void Activate()
        {
        }

        public virtual Boolean CanClose()
        {
            return true;
        }

        public void Close()
        {
            window.Close();
        }

        internal void Attach(Window view)
        {
            window = view;
            view.DataContext = this;
            view.Loaded += (s, e) => Activate();
            view.Closing += (s, e) => e.Cancel = !CanClose();
        }
    }
}
