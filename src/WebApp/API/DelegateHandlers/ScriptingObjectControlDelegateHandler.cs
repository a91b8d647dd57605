/*
 * Connects the installer's web app to the installer state machine. Scripting calls from the page
 * land in these public methods, which read or change state on the shared InstallerStateMachine and
 * its Installer. The handler passes itself as the delegate when it creates the state machine, and
 * turns state changes and errors into JavaScript calls run in the WebView2 page. A handler built
 * with a mainController reuses that controller's state machine, so all windows drive one install
 * flow. Closing goes through OnQueryClosing and then OnBeforeClosing, and
 * _disableUserQueryOnClosing lets the launch paths close without asking the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.IxneviaAPI.DTOs;
using IxneVia.Client.CommonUtils.SharedFramework;
using IxneVia.Client.CommonUtils.Utils;
using GarleTro.Enums;
using GarleTro.installer_window.web_view;
using GarleTro.StateMachine;
using GarleTro.WebApp.API.Delegates;

namespace GarleTro.WebApp.API.DelegateHandlers
{
    public class ScriptingObjectControlDelegateHandler : IScriptingObjectControlDelegate, IInstallerStateMachineDelegate, Helpers.IWindowClosingController
    {
        /// <summary>
        /// Names of global JavaScript functions that OnEvent calls in the page. The CMP-closed name
        /// is not sent to the page; OnBeforeClosing passes it to the state machine.
        /// </summary>
        private const string kJSCallbackError = "GARLETRO_EVENT_ERROR";
        private const string kJSCallbackStateChanged = "GARLETRO_EVENT_STATE_CHANGED";
        private const string kEventCmpClosed = "GARLETRO_EVENT_CMP_CLOSED";
        private static ILogger _logger = LogHelper.GetLogger();

        /// <summary>
        /// Returns an empty string when there is no state machine, and setting it then does
        /// nothing. Otherwise the setter stores the value and calls HandlePropertyChanged, so the
        /// state machine reacts to the new language straight away.
        /// </summary>
        public string SelectedLanguage
        {
            get
            {
                if (_stateMachine == null) return string.Empty;
                return _stateMachine.SelectedLanguage;
            }
            set
            {
                if (_stateMachine == null) return;
                _stateMachine.SelectedLanguage = value;
                _stateMachine.HandlePropertyChanged();
            }
        }

        private InstallerStateMachine _stateMachine;
        private WebView2 _webView;
        private InstallerWindowBase _window;
        private ElectronSilentInstallDriver _silentDriver;
        private bool _disableUserQueryOnClosing;

        /// <summary>
        /// Secondary windows pass the primary handler as mainController and share its state
        /// machine. Only the primary handler creates a state machine and registers itself as its
        /// delegate.
        /// </summary>
        public ScriptingObjectControlDelegateHandler(InstallerWindowBase window, WebView2 webView, IIxneviaInstaller installer, ScriptingObjectControlDelegateHandler mainController = null)
        {
            _webView = webView;
            if (mainController != null)
            {
                _stateMachine = mainController._stateMachine;
            }
            else
            {
                _stateMachine = new InstallerStateMachine(this, installer);
            }
            _window = window;
            CreateSilentInstallDriver(installer, mainController);
        }

        private void CreateSilentInstallDriver(IIxneviaInstaller installer, ScriptingObjectControlDelegateHandler mainController)
        {
            // The driver is built only for the primary handler and only when the options ask for
            // an Electron silent install. A null installer or null options count as "not silent".
            if (mainController != null || !(installer?.Options?.IsElectronSilentInstall ?? false)) return;
            InstallerWindowWebView webViewWindow = _window as InstallerWindowWebView;
            // The callback shows the window again only when it is an InstallerWindowWebView. For
            // any other window type the cast yields null and the callback does nothing.
            _silentDriver = new ElectronSilentInstallDriver(_stateMachine, installer, _window, () => webViewWindow?.RevealFromSilentMode());
        }

        public void StartSilentInstall()
        {
            _silentDriver?.Start();
        }

        private bool _shouldSendUrlParams = true;

        /// <summary>
        /// The installer's own SetInstallCriExtension gets the first chance; when it reports it
        /// handled the request, its changed flag is returned. Otherwise the id must belong to a
        /// content recommendation, and the result is true only when RecommendedAppsToInstall
        /// actually changes. For example, installing an id already in the list returns false. A
        /// null list also returns false on both paths.
        /// </summary>
        public bool SetInstallCriExtension(string extensionId, bool install)
        {
            if (_stateMachine == null) return false;

            bool changed = false;
            if (_stateMachine.Installer.SetInstallCriExtension(extensionId, install, out changed)) return changed;

            List<String> apps = _stateMachine.Installer.RecommendedAppsToInstall;
            if (_stateMachine.Installer.ContentRecommendations.FirstOrDefault(c => c.ExtensionId == extensionId) == null) return false;

            if (install)
            {
                if (apps?.Contains(extensionId) ?? true) return false;
                apps?.Add(extensionId);
            }
            else
            {
                if (apps?.Contains(extensionId) != true) return false;
                apps?.Remove(extensionId);
            }
            return true;
        }

        public string GetInstallCriExtensions()
        {
            if (_stateMachine == null) return string.Empty;

            return JsonUtils.Serialize(_stateMachine.Installer.RecommendedAppsToInstall);
        }

        public bool SetGlobalParameters(string parameters)
        {
            // The string is parsed before the state machine is checked, so malformed input returns
            // false even when no state machine exists.
            var globalParams = GlobalParametersJSParser.Parse(parameters);
            if (globalParams == null) return false;
            if (_stateMachine == null) return false;
            _stateMachine.GlobalParameters = globalParams;

            return true;
        }

        public bool Execute(string parameters)
        {
            // An empty parameter string runs the current state with no arguments. Otherwise the
            // parser is chosen by the current state: the setup-installed state gets its own
            // parameter type, and every other state gets server-connection-error parameters.
            if (string.IsNullOrEmpty(parameters)) return _stateMachine.Execute(null);

            if (_stateMachine.CurrentState.Equals(StateSetupInstalled.kStateName))
            {
                var setupInstalledParams = StateSetupInstalledParametersJSParser.Parse(parameters);
                return _stateMachine.Execute(setupInstalledParams);
            }
            else
            {
                var serverConnectionErrorParams = ServerConnectionErrorParametersJSParser.Parse(parameters);
                return _stateMachine.Execute(serverConnectionErrorParams);
            }
        }

        public bool Reset()
        {
            return _stateMachine.Reset();
        }

        public string GetCurrentState()
        {
            return _stateMachine.CurrentState;
        }

        public bool LaunchIxnevia()
        {
            try
            {
                // The flag is raised before the launch so that the close this triggers skips the
                // user prompt in OnQueryClosing. It is cleared again if the launch throws.
                _disableUserQueryOnClosing = true;
                _stateMachine.Installer.Analytics.LaunchButtonClicked();
                _stateMachine.Installer.LaunchIxneviaAndCloseInstallerAsync(false);
                return true;
            }
            catch (Exception ex)
            {
                _disableUserQueryOnClosing = false;
                _logger.LogErrorEx("failed to launch Ixnevia", ex);
                return false;
            }
        }

        public bool FinishInstall()
        {
            try
            {
                // Launches and closes only when auto-close is enabled and no CRI origin extension
                // is set. Otherwise it returns false and changes nothing.
                if (_stateMachine.Installer.Options.AutoCloseOnFinishInstallation && _stateMachine.Installer.Options.CriOriginExtensionId == null)
                {
                    _disableUserQueryOnClosing = true;
                    _stateMachine.Installer.Analytics.LaunchButtonClicked();
                    _stateMachine.Installer.LaunchIxneviaAndCloseInstallerAsync(false);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _disableUserQueryOnClosing = false;
                _logger.LogErrorEx("failed to finish install", ex);
                return false;
            }
        }

        public void InstallElectronCRI()
        {
            _stateMachine.Installer.InstallElectronCRI();
        }

        public bool UserConsentedToTerms()
        {
            try
            {
                // Records the moment of consent as a Unix timestamp taken from the current UTC
                // time.
                _stateMachine.Installer.GlobalParamters.UserConsentTime = DateHelper.ConvertToUnixTimestamp(DateTime.UtcNow);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Failed to set UserConsentTime", ex);
                return false;
            }
        }

        public void SaveCmp(string cmp, string ac = "", bool disableAdOpt = false)
        {
            try
            {
                _stateMachine.Installer.GlobalParamters.CmpString = cmp;

                // A null ac keeps the previously stored AcString, but the default empty string
                // overwrites it.
                if (ac != null)
                    _stateMachine.Installer.GlobalParamters.AcString = ac;

                _stateMachine.Installer.GlobalParamters.DisableAdOpt = disableAdOpt;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Failed to set CmpString", ex);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the global parameters cannot be read.
        /// </summary>
        public GarleTro.privacy.PrivacySettings GetCmp()
        {
            try
            {
                return new GarleTro.privacy.PrivacySettings
                {
                    Cmp = _stateMachine.Installer.GlobalParamters.CmpString,
                    AC = _stateMachine.Installer.GlobalParamters.AcString
                };
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Failed to get CmpString", ex);
            }
            return null;
        }

        public void UserAcceptedPrivacyPolicy()
        {
            try
            {
                // URL parameters are sent at most once per handler. The flag is cleared only after
                // a successful send, so if a send throws, the next call tries again.
                if(_shouldSendUrlParams)
                {
                    URLParams urlParams = _stateMachine.Installer.Options.TaggedData.UrlParams;
                    _stateMachine.Installer.SendURLParams(urlParams);
                    _shouldSendUrlParams = false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Failed to send utm params", ex);
            }
        }

        public void AppDisplayFailed(string reason)
        {
            try
            {
                var stateName = _stateMachine.CurrentState;
                var extra = new Dictionary<string, string>
                {
                    { "reason", reason ?? "unknown" }
                };
                // The failure reason goes to analytics with the current state name, and a null
                // reason is reported as "unknown". The error message box is shown afterwards.
                _stateMachine.Installer.Analytics?.ErrorMessage(eInstallerErrorCode.WebappRenderError, stateName, extra);
                installer_window.web_view.StartApplicationErrorMessageBox.Show(_window, _stateMachine.Installer.Options);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Failed to display error message", ex);
            }
        }

        public void PrepareDirectDownload(bool useTaggedExtension)
        {
            try
            {
                var installer = _stateMachine.Installer;

                // With useTaggedExtension, only the tagged extension is marked as a failed bundled
                // app; otherwise every bundled app is marked. The first-run XML is then
                // regenerated, without awaiting, so it reflects the failed entries.
                if (useTaggedExtension)
                {
                    installer.AddFailedBundledApp(installer.Options.TaggedData.ExtensionId);
                }
                else if (installer.BundledAppsData != null)
                {
                    foreach (KeyValuePair<string, BundledApp> app in installer.BundledAppsData)
                    {
                        installer.AddFailedBundledApp(app.Key);
                    }
                }
                _stateMachine.Installer.ReGenerateFirstRunXmlAsync();
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Failed to prepare for direct download", ex);
            }
        }

        /// <summary>
        /// Dispatch an event notification to the embedded webview.
        /// Called when a state transition or error occurs.
        /// Safe to call from any thread — marshals via the
        /// WinForms control's handle.
        /// </summary>
        public void OnEvent(string eventName, object[] args)
        {
            // Events are dropped silently while the control has no window handle, because Invoke
            // needs one to marshal to the UI thread.
            if (_webView == null) return;
            if (!_webView.IsHandleCreated) return;

            try
            {
                _webView.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        // Before navigation has initialized the core, CoreWebView2 is null and the
                        // event is discarded.
                        if (_webView.CoreWebView2 == null) return;
                        string jsCall = BuildScriptCall(eventName, args);
                        // Fire-and-forget. ExecuteScriptAsync's faulting would surface as
                        // an unobserved task otherwise; attach a no-op continuation.
                        _webView.CoreWebView2.ExecuteScriptAsync(jsCall).ContinueWith(t =>
                        {
                            // observe exception to avoid unhandled task exception
                            var ignore = t.Exception;
                        }, TaskContinuationOptions.OnlyOnFaulted);
                    }
                    catch (Exception) { }
                }));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds a JavaScript call expression by serializing each argument to JSON. For example,
        /// eventName "F" with args { "x", 5 } gives F("x",5), and null or empty args give F().
        /// </summary>
        private static string BuildScriptCall(string eventName, object[] args)
        {
            string jsArgs = "";
            if (args != null && args.Length > 0)
            {
                // Serialize each arg to JSON so the JS side gets actual
                // types rather than strings masquerading as other types.
                jsArgs = string.Join(",", args.Select(a =>
                    Newtonsoft.Json.JsonConvert.SerializeObject(a)));
            }
            return eventName + "(" + jsArgs + ")";
        }


        public void OnCurrentStateChanged(string name)
        {
            // The page is notified first, then the silent driver, so both follow the same state
            // sequence.
            OnEvent(kJSCallbackStateChanged, new object[] { name });
            _silentDriver?.OnStateChanged(name);
        }

        public void OnError(eInstallerErrorCode errorCode, Dictionary<string, string> extra = null)
        {
            var stateName = _stateMachine.CurrentState;
            // An unexpected-state error after a failed download still reaches the page and the
            // silent driver, but it is not sent to analytics.
            if(errorCode == eInstallerErrorCode.UnexpectedState && _stateMachine.Installer.FinishType == eInstallerFinishTypes.DownloadFailed)
            {
                OnEvent(kJSCallbackError, new object[] { (int)errorCode });
                _silentDriver?.OnError(errorCode);
                return; //Don't trigger analytics in this case
            }
            // The installer's finish-type details are merged into the extra analytics fields
            // before reporting.
            extra = extra.Merge(_stateMachine.Installer.FinishTypeInfo);
            _stateMachine.Installer.Analytics.ErrorMessage(errorCode, stateName, extra);

            OnEvent(kJSCallbackError, new object[] { (int)errorCode});
            _silentDriver?.OnError(errorCode);
        }

        public void OnThankYouPageOpened()
        {
            if (_window == null) return;
            // A one-shot 500 ms timer fires on a thread-pool thread, so activation is marshalled
            // to the window's UI thread when needed. All errors during activation are swallowed.
            System.Timers.Timer timer = new System.Timers.Timer(500)
            {
                AutoReset = false
            };
            timer.Elapsed += (s, e) =>
            {
                try
                {
                    if (_window == null || !_window.IsHandleCreated) return;
                    if (_window.InvokeRequired)
                    {
                        _window.Invoke(new MethodInvoker(() =>
                        {
                            _window.Activate();
                        }));
                    }
                    else
                    {
                        _window.Activate();
                    }
                }
                catch { }
            };
            timer.Start();
        }

        //Ask the state machine if it is OK to close
        public bool OnQueryClosing(out bool queryUser)
        {
            queryUser = true; //Ignored since the current implementation assigns a value at the end of the function
            bool ret = true;
            // When a launch path has raised the flag, closing is allowed with no prompt; otherwise
            // the state machine decides both whether to exit and whether to ask the user.
            if (_disableUserQueryOnClosing)
            {
                queryUser = false;
            }
            else
            {
                ret = _stateMachine.AllowExit(out queryUser);
            }
            return ret;
        }

        public void OnBeforeClosing()
        {
            // For the non-modal window, exit reporting runs and the calling thread then blocks for
            // two seconds before the close continues. A modal window titled "CMP" instead tells
            // the state machine that the CMP window closed.
            if (!_window.Modal)
            {
                _stateMachine.ExitReporting();
                Thread.Sleep(2000);
            }
            else
            {
                if (_window.Text == "CMP")
                {
                    _stateMachine.NotifyEvent(kEventCmpClosed);
                }
            }
        }

        //Check if download host is blocked
        public bool DownloadHostBlocked()
        {
            try
            {
                if (_stateMachine == null) return false;

                // Only the ZenleNex flow has a download host to check, so any other flow reports
                // "not blocked".
                if (!_stateMachine.Installer.Options.IsZenleNex)
                {
                    return false; //Currently only OW Electron requires DownloadHost
                }

                var downloadHostUri = new Uri(_stateMachine.Installer.Options.ZenleNexUrl);
                // A trailing dot is removed from the host name, so "host.example." is looked up as
                // "host.example".
                string downloadHost = (downloadHostUri.DnsSafeHost ?? string.Empty).Trim().TrimEnd('.');

                if (string.IsNullOrWhiteSpace(downloadHost)) return false;

                var addrs = System.Net.Dns.GetHostAddresses(downloadHost);

                // The host counts as blocked when any of its resolved addresses is a loopback
                // address.
                if (addrs.Any(System.Net.IPAddress.IsLoopback))
                {
                    _logger.LogWarning($"Download host '{downloadHost}' is configured to localSHost");
                    return true;
                }
                return false;
            }
            catch(Exception ex)
            {
                _logger.LogErrorEx("Failed to verify download host", ex);
                return true; // For safety lets block download which should fail with a clear 'this PC is not supported' error
            }
        }
    }
}
