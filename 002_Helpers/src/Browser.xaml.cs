using IniParser;
using Microsoft.Web.WebView2.Core;
using Secure_Web_Browser.Helpers;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Secure_Web_Browser
{
    /// <summary>
    /// Interaction logic for Browser.xaml
    /// </summary>
    public partial class Browser : Window
    {
        private string URL;

        // On launch the window can win the race against network/DNS readiness - the first
        // navigation then fails and the user is stuck on a blank error page until something
        // reloads the view. Startup navigation failures are therefore retried a few times
        // until the start page has loaded once.
        private readonly BrowserOverlay _overlay;
        private static readonly TimeSpan StartupRetryDelay = TimeSpan.FromSeconds(3);
        private const int StartupRetryLimit = 20;
        private int _startupRetries;
        private bool _startPageLoaded;

        /// <summary>
        /// Only connection-level failures count; HTTP error pages, certificate errors and aborted
        /// navigations are not retried.
        /// </summary>
        private static bool IsNetworkError(CoreWebView2WebErrorStatus status) => status is
            CoreWebView2WebErrorStatus.ServerUnreachable or CoreWebView2WebErrorStatus.Timeout or
            CoreWebView2WebErrorStatus.ConnectionAborted or CoreWebView2WebErrorStatus.ConnectionReset or
            CoreWebView2WebErrorStatus.Disconnected or CoreWebView2WebErrorStatus.CannotConnect or
            CoreWebView2WebErrorStatus.HostNameNotResolved;

        // WebView2 has no window-level accelerator for back/forward/zoom, so a low-level keyboard
        // hook handles them in-process while this window is in the foreground. Handled shortcuts
        // are swallowed; all other keys are passed on.
        //   - Alt+Left / Alt+Right       : WebView2 back / forward
        //   - Ctrl+N                     : toggle the nav bar
        //   - Ctrl+=/+ / Ctrl+-/- / Ctrl+0 : in-place zoom (BrowserOverlay.ZoomIn/Out/Reset)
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

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(string lpModuleName);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        private IntPtr _keyboardHook;
        /// <summary>
        /// Kept in a field for the window's lifetime because the unmanaged hook only holds a
        /// function pointer; a delegate reachable from nowhere else could be garbage collected
        /// while the hook still calls it.
        /// </summary>
        private LowLevelKeyboardProc _keyboardProc;
        private bool _toggleKeyHeld; // debounce Ctrl+N auto-repeat

        //Ini parsing and loading
        private string swsIni = Helpers.SwsPaths.SwsIniPath;

        public Browser()
        {
            InitializeComponent();
            // The overlay must exist before HookNavigationKeys runs, since the hook callback
            // dereferences _overlay on every key-down.
            _overlay = new BrowserOverlay(this, webview_browser, NavPopup, ZoomPopup, ZoomText);
            InitializeWebView();
            HookNavigationKeys();
        }

        /// <summary>
        /// Creates a popup browser without its own WebView2 environment setup -
        /// the WebView is attached later from the parent's window.open request
        /// (see <see cref="InitializePopupAsync"/>).
        /// </summary>
        private Browser(bool isPopup)
        {
            InitializeComponent();
            _overlay = new BrowserOverlay(this, webview_browser, NavPopup, ZoomPopup, ZoomText);
            // No InitializeWebView here: the popup's webview gets its first navigation from the
            // parent in CoreWebView2_NewWindowRequested.
            HookNavigationKeys();
            // Navigate is never called for a popup, so the start URL is read here to give the Home
            // button a target; an empty result makes Home only refocus the page.
            URL = ReadStartUrl();
        }

        private static string ReadStartUrl()
        {
            try
            {
                var data = new IniParser.FileIniDataParser().ReadFile(Helpers.SwsPaths.SwsIniPath);
                // A missing key yields null, which is mapped to empty like any read failure.
                return data["Settings"]["URL"] ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        internal static Browser CreatePopup() => new Browser(isPopup: true);

        protected override void OnClosed(EventArgs e)
        {
            // Without unhooking, the hook would keep calling into a closed window for the rest of
            // the process.
            if (_keyboardHook != IntPtr.Zero)
                UnhookWindowsHookEx(_keyboardHook);
            base.OnClosed(e);
        }

        private async void InitializeWebView()
        {
            var userDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Secure Web Browser");
            if (!Directory.Exists(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }

            var opts = new CoreWebView2EnvironmentOptions();
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder, options: opts);
            // Kept so popups can be created in this same environment, which WebView2 requires
            // before a new view can be adopted as NewWindow.
            WebViewHost.SharedEnvironment = env;

            await webview_browser.EnsureCoreWebView2Async(env);
            // CoreWebView2 is null until EnsureCoreWebView2Async completes, so configuration has
            // to follow it.
            ConfigureWebView();

            // Fresh profile first, then load - otherwise the saved session logs back in
            // the instant the start page is created.
            if (App.FreshStart)
            {
                // Cleanup errors are ignored so the start page still loads, just without a fresh
                // profile.
                try { await FreshStartCleaner.ClearAsync(webview_browser.CoreWebView2, App.KeepCookieDomains); }
                catch { }
            }

            Navigate();
        }

        private void ConfigureWebView()
        {
            webview_browser.CoreWebView2.NewWindowRequested += (_, e) => WebViewSetup.HandleNewWindowRequested(this, webview_browser, e);

            webview_browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webview_browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webview_browser.CoreWebView2.Settings.AreHostObjectsAllowed = false; //JS always says these functions are undefined. Disable for security regardless.
            webview_browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webview_browser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            webview_browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            webview_browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            webview_browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webview_browser.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            webview_browser.CoreWebView2.Settings.IsWebMessageEnabled = false;
            webview_browser.CoreWebView2.Settings.IsScriptEnabled = true;
            webview_browser.CoreWebView2.Settings.IsZoomControlEnabled = true; // native Ctrl+wheel / pinch zoom

            webview_browser.CoreWebView2.HistoryChanged += (_, _) => UpdateNavButtons();

            webview_browser.CoreWebView2.DocumentTitleChanged += (_, _) =>
            {
                // The window title follows the page title, falling back to the app name.
                string t = webview_browser.CoreWebView2.DocumentTitle;
                Title = string.IsNullOrWhiteSpace(t) ? "Secure Web Browser" : t;
            };
        }

        /// <summary>
        /// Second half of a popup's lifecycle: attach the WebView2 using the shared
        /// environment of the creating window, then apply the same configuration.
        /// After this it behaves like a normal top-level Browser, including nested
        /// popups from this window.
        /// </summary>
        internal async Task InitializePopupAsync(CoreWebView2Environment environment)
        {
            await webview_browser.EnsureCoreWebView2Async(environment);
            ConfigureWebView();
        }

        /// <summary>
        /// The popup's core view, handed to the creating window's
        /// <c>CoreWebView2NewWindowRequestedEventArgs.NewWindow</c> so the new
        /// WebView2 instance adopts it (WebView2's canonical popup handshake).
        /// </summary>
        internal CoreWebView2 CoreView => webview_browser.CoreWebView2;

        private async void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // The deferral keeps the request pending across the await; it is completed in finally
            // on every path, otherwise the opener's request would stay open.
            var deferral = e.GetDeferral();
            try
            {
                var env = WebViewHost.SharedEnvironment;
                // No shared environment exists before the main window finishes initializing, so
                // the target opens here instead.
                if (env == null)
                {
                    OpenInSameWindow(e);
                    return;
                }

                var popup = CreatePopup();
                popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                popup.WindowState = WindowState;
                popup.Show();

                await popup.InitializePopupAsync(env);
                // NewWindow is set only after the popup's core exists and before the deferral
                // completes.
                e.NewWindow = popup.CoreView;
                e.Handled = true;
            }
            catch
            {
                // Never let a failed popup attempt swallow the user's navigation.
                OpenInSameWindow(e);
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Report the request handled (suppressing a new window) and navigate
        /// the current window to the target instead.
        /// </summary>
        private void OpenInSameWindow(CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled is set even when there is no URI, so WebView2 never opens its own default
            // window.
            e.Handled = true;
            if (e.Uri != null)
                webview_browser.CoreWebView2.Navigate(e.Uri);
        }

        private void Navigate()
        {
            var parser = new IniParser.FileIniDataParser();
            var data = parser.ReadFile(swsIni);

            URL = data["Settings"]["URL"];

            // The INI URL must be an absolute URI; new Uri throws on an empty or relative value.
            webview_browser.Source = new Uri(URL);

        }

        private async void webview_browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // After any successful navigation the startup retries stop for the rest of this
                // window's life.
                _startPageLoaded = true;
                // Runs after every successful navigation because each new document loses the
                // injected style; the scrollbar is hidden while scrolling stays possible.
                webview_browser.ExecuteScriptAsync("document.querySelector('body').style.overflow='scroll';var style=document.createElement('style');style.type='text/css';style.innerHTML='::-webkit-scrollbar{display:none}';document.getElementsByTagName('body')[0].appendChild(style)");
                return;
            }

            // Until the start page has loaded successfully this is the launch race with network
            // readiness - give it a few direct retries.
            if (!_startPageLoaded && IsNetworkError(e.WebErrorStatus) && _startupRetries < StartupRetryLimit)
            {
                _startupRetries++;
                await Task.Delay(StartupRetryDelay);
                webview_browser.CoreWebView2?.Reload();
            }
        }

        private void UpdateNavButtons()
        {
            // Both buttons stay disabled until the core view exists.
            btn_navBack.IsEnabled = webview_browser.CoreWebView2?.CanGoBack ?? false;
            btn_navForward.IsEnabled = webview_browser.CoreWebView2?.CanGoForward ?? false;
        }

        private void FocusPage()
        {
            Activate();
            webview_browser.Focus();
        }

        private void btn_navBack_Click(object sender, RoutedEventArgs e)
        {
            if (webview_browser.CoreWebView2?.CanGoBack ?? false) webview_browser.CoreWebView2.GoBack();
            // Returns keyboard focus to the page so the button does not keep it and swallow
            // typing.
            FocusPage();
        }

        private void btn_navForward_Click(object sender, RoutedEventArgs e)
        {
            if (webview_browser.CoreWebView2?.CanGoForward ?? false) webview_browser.CoreWebView2.GoForward();
            FocusPage();
        }

        private void btn_navHome_Click(object sender, RoutedEventArgs e)
        {
            if (webview_browser.CoreWebView2 != null && !string.IsNullOrWhiteSpace(URL))
                webview_browser.CoreWebView2.Navigate(URL);
            FocusPage();
        }

        private void HookNavigationKeys()
        {
            // GetModuleHandle(null) gives the running main module handle, the standard pairing
            // for a thread-agnostic WH_KEYBOARD_LL hook.
            _keyboardProc = KeyboardHookCallback;
            // Thread id 0 installs the hook for all threads; the callback still runs on this UI
            // thread through its message loop.
            _keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, GetModuleHandle(null), 0);
        }

        private IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                // lParam points at a KBDLLHOOKSTRUCT whose first field is the virtual-key code, so
                // the first Int32 is the key.
                int vkCode = Marshal.ReadInt32(lParam);
                bool isDown = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;
                bool isUp = wParam == WM_KEYUP || wParam == WM_SYSKEYUP;

                // Cleared on any N key-up, even outside the foreground check, so releasing N after
                // focus moves still re-arms the toggle.
                if (isUp && vkCode == VK_N)
                    _toggleKeyHeld = false;

                // Shortcuts are routed to the WebView only while this browser
                // window owns the foreground - so popups only claim them
                // themselves instead of the main window doing it for them.
                if (isDown && _overlay.IsForeground() && webview_browser.CoreWebView2 != null)
                {
                    // The high bit of GetAsyncKeyState is set while the key is physically down at
                    // the time of the call.
                    bool alt = (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
                    bool ctrl = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;

                    if (alt)
                    {
                        if (vkCode == VK_LEFT && webview_browser.CoreWebView2.CanGoBack)
                        {
                            webview_browser.CoreWebView2.GoBack();
                            // A non-zero return swallows the key and skips CallNextHookEx, so the
                            // page never sees it.
                            return (IntPtr)1;
                        }
                        if (vkCode == VK_RIGHT && webview_browser.CoreWebView2.CanGoForward)
                        {
                            webview_browser.CoreWebView2.GoForward();
                            return (IntPtr)1;
                        }
                    }

                    // Ctrl+Alt combinations are excluded here, leaving them to the page and other
                    // handlers.
                    if (ctrl && !alt)
                    {
                        switch (vkCode)
                        {
                            case VK_N:
                                if (!_toggleKeyHeld)
                                {
                                    _toggleKeyHeld = true;
                                    _overlay.ToggleNavBar();
                                }
                                // Swallowed even while debounced, so held-key auto-repeat of
                                // Ctrl+N never reaches the page either.
                                return (IntPtr)1;
                            case VK_ADD:
                            case VK_OEM_PLUS:
                                _overlay.ZoomIn();
                                return (IntPtr)1;
                            case VK_SUBTRACT:
                            case VK_OEM_MINUS:
                                _overlay.ZoomOut();
                                return (IntPtr)1;
                            case VK_0:
                            case VK_NUMPAD0:
                                _overlay.ZoomReset();
                                return (IntPtr)1;
                        }
                    }
                }
            }
            // Every key not handled above, and every non-negative or negative nCode alike,
            // continues down the hook chain.
            return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        }
    }
}
