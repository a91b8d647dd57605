// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2Environment (the WebView2 runtime is not available here).
// The "runtime" is this assembly: its version is the browser version. When the environment variable
// GARLETRO_WEBVIEW2_MISSING is set, it behaves as a machine without the runtime installed.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private const string kRuntimeMissingVariable = "GARLETRO_WEBVIEW2_MISSING";

        private CoreWebView2Environment()
        {
        }

        // Like WebView2, creating an environment fails with WebView2RuntimeNotFoundException when no runtime is installed.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            GetAvailableBrowserVersionString(browserExecutableFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(kRuntimeMissingVariable)))
            {
                throw new WebView2RuntimeNotFoundException();
            }

            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
    }
}
