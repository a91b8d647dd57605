// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2 (no browser engine here). It keeps the host objects the
// installer publishes (HostObjects, so a test driver can play the page's part), "navigates" by checking that the
// local file exists and raising NavigationCompleted, and records each script it is asked to run (Scripts).
// A script's result comes from ScriptHandler when a driver sets one; without a page to run it, it is "null",
// as WebView2 answers for a script that yields no value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly SynchronizationContext _uiContext;
        private readonly Dictionary<string, object> _hostObjects = new Dictionary<string, object>();
        private readonly List<string> _scripts = new List<string>();

        internal CoreWebView2()
        {
            _uiContext = SynchronizationContext.Current;
        }

        // The last page navigated to.
        public string Source { get; private set; } = "about:blank";

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        // The page's part: given a script, returns its JSON result.
        public Func<string, string> ScriptHandler { get; set; }

        public IReadOnlyDictionary<string, object> HostObjects
        {
            get
            {
                lock (_hostObjects)
                {
                    return new Dictionary<string, object>(_hostObjects);
                }
            }
        }

        public IReadOnlyList<string> Scripts
        {
            get
            {
                lock (_scripts)
                {
                    return _scripts.ToArray();
                }
            }
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void AddHostObjectToScript(string name, object rawObject)
        {
            lock (_hostObjects)
            {
                _hostObjects[name] = rawObject;
            }
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (_scripts)
            {
                _scripts.Add(javaScript);
            }

            // Like WebView2, the page runs the script after ExecuteScriptAsync returns; the result comes on the UI thread.
            var result = new TaskCompletionSource<string>();
            if (_uiContext != null)
            {
                _uiContext.Post(_ => result.SetResult(RunScript(javaScript)), null);
            }
            else
            {
                result.SetResult(RunScript(javaScript));
            }

            return result.Task;
        }

        private string RunScript(string javaScript)
        {
            Func<string, string> handler = ScriptHandler;
            return handler != null ? handler(javaScript) : "null";
        }

        // Like WebView2, the navigation result comes after Navigate returns, on the UI thread.
        public void Navigate(string uri)
        {
            if (_uiContext != null)
            {
                _uiContext.Post(_ => CompleteNavigation(uri), null);
            }
            else
            {
                CompleteNavigation(uri);
            }
        }

        private void CompleteNavigation(string uri)
        {
            Source = uri;
            bool found = Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed) && parsed.IsFile && File.Exists(parsed.LocalPath);
            // WebView2 reports Unknown on success, and for a missing file (net::ERR_FILE_NOT_FOUND has no status of its own).
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(found, CoreWebView2WebErrorStatus.Unknown));
        }
    }
}
