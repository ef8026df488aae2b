using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Secure_Web_Browser
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private readonly string iniFilePath = Helpers.SwsPaths.SwsIniPath;

        // One kiosk instance per session.
        private const string KioskMutexName = @"Local\QUASALIX_SecureWebBrowser_Kiosk";
        private static Mutex _kioskMutex;

        /// <summary>
        /// Whether the embedded browser may open new windows the user navigates to (target=_blank
        /// / window.open). Off by default: kiosks must stay on the single approved page, and
        /// popups otherwise escape the locked-down window.
        /// </summary>
        public static bool AllowNewWindows { get; private set; } = false;

        private bool _startMaximized = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Registered before anything else so exceptions from reading the INI are logged too;
            // Handled stays false so the app still terminates after logging.
            DispatcherUnhandledException += (_, args) =>
            {
                WriteCrash(args.Exception);
                args.Handled = false;
            };
            // ExceptionObject need not be an Exception; the cast then gives null and the entry
            // holds only the timestamp.
            AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteCrash(args.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, args) => WriteCrash(args.Exception);

            base.OnStartup(e);

            // ReadFile below needs the file to exist, so a default one is written first on a fresh
            // machine.
            EnsureIniExists();

            var parser = new IniParser.FileIniDataParser();
            var data = parser.ReadFile(iniFilePath);

            string appMode = data["Settings"]["Mode"];
            
            ApplyBorderColor(data);

            // Read before the arguments, so -nw can only switch new windows on, never off.
            AllowNewWindows = ReadYes(data, "AllowNewWindows");

            // Arguments given on the command line override (and are then persisted to) the INI.
            (appMode, bool iniChanged) = ApplyArguments(e.Args, data, appMode);

            // Checked before the INI is written so a rejected second kiosk does not persist its
            // arguments.
            if (appMode == "Kiosk" && !AcquireKioskMutex())
            {
                WriteLog("Kiosk already running in this session, second instance not started");
                Shutdown();
                return;
            }

            if (iniChanged)
                parser.WriteFile(iniFilePath, data);

            // Avoids wiping cookies and cache out from under an instance that is already using
            // them.
            if (FreshStart && IsEstablishedInstanceRunning())
            {
                FreshStart = false;
                WriteLog($"Fresh start skipped ({appMode}): another instance is already running in this session");
            }

            ShowWindow(appMode);
        }

        /// <summary>
        /// Per-session mutex so only one instance stays up. Returns false when another instance
        /// already holds it.
        /// </summary>
        private static bool AcquireKioskMutex()
        {
            // Owned from creation and held in a static field for the process lifetime; the Local
            // prefix limits it to the current session.
            _kioskMutex = new Mutex(true, KioskMutexName, out bool isFirst);
            if (isFirst) return true;

            // A second instance only drops its handle; the mutex remains with the first.
            _kioskMutex.Dispose();
            _kioskMutex = null;
            return false;
        }

        /// <summary>
        /// Whether another sws instance is already up in this session. Only instances that have
        /// been running a while count - a process still mid-startup is ignored.
        /// </summary>
        private static readonly TimeSpan EstablishedInstanceAge = TimeSpan.FromSeconds(15);

        private static bool IsEstablishedInstanceRunning()
        {
            using var current = Process.GetCurrentProcess();
            return Process.GetProcessesByName(current.ProcessName).Any(p =>
            {
                using (p)
                {
                    if (p.Id == current.Id || p.SessionId != current.SessionId) return false;
                    // With the 15 second threshold, a process started 5 seconds ago is treated as
                    // still starting and ignored.
                    try { return DateTime.Now - p.StartTime > EstablishedInstanceAge; }
                    catch { return true; } // start time unreadable: count it as running
                }
            });
        }

        private static void WriteLog(string message)
        {
            try
            {
                Directory.CreateDirectory(Helpers.SwsPaths.LogsPath);
                File.AppendAllText(Helpers.SwsPaths.LogsFilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
            catch { }
        }

        private static void WriteCrash(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Helpers.SwsPaths.LogsPath);
                File.AppendAllText(Path.Combine(Helpers.SwsPaths.LogsPath, "swb-crash.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {ex}{Environment.NewLine}{Environment.NewLine}");
            }
            catch { }
        }

        private void EnsureIniExists()
        {
            if (File.Exists(iniFilePath)) return;

            Directory.CreateDirectory(Path.GetDirectoryName(iniFilePath)!);

            string template =
                "[Settings]\n" +
                "Mode = Kiosk\n" +
                "URL = https://google.com\n";

            File.WriteAllText(iniFilePath, template);
        }

        private static bool ReadYes(IniParser.Model.IniData data, string key)
        {
            if (!data.Sections.ContainsSection("Settings") || !data["Settings"].ContainsKey(key))
                return false;

            // Comparison is case-insensitive after trimming; any other value, including empty,
            // counts as no.
            string v = data["Settings"][key]?.Trim().ToLowerInvariant();
            return v == "yes" || v == "true" || v == "1";
        }

        /// <summary>
        /// Whether to clear the browser profile's cache and cookies on launch while keeping the
        /// data of the domains listed in <see cref="KeepCookieDomains"/>.
        /// </summary>
        public static bool FreshStart { get; private set; } = false;

        /// <summary>
        /// Domains whose cookies, local storage, IndexedDB and cache survive a <c>-f</c> fresh
        /// start. Empty preserves nothing; e.g. <c>-keep=facebook.com</c>.
        /// </summary>
        public static IReadOnlyList<string> KeepCookieDomains { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Applies -b/-k/-m/-n/-f/-nw/-keep arguments and URLs on top of the INI. Mode switches
        /// and explicit URLs are written back to the INI so the next plain start uses them.
        /// Returns the (possibly changed) app mode and whether the INI needs to be saved.
        /// </summary>
        private (string appMode, bool iniChanged) ApplyArguments(
            string[] args, IniParser.Model.IniData data, string currentMode)
        {
            string appMode = currentMode;
            bool iniChanged = false;

            foreach (string arg in args)
            {
                if (arg.StartsWith("-keep=", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: -keep=.Facebook.com, a.com gives ["facebook.com", "a.com"]; a later
                    // -keep replaces an earlier one.
                    KeepCookieDomains = arg.Substring("-keep=".Length)
                                           .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                           .Select(d => d.TrimStart('.').ToLowerInvariant())
                                           .ToList();
                    continue;
                }

                // Later switches override earlier ones, e.g. -m -n ends up not maximized.
                switch (arg.ToLower())
                {
                    case "-b": case "-browser":
                        appMode = "Browser";
                        data["Settings"]["Mode"] = appMode;
                        iniChanged = true;
                        break;
                    case "-k": case "-kiosk":
                        appMode = "Kiosk";
                        data["Settings"]["Mode"] = appMode;
                        iniChanged = true;
                        break;
                    case "-m":
                        _startMaximized = true;
                        break;
                    case "-n":
                        _startMaximized = false;
                        break;
                    case "-f": case "-fresh":
                        FreshStart = true;
                        break;
                    case "-nw": case "-newwindows":
                        AllowNewWindows = true;
                        break;
                    default:
                        // Any other argument that is an absolute URI is taken as the start URL and
                        // persisted too - a later plain launch then uses the same address.
                        if (Uri.TryCreate(arg, UriKind.Absolute, out _))
                        {
                            data["Settings"]["URL"] = arg;
                            iniChanged = true;
                        }
                        break;
                }
            }
            return (appMode, iniChanged);
        }

        private void ApplyBorderColor(IniParser.Model.IniData data)
        {
            string raw = data.Sections.ContainsSection("Settings") &&
                         data["Settings"].ContainsKey("BorderColor")
                ? data["Settings"]["BorderColor"]
                : null;

            SolidColorBrush accent = TryParseSolidBrush(raw);
            // An absent or unparsable value keeps the HoverBorderBrush defined in the application
            // resources.
            if (accent != null)
                Resources["HoverBorderBrush"] = accent;
        }

        private void ShowWindow(string appMode)
        {
            // Any mode other than "Browser", including a missing one, starts the kiosk window.
            Window window = appMode == "Browser" ? new Browser() : new Kiosk();
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            if (appMode == "Browser" && _startMaximized)
                window.WindowState = WindowState.Maximized;

            window.Show();
        }

        /// <summary>
        /// Parses "#RGB", "#RRGGBB" (with or without #) into a frozen brush; returns null
        /// when the value cannot be parsed.
        /// </summary>
        private static SolidColorBrush TryParseSolidBrush(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return null;

            hex = hex.Trim();
            if (!hex.StartsWith("#"))
                hex = "#" + hex;

            // Three-digit shorthand is widened, e.g. "#abc" becomes "#aabbcc".
            if (hex.Length == 4)
                hex = "#" + new string(new[] { hex[1], hex[1], hex[2], hex[2], hex[3], hex[3] });

            try
            {
                // The converter also accepts eight-digit #AARRGGBB values, which pass through
                // unchanged.
                if (System.Windows.Media.ColorConverter.ConvertFromString(hex) is System.Windows.Media.Color c)
                {
                    var brush = new SolidColorBrush(c);
                    // Freezing makes the brush immutable so it can be shared as an application
                    // resource.
                    brush.Freeze();
                    return brush;
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
