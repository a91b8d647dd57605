/*
 * Hosts one window of the manifest in a WebView2 control that fills the form. InitializeWindow
 * builds the page's file URI with its query arguments, sizes and places the form, and shows it
 * when it belongs to an existing main window. Loading starts in OnLoad, or in OnShown for a window
 * that starts hidden. LoadWebAppAsync gets the shared environment, registers the scripting objects
 * and navigates. The delegate then hears OnWebAppReady on success or OnFailedToLoadWebApp with one
 * of the two reason strings on failure.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.WebApp.API;
using GarleTro.WebApp.Manifest;

namespace GarleTro
{
    // An installer window showing one of the manifest's windows: a WebView2 control that loads
    // the window's file from app/ with the scripting objects registered for the page.
    public class InstallerWindowWebView : InstallerWindowBase
    {
        private const string kAppFolder = "app";
        /// <summary>
        /// Reasons passed to OnFailedToLoadWebApp: the first when the control or its environment
        /// fails to start, the second when the page itself fails to load.
        /// </summary>
        private const string kReasonWebViewInitFailed = "webview-init-failed";
        private const string kReasonNavigationFailed = "navigation-failed";

        private static ILogger _logger = LogHelper.GetLogger();

        private ScriptingObjectMain _scriptingObject;
        /// <summary>
        /// Built in InitializeWindow and read by LoadWebAppAsync and the log lines, so
        /// InitializeWindow has to run before the form loads.
        /// </summary>
        private Uri _pageUri;

        public WebView2 WebView { get; private set; }
        public IInstallerWindowWebViewDelegate Delegate { get; private set; }

        // The window runs without being seen (silent install) until RevealFromSilentMode.
        public bool StartHidden { get; set; }

        public InstallerWindowWebView(CommandLine.Options options, IIxneviaInstaller ixneviaInstaller, IInstallerWindowWebViewDelegate webViewDelegate)
            : base(options, ixneviaInstaller, null)
        {
            Delegate = webViewDelegate;
            // The form is centered unless InitializeWindow finds a start position for the main
            // window.
            StartPosition = FormStartPosition.CenterScreen;

            WebView = new WebView2 { Dock = DockStyle.Fill };
            // Subscribed before any navigation starts, so the result of the later Navigate call is
            // not missed.
            WebView.NavigationCompleted += OnNavigationCompleted;
            Controls.Add(WebView);
        }

        public bool InitializeWindow(AppManifestWindow window, ScriptingObjectMain scriptingObject, NameValueCollection args)
        {
            try
            {
                string appFolder = Path.GetFullPath(Path.Combine(_options.HTMLAppPath, kAppFolder));
                // Example: HTMLAppPath C:\Setup with IndexFile index.html gives the page
                // C:\Setup\app\index.html, as a file URI with args as its query.
                _pageUri = BuildPageUri(Path.Combine(appFolder, window.IndexFile), args);
                _scriptingObject = scriptingObject;

                if (window.Size != null)
                {
                    // ClientSize excludes the border, so the manifest's size is the size of the
                    // page area.
                    ClientSize = new Size(window.Size.Width, window.Size.Height);
                }

                if (!string.IsNullOrEmpty(window.IconFile))
                {
                    // Any failure in this block, such as a missing icon file, is caught below and
                    // fails the whole window, which is then never shown.
                    Icon = new Icon(Path.Combine(appFolder, window.IconFile));
                }

                ShowInTaskbar = window.ShowInTaskBar;
                if (StartHidden)
                {
                    // Opacity 0 keeps the form unseen while it still goes through Load and Shown,
                    // which start the page.
                    Opacity = 0;
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to initialize window " + window.IndexFile, ex);
                return false;
            }

            // The main window is shown by the application's run; while it is being made there is
            // no main window yet. A window opened from the page shows itself.
            InstallerWindowWebView mainWindow = Delegate.GetMainWindow();
            // --start-pos X,Y: the main window takes the place of the installer that started it.
            string[] startPos = (_options.StartPosition ?? string.Empty).Split(',');
            // Example: a start position of "100,200" puts the main window's top-left corner at
            // (100, 200); "100" or "a,b" leave it centered. Only applies while no main window
            // exists yet, that is, to the main window itself.
            if (mainWindow == null && startPos.Length == 2 && int.TryParse(startPos[0], out int x) && int.TryParse(startPos[1], out int y))
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(x, y);
            }

            if (mainWindow != null && mainWindow != this)
            {
                if (window.IsModal)
                {
                    // ShowDialog blocks until the dialog closes, so for a modal window
                    // InitializeWindow returns only after it has been closed.
                    ShowDialog(mainWindow);
                }
                else
                {
                    Show(mainWindow);
                }
            }

            return true;
        }

        public void RevealFromSilentMode()
        {
            _logger.LogInfo("revealing the installer window");
            // The page was already loaded while hidden; revealing only clears the flag, restores
            // opacity and brings the form forward.
            StartHidden = false;
            Opacity = 1;
            Show();
            Activate();
        }

        // A window that starts hidden loads its page once hidden: the page never finds it visible.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!StartHidden)
            {
                _ = LoadWebAppAsync();
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (StartHidden)
            {
                // Hidden before the load starts, so the page never sees the window visible.
                Hide();
                _ = LoadWebAppAsync();
            }
        }

        private async Task LoadWebAppAsync()
        {
            try
            {
                // The environment comes from WebView2RuntimeHelper instead of each window creating
                // its own.
                CoreWebView2Environment environment = await WebView2RuntimeHelper.GetSharedEnvironmentAsync();
                await WebView.EnsureCoreWebView2Async(environment);
                WebView.CoreWebView2.Settings.AreDevToolsEnabled = _options.EnableDevTools;

                // Registered before Navigate so the page's scripts can reach the objects as soon
                // as the page loads.
                AddHostObjects();

                _logger.LogInfo("navigating to " + _pageUri);
                // AbsoluteUri is the escaped form, e.g. a space in the folder path becomes %20.
                WebView.CoreWebView2.Navigate(_pageUri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to start the web view", ex);
                // Any failure in these steps, including an unavailable runtime, reaches the
                // delegate with the exception's type name and message.
                Delegate.OnFailedToLoadWebApp(kReasonWebViewInitFailed, ex.GetType().Name + ": " + ex.Message);
            }
        }

        // The page reaches them as chrome.webview.hostObjects.<name>
        private void AddHostObjects()
        {
            CoreWebView2 core = WebView.CoreWebView2;
            core.AddHostObjectToScript("window", _scriptingObject.window);
            core.AddHostObjectToScript("information", _scriptingObject.information);
            core.AddHostObjectToScript("utils", _scriptingObject.utils);
            core.AddHostObjectToScript("control", _scriptingObject.control);
            core.AddHostObjectToScript("analytics", _scriptingObject.analytics);
            _logger.LogInfo("host objects registered: window, information, utils, control, analytics");
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // WebErrorStatus names the cause, and the URI is added so the delegate can tell which
            // page failed.
            if (!e.IsSuccess)
            {
                _logger.LogError("failed to load " + _pageUri + ": " + e.WebErrorStatus);
                Delegate.OnFailedToLoadWebApp(kReasonNavigationFailed, e.WebErrorStatus + " " + _pageUri);
                return;
            }

            _logger.LogInfo("web app loaded: " + _pageUri);
            // Raised for every successful navigation of the control, so a page that navigates
            // again calls OnWebAppReady again.
            Delegate.OnWebAppReady();
        }

        private static Uri BuildPageUri(string file, NameValueCollection args)
        {
            var builder = new UriBuilder(new Uri(file));
            if (args != null)
            {
                // ParseQueryString on an empty string gives a collection whose ToString joins the
                // pairs into an encoded query, e.g. lang=en&silent=1. With null args the URI has
                // no query.
                NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
                query.Add(args);
                builder.Query = query.ToString();
            }

            return builder.Uri;
        }
    }
}
