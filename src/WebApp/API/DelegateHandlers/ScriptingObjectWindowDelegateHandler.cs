using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

using GarleTro.Helpers;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using GarleTro.Installers;
using GarleTro.installer_window;
using GarleTro.WebApp.API.Delegates;

namespace GarleTro.WebApp.API.DelegateHandlers
{
    public class ScriptingObjectWindowDelegateHandler : IScriptingObjectWindowDelegate
    {
        private const string kJSCallbackQueryClose = "GARLETRO_EVENT_QUERY_CLOSE_WINDOW";
        
        private InstallerWindowWebView _window;
        private WebView2 _webView;
        private IWindowClosingController _controller;

        // Set when we trigger a programmatic close from ClosingCallback's async path, so the
        // re-entrant FormClosing event can be allowed through without re-running the WebApp query.
        private bool _allowCloseFromAsync;

        public bool ByPassOnClosing { get; set; }

        public ScriptingObjectWindowDelegateHandler(WebView2 webView, InstallerWindowWebView window, IWindowClosingController controller)
        {
            _window = window;
            _webView = webView;
            _controller = controller;
            _window.FormClosing += WindowClosingCallback;

            ByPassOnClosing = false;
        }

        public bool IsVisible()
        {
            return _window.Visible;
        }

        public bool IsMinimized()
        {
            return _window.WindowState == FormWindowState.Minimized;
        }

        public void StartDragging()
        {
            Win32.ReleaseCapture();
            Win32.SendMessage(_window.Handle, 0xA1, 2, 0);
        }

        public void Minimize()
        {
            _window.WindowState = FormWindowState.Minimized;
        }

        public void Close()
        {
            ByPassOnClosing = true;
            _window.Close();
        }

        public void Show()
        {
            _window.Visible = true;
        }

        public void Hide()
        {
            _window.Visible = false;
        }

        public void OpenWindow(string windowName)
        {
            _window.Delegate.OpenWindow(windowName);
        }

        public void OpenWindowWithParameters(string windowName, string argsString)
        {
            _window.Delegate.OpenWindowWithParams(windowName, argsString);
        }

        // FormClosing handler. Must NEVER block the UI thread, so any WebApp query runs async
        // and end-of-closing reporting is deferred to OnBeforeClosing, which is called only
        // once the close is actually committed.
        private void WindowClosingCallback(object sender, FormClosingEventArgs e)
        {
            bool queryUser = true;

            // Hard guards — always synchronous and instant.
            if (!_controller.OnQueryClosing(out queryUser))
            {
                e.Cancel = true;
                return;
            }

            // No user prompt needed, or our programmatic close — close straight through.
            if (!queryUser || ByPassOnClosing || _allowCloseFromAsync)
            {
                e.Cancel = false;
                _controller.OnBeforeClosing();
                return;
            }

            // A prompt decides: cancel for now and ask the WebApp asynchronously. If the user
            // confirms, the async path re-triggers a programmatic Close() which lands above.
            e.Cancel = true;
            _ = AskWebAppAndMaybeCloseAsync();
        }

        // Runs the 'GARLETRO_EVENT_QUERY_CLOSE_WINDOW' WebApp function off the synchronous
        // FormClosing path so the UI thread stays responsive. On YES it re-triggers the close.
        private async Task AskWebAppAndMaybeCloseAsync()
        {
            bool closeAllowed;
            try
            {
                if (_webView?.CoreWebView2 == null)
                {
                    closeAllowed = true;
                }
                else
                {
                    string result = await _webView.CoreWebView2.ExecuteScriptAsync($"{kJSCallbackQueryClose}()");
                    closeAllowed = ParseBoolResult(result);
                }
            }
            catch
            {
                closeAllowed = false;
            }

            if (!closeAllowed) return; //['NO' from WebApp]

            // We may be on a background thread — marshal the close back to the UI thread.
            try
            {
                if (_window.InvokeRequired)
                {
                    _window.BeginInvoke(new MethodInvoker(() =>
                    {
                        _allowCloseFromAsync = true;
                        _window.Close();
                    }));
                }
                else
                {
                    _allowCloseFromAsync = true;
                    _window.Close();
                }
            }
            catch
            {
            }
        }

        // ExecuteScriptAsync returns a JSON-encoded scalar (true/false). Parse it defensively.
        private static bool ParseBoolResult(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return false;
            try
            {
                var parsed = JToken.Parse(raw);
                return parsed.Type == JTokenType.Boolean && parsed.ToObject<bool>();
            }
            catch
            {
                return false;
            }
        }
    }
}
