/*
 * Derives every application path once, at type initialisation, from a single base folder under the
 * roaming application-data directory. That folder holds the swb.ini settings file, a Logs folder
 * with the main and updater logs, and a Hidden folder with the splash image in PNG and JPG forms.
 */
using System;
using System.IO;

namespace Secure_Web_Browser.Helpers
{
    class SwsPaths
    {
        private static readonly string BasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUASALIX Software", "VDI Access Suite", "Secure Web Browser");

        /// <summary>
        /// This is the base folder itself, the one that contains swb.ini, not a file path.
        /// </summary>
        public static readonly string RootIniPath = BasePath;
        public static readonly string SwsIniPath = Path.Combine(BasePath, "swb.ini");
        public static readonly string LogsPath = Path.Combine(BasePath, "Logs");
        public static readonly string LogsFilePath = Path.Combine(LogsPath, "swb.log");
        public static readonly string UpdaterLogsFilePath = Path.Combine(LogsPath, "updater.log");
        public static readonly string HiddenPath = Path.Combine(BasePath, "Hidden");
        public static readonly string SplashPngPath = Path.Combine(HiddenPath, "Splash.png");
        public static readonly string SplashJpgPath = Path.Combine(HiddenPath, "Splash.jpg");
    }
}
