/*
 * Backs the main server window. It owns one Server, mirrors the clients that server reports as
 * connected into Clients, and exposes start, stop and maintenance commands. The constructor builds
 * the server, and Activate starts it on the configured port. Backup, restore, import and exit are
 * enabled only while the server is stopped, since all their flags derive from IsStarted.
 * ImportDatabase stops the server itself and restarts it afterwards if it had been running.
 */
namespace ObnoTecServer.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq.Expressions;
    using ObnoTec;
    using ObnoTec.Framework;
    using ObnoTec.Models;

    public class MainViewModel : WindowViewModel
    {
        private Boolean _isStarted;
        /// <summary>
        /// Replaced only by CreateServer, which also wires its connect and disconnect events to
        /// Clients.
        /// </summary>
        private Server server;
        private Language _language;

        public ObservableCollection<Client> Clients { get; private set; }

        public String Title
        {
            get
            {
                return String.Format("{0} {1}", FrameworkApplication.Title, FrameworkApplication.FullVersion);
            }
        }

        public Language Language
        {
            get
            {
                return _language;
            }

            // A non-null value is also written to App.Config as its Id, while null only clears the
            // field.
            set
            {
                if (_language != value)
                {
                    _language = value;
                    NotifyChange(() => Language);

                    if (value != null)
                    {
                        App.Config.Language = value.Id;
                    }
                }
            }
        }

        public Boolean IsStarted
        {
            get
            {
                return _isStarted;
            }

            // IsStopped and every Can flag are computed from this field, so each one is
            // re-notified here. A new derived flag must be added to this list, or its bindings
            // will not refresh.
            set
            {
                if (_isStarted != value)
                {
                    _isStarted = value;
                    NotifyChange(() => IsStarted);
                    NotifyChange(() => IsStopped);
                    NotifyChange(() => CanStart);
                    NotifyChange(() => CanStop);
                    NotifyChange(() => CanExit);
                    NotifyChange(() => CanBackupData);
                    NotifyChange(() => CanRestore);
                    NotifyChange(() => CanImportDatabase);
                }
            }
        }

        public Boolean IsStopped
        {
            get
            {
                return !_isStarted;
            }
        }

        /// <summary>
        /// Reads and writes straight through App.Config, so the view model keeps no copy of the
        /// port.
        /// </summary>
        public Int32 PortNumber
        {
            get
            {
                return App.Config.PortNumber;
            }

            set
            {
                if (App.Config.PortNumber != value)
                {
                    App.Config.PortNumber = value;
                    NotifyChange(() => PortNumber);
                }
            }
        }

        public Boolean CanStart
        {
            get
            {
                return !IsStarted;
            }
        }

        public Boolean CanStop
        {
            get
            {
                return IsStarted;
            }
        }

        public Boolean CanExit
        {
            get
            {
                return !IsStarted;
            }
        }

        public Boolean CanBackupData
        {
            get
            {
                return !IsStarted;
            }
        }

        public Boolean CanRestore
        {
            get
            {
                return !IsStarted;
            }
        }

        public Boolean CanImportDatabase
        {
            get
            {
                return !IsStarted;
            }
        }

        public MainViewModel()
        {
            // Runs before Clients exists, which is fine because the setter touches only the field
            // and config. CreateServer must come after Clients is created because it clears that
            // collection.
            Language = LanguageHelper.GetCurrentLanguage();
            Clients = new ObservableCollection<Client>();
            CreateServer();
        }

        public override void Activate()
        {
            Start();
        }

        public override Boolean CanClose()
        {
            // Skips the exit prompt while the application is restarting.
            return FrameworkApplication.IsRestarting || Show.Confirmation("ConfirmExit");
        }

        public void Start()
        {
            // Always uses the configured port. PortNumber is re-notified afterwards so bound views
            // re-read the config value.
            server.Start(App.Config.PortNumber);
            IsStarted = true;
            NotifyChange(() => PortNumber);
        }

        public void Stop()
        {
            server.Stop();
            IsStarted = false;
        }

        public void BackupData()
        {
            // A null path means the dialog was cancelled, and nothing is written.
            var path = Show.SaveFileDialog(BackupHelper.CreateFileName(), ".zip", "ZIP Files|*.zip");

            if (path == null)
            {
                return;
            }

            BackupHelper.Backup(path, App.DataPath);
            Show.Notice("BackupComplete");
        }

        public void Restore()
        {
            // The user confirms before choosing a file, and either step can cancel without
            // changing data.
            if (!Show.Confirmation("ConfirmRestore"))
            {
                return;
            }

            var path = Show.OpenFileDialog(null, "ZIP Files|*.zip");

            if (path == null)
            {
                return;
            }

            BackupHelper.Restore(path, App.DataPath);
            Show.Notice("RestoreCompleteServer");
        }

        public void Exit()
        {
            Close();
        }

        public void ImportDatabase()
        {
            if (!Show.Confirmation("ConfirmImportDatabase"))
            {
                return;
            }

            // The prior state is remembered so the server restarts even when the folder dialog is
            // cancelled.
            var wasStarted = IsStarted;

            Stop();

            var path = Show.OpenFolderDialog(
                DatabaseImporter.GetDefaultDataPath()
            );

            if (path != null)
            {
                Show.Window(new ImportingViewModel(path));
            }

            if (wasStarted)
            {
                // Runs after Show.Window returns, and only if the server had been running.
                Start();
            }
        }

        public void CheckForUpdates()
        {
            Show.Window(new CheckForUpdatesViewModel());
        }

        public void ShowAbout()
        {
            Show.Window(new AboutViewModel());
        }

        private void CreateServer()
        {
            // Removes stale entries and stops any existing server before replacing it, so a new
            // server starts with an empty client list.
            Clients.Clear();

            if (server != null)
            {
                server.Stop();
            }

            server = new Server();
            // e.Result carries the client, which is added on connect and removed on disconnect.
            server.ClientConnected += (s, e) => Clients.Add(e.Result);
            server.ClientDisconnected += (s, e) => Clients.Remove(e.Result);
        }
    }
}
