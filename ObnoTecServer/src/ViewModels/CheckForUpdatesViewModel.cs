/*
 * Fetches the newest version as text when the window activates and shows a message comparing it
 * with this one.
 */
namespace ObnoTecServer.ViewModels
{
    using System;
    using System.Net.Http;
    using ObnoTec.Framework;

    /// <summary>
    /// Compares this version with the newest one published at the configured update address.
    /// </summary>
    public class CheckForUpdatesViewModel : WindowViewModel
    {
        private String _message;

        public String CurrentVersion
        {
            get
            {
                return FrameworkApplication.FullVersion;
            }
        }

        public String Message
        {
            get
            {
                return _message;
            }

            set
            {
                if (_message != value)
                {
                    _message = value;
                    NotifyChange(() => Message);
                }
            }
        }

        public override async void Activate()
        {
            try
            {
                using (var http = new HttpClient())
                {
                    // The reply must be only a version string; whitespace around it is trimmed.
                    var newest = Version.Parse((await http.GetStringAsync(App.Config.UpdateAddress)).Trim());
                    // System.Version compares part by part, and a missing part counts as less than
                    // 0, so 2.1 is older than 2.1.0.
                    var key = newest > Version.Parse(CurrentVersion) ? "UpdateAvailable" : "NoUpdate";
                    Message = String.Format(Show.Text(key), newest);
                }
            }
            catch (Exception e)
            {
                // Any failure, such as no network or an unparsable reply, shows its message
                // instead.
                Message = e.Message;
            }
        }
    }
}
