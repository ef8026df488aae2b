/*
 * Runs a maximised window with a single WebView2 that loads the URL from the Settings section of
 * the INI file. The constructor builds the overlay, starts asynchronous WebView setup (shared
 * environment, settings, optional fresh-start cleanup, then navigation), installs a low-level
 * keyboard hook, and maximises the window 50 ms after Loaded. While this window or its popups hold
 * the foreground, the hook turns Alt+arrows into history navigation and Ctrl+N, plus, minus and 0
 * into nav-bar and zoom commands, and swallows those keys. Network failures before the first
 * successful load are retried every 3 s, up to 20 times.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using IniParser;
using IniParser.Model;
using Secure_Web_Browser.Helpers;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace Secure_Web_Browser
{
    public partial class Kiosk : Window
    {
        /// <summary>
        /// Covers only connectivity-type failures that may clear up on a later attempt; other error
        /// statuses are never retried.
        /// </summary>
        static bool IsNetworkError(CoreWebView2WebErrorStatus status) =>
            status is CoreWebView2WebErrorStatus.ServerUnreachable
                   or CoreWebView2WebErrorStatus.Timeout
                   or CoreWebView2WebErrorStatus.ConnectionAborted
                   or CoreWebView2WebErrorStatus.ConnectionReset
                   or CoreWebView2WebErrorStatus.Disconnected
                   or CoreWebView2WebErrorStatus.CannotConnect
                   or CoreWebView2WebErrorStatus.HostNameNotResolved;

        string swsIni = SwsPaths.SwsIniPath;

        private static readonly TimeSpan StartupRetryDelay = TimeSpan.FromSeconds(3);
        private string URL;
        private DispatcherTimer maximizeTimer;
        private readonly BrowserOverlay _overlay;
        /// <summary>
        /// Together with the 3 s delay, this allows about 60 s of retrying at most.
        /// </summary>
        private const int StartupRetryLimit = 20;
        private int _startupRetries;
        /// <summary>
        /// Set by the first successful navigation; after that, failed loads are not retried, even
        /// for network errors.
        /// </summary>
        private bool _startPageLoaded;

        public Kiosk()
        {
            InitializeComponent();
            // Created after InitializeComponent because it needs the named popup and text
            // controls.
            _overlay = new BrowserOverlay(this, webview_browser, NavPopup, ZoomPopup, ZoomText);
            // This is async void, so it returns at its first await and the constructor carries on
            // while initialisation continues on the dispatcher.
            InitializeWebView();
            HookNavigationKeys();

            maximizeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            maximizeTimer.Tick += maximizeTimer_Tick;

            // Maximising is deferred to a one-shot timer that starts only after Loaded.
            Loaded += (sender, e) =>
            {
                maximizeTimer.Start();
            };

        }

        protected override void OnClosed(EventArgs e)
        {
            // Removes the global hook so the system stops calling this window's callback after it
            // closes.
            if (_keyboardHook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_keyboardHook);
            }

            base.OnClosed(e);
        }

        private async void InitializeWebView()
        {
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Secure Web Browser");

            if (!Directory.Exists(userDataFolder))
                Directory.CreateDirectory(userDataFolder);

            var options = new CoreWebView2EnvironmentOptions();
            // A null browser folder makes WebView2 use the installed runtime; the profile data
            // goes under local application data.
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            // Published so other windows can create their views in the same environment.
            WebViewHost.SharedEnvironment = env;
            await webview_browser.EnsureCoreWebView2Async(env);
            // Must follow EnsureCoreWebView2Async, since ConfigureWebView uses CoreWebView2
            // directly.
            ConfigureWebView();

            // Cleanup runs before Navigate so the start page loads against the cleaned profile; a
            // failure is swallowed and navigation still happens.
            if (App.FreshStart)
            {
                try { await FreshStartCleaner.ClearAsync(webview_browser.CoreWebView2, App.KeepCookieDomains); }
                catch { /* cache wipe is best-effort; navigation should still proceed */ }
            }

            Navigate();
        }

        private void ConfigureWebView()
        {
            // New-window requests go to WebViewSetup, with this window as the popup owner.
            webview_browser.CoreWebView2.NewWindowRequested += (_, e) => WebViewSetup.HandleNewWindowRequested(this, webview_browser, e);
            webview_browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webview_browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webview_browser.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            webview_browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webview_browser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            webview_browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            webview_browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            webview_browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webview_browser.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            webview_browser.CoreWebView2.Settings.IsWebMessageEnabled = false;
            webview_browser.CoreWebView2.Settings.IsScriptEnabled = true;
            webview_browser.CoreWebView2.Settings.IsZoomControlEnabled = true;

            // Keeps the back and forward buttons in step with the page's history.
            webview_browser.CoreWebView2.HistoryChanged += (_, _) => UpdateNavButtons();
            webview_browser.CoreWebView2.DocumentTitleChanged += (_, _) =>
            {
                var title = webview_browser.CoreWebView2.DocumentTitle;
                // A blank or whitespace title falls back to the application name.
                Title = string.IsNullOrWhiteSpace(title) ? "Secure Web Browser" : title;
            };
        }

        private async void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            var deferral = e.GetDeferral();
            try
            {
                var env = WebViewHost.SharedEnvironment;
                // Until the shared environment exists, popups cannot be created, so the URI opens
                // here instead.
                if (env is null) { OpenInSameWindow(e); return; }

                var popup = Browser.CreatePopup();
                popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                popup.WindowState = WindowState.Maximized;
                popup.Show();

                await popup.InitializePopupAsync(env);
                e.NewWindow = popup.CoreView;
                e.Handled = true;
            }
            catch
            {
                OpenInSameWindow(e);
            }
            finally
            {
                deferral.Complete();
            }
        }

        private void OpenInSameWindow(CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            if (e.Uri != null)
                webview_browser.CoreWebView2.Navigate(e.Uri);
        }

        private void maximizeTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot.
            maximizeTimer.Stop();
            WindowState = WindowState.Maximized;
        }

        private void Navigate()
        {
            var parser = new FileIniDataParser();
            var iniData = parser.ReadFile(swsIni);

            // Stored so the Home button can return to the same start page.
            URL = iniData["Settings"]["URL"];
            webview_browser.Source = new Uri(URL);
        }

        private async void webview_browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                _startPageLoaded = true;
                // Injects CSS that keeps the page scrollable but hides the scrollbars; the script
                // result is not awaited.
                webview_browser.ExecuteScriptAsync("document.querySelector('body').style.overflow='scroll';var style=document.createElement('style');style.type='text/css';style.innerHTML='::-webkit-scrollbar{display:none}';document.getElementsByTagName('body')[0].appendChild(style)");
                return;
            }

            // For example, a third HostNameNotResolved failure before any success raises the
            // counter to 3, waits 3 s, then reloads.
            if (!_startPageLoaded
                && IsNetworkError(e.WebErrorStatus)
                && _startupRetries < StartupRetryLimit)
            {
                _startupRetries++;
                await System.Threading.Tasks.Task.Delay(StartupRetryDelay);
                webview_browser.CoreWebView2?.Reload();
            }
        }

        private void UpdateNavButtons()
        {
            btn_navBack.IsEnabled = webview_browser.CoreWebView2?.CanGoBack ?? false;
            btn_navForward.IsEnabled = webview_browser.CoreWebView2?.CanGoForward ?? false;
        }

        private void FocusPage()
        {
            // Activating the window and focusing the view returns keyboard input to the page after
            // a toolbar button click.
            Activate();
            webview_browser.Focus();
        }

        private void btn_navBack_Click(object sender, RoutedEventArgs e)
        {
            if (webview_browser.CoreWebView2?.CanGoBack == true)
                webview_browser.CoreWebView2.GoBack();

            FocusPage();
        }

        private void btn_navForward_Click(object sender, RoutedEventArgs e)
        {
            if (webview_browser.CoreWebView2?.CanGoForward == true)
                webview_browser.CoreWebView2.GoForward();

            FocusPage();
        }

        private void btn_navHome_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until the core exists and a start URL has been read.
            if (webview_browser.CoreWebView2 is not null && !string.IsNullOrWhiteSpace(URL))
                webview_browser.CoreWebView2.Navigate(URL);
            FocusPage();
        }

        private void HookNavigationKeys()
        {
            // The delegate is kept in a field so the garbage collector does not free it while
            // native code holds the hook pointer.
            _keyboardProc = KeyboardHookCallback;
            // A thread id of 0 installs a system-wide hook, so the callback sees keys for every
            // application; that is why it checks IsForeground.
            _keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, GetModuleHandle(null), 0);
        }

        private IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode must go straight to CallNextHookEx without processing.
            if (nCode >= 0)
            {
                // The first field of the low-level keyboard struct is the virtual-key code.
                var vkCode = Marshal.ReadInt32(lParam);
                var isKeyDown = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;

                // Cleared on N key-up, so holding Ctrl+N toggles the bar once despite key
                // autorepeat.
                if ((wParam == WM_KEYUP || wParam == WM_SYSKEYUP) && vkCode == VK_N)
                    _toggleKeyHeld = false;

                if (isKeyDown && _overlay.IsForeground() && webview_browser.CoreWebView2 is not null)
                {
                    // The high bit 0x8000 means the key is down at this moment.
                    var altDown = (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
                    var ctrlDown = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;

                    if (altDown)
                    {
                        // When there is no history in that direction, the key is passed on
                        // unhandled.
                        if (vkCode == VK_LEFT && webview_browser.CoreWebView2.CanGoBack)
                        {
                            webview_browser.CoreWebView2.GoBack();
                            // Returning nonzero without calling the next hook swallows the key, so
                            // the page does not also receive it.
                            return (IntPtr)1;
                        }

                        if (vkCode == VK_RIGHT && webview_browser.CoreWebView2.CanGoForward)
                        {
                            webview_browser.CoreWebView2.GoForward();
                            return (IntPtr)1;
                        }
                    }

                    // Excluding Alt lets Ctrl+Alt combinations, including AltGr, pass through
                    // untouched.
                    if (ctrlDown && !altDown)
                    {
                        switch (vkCode)
                        {
                            case VK_N:
                                if (!_toggleKeyHeld)
                                {
                                    _toggleKeyHeld = true;
                                    _overlay.ToggleNavBar();
                                }
                                return (IntPtr)1;
                            // Accepts both the main-keyboard and the numpad plus and minus keys.
                            case VK_OEM_PLUS or VK_ADD:
                                _overlay.ZoomIn();
                                return (IntPtr)1;
                            case VK_OEM_MINUS or VK_SUBTRACT:
                                _overlay.ZoomOut();
                                return (IntPtr)1;
                            case VK_0 or VK_NUMPAD0:
                                _overlay.ZoomReset();
                                return (IntPtr)1;
                        }
                    }
                }
            }

            // Every key not handled above goes to the next hook unchanged.
            return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Standard Win32 hook, message and virtual-key values.
        /// </summary>
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;
        private const int VK_LEFT = 0x25;
        private const int VK_RIGHT = 0x27;
        private const int VK_0 = 0x30;
        private const int VK_N = 0x4E;
        private const int VK_NUMPAD0 = 0x60;
        private const int VK_ADD = 0x6B;
        private const int VK_SUBTRACT = 0x6D;
        private const int VK_OEM_PLUS = 0xBB;
        private const int VK_OEM_MINUS = 0xBD;

        /// <summary>
        /// Stays zero until SetWindowsHookEx succeeds; OnClosed checks for this before unhooking.
        /// </summary>
        private IntPtr _keyboardHook;
        private LowLevelKeyboardProc? _keyboardProc;
        private bool _toggleKeyHeld;
    }
}
