/*
 * Holds the configuration-update rules for the INI file: a case-insensitive set of section names
 * treated as managed, a list of section and key pairs marked restart-critical (here only
 * Settings/Mode), and a dedicated logger. The logger writes Information level and above to the
 * updater log, rolling daily, keeping 31 files of at most 1 GiB each, and the file is opened
 * shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IniParser;
using IniParser.Model;
using Serilog;

namespace Secure_Web_Browser.Helpers
{
    internal static class ConfigUpdater
    {
        private static readonly HashSet<string> ManagedSections = new(StringComparer.OrdinalIgnoreCase)
        {
            "Settings",
            "URL",
            "Visible",
            "Refresh",
            "Menu",
            "Delay"
        };

        private static readonly (string Section, string Key)[] RestartCriticalKeys =
        {
            ("Settings", "Mode"),
        };

        private static readonly ILogger UpdLog = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(SwsPaths.UpdaterLogsFilePath,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

    }
}
