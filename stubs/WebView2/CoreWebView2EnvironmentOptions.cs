// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions: the options an environment is created with.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }
}
