/*
 * Window for the About view model; its content is defined in XAML.
 */
namespace ObnoTecServer.Views
{
    using System.Windows;

    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
