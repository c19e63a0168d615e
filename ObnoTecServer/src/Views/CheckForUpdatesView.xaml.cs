/*
 * Window for the update-check view model; its content is defined in XAML.
 */
namespace ObnoTecServer.Views
{
    using System.Windows;

    public partial class CheckForUpdatesView : Window
    {
        public CheckForUpdatesView()
        {
            InitializeComponent();
        }
    }
}
