/*
 * Decides when the embedded browser should be restarted and how often. The static checks classify
 * process failures and navigations against the session origin, and RecoveryBudget limits restarts
 * to three in each five-minute window.
 */
using Microsoft.Web.WebView2.Core;
using System;

namespace GarbeZa
{
    internal static class RecoveryPolicy
    {
        /// <summary>
        /// Exits of the browser process and the main renderer always count, while a frame renderer
        /// exit counts only for the game frame.
        /// </summary>
        internal static bool RequiresRecovery(CoreWebView2ProcessFailedKind kind, bool gameFrame) =>
            kind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
            kind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
            (kind == CoreWebView2ProcessFailedKind.FrameRenderProcessExited && gameFrame);

        internal static bool IsGameNavigation(string address, string origin)
        {
            Uri uri;
            // The address must be HTTPS on exactly the origin, non-default port included, and
            // point at the entry page or a path under /s3/.
            return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps &&
                   uri.GetLeftPart(UriPartial.Authority) == origin &&
                   (uri.AbsolutePath == "/html5-entry.php" || uri.AbsolutePath.StartsWith("/s3/", StringComparison.Ordinal));
        }

        internal static bool IsAuthenticationRedirect(string address, string origin, bool redirected)
        {
            Uri uri;
            // Only redirected navigations to the origin's root, index or login pages count.
            if (!redirected || !Uri.TryCreate(address, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps || uri.GetLeftPart(UriPartial.Authority) != origin) return false;
            return uri.AbsolutePath == "/" || uri.AbsolutePath == "/index.php" ||
                   uri.AbsolutePath == "/login.php" || uri.AbsolutePath.StartsWith("/login/", StringComparison.Ordinal);
        }
    }

    internal sealed class RecoveryBudget
    {
        private DateTime window = DateTime.MinValue;
        private int attempts;

        /// <summary>
        /// For example, calls at minutes 0, 1 and 2 succeed, a call at minute 4 fails, and a call
        /// at 5:01 starts a new window and succeeds. Because of the MinValue start, the first call
        /// always opens a window.
        /// </summary>
        internal bool TryBegin(DateTime now)
        {
            if (now - window > TimeSpan.FromMinutes(5)) { window = now; attempts = 0; }
            if (attempts >= 3) return false;
            attempts++;
            return true;
        }

        internal void Reset() { window = DateTime.MinValue; attempts = 0; }
    }
}
