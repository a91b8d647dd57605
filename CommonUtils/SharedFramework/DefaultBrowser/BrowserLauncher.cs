using System;
using System.Diagnostics;

namespace IxneVia.Client.CommonUtils.SharedFramework.DefaultBrowser
{
    public static class BrowserLauncher
    {
        private const string kDesktopOpener = "xdg-open";

        /// <summary>
        /// Opens the URL in the user's default browser (shell execute). Under Mono on Linux the desktop's
        /// opener (xdg-open) is run directly: Mono's shell execute of a URL fails before it reaches it.
        /// </summary>
        public static bool Launch(string url)
        {
            ProcessStartInfo startInfo = Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo(kDesktopOpener, "\"" + url + "\"") { UseShellExecute = false }
                : new ProcessStartInfo(url) { UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
            return true;
        }
    }
}
