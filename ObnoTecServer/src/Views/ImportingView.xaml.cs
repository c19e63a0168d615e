/*
 * Window named for importing; its content is defined in XAML.
 */
namespace ObnoTecServer.Views
{
    using System.Windows;

    public partial class ImportingView : Window
    {
        public ImportingView()
        {
            InitializeComponent();
        }
    }
}
