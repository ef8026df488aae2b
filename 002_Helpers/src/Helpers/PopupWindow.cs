/*
 * Shows pages that ask for a new window in an owned WebView2 window, sized from the requested
 * features or from defaults capped to the screen work area. After construction, InitializeAsync
 * must be awaited with the shared environment before the returned core is used; it applies the
 * shared settings, routes later new-window requests back through the setup helper with this window
 * as owner, and ties page close and title changes to the window.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Secure_Web_Browser.Helpers {
  internal sealed class PopupWindow : Window {
    private readonly WebView2 _webView;
    public bool IsKiosk { get; }

    public PopupWindow(Window owner, CoreWebView2WindowFeatures? features) {
      _webView = new WebView2();
      Owner = owner;
      Title = "Secure Web Browser";
      ShowInTaskbar = false;
      // Kiosk status passes down popup chains, so a popup opened from a kiosk popup is still
      // kiosk.
      IsKiosk = owner is Kiosk || (owner is PopupWindow popupOwner && popupOwner.IsKiosk);

      bool hasCustomSize = features?.HasSize ?? false;
      var workArea = SystemParameters.WorkArea;
      // Requested sizes are clamped between a minimum and the work area; e.g. a 200-wide request
      // becomes 400, and a 5000-wide one becomes the work-area width.
      Width = hasCustomSize ? Math.Clamp(features!.Width, 400, workArea.Width) : Math.Min(1000, workArea.Width);
      Height = hasCustomSize ? Math.Clamp(features!.Height, 300, workArea.Height) : Math.Min(750, workArea.Height);
      WindowStartupLocation = WindowStartupLocation.CenterOwner;

      Content = _webView;

      if (hasCustomSize) {
        // Only kiosk popups with a requested size lose their title bar and resizing.
        if (IsKiosk) {
          WindowStyle = WindowStyle.None;
          ResizeMode = ResizeMode.NoResize;
        }
      } else if (owner.WindowState == WindowState.Maximized) {
        // Popups without a requested size follow a maximized owner.
        WindowState = WindowState.Maximized;
      }
    }

    public async Task<CoreWebView2> InitializeAsync(CoreWebView2Environment environment) {
      await _webView.EnsureCoreWebView2Async(environment);
      var core = _webView.CoreWebView2;
      WebViewSetup.ApplySettings(core);
      core.NewWindowRequested += (_, e) => WebViewSetup.HandleNewWindowRequested(this, _webView, e);
      core.WindowCloseRequested += (_, _) => Close();
      core.DocumentTitleChanged += (_, _) => Title = core.DocumentTitle;

      return core;
    }
  }
}
