/*
 * Manages two WPF popups that float over a window hosting WebView2: a navigation bar the user
 * toggles, and a zoom indicator that shows briefly after each zoom change. Window events for move,
 * resize, state, activation and close drive hiding, restoring and repositioning of both popups.
 * The popups appear only while the window or one of its popups holds the foreground. Zooming walks
 * a fixed ladder of factors, and each change updates the indicator text and restarts a 1.5 s hide
 * timer. _navBarVisible remembers the user's toggle so the bar can reopen after a minimize or
 * deactivation.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Wpf;

namespace Secure_Web_Browser.Helpers
{
    internal sealed class BrowserOverlay
    {
        /// <summary>
        /// Tolerance for comparing zoom factors as doubles; a factor of 1.0000001 counts as the
        /// 1.00 step, so ZoomIn moves to 1.10 instead of landing on 1.00 again.
        /// </summary>
        const double Epsilon = 0.001;

        /// <summary>
        /// Must stay in ascending order, because ZoomIn takes the first larger step and ZoomOut
        /// takes the last smaller one.
        /// </summary>
        static readonly double[] ZoomSteps = [0.25, 0.33, 0.50, 0.67, 0.75, 0.80, 0.90, 1.00, 1.10, 1.25, 1.50, 1.75, 2.00, 2.50, 3.00, 4.00, 5.00];

        readonly Window _window;
        readonly WebView2 _webView;
        readonly Popup _navPopup;
        readonly Popup _zoomPopup;
        readonly System.Windows.Controls.TextBlock _zoomText;
        readonly System.Windows.Threading.DispatcherTimer _zoomHideTimer;
        /// <summary>
        /// Records what the user asked for, separately from _navPopup.IsOpen; HidePopups clears
        /// IsOpen but leaves this flag, so RestoreNavBar can reopen the bar.
        /// </summary>
        bool _navBarVisible;

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        public BrowserOverlay(
            Window window,
            WebView2 webView,
            Popup navPopup,
            Popup zoomPopup,
            System.Windows.Controls.TextBlock zoomText)
        {
            _window = window;
            _webView = webView;
            _navPopup = navPopup;
            _zoomPopup = zoomPopup;
            _zoomText = zoomText;

            // Both popups use callbacks that compute their position relative to the placement
            // target.
            _navPopup.Placement = PlacementMode.Custom;
            _navPopup.CustomPopupPlacementCallback = PlaceTopCenter;

            _zoomPopup.Placement = PlacementMode.Custom;
            _zoomPopup.CustomPopupPlacementCallback = PlaceTopRight;

            _zoomHideTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1500)
            };
            // Fires once per countdown: it stops itself, then hides the indicator.
            _zoomHideTimer.Tick += (_, _) =>
            {
                _zoomHideTimer.Stop();
                _zoomPopup.IsOpen = false;
            };

            // Passing null makes the indicator read the live ZoomFactor, which covers zoom changes
            // not made through SetZoom.
            _webView.ZoomFactorChanged += (_, _) => ShowZoomIndicator(null);
            // Popups are separate windows that do not follow their owner on their own, so every
            // move or resize nudges them back into place.
            _window.LocationChanged += (_, _) => Reposition();
            _window.SizeChanged += (_, _) => Reposition();
            _window.StateChanged += (_, _) =>
            {
                if (_window.WindowState == WindowState.Minimized)
                    HidePopups();
                else
                    RestoreNavBar();
            };
            _window.Activated += (_, _) => RestoreNavBar();
            _window.ContentRendered += (_, _) => RestoreNavBar();
            // The check is deferred to ApplicationIdle so the foreground has settled; if focus
            // moved into one of the popups, IsForeground is still true and nothing is hidden.
            _window.Deactivated += (_, _) => _window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                if (!IsForeground())
                    HidePopups();
            }));
            // Stopping the timer keeps a pending tick from touching the popup after the window
            // closes.
            _window.Closed += (_, _) =>
            {
                _zoomHideTimer.Stop();
                HidePopups();
            };
        }

        public bool IsForeground()
        {
            var foreground = GetForegroundWindow();
            // Needed because a closed popup's handle is IntPtr.Zero; without this early return, a
            // zero foreground would match a closed popup.
            if (foreground == IntPtr.Zero) return false;
            return foreground == new WindowInteropHelper(_window).Handle ||
                   foreground == GetPopupHandle(_navPopup) ||
                   foreground == GetPopupHandle(_zoomPopup);
        }

        public void ToggleNavBar()
        {
            _navBarVisible = !_navBarVisible;
            _navPopup.IsOpen = _navBarVisible;
        }

        public void ZoomIn()
        {
            // At 1.00 the first step above 1.001 is 1.10; at 1.05 after a wheel zoom it is 1.10;
            // at 5.00 nothing qualifies and the default 5.00 keeps the factor where it is.
            var target = ZoomSteps.FirstOrDefault(step => step > _webView.ZoomFactor + Epsilon, ZoomSteps[^1]);
            SetZoom(target);
        }

        public void ZoomOut()
        {
            // At 1.05 the last step below 1.049 is 1.00; at 0.25 nothing qualifies and the factor
            // stays at 0.25.
            var target = ZoomSteps.LastOrDefault(step => step < _webView.ZoomFactor - Epsilon, ZoomSteps[0]);
            SetZoom(target);
        }

        public void ZoomReset() => SetZoom(1);

        void SetZoom(double factor)
        {
            // Does nothing until the WebView2 core exists.
            if (_webView.CoreWebView2 is null) return;

            // The factor is assigned only when it really changes, but the indicator is shown
            // either way, so pressing ZoomIn again at 5.00 still flashes 500%.
            if (Math.Abs(_webView.ZoomFactor - factor) >= Epsilon)
                _webView.ZoomFactor = factor;

            // Passes the requested factor, so the text shows that value rather than whatever
            // ZoomFactor reads when the queued call runs.
            _window.Dispatcher.BeginInvoke(() => ShowZoomIndicator(factor));
        }

        void ShowZoomIndicator(double? factor = null)
        {
            if (!IsForeground() || _window.WindowState == WindowState.Minimized) return;

            // For example, 0.33 gives 33% and 0.67 gives 67%.
            _zoomText.Text = $"{Math.Round((factor ?? _webView.ZoomFactor) * 100)}%";
            // An indicator that is already open is nudged so its placement is recomputed for the
            // new text width; opening the popup computes placement by itself.
            if (_zoomPopup.IsOpen)
                ForceReposition(_zoomPopup);
            else
                _zoomPopup.IsOpen = true;

            // Stop followed by Start restarts the full 1.5 s countdown, so rapid zoom steps keep
            // the indicator visible.
            _zoomHideTimer.Stop();
            _zoomHideTimer.Start();
        }

        void RestoreNavBar()
        {
            if (_navBarVisible && _window.WindowState != WindowState.Minimized)
                _navPopup.IsOpen = true;

            Reposition();
        }

        void HidePopups()
        {
            _navPopup.IsOpen = false;
            _zoomPopup.IsOpen = false;
        }

        void Reposition()
        {
            ForceReposition(_navPopup);
            ForceReposition(_zoomPopup);
        }

        /// <summary>
        /// Moving the offset by one and back forces WPF to rerun the custom placement callback
        /// against the window's current size and position; closed popups are skipped.
        /// </summary>
        static void ForceReposition(Popup popup)
        {
            if (!popup.IsOpen) return;
            var offset = popup.HorizontalOffset;
            popup.HorizontalOffset = offset + 1;
            popup.HorizontalOffset = offset;
        }

        /// <summary>
        /// A popup's content lives in its own HwndSource, so its handle differs from the window's;
        /// the result is zero when the popup is closed or has no child.
        /// </summary>
        static IntPtr GetPopupHandle(Popup popup)
        {
            return popup.IsOpen && popup.Child is not null
                && PresentationSource.FromVisual(popup.Child) is HwndSource source
                ? source.Handle
                : IntPtr.Zero;
        }

        /// <summary>
        /// Centres the popup horizontally, 8 px from the top; for a 1000-wide target and a 300-wide
        /// popup, x is 350.
        /// </summary>
        static CustomPopupPlacement[] PlaceTopCenter(Size popupSize, Size targetSize, Point offset) =>
        [
            new CustomPopupPlacement(new Point((targetSize.Width - popupSize.Width) / 2, 8), PopupPrimaryAxis.None)
        ];

        /// <summary>
        /// Places the popup 12 px in from the right and top edges; for a 1000-wide target and an
        /// 80-wide popup, x is 908.
        /// </summary>
        static CustomPopupPlacement[] PlaceTopRight(Size popupSize, Size targetSize, Point offset) =>
        [
            new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width - 12, 12), PopupPrimaryAxis.None)
        ];
    }
}
