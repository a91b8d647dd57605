/*
 * Drives the installer's window: the constructor builds the installer and subscribes to its
 * ShuttingDown and TopMost events, then either stops without a web view (silent, offline or
 * headless runs) or builds a WebViewController. If the WebView2 runtime is missing or the
 * controller cannot be built, ShowWebViewLoadFailure reports analytics and then either exits the
 * process or shows a native error box. That box can offer a download link, which
 * FetchSetupDownloadUrl looks up on a worker thread. Run starts the WinForms message loop on the
 * controller's main window. The web view calls back through OnWebAppReady and
 * OnFailedToLoadWebApp, and the window helpers move their UI work onto the window's thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web;
using System.Windows.Forms;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils;
using GarleTro.Enums;
using GarleTro.installer_window.web_view;
using Logger = IxneVia.Client.CommonUtils.Logging.ILogger;
using System.Reflection;
using System.Threading.Tasks;
using GarleTro.Installers;
using GarleTro.CommandLine;

namespace GarleTro
{
    /// <summary>
    /// Serves as the delegate for both the WebViewController and the installer, so both call back
    /// into this instance.
    /// </summary>
    public class InstallerWindowManager : IInstallerWindowWebViewDelegate, IIxneviaInstallerDelegate
    {
        private WebViewController _webViewController;
        private static ILogger _logger = LogHelper.GetLogger(disableAnalytics: false);

        // How long we're willing to block waiting for the InstallInfo lookup
        // that recovers the installer download URL before showing the error
        // box without it.
        private static readonly TimeSpan kSetupUrlFetchTimeout = TimeSpan.FromSeconds(5);

        private CommandLine.Options _options;
        /// <summary>
        /// Assigned once in the constructor and never replaced; ShowWebViewLoadFailure uses its
        /// Analytics even when no web view exists.
        /// </summary>
        public IIxneviaInstaller _ixneviaInstaller;

        public InstallerWindowManager(CommandLine.Options options)
        {
            _options = options;

            // The installer is created before any early return, so it exists in every mode,
            // including the runs that never build a web view.
            _ixneviaInstaller = IxneviaInstallerFactory.Create(options, this);

            // The handler does nothing when no window exists yet or its handle is not created;
            // BeginInvoke queues the hide without waiting for it.
            _ixneviaInstaller.ShuttingDown += delegate
            {
                // Bounce onto the window's UI thread so we don't touch
                // native WebView2 state off it.
                var win = this.GetMainWindow();
                if (win == null || !win.IsHandleCreated) { return; }
                try
                {
                    win.BeginInvoke((Action)(() =>
                    {
                        win.Hide();
                    }));
                }
                catch { /* window torn down concurrently */ }
            };

            // Same guard and queued call as ShuttingDown, but it pins the window above others and
            // raises it.
            _ixneviaInstaller.TopMost += delegate
            {
                var win = this.GetMainWindow();
                if (win == null || !win.IsHandleCreated) { return; }
                try
                {
                    win.BeginInvoke((Action)(() =>
                    {
                        win.TopMost = true;
                        win.BringToFront();
                    }));
                }
                catch { /* window torn down concurrently */ }
            };
            
            // Example: Silent true with IsElectronSilentInstall false returns here, so
            // _webViewController stays null and Run does nothing. An electron silent install still
            // builds the web view, because OnWebAppReady starts the install from it.
            if ((options.Silent || options.Offline || options.Headless) && !options.IsElectronSilentInstall)
            {
                return;
            }

            // Fall back to the native error box before constructing the
            // WebViewController when the WebView2 runtime is absent.
            if (!WebView2RuntimeHelper.IsRuntimeInstalled())
            {
                _logger.LogError("WebView2 runtime not detected; cannot run web view installer");
                ShowWebViewLoadFailure(WebView2RuntimeHelper.kReasonRuntimeNotInstalled, detail: null);
                return;
            }

            // InitializeWebViewController returns the caught exception instead of throwing, so the
            // constructor can report it; null means the controller was built.
            var exWebViewInitializationError = InitializeWebViewController();
            if (exWebViewInitializationError == null)
            {
                return;
            }

            // This reason separates a throwing constructor from the missing-runtime case reported
            // above.
            ShowWebViewLoadFailure("controller-ctor-threw",
                detail: DescribeException(exWebViewInitializationError));
        }

        // Reports the web view failure to analytics. A silent electron install
        // exits with an error code; an interactive install shows the native
        // error box with the installer download link and stays up.
        private void ShowWebViewLoadFailure(string reason, string detail)
        {
            // A null reason is recorded as "unknown".
            var failParams = new Dictionary<string, string> { { "reason", reason ?? "unknown" } };
            if (!string.IsNullOrEmpty(detail))
            {
                // The detail passes through Truncate, which replaces path, quote and line-break
                // characters and caps it at 200 characters.
                failParams["detail"] = Truncate(detail, 200);
            }
            _ixneviaInstaller.Analytics.ErrorMessage(
                eInstallerErrorCode.InstallUnableToLoadWebView,
                curState: null,
                failParams);

            if (_options.IsElectronSilentInstall)
            {
                _logger.LogError(
                    "ow-electron silent install cannot run without WebView2 (reason=" + (reason ?? "unknown") + ") - aborting");
                // The process exit code is the numeric value of the same error code sent to
                // analytics.
                Environment.Exit((int)eInstallerErrorCode.InstallUnableToLoadWebView);
                return;
            }

            // The lookup runs off this thread and is waited on for a bounded
            // time only; on timeout the box is shown without a link.
            string installerLink = null;
            try
            {
                // If the wait times out, the task keeps running and its result is discarded. A
                // fault inside the task surfaces from Wait and is caught below.
                var fetchTask = Task.Run(() => FetchSetupDownloadUrl());
                if (!fetchTask.Wait(kSetupUrlFetchTimeout))
                {
                    _logger.LogWarning(
                        "FetchSetupDownloadUrl timed out after " +
                        kSetupUrlFetchTimeout.TotalSeconds + "s; showing dialog without link");
                }
                else
                {
                    installerLink = fetchTask.Result;
                }
            }
            catch (Exception exFetch)
            {
                _logger.LogErrorEx("FetchSetupDownloadUrl threw", exFetch);
            }

            // Offer the direct download button only when a link was recovered.
            var appName = _options?.TaggedData?.AppName;
            string optionalButtonText = null;
            string message = null;
            // Without a link, the button text and message are passed as null.
            if (!string.IsNullOrEmpty(installerLink))
            {
                optionalButtonText = string.IsNullOrEmpty(appName)
                    ? "Download Ixnevia directly"
                    : "Download " + appName + " directly";
                message = "Failed to start application, please contact support. Or download directly using the link below.";
            }

            StartApplicationErrorMessageBox.Show(
                parentWindow: null,
                _options,
                caption: "Error",
                message: message,
                installerDownloadLink: installerLink,
                optionalLinkButtonText: optionalButtonText,
                ixneviaInstallerAnalytics: _ixneviaInstaller?.Analytics);
            
            // BringWindowToFront returns at once when no window with a handle exists, as in the
            // missing-runtime case.
            BringWindowToFront();
        }

        // Recovers the installer download URL for the native error box.
        // Returns null if no endpoint yields a usable Url.
        private string FetchSetupDownloadUrl()
        {
            // In ZenleNex mode the configured URL is returned without any API call, even when it
            // is null or empty.
            if (_options.IsZenleNex)
            {
                return _options.ZenleNexUrl;
            }

            var api = _ixneviaInstaller?.IxneviaAPI;
            if (api == null) return null;

            // An API endpoint pinned via the command line is the only one
            // tried; otherwise the install endpoint and then the default one.
            var apiUrlOverride = string.IsNullOrEmpty(_options.APIUrlOverride) ? null : _options.APIUrlOverride;
            // Example: with no override, two calls are made, first to the install endpoint and
            // then with a null endpoint. An override of "x" gives exactly one call.
            var endpointsToTry = apiUrlOverride != null
                ? new string[] { apiUrlOverride }
                : new string[] { "https://install.vendor.example", null };

            foreach (var endpoint in endpointsToTry)
            {
                try
                {
                    // A missing TaggedData sends partner id 0 and null for the other tagged
                    // fields.
                    var result = api.GetInstallInfo(
                        _options.TaggedData?.PartnerId ?? 0,
                        string.Empty,
                        _options.TaggedData?.ExtensionId,
                        _options.TaggedData?.AppChannel,
                        endpoint,
                        _options.TaggedData?.Language,
                        null, null, null,
                        _options.OverridePhasing,
                        true);

                    // A response counts only when it reports success and carries a non-empty Url;
                    // otherwise the loop moves to the next endpoint.
                    if (result != null &&
                        result.Result == eAPIResult.Success &&
                        !string.IsNullOrEmpty(result.SetupVersionInfo?.Url))
                    {
                        return result.SetupVersionInfo.Url;
                    }
                }
                catch (Exception ex)
                {
                    // A failing endpoint is logged and does not stop the loop.
                    _logger.LogErrorEx(
                        "InstallInfo fetch failed (endpoint='" + endpoint + "')", ex);
                }
            }

            return null;
        }

        private static string DescribeException(Exception ex)
        {
            if (ex == null) return null;
            // Example: "InvalidOperationException: " followed by the message.
            return ex.GetType().Name + ": " + ex.Message;
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // strip path/quote characters and line breaks/tabs
            var safe = s.Replace('\\', '/').Replace('"', '\'').Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
            // Example: a 250-character string keeps its first 200 characters; shorter strings are
            // returned whole.
            return safe.Length > max ? safe.Substring(0, max) : safe;
        }

        public void Run()
        {
            // A null controller (a run without a web view, or a failed build) makes Run return at
            // once.
            if (_webViewController != null)
            {
                if (_webViewController.MainWindow == null)
                {
                    _logger.LogError("MainWindow null - a manifest.json issue?");
                    return;
                }

                // Application.Run blocks until the main window closes.
                Application.Run(_webViewController.MainWindow);
            }
        }

        private Exception InitializeWebViewController()
        {
            try
            {
                _webViewController = new WebViewController(webViewDelegate: this, _options, _ixneviaInstaller);
            }
            catch (Exception exWebViewInitializationError)
            {
                _logger.LogErrorEx("Failed to initialize WebViewController", exWebViewInitializationError);
                return exWebViewInitializationError;
            }

            return null;
        }

        public void BringWindowToFront()
        {
            // Cross-thread safe: bounce onto the window's UI thread, and skip
            // entirely if the window is gone.
            var win = this.GetMainWindow();
            if (win == null || !win.IsHandleCreated) { return; }
            try
            {
                win.BeginInvoke((Action)(() =>
                {
                    win.BringToFront();
                }));
            }
            catch { /* window torn down concurrently */ }
        }

        public Point? GetWindowScreenLocation()
        {
            InstallerWindowWebView window = this.GetMainWindow();
            if (window == null || !window.IsHandleCreated)
            {
                return null;
            }

            Point? screenLocation = null;
            try
            {
                // Invoke waits for the UI thread, so the location is set before return. If the
                // window is torn down, null is returned.
                if (window.InvokeRequired)
                {
                    window.Invoke((MethodInvoker)delegate
                    {
                        screenLocation = new Point(window.Left, window.Top);
                    });
                }
                else
                {
                    screenLocation = new Point(window.Left, window.Top);
                }
            }
            catch { /* window torn down concurrently */ }

            return screenLocation;
        }

        public void HideWindow()
        {
            InstallerWindowWebView window = this.GetMainWindow();
            if (window == null || !window.IsHandleCreated)
            {
                return;
            }

            try
            {
                if (window.InvokeRequired)
                {
                    // Unlike BringWindowToFront, this waits until the window is hidden.
                    window.Invoke((MethodInvoker)delegate
                    {
                        window.Hide();
                    });
                }
                else
                {
                    window.Hide();
                }
            }
            catch { /* window torn down concurrently */ }
        }

        public void OpenWindow(string windowName)
        {
            try
            {
                // With no controller the call throws, and it is caught and logged like any other
                // open failure.
                _webViewController.OpenWindow(windowName, args: null);
            }
            catch (Exception exOpenWindowError)
            {
                _logger.LogErrorEx("Failed to open window " + windowName, exOpenWindowError);
            }
        }

        public void OpenWindowWithParams(string windowName, string argsString)
        {
            try
            {
                // The string is parsed as a URL query; for example, "a=1&b=2" yields a=1 and b=2.
                var paramsCollection = HttpUtility.ParseQueryString(argsString);
                _webViewController.OpenWindow(windowName, paramsCollection);
            }
            catch (Exception exOpenWindowError)
            {
                _logger.LogErrorEx("Failed to open " + windowName + " with params " + argsString, exOpenWindowError);
            }
        }
        
        public void OnWebAppReady()
        {
            // Only an electron silent install acts on readiness; interactive runs wait for the
            // user.
            if (_options.IsElectronSilentInstall == false)
            {
                return;
            }

            try
            {
                // Without a controller this does nothing.
                _webViewController?.StartSilentInstall();
            }
            catch (Exception exStartInstallError)
            {
                _logger.LogErrorEx("failed to start the silent install", exStartInstallError);
            }
        }

        public void OnFailedToLoadWebApp(string reason, string detail)
        {
            _logger.LogError(
                "failed to load web app - fallback to native (reason=" + reason + ")");
            // This follows the same path as a constructor failure: analytics, then exit or the
            // native error box.
            ShowWebViewLoadFailure(reason, detail);
        }

        public InstallerWindowWebView GetMainWindow()
        {
            if (_webViewController == null) { return null; }
            return _webViewController.MainWindow;
        }
    }
}
