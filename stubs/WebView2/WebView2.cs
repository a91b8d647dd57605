// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (no browser engine here): a plain control whose
// CoreWebView2 is created by EnsureCoreWebView2Async; it passes on the CoreWebView2's NavigationCompleted.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null)
            {
                return;
            }

            if (environment == null)
            {
                // As WebView2 does, the default environment is made; this fails when no runtime is installed.
                await CoreWebView2Environment.CreateAsync();
            }

            var core = new CoreWebView2();
            core.NavigationCompleted += (sender, e) => NavigationCompleted?.Invoke(this, e);
            CoreWebView2 = core;
        }
    }
}
