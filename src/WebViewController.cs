/*
 * Builds the installer's web windows from the HTML app's manifest and gives each one a scripting
 * object that groups the delegate handlers for the JavaScript side. The constructor loads the
 * manifest and calls InitializeWindows. That method requires an "index" entry, creates the main
 * window and builds its handlers. Any failure there makes the constructor throw, so a constructed
 * controller always has a window dictionary, a main window and a main control handler. OpenWindow
 * later builds extra windows from other manifest entries, and each new window's control handler is
 * linked to the main one.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro;
using GarleTro.WebApp.API;
using GarleTro.WebApp.API.DelegateHandlers;
using GarleTro.WebApp.API.Delegates;
using GarleTro.WebApp.Manifest;

namespace GarleTro
{
    public class WebViewController
    {
        private AppManifest _manifest;
        /// <summary>
        /// Manifest window entries keyed by page name; "index" is reserved for the main window.
        /// </summary>
        private Dictionary<string, AppManifestWindow> _windowsDictionary;
        private InstallerWindowWebView _mainWindow;
        private IInstallerWindowWebViewDelegate _webViewDelegate = null;
        private readonly IIxneviaInstaller _ixneviaInstaller;
        private readonly CommandLine.Options _options;
        /// <summary>
        /// Control handler of the main window, set while InitializeWindows runs; StartSilentInstall
        /// uses it, and each window made by OpenWindow receives it.
        /// </summary>
        private ScriptingObjectControlDelegateHandler _mainScriptingControl;
        private WebControlInputBlocker _webControlInputBlocker;

        private static ILogger _logger = LogHelper.GetLogger();
        public InstallerWindowWebView MainWindow { get { return _mainWindow; } }

        public WebViewController(IInstallerWindowWebViewDelegate webViewDelegate, CommandLine.Options options, IIxneviaInstaller ixneviaInstaller)
        {
            _manifest = new AppManifest(options.HTMLAppPath);
            _webViewDelegate = webViewDelegate;
            _ixneviaInstaller = ixneviaInstaller;
            _options = options;

            // The input blocker is started only after the windows were set up, because a failed
            // setup throws before reaching it.
            if (!InitializeWindows(options))
            {
                throw new System.Exception("Error initialize webapp window");
            }

            _webControlInputBlocker = new WebControlInputBlocker();
            _webControlInputBlocker.Start();

        }

        private bool InitializeWindows(CommandLine.Options options)
        {
            // A null result means the manifest could not be resolved; an empty dictionary passes
            // this check but then fails the "index" lookup below.
            _windowsDictionary = _manifest.RetreiveWindows();

            if (_windowsDictionary == null)
            {
                _logger.LogError("Fail to resolve windows from manifest");
                return false;
            }

            // Verifing that Main window was retreived from the WebApp resources
            _windowsDictionary.TryGetValue("index", out AppManifestWindow mainWindowData);
            if (mainWindowData == null)
            {
                _logger.LogError("Can't find |index| page");
                return false;
            }

            // Initialize the Main Window
            _mainWindow = new InstallerWindowWebView(options, _ixneviaInstaller, _webViewDelegate);

            if (_mainWindow == null)
            {
                _logger.LogError("Fail to create |index| page");
                return false;
            }

            // Set before InitializeWindow is called, so the window already knows the
            // silent-install flag when it is initialized.
            _mainWindow.StartHidden = options.IsElectronSilentInstall;

            // Add the UI scripting objects
            ScriptingObjectMain scriptingObjectsForMainWindow = CreateMainWindowScriptingObject(options, _ixneviaInstaller);
            // The main window gets no extra arguments; only windows from OpenWindow receive a
            // NameValueCollection.
            if (!_mainWindow.InitializeWindow(mainWindowData, scriptingObjectsForMainWindow, null))
            {
                _logger.LogError("Fail to initialize main window");
                return false;
            }

            return true;
        }

        public void StartSilentInstall()
        {
            // Stays null only if the constructor did not finish, so this guards calls on a partly
            // built controller.
            if (_mainScriptingControl == null)
            {
                _logger.LogError("no main scripting control - cannot start the silent install");
                return;
            }

            _mainScriptingControl.StartSilentInstall();
        }

        public void OpenWindow(string windowName, NameValueCollection args = null)
        {
            // The main window is created once in the constructor and cannot be opened again
            // through this path.
            if (windowName == "index")
            {
                _logger.LogError("Tried to open main window with OpenWindow()");
                return;
            }

            if (!_windowsDictionary.ContainsKey(windowName))
            {
                _logger.LogError("Tried to open missing window " + windowName);
                return;
            }

            // Each call creates a fresh window, so opening the same name twice gives two separate
            // windows with separate handler sets.
            var window = new InstallerWindowWebView(_options, _ixneviaInstaller, _webViewDelegate);
            ScriptingObjectMain scriptingObject = CreateScriptingObject(window, _options, _ixneviaInstaller);
            window.InitializeWindow(_windowsDictionary[windowName], scriptingObject, args);
        }

        /// <summary>
        /// Same set of five handlers as CreateScriptingObject, except that the control handler has
        /// no parent (null) and is kept in _mainScriptingControl.
        /// </summary>
        private ScriptingObjectMain CreateMainWindowScriptingObject(CommandLine.Options options, IIxneviaInstaller ixneviaInstaller)
        {
            // Create all broadcast events / external calls / delegates - each class will be the intreface for javascript side 
            ScriptingObjectInformationDelegateHandler informationDelegateHandler = new ScriptingObjectInformationDelegateHandler(ixneviaInstaller);
            ScriptingObjectUtilsDelegateHandler utilsDelegateHandler = new ScriptingObjectUtilsDelegateHandler(options.HTMLAppPath, ixneviaInstaller);
            _mainScriptingControl = new ScriptingObjectControlDelegateHandler(_mainWindow, _mainWindow.WebView, ixneviaInstaller, null);
            ScriptingObjectWindowDelegateHandler windowDelegateHandler = new ScriptingObjectWindowDelegateHandler(_mainWindow.WebView, _mainWindow, _mainScriptingControl);
            // The analytics handler is given the information handler built just above, so the
            // information handler must be created first.
            ScriptingObjectAnalyticsDelegateHandler analyticsDelegateHandler = new ScriptingObjectAnalyticsDelegateHandler(ixneviaInstaller.Analytics, informationDelegateHandler);

            // Group all the API interfaces into one object. This object will be published to the javascript 
            ScriptingObjectMain scriptingObjectMain = new ScriptingObjectMain(new ScriptingObjectDelegates()
            {
                WindowDelegate = windowDelegateHandler,
                InformationDelegate = informationDelegateHandler,
                UtilsDelegate = utilsDelegateHandler,
                ControlDelegate = _mainScriptingControl,
                AnalyticsDelegate = analyticsDelegateHandler
            }, ixneviaInstaller);

            return scriptingObjectMain;
        }

        private ScriptingObjectMain CreateScriptingObject(InstallerWindowWebView window, CommandLine.Options options, IIxneviaInstaller ixneviaInstaller)
        {
            ScriptingObjectUtilsDelegateHandler utilsDelegateHandler = new ScriptingObjectUtilsDelegateHandler(options.HTMLAppPath, ixneviaInstaller);
            // Passing _mainScriptingControl as the last argument links this window's control
            // handler to the main window's one; in the main window that argument is null.
            ScriptingObjectControlDelegateHandler controlDelegateHandler = new ScriptingObjectControlDelegateHandler(window, window.WebView, ixneviaInstaller, _mainScriptingControl);
            ScriptingObjectWindowDelegateHandler windowDelegateHandler = new ScriptingObjectWindowDelegateHandler(window.WebView, window, controlDelegateHandler);
            ScriptingObjectInformationDelegateHandler informationDelegateHandler = new ScriptingObjectInformationDelegateHandler(ixneviaInstaller);
            ScriptingObjectAnalyticsDelegateHandler analyticsDelegateHandler = new ScriptingObjectAnalyticsDelegateHandler(ixneviaInstaller.Analytics, informationDelegateHandler);

            // Same five delegate slots as the main window, each filled with handlers bound to this
            // window and its WebView.
            ScriptingObjectMain scriptingObjectMain = new ScriptingObjectMain(new ScriptingObjectDelegates()
            {
                UtilsDelegate = utilsDelegateHandler,
                InformationDelegate = informationDelegateHandler,
                ControlDelegate = controlDelegateHandler,
                WindowDelegate = windowDelegateHandler,
                AnalyticsDelegate = analyticsDelegateHandler
            }, ixneviaInstaller);

            return scriptingObjectMain;
        }
    }
}
