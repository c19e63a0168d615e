/*
 * Imports a database for a progress window without blocking the UI. Activate starts a background
 * task. The task copies the current database file to an unused numbered backup name, imports from
 * the chosen path into an opened database, and feeds importer callbacks into Progress. It then
 * returns to the UI thread to show a notice or report the error, and it closes the window in both
 * cases.
 */
namespace ObnoTecServer.ViewModels
{
    using System;
    using System.IO;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using ObnoTec;
    using ObnoTec.Framework;

    public class ImportingViewModel : WindowViewModel
    {
        private String path;
        private Int32 _progress;

        public Int32 Progress
        {
            get
            {
                return _progress;
            }

            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    NotifyChange(() => Progress);
                }
            }
        }

        public ImportingViewModel(String path)
        {
            this.path = path;
        }

        public override void Activate()
        {
            Task.Factory.StartNew(() => ImportDatabase(path));
        }

        private void ImportDatabase(String path)
        {
            try
            {
                var i = 0;
                String backupPath;

                // Example: if Database-before-import-1.db and -2.db already exist, the loop
                // settles on -3.db, so earlier backups are left intact.
                do
                {
                    backupPath = Path.Combine(App.DataPath, "Database-before-import-" + (++i) + ".db");
                }
                while (File.Exists(backupPath));

                // The copy happens before the database is opened, so it holds the state from
                // before any import writes.
                File.Copy(App.DatabaseFile, backupPath, true);

                using (var database = Server.OpenDatabase())
                {
                    // Each value the importer reports is assigned to Progress, which raises a
                    // change notification only when the value differs.
                    new DatabaseImporter().Import(database, path, false, p => Progress = p);
                }

                Execute.OnUIThread(() =>
                {
                    Show.Notice("ServerImportComplete");
                    Close();
                });
            }
            catch (Exception e)
            {
                Execute.OnUIThread(() =>
                {
                    FrameworkApplication.CurrentApp.HandleException(e);
                    Close();
                });
            }
        }
    }
}
