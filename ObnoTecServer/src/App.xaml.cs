/*
 * Starts the server's main window after loading the text resources for the configured language;
 * the static members fix where the data folder, database and settings live.
 */
namespace ObnoTecServer
{
    using System;
    using System.IO;
    using System.Windows;
    using ObnoTec.Framework;
    using ObnoTec.Models;
    using ObnoTecServer.ViewModels;

    /// <summary>
    /// The server program: its data folder, settings and database, and the main window.
    /// </summary>
    public partial class App : FrameworkApplication
    {
        /// <summary>
        /// Static initializers run in text order, so the folder is created, parents included,
        /// before DatabaseFile and Config use it.
        /// </summary>
        public static String DataPath { get; } = Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObnoTec", "Server")).FullName;

        public static String DatabaseFile { get; } = Path.Combine(DataPath, "Database.db");

        public static Config Config { get; } = Config.Load(Path.Combine(DataPath, "Settings.json"));

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Merged before the window is made so Show.Text finds its keys; for the id "de" the
            // file is src/Resources/Strings.de.xaml.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("src/Resources/Strings." + LanguageHelper.GetCurrentLanguage().Id + ".xaml", UriKind.Relative)
            });
            MainWindow = Show.CreateWindow(new MainViewModel());
            MainWindow.Show();
        }
    }
}
