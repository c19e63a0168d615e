/*
 * Main window whose button and menu handlers each forward to one MainViewModel method, with no
 * logic of their own.
 */
namespace ObnoTecServer.Views
{
    using System.Windows;
    using ObnoTecServer.ViewModels;

    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Assumes DataContext holds a MainViewModel before any click arrives.
        /// </summary>
        private MainViewModel ViewModel => (MainViewModel)DataContext;

        /// <summary>
        /// Start and Stop are separate handlers; this view doesn't check whether the server is
        /// already running.
        /// </summary>
        private void StartClick(object sender, RoutedEventArgs e) => ViewModel.Start();

        private void StopClick(object sender, RoutedEventArgs e) => ViewModel.Stop();

        private void BackupClick(object sender, RoutedEventArgs e) => ViewModel.BackupData();

        private void RestoreClick(object sender, RoutedEventArgs e) => ViewModel.Restore();

        private void ImportClick(object sender, RoutedEventArgs e) => ViewModel.ImportDatabase();

        private void CheckForUpdatesClick(object sender, RoutedEventArgs e) => ViewModel.CheckForUpdates();

        private void AboutClick(object sender, RoutedEventArgs e) => ViewModel.ShowAbout();

        private void ExitClick(object sender, RoutedEventArgs e) => ViewModel.Exit();
    }
}
