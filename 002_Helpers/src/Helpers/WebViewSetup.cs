/*
 * Applies a fixed set of CoreWebView2 settings and handles new-window requests. When
 * App.AllowNewWindows is false, or creating a popup throws, the requested URI loads in the
 * originating view. Otherwise a PopupWindow is shown and its core, built on the source view's
 * environment, is handed back to WebView2 as the new window.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Secure_Web_Browser.Helpers
{
    internal static class WebViewSetup
    {
        /// <summary>
        /// Turns off context menus, dev tools, host objects, browser accelerator keys, script
        /// dialogs, autofill, password saving, the status bar, swipe navigation and web messaging,
        /// and leaves script and zoom on; the core must already exist.
        /// </summary>
        public static void ApplySettings(CoreWebView2 core)
        {
            var s = core.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.AreDevToolsEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.AreDefaultScriptDialogsEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.IsWebMessageEnabled = false;
            s.IsScriptEnabled = true;
            s.IsZoomControlEnabled = true;
        }

        public static async void HandleNewWindowRequested(System.Windows.Window owner, WebView2 source, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (!App.AllowNewWindows)
            {
                OpenInSameWindow(source, e);
                return;
            }

            // The deferral keeps the request pending across the await; the finally block completes
            // it on success and on failure alike.
            var deferral = e.GetDeferral();
            try
            {
                var popup = new PopupWindow(owner, e.WindowFeatures);
                popup.Show();

                var core = await popup.InitializeAsync(source.CoreWebView2.Environment);
                e.NewWindow = core;
                e.Handled = true;
            }
            catch
            {
                // Any failure during popup creation or initialisation falls back to loading the
                // URI in the source view.
                OpenInSameWindow(source, e);
            }
            finally
            {
                deferral.Complete();
            }
        }

        private static void OpenInSameWindow(WebView2 source, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marked handled even when the URI is empty, so WebView2 opens no window of its own in
            // either case.
            e.Handled = true;
            if (!string.IsNullOrEmpty(e.Uri))
            {
                try { source.CoreWebView2.Navigate(e.Uri); }
                catch (System.Exception ex) { MessageBox.Show($"Error navigating to the new window: {ex.Message}"); }
            }
        }

    }
}
