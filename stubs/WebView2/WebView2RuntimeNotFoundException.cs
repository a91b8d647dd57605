// Stand-in for Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException: thrown when no WebView2 runtime is installed.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException()
            : base("Couldn't find a compatible Webview2 Runtime installation to host WebViews.")
        {
        }
    }
}
