/*
 * Supplies the About window with the application's title and full version, both read from
 * FrameworkApplication on each access.
 */
namespace ObnoTecServer.ViewModels
{
    using System;
    using ObnoTec.Framework;

    public class AboutViewModel : WindowViewModel
    {
        public String Title
        {
            get
            {
                return FrameworkApplication.Title;
            }
        }

        public String Version
        {
            get
            {
                return FrameworkApplication.FullVersion;
            }
        }
    }
}
