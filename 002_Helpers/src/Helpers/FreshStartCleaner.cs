using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Secure_Web_Browser.Helpers
{
    public static class FreshStartCleaner
    {
        // "Fresh start" wipes browsing data at WebView2 launch. Kept domains keep their
        // cookies/sessions; every cookie outside them is cleared.
        public static async Task ClearAsync(CoreWebView2 core, IReadOnlyList<string> keepDomains)
        {
            var profile = core.Profile;

            if (keepDomains.Count == 0)
            {
                // Nothing to keep: one call wipes the whole profile.
                await profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
                return;
            }

            // Cache, download history and form data are origin-free themes - clear them all.
            var kinds = CoreWebView2BrowsingDataKinds.CacheStorage
                      | CoreWebView2BrowsingDataKinds.DiskCache
                      | CoreWebView2BrowsingDataKinds.DownloadHistory
                      | CoreWebView2BrowsingDataKinds.GeneralAutofill
                      | CoreWebView2BrowsingDataKinds.PasswordAutosave;
            // Awaited before the cookies are read, so the two clears do not overlap.
            await profile.ClearBrowsingDataAsync(kinds);

            // Cookies: delete per-item so only the non-kept ones go.
            IReadOnlyList<CoreWebView2Cookie> cookies = await core.CookieManager.GetCookiesAsync(null);
            foreach (CoreWebView2Cookie cookie in cookies)
            {
                if (!IsKept(cookie.Domain, keepDomains))
                    core.CookieManager.DeleteCookie(cookie);
            }
        }

        // Exact host or a true subdomain - never a loose suffix, which would also keep
        // unrelated domains like "notgoogle.com" when listing "google.com".
        private static bool IsKept(string cookieDomain, IReadOnlyList<string> keepDomains)
        {
            // The leading dot is stripped and case is lowered only on the cookie side. Keep
            // entries must already be lowercase and dot-free; for example ".Mail.Example.com"
            // becomes "mail.example.com", which "example.com" keeps.
            string domain = cookieDomain.TrimStart('.').ToLowerInvariant();
            return keepDomains.Any(keep => domain == keep || domain.EndsWith("." + keep));
        }
    }
}
