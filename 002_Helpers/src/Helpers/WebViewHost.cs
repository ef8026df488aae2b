using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;

namespace Secure_Web_Browser.Helpers
{
    /// <summary>
    /// Singleton host for the WebView2 runtime environment used across all Browser instances.
    /// </summary>
    public static class WebViewHost
    {
        /// <summary>
        /// Null until assigned; the public setter lets any code replace it.
        /// </summary>
        public static CoreWebView2Environment? SharedEnvironment { get; set; }
    }
}
