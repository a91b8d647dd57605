using System.Diagnostics;

namespace IxneVia.Client.CommonUtils.SharedFramework.DefaultBrowser
{
    public static class BrowserLauncher
    {
        /// <summary>
        /// Opens the URL in the user's default browser (shell execute; under Mono that runs xdg-open).
        /// </summary>
        public static bool Launch(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
    }
}
