/*
 * Gives view models one place to show texts, messages, dialogs and windows. Texts come from the
 * application's resources, so the language dictionary must be merged first; windows are found from
 * the view model's type by name and attached to it before they are shown.
 */
namespace ObnoTec.Framework
{
    using System;
    using System.Windows;
    using Microsoft.Win32;

    /// <summary>
    /// Messages by text key, file and folder dialogs (null when cancelled), and windows for view
    /// models: the view of Namespace.ViewModels.XViewModel is Namespace.Views.XView.
    /// </summary>
    public static class Show
    {
        public static String Text(String key)
        {
            // FindResource throws when the key is missing, and the cast requires the resource to
            // be a string.
            return (String)Application.Current.FindResource(key);
        }

        public static Boolean Confirmation(String key)
        {
            return MessageBox.Show(Text(key), FrameworkApplication.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public static void Notice(String key)
        {
            MessageBox.Show(Text(key), FrameworkApplication.Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static String SaveFileDialog(String fileName, String extension, String filter)
        {
            var dialog = new SaveFileDialog { FileName = fileName, DefaultExt = extension, Filter = filter };
            // ShowDialog returns null or false on cancel; both give null here.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public static String OpenFileDialog(String initial, String filter)
        {
            var dialog = new OpenFileDialog { InitialDirectory = initial, Filter = filter };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public static String OpenFolderDialog(String initial)
        {
            var dialog = new OpenFolderDialog { InitialDirectory = initial };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }

        /// <summary>
        /// Shows the view model's window and returns when it has closed.
        /// </summary>
        public static void Window(WindowViewModel viewModel)
        {
            var window = CreateWindow(viewModel);
            // Owned by the main window so it stays above it; ShowDialog blocks until it closes.
            window.Owner = Application.Current.MainWindow;
            window.ShowDialog();
        }

        public static System.Windows.Window CreateWindow(WindowViewModel viewModel)
        {
            var type = viewModel.GetType();
            // Every "ViewModel" in the full name is replaced, e.g.
            // ObnoTecServer.ViewModels.AboutViewModel becomes ObnoTecServer.Views.AboutView; the
            // type must be a Window with a parameterless constructor in the same assembly, or this
            // throws.
            var view = (System.Windows.Window)Activator.CreateInstance(type.Assembly.GetType(type.FullName.Replace("ViewModel", "View"), true));
            viewModel.Attach(view);
            return view;
        }
    }
}
