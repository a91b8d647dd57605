// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2Settings: the one setting the installer sets.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
    }
}
