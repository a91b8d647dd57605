/*
 * Runs a Windows installer from start to finish. It parses the command line, sets up logging and
 * crash handlers, and then tries several flows in a fixed order, stopping at the first that
 * applies: finishing an offline install, a console-driven full silent install from a given setup
 * file and game list, launching an already-installed client to add an extension, a
 * silent/offline/headless install through SilentInstallManager, and finally the windowed
 * installer. The static logger s_Logger and the shared IxneviaInstallerObj are set by earlier
 * steps and read by later ones, so initialization must come before anything logs. Console paths
 * print their outcome to the parent console and return an eInstallerErrorCode as the exit code.
 * Unhandled exceptions are logged, posted as a JSON trace (with an optional log-file upload), and
 * end the process with the fatal error code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Helper;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.SharedFramework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarleTro.Enums;
using GarleTro.Helpers;
using GarleTro.CommandLine;
using GarleTro.Tagging;
using UpdaterService;
using Options = GarleTro.CommandLine.Options;
using HashAlgorithmHelper = IxneVia.Client.CommonUtils.SharedFramework.HashAlgorithmHelper;
using GarleTro.ThankYouPage;

namespace GarleTro
{
    static class Program
    {
        #region Members

        /// <summary>
        /// Language codes that keep their four-letter form; handed to every parsed Options as
        /// FourLetterLangs, so adding a code here affects all flows.
        /// </summary>
        private static HashSet<string> k4LetterLangWhiteList = new HashSet<string>() { "zh-tw" };
        /// <summary>
        /// Win32 value for AttachConsole meaning "the console of the parent process", so output
        /// reaches the command prompt that launched the installer.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;
        /// <summary>
        /// Set in PerfomInitialization; every method below that logs assumes this has already
        /// happened.
        /// </summary>
        private static ILogger s_Logger;
        /// <summary>
        /// Shared installer instance, created lazily either by the silent/offline flow or by the
        /// full silent console flow.
        /// </summary>
        private static IxneviaInstaller IxneviaInstallerObj;
        private static InstallerWindowManager _installerWindowManager = null;
        #endregion
        #region Dll Imports
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(IntPtr lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wparam, IntPtr lparam);
        #endregion
        
        /// <summary>
        /// Log folder under the app data path; the trailing backslash in "Log\" makes the result
        /// end with a separator.
        /// </summary>
        public static string MsiLogsPath
        {
            get { return Path.Combine(IxneviaInstaller.IxneviaAppDataPath, @"Log\"); }
        }

        /// <summary>
        /// Picks where InstallerTrace is written: a fixed temp subfolder when IsZenleNex is set,
        /// otherwise MsiLogsPath; a null options also falls back to MsiLogsPath.
        /// </summary>
        static string GetLogFolder(Options options)
        {
            // for ow-electron, we log into Temp, because at this point we don't know the version 
            if (options?.IsZenleNex == true)
            {
                return Path.Combine(Path.GetTempPath(), "ow-electron");
            }

            return MsiLogsPath;
        }

        /// <summary>
        /// WinForms and COM-based UI need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Parsing comes first because the log folder chosen during initialization depends on
            // the parsed options.
            Options options = null;

            // Parse the command line arguments
            ParseCommandLineArguments(args, out options);

            // Initilaize all the infrastructure (logging, UI events,..)
            PerfomInitialization(args, options);

            // used when installing from OverwolfElectron/ow-electron control (skipAddExtensionToDockFlow, autocloseonfinishInstallation  forced)
            ApplyElectronSilentInstallDefaults(options);

            // Needs s_Logger, so it must follow PerfomInitialization.
            InitSenrty();
            // Offline installation completion
            if (options.CompleteOfflineInstallation)
            {
                // Stops here with exit code 0; none of the flows below run.
                IxneviaInstaller.CompleteOfflineInstallation();
                return 0;
            }

            // Full silent installation flow
            eInstallerErrorCode errorCode = eInstallerErrorCode.NoError;
            // True means the console full silent flow handled the run (or another installer is
            // already running), and errorCode becomes the process exit code.
            if (HandleFullSilentInstallationFlow(options, out errorCode))
            {
                return (int)errorCode;
            }

            // Stored on options so HandleAddExtensionToDock can read it without checking the disk
            // again.
            options.IsClientInstalled = IsClientAlreadyInstalled(options);
            
            InitSenrty();
            // Created before the add-to-dock check because the thank-you page handler uses the
            // window manager's installer instance.
            _installerWindowManager = new InstallerWindowManager(options);

            // When the already-installed client was launched and its window appeared, only the
            // thank-you page runs and the windowed install is skipped.
            if (HandleAddExtensionToDock(options))
            {
                var thankYouPageParams = new ThankYouPageParams
                {
                    Url = options.TaggedData.ThankYouPageUrl,
                    ExtensionId = options.TaggedData.ExtensionId,
                    Browser = options.TaggedData.Browser
                };
                var thankYouPageHandler = new ThankYouPageHandler(thankYouPageParams,
                    _installerWindowManager._ixneviaInstaller);
                thankYouPageHandler.Run();
                return 0;
            }

            // For silent, offline or headless runs this blocks in a message loop until the
            // application exits; otherwise it returns at once.
            HandleSilentOfflineInstallationFlow(options);

            // Detaches from any console before the GUI starts.
            FreeConsole();
            _installerWindowManager.Run();

            return 0;
        }

        /// <summary>
        /// Each failure is logged and swallowed, so the installer keeps going without error
        /// reporting instead of stopping.
        /// </summary>
        private static void InitSenrty()
        {
            try
            {
                s_Logger.LogInfo("initialize sentry");
                SentryReporter.Instance.Init();
            }
            catch (Exception e)
            {
                s_Logger.LogErrorEx("Sentry initialization error", e);
            }
        }

        /// <summary>
        /// Order matters: the exception mode and SetCompatibleTextRenderingDefault must be set
        /// before the first window is created, and the logger must exist before the log lines at
        /// the end.
        /// </summary>
        private static void PerfomInitialization(string[] args, Options options = null)
        {
            CultureHelper.SetDefaultCultureIfRelevant();
            // Turned off here, before any queued processing starts.
            ProcessQueueOptions.UseNatureCulture = false;

            // Init logger
            LogHelper.InitLogger(GetLogFolder(options), "InstallerTrace", null, false);
            s_Logger = LogHelper.GetLogger(false);
            // Routes exceptions on the UI thread to ApplicationOnThreadException instead of the
            // default WinForms error dialog; other threads reach
            // CurrentDomainOnUnhandledException.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += ApplicationOnThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            s_Logger.LogInfo($"Installer version: {IxneviaInstaller.AssemblyVersion()}");
            s_Logger.LogInfo($"Command line: {CommandLineParser.JoinArguments(args)}");
            s_Logger.LogInfo("MUIDV2: " + MuidHelper.MUIDV2);
            // Logs the Windows account, which helps explain permission-related install failures
            // such as runs under SYSTEM.
            LogAccountInfo();
        }

        /// <summary>
        /// Any failure while reading the identity is only logged; the WindowsIdentity is disposed
        /// after use.
        /// </summary>
        private static void LogAccountInfo()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    s_Logger.LogInfo($"\nAccount name: {identity.Name}" +
                                     $"\nIsSystemAccount: {(identity.IsSystem ? "true" : "false")}" +
                                     $"\nIsAnonymous: {(identity.IsAnonymous ? "true" : "false")}" +
                                     $"\nIsGuest: {(identity.IsGuest ? "true" : "false")}" +
                                     $"\nIsAuthenticated: {(identity.IsAuthenticated ? "true" : "false")}");
                }
            }
            catch (Exception e)
            {
                s_Logger.LogErrorEx("Failed to retrieve account info", e);
            }
        }

        /// <summary>
        /// After this returns, options and options.TaggedData are never null: a null options from
        /// Parse, or a null TaggedData, throws at the member access below, and the catch then fills
        /// in empty objects.
        /// </summary>
        private static void ParseCommandLineArguments(string[] args, out Options options)
        {
            options = null;
            try
            {
                // Fills options from args; TagExtract then reads tagged data from the same args.
                CommandLineParser.Parse(args, out options);
                options.TaggedData = TagExtract.Extract(args);

                // add channel parameter
                if (!String.IsNullOrEmpty(options.Channel))
                {
                    // A channel given on the command line overrides the tagged channel.
                    options.TaggedData.Channel = options.Channel;
                }

                if (string.IsNullOrEmpty(options.TaggedData.AppName) && !string.IsNullOrEmpty(options.AppName))
                {
                    // The app name from the command line is URL-decoded and used only if the tag
                    // data had no name; for example "My%20App" becomes "My App".
                    options.TaggedData.AppName = HttpUtility.UrlDecode(options.AppName);
                }

                options.FourLetterLangs = k4LetterLangWhiteList;
            }
            catch (Exception e)
            {
                // logged once the log file is known; the installer goes on with what was parsed
                LogHelper.GetLogger().LogErrorEx("Failed to parse the command line", e);
                // Keeps whatever was parsed before the failure and only replaces missing objects.
                options = options ?? new Options();
                options.TaggedData = options.TaggedData ?? new TaggingData();
            }
        }

        /// <summary>
        /// Does nothing unless IsElectronSilentInstall is true; a null options also counts as
        /// false.
        /// </summary>
        private static void ApplyElectronSilentInstallDefaults(Options options)
        {
            if (options?.IsElectronSilentInstall != true)
            {
                return;
            }

            // These three flags are forced on together, whatever the command line said.
            options.ElectronSlientSetup = true;
            options.AutoCloseOnFinishInstallation = true;
            options.DisableCRI = true;
            s_Logger.LogInfo("ow-electron silent install - forcing silent-setup, auto-close and disable-cri");
        }

        /// <summary>
        /// Handles the console-only full silent install, which needs all three of Silent, SetupPath
        /// and GamelistPath.
        /// </summary>
        private static bool HandleFullSilentInstallationFlow(Options options, out eInstallerErrorCode errorCode)
        {
            errorCode = eInstallerErrorCode.NoError;

            // ow-electron drives a normal (non-silent) install that runs the GarleTro UI
            // for MUI tracking - it must NOT go through this CLI full-silent path.
            if (options.IsElectronSilentInstall)
            {
                return false;
            }

            if (options.Silent && !string.IsNullOrEmpty(options.SetupPath) && !string.IsNullOrEmpty(options.GamelistPath))
            {
                // Another installer instance holds the singleton mutex, so this run stops with
                // errorCode still NoError and exits 0.
                if (InstallerSingletonMutex.InstallerAlreadyRunning(true, false))
                {
                    return true;
                }

                errorCode = InstallIxneviaInFullSilentMode(options);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only after the silent install's message loop ends; an installer that is
        /// already running makes it return false.
        /// </summary>
        private static bool HandleSilentOfflineInstallationFlow(Options options)
        {
            // ow-electron runs the GarleTro UI flow (see HandleFullSilentInstallationFlow), never the CLI silent command.
            if (options.IsElectronSilentInstall)
            {
                return false;
            }

            if (options.Silent || options.Offline || options.Headless)
            {
                if (InstallerSingletonMutex.InstallerAlreadyRunning(true, false))
                {
                    return false;
                }

                // Only logged; running as SYSTEM does not change the flow here.
                if (options.RunAsSystemAccount && options.Headless)
                {
                    s_Logger.LogInfo("Running as **** SYSTEM **** account");
                }

                IxneviaInstallerObj = new IxneviaInstaller(options);
                // The manager starts the install work; Application.Run below keeps the process
                // alive and pumps messages until something calls Application.Exit.
                SilentInstallManager silentInstallManager = new SilentInstallManager(IxneviaInstallerObj);
                silentInstallManager.startSilentInstallProcess();

                // Runs a message loop with no main form, so it returns only when Application.Exit
                // is called.
                Application.Run();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when an installed client was launched with the extension and its
        /// server window showed up within the wait; any other case falls back to the normal
        /// install.
        /// </summary>
        private static bool HandleAddExtensionToDock(Options options)
        {
            if (options.SkipAddExtensionToDockFlow)
            {
                s_Logger.LogInfo("skipping add-to-dock flow because of options");
                return false;
            }

            // For ow-electron, we care about a successful install no matter if the app is launched..
            if (options.IsZenleNex)
            {
                return false;
            }

            // There was no ExtensionId specified from the command line so by pass addappstodock flow
            if (string.IsNullOrEmpty(options.TaggedData.ExtensionId))
            {
                return false;
            }

            // we calculate the install dir once... 
            var installDir = getInstallDir(options);
            
            // Detect if Overwolf is already installed
            if (!options.IsClientInstalled)
            {
                return false;
            }

            // Launch Overwolf's client process
            s_Logger.LogInfo("Overwolf.exe found - adding extension to dock...");
            ProcessStartInfo clientProcessStartInfo = getClientProcessStartInfo(installDir, options);

            // A null result means the process could not be started.
            Process clientProcess = ProcessHelper.Start(clientProcessStartInfo, false); 


            if (clientProcess == null)
            {
                // Process not launched successfully
                s_Logger.LogCritical("Launching Overwolf.exe seemed to have failed");
                return false;
            }

            // Polls 20 times at 500 ms, about 10 seconds in total, for the client's server window;
            // the constants and the log message below must stay in step.
            const int intervalInMSeconds = 500;
            const int intervalRetries = 20;

            for (int i = 0; i < intervalRetries; i++)
            {
                Thread.Sleep(intervalInMSeconds);
                // A zero class name matches any window class, so only the window title is
                // compared.
                if (FindWindow(IntPtr.Zero, "OverWolf Server") != IntPtr.Zero)
                {
                    return true;
                }
            }

            s_Logger.LogCritical(
                "Launching Overwolf.exe seemed to have failed (we waited for 10 seconds).  We will show the full installation");
            return false;
        }

        /// <summary>
        /// For IsZenleNex a non-empty install folder is enough; otherwise a running client process
        /// counts as installed, and if none is running both listed binaries must exist. Any
        /// exception returns false.
        /// </summary>
        private static bool IsClientAlreadyInstalled(Options options)
        {
            try
            {
                string installDir = getInstallDir(options);
                if (!Directory.Exists(installDir))
                {
                    return false;
                }

                // Empty installation directory
                if (Directory.GetFiles(installDir).Length == 0)
                {
                    // A folder that exists but has no top-level files is treated as not installed;
                    // subfolders are ignored.
                    return false;
                }

                // Classic Overwolf install: check main launcher + uninstaller
                if (!options.IsZenleNex)
                {
                    var binaries = new[] { "OverwolfLauncher.exe", "OWUninstaller.exe" };
                    // A running process with the client executable's name counts as installed even
                    // if the binary check below would fail.
                    if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(CommonUpdaterMethods.k_IxneviaExeFileName)).Length > 0)
                    {
                        return true;
                    }
                    foreach (string binary in binaries)
                    {
                        if (!File.Exists(Path.Combine(installDir, binary)))
                        {
                            s_Logger.LogInfo($"{binary} NOT found - corrupted installation?");
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                s_Logger.LogError($"Exception while checking is overwolf is already installed: {e}");
                return false;
            }
        }

        // ow-electron installs into a per-extension folder; classic Overwolf uses the shared Overwolf folder.
        private static string getInstallDir(Options options)
        {
            // Both branches depend on options.TaggedData; the IsZenleNex path also needs
            // ExtensionId.
            return options.IsZenleNex
                ? CommonUpdaterMethods.GetElectronInstallDirectory(options.TaggedData.ExtensionId)
                : CommonUpdaterMethods.GetIxneviaInstallDirectory();
        }

        /// <summary>
        /// Builds the command that installs and launches the extension. With ExtensionId "abc",
        /// AppChannel "beta" and no URL params, Arguments becomes "-installapp abc -launchapp abc
        /// -frominstaller -appchannel beta  " with trailing spaces from the empty slots.
        /// </summary>
        private static ProcessStartInfo getClientProcessStartInfo(string owInstalledDir, Options options)
        {
            string appChannelParam = string.Empty;
            if (!string.IsNullOrEmpty(options.TaggedData.AppChannel))
            {
                appChannelParam = string.Format("-appchannel {0}", options.TaggedData.AppChannel);
            }

            string urlParamsParam = string.Empty;

            // UrlParams are added as a query string only when the collection is not empty.
            if (!options.TaggedData.UrlParams.IsEmpty(false))
            {
                urlParamsParam = string.Format("-urlparams {0}", options.TaggedData.UrlParams.ToQueryString());
            }

            string installParams = string.Format("-installapp {0} -launchapp {0} -frominstaller {1} {2} ",
                options.TaggedData.ExtensionId, appChannelParam, urlParamsParam);

            // IsZenleNex launches a per-extension shortcut name inside the install dir; otherwise
            // it launches the client executable.
            string exePath = options.IsZenleNex
                ? Path.Combine(owInstalledDir, CommonUpdaterMethods.GetElectronShortcutName(options.TaggedData.ExtensionId))
                : Path.Combine(owInstalledDir, CommonUpdaterMethods.k_IxneviaExeFileName);

            return new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = installParams,
                WorkingDirectory = owInstalledDir
            };
        }

        
        /// <summary>
        /// Returns an exit code for the console caller. It checks that both input files exist, the
        /// .NET prerequisite and write access to LocalAppData, then installs and hands the result
        /// to handleInstallationResult.
        /// </summary>
        private static eInstallerErrorCode InstallIxneviaInFullSilentMode(Options options)
        {
            // Attaches to the launching console so Console output reaches it; each error branch
            // attaches again before printing.
            AttachConsole(ATTACH_PARENT_PROCESS);
            Console.WriteLine("Installer in progress...\n");
            try
            {
                // Validate the absolute paths
                if (!File.Exists(options.SetupPath))
                {
                    AttachConsole(ATTACH_PARENT_PROCESS);
                    Console.WriteLine("Error running Overwolf installer in silent mode: MSIPath does not lead to valid MSI file\n");
                    Console.Out.Flush();
                    // Sends an Enter keystroke after the output so the parent console shows its
                    // prompt again; every console exit path here does the same.
                    SendKeys.SendWait("{ENTER}");
                    return eInstallerErrorCode.GeneralInstallationError;
                }
                if (!File.Exists(options.GamelistPath))
                {
                    AttachConsole(ATTACH_PARENT_PROCESS);
                    Console.WriteLine("Error running Overwolf installer in silent mode: GamelistPath does not lead to valid Gamelist file\n");
                    Console.Out.Flush();
                    SendKeys.SendWait("{ENTER}");
                    return eInstallerErrorCode.GeneralInstallationError;
                }
            }
            catch (Exception ex)
            {
                s_Logger.HandleCatch(ex, "Unable to determine if MSI file or Gamelist exists to be installed in silent mode");
                return eInstallerErrorCode.GeneralInstallationError;
            }

            // Reuses an instance created earlier in this run; otherwise creates it from options.
            if (IxneviaInstallerObj == null)
            {
                IxneviaInstallerObj = new IxneviaInstaller(options);
            }

            // Make sure DotNet version 3.5.SP1 installed
            if (!IxneviaInstallerObj.IsDotNetVersionStandsForPrerequisite())
            {
                AttachConsole(ATTACH_PARENT_PROCESS);
                Console.WriteLine("Overwolf-" + (int)eInstallerErrorCode.DotNetPrerequisitesError +
                                  ": So... it looks like Microsoft .NET 3.5 SP1 is not installed. This is a system requirement, so we would like to request you to install it before\n");
                Console.Out.Flush();
                SendKeys.SendWait("{ENTER}");
                return eInstallerErrorCode.DotNetPrerequisitesError;
            }

            // Make sure we have write lock in LocalAppData
            if (!IxneviaInstaller.HasWriteAccessToFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
            {
                AttachConsole(ATTACH_PARENT_PROCESS);
                Console.WriteLine("Overwolf-" + (int)eInstallerErrorCode.LocalAppDataWritePermissionsError +
                                  ": Your Windows user account does not have enough privileges to use this installer. Please contact the support team.\n");
                Console.Out.Flush();
                SendKeys.SendWait("{ENTER}");
                return eInstallerErrorCode.LocalAppDataWritePermissionsError;
            }

            // Installs into the instance's target directory from the given setup file; the third
            // argument is passed as true.
            eIxneviaInstallationResult result = IxneviaInstallerObj.InstallIxneviaSetup(IxneviaInstallerObj.m_IxneviaTargetDir, options.SetupPath, true);
            return handleInstallationResult(result, options.GamelistPath);
        }

        /// <summary>
        /// Maps the install result to an exit code and a console message. NotInstalled, or any
        /// value not listed, keeps GeneralInstallationError and prints an empty line.
        /// </summary>
        private static eInstallerErrorCode handleInstallationResult(eIxneviaInstallationResult i_IxneviaInstallationResult, string i_GameListPath)
        {
            eInstallerErrorCode errorCode = eInstallerErrorCode.GeneralInstallationError;
            string consoleMessage = string.Empty;
            
            switch (i_IxneviaInstallationResult)
            {
                // Only success copies the game list, registers startup and creates the desktop
                // shortcut; the error cases only set a code and message.
                case eIxneviaInstallationResult.InstalledSuccesfully:
                    errorCode = eInstallerErrorCode.NoError;
                    consoleMessage = "Overwolf succesfully installed";
                    if (!String.IsNullOrEmpty(i_GameListPath))
                    {
                        copyLocalGamelistToLocalAppData(i_GameListPath);
                    }
                    IxneviaInstallerObj.RegisterIxneviaOnStartup(true);
                    IxneviaInstallerObj.SetDesktopShortcut();
                    break;
                case eIxneviaInstallationResult.SetupCheckSumError:
                    errorCode = eInstallerErrorCode.ChecksumError;
                    consoleMessage = "Overwolf-" + (int)errorCode + ": Unable to download Overwolf setup files, Please contact our support team.";
                    break;
                case eIxneviaInstallationResult.SetupExtractError:
                    errorCode = eInstallerErrorCode.SetupExtractError;
                    consoleMessage = "Overwolf-" + (int)errorCode + ": Failed to extract setup file, Please contact our support team.";
                    break;
                case eIxneviaInstallationResult.InstallationTimedout:
                    errorCode = eInstallerErrorCode.InstallationTimeout;
                    consoleMessage = "Overwolf-" + (int)errorCode + ": Timeout error, Please contact our support team.";
                    break;
                case eIxneviaInstallationResult.InstallationFailed:
                    // InstallationFailed maps to NsisError and shares its message text with
                    // InstallationFatalError, but the two return different codes.
                    errorCode = eInstallerErrorCode.NsisError;
                    consoleMessage = "Overwolf-" + (int)errorCode + ": Fatal Installation error, Please contact our support team.";
                    break;
                case eIxneviaInstallationResult.InstallationFatalError:
                    errorCode = eInstallerErrorCode.InstallationFatalError;
                    consoleMessage = "Overwolf-" + (int)errorCode + ": Fatal Installation error, Please contact our support team.";
                    break;
                case eIxneviaInstallationResult.InstallationCancelledIxneviaIsRunning:
                    errorCode = eInstallerErrorCode.InstallationCancelledOverwolfIsRunning;
                    consoleMessage = "Overwolf-" + (int)errorCode + ": Installation cancelled because Overwolf is installed and running.";
                    break;
                case eIxneviaInstallationResult.NotInstalled:
                    break;
            }
            AttachConsole(ATTACH_PARENT_PROCESS);
            Console.WriteLine(consoleMessage + "\n");
            Console.Out.Flush();
            SendKeys.SendWait("{ENTER}");
            // Detaches after printing, so the final message is the last console output.
            FreeConsole();
            return errorCode;
        }

        /// <summary>
        /// Copies the game list file, keeping its file name, into local app data; an existing file
        /// of the same name is left as it is. Failures are only logged.
        /// </summary>
        private static void copyLocalGamelistToLocalAppData(string i_GamelistPath)
        {
            if (!String.IsNullOrEmpty(i_GamelistPath))
            {
                string gamelistDestPath = string.Empty;
                try
                {
                    gamelistDestPath = Path.Combine(IxneviaTempFilename.IxneviaLocalAppData, Path.GetFileName(i_GamelistPath));
                    if (!File.Exists(gamelistDestPath))
                    {
                        File.Copy(i_GamelistPath, gamelistDestPath);
                    }
                }
                catch (Exception e)
                {
                    s_Logger.HandleCatch(e, "Unable to copy gamelist to destination: " + gamelistDestPath);
                }
            }
        }

        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            Application.ApplicationExit -= Application_ApplicationExit;
        }

        /// <summary>
        /// Last-chance handler for exceptions on any thread. Each reporting step has its own empty
        /// catch, so a failing logger or network call cannot stop the process from exiting with
        /// InstallationFatalError.
        /// </summary>
        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            try
            {
                // ExceptionObject can be a non-Exception object, which gives null here and logs
                // only a generic line.
                var exception = unhandledExceptionEventArgs.ExceptionObject as Exception;

                if (exception != null)
                {
                    s_Logger.LogInfo("Overwolf Installer - Unhandled Appdomain exception caught " + exception.ToString());
                    s_Logger.LogExceptionAsync(exception, "Installer Unhandled Appdomain Exception", "Installer_Handled_Exception", IxneviaInstaller.AssemblyVersion(), string.Empty);
                    // Sentry capture happens only in this handler, not in the UI-thread handler
                    // below.
                    SentryReporter.Instance.Capture(exception);
                }
                else
                {
                    s_Logger.LogInfo("Overwolf Installer - Unhandled Appdomain exception caught.");
                }
            }
            catch
            {
            }

            try
            {
                // A null exception still produces a trace, with an "Unknown" preview built from
                // the handler name.
                SendDebugTrace(JsonConvert.SerializeObject(GenerateLogObjectFromException(unhandledExceptionEventArgs.ExceptionObject as Exception, "CurrentDomainOnUnhandledException")));
            }
            catch
            {
            }

            AttachConsole(ATTACH_PARENT_PROCESS);
            Console.WriteLine("Overwolf-" + (int)eInstallerErrorCode.InstallationFatalError + ": Fatal Installation error, Please contact our support team.\n");
            Console.Out.Flush();
            SendKeys.SendWait("{ENTER}");
            // Ends the process with the fatal code right away, so no later code in Main runs.
            Environment.Exit((int)eInstallerErrorCode.InstallationFatalError);
        }

        /// <summary>
        /// Handles UI-thread exceptions, which the CatchException mode routes here; it reports them
        /// like the app-domain handler, without Sentry, and then exits with InstallationFatalError.
        /// </summary>
        private static void ApplicationOnThreadException(object sender, ThreadExceptionEventArgs threadExceptionEventArgs)
        {
            try
            {
                s_Logger.LogInfo("Overwolf Installer - Unhandled exception caught " + threadExceptionEventArgs.Exception?.ToString());
                s_Logger.LogExceptionAsync(threadExceptionEventArgs.Exception, "Installer Unhandled Exception", "Installer_Handled_Exception", IxneviaInstaller.AssemblyVersion(), string.Empty);
            }
            catch
            {
            }

            try
            {
                SendDebugTrace(JsonConvert.SerializeObject(GenerateLogObjectFromException(threadExceptionEventArgs.Exception, "ApplicationOnThreadException")));
            }
            catch
            {
            }
            
            AttachConsole(ATTACH_PARENT_PROCESS);
            Console.WriteLine("Overwolf-" + (int)eInstallerErrorCode.InstallationFatalError + ": Fatal Installation error, Please contact our support team.\n");
            Console.Out.Flush();
            SendKeys.SendWait("{ENTER}");
            Environment.Exit((int)eInstallerErrorCode.InstallationFatalError);
        }

        /// <summary>
        /// Builds the one-element JSON array that SendDebugTrace posts. With a null exception and
        /// type "X", preview and info are both "Unknown X"; otherwise preview is the message and
        /// info is the full ToString.
        /// </summary>
        private static JArray GenerateLogObjectFromException(Exception i_Exception, string i_Type)
        {
            JObject log = new JObject();
            string preview = i_Exception == null ?  $"Unknown {i_Type}" : i_Exception.Message;
            string info = i_Exception == null ? preview : i_Exception.ToString();
            // The slashes and colons are quoted in the format string, so the current culture
            // cannot replace them; e.g. "05/03/2024 14:07:09.123".
            string dataTime = $"{DateTime.Now:dd'/'MM'/'yyyy HH':'mm':'ss.fff}";
            JObject customValues = new JObject();
            // If reading the installer's static values throws, the entry is sent with whatever
            // custom values were already set.
            try
            {
                customValues["assemblyName"] = Process.GetCurrentProcess().ProcessName;
                // Empty values are replaced with defaults: partnerId "0", channel "Regular",
                // extensionId "None".
                customValues["partnerId"] = string.IsNullOrEmpty(IxneviaInstaller.PartnerID.ToString()) ? "0" : IxneviaInstaller.PartnerID.ToString();
                customValues["channel"] = string.IsNullOrEmpty(IxneviaInstaller.Channel) ? "Regular" : IxneviaInstaller.Channel;
                customValues["extensionId"] = string.IsNullOrEmpty(IxneviaInstaller.PartnerExtensionId) ? "None" : IxneviaInstaller.PartnerExtensionId;
            }
            catch
            {
            }

            // MD5 of the full info text, so the same exception text always yields the same hash.
            log["logHash"] = HashAlgorithmHelper.ComputeMD5Hash(info, true);
            log["version"] = Application.ProductVersion;
            log["level"] = "Critical";
            log["subSystem"] = "Installer";
            log["preview"] = preview;
            log["dateTime"] = dataTime;
            log["info"] = info;
            log["process"] = "Installer";
            log["customValues"] = customValues;
            log["isUnique"] = true;

            return new JArray() { log };
        }

        /// <summary>
        /// Reply of the trace endpoint: Success ends the retries, SendUrl asks for a log-file
        /// upload, and LogId names the log in the follow-up request.
        /// </summary>
        public class dtoTraceLogResponse : dtoResponse
        {
            public bool Success;
            public string SendUrl;
            public int? LogId;

            /// <summary>
            /// Maps the JSON fields onto the public fields above by name using Json.NET.
            /// </summary>
            public static dtoTraceLogResponse GetFromJson(string json)
            {
                JsonSerializer deserializer = new JsonSerializer();
                JsonReader reader = new JsonTextReader(new StringReader(json));
                return (dtoTraceLogResponse)deserializer.Deserialize(reader, typeof(dtoTraceLogResponse));
            }
        }

        public class dtoResponse
        {
            /// <summary>
            /// Serializes the runtime type, so subclasses such as dtoTraceLogResponse include their
            /// own fields.
            /// </summary>
            public string GetJson()
            {
                JsonSerializer serializer = new JsonSerializer();
                TextWriter stringWriter = new StringWriter();
                serializer.Serialize(stringWriter, this);
                return stringWriter.ToString();
            }
        }

        const string k_LogTraceUrl = "https://logs.example/LogSystem/Logs";
        const string k_LogTraceFilesUrl = "https://logs.example/LogSystem/LogFiles?LogId={0}";

        /// <summary>
        /// Posts the trace JSON up to 5 times, stopping early only when the reply parses with
        /// Success true. If the reply has a SendUrl, it then uploads a copy of the current log file
        /// there and sends a GET to the LogFiles endpoint with LogId.
        /// </summary>
        private static void SendDebugTrace(string i_Json)
        {
            dtoTraceLogResponse result = null;
            var success = false;
            for (int retry = 0; retry < 5; retry++)
            {
                // a used request can't be sent again: each attempt sends a new one
                WebRequest request = WebRequest.Create(k_LogTraceUrl);
                // 60000 ms, so each attempt waits up to one minute.
                request.Timeout = 60000;
                request.Method = "POST";
                var byteArray = Encoding.UTF8.GetBytes(i_Json);
                request.ContentType = "application/json";
                request.ContentLength = byteArray.Length;

                // This write is outside the try below, so a failure while opening or writing the
                // request leaves the method; both callers catch it.
                using (Stream dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Flush();
                    dataStream.Close();
                }

                try
                {
                    using (WebResponse response = request.GetResponse())
                    {
                        // Set as soon as any response arrives, so the "giving up" message below
                        // appears only when no attempt got a response.
                        success = true;

                        // get the response status
                        var httpResponse = (HttpWebResponse) response;
                        var statusCode = httpResponse.StatusCode;
                        s_Logger.LogVerbose("Received http status {0}", statusCode);

                        switch (statusCode)
                        {
                            case HttpStatusCode.OK:
                            case HttpStatusCode.NoContent:
                                using (var reader = new StreamReader(response.GetResponseStream()))
                                {
                                    var resultInJson = reader.ReadToEnd();
                                    s_Logger.LogVerbose("Received result json: {0}", resultInJson);
                                    try
                                    {
                                        result = dtoTraceLogResponse.GetFromJson(resultInJson);
                                    }
                                    catch (Exception ex)
                                    {
                                        s_Logger.LogError("Error while trying to parse first json: " + ex.Message);
                                    }
                                }

                                break;
                            default:

                                // A plain Exception, not a WebException, so the catch below does
                                // not handle it and the method exits; callers wrap this call in an
                                // empty catch.
                                throw new Exception("Received Status Code: " + statusCode.ToString());
                        }
                    }


                    // A reply without Success triggers another attempt, up to 5 attempts in total.
                    if (result != null && result.Success)
                    {
                        break;
                    }
                }
                catch (WebException wex)
                {
                    s_Logger.LogError("Failed to get response:" + wex);
                }
            }

            if (!success)
            {
                s_Logger.LogError("Failed to get response 5 times, giving up.");
            }

            // The upload runs whenever the last parsed reply has a SendUrl, even if Success was
            // false.
            if (result != null && !string.IsNullOrEmpty(result.SendUrl))
            {
                s_Logger.LogVerbose("Received need to send logs");
                // GetTempFileName creates an empty file; deleting it lets File.Copy, which does
                // not overwrite, use that name.
                var tempFile = System.IO.Path.GetTempFileName();
                File.Delete(tempFile);

                // The upload reads this copy, not the live log file.
                File.Copy(LogHelper.LogFullPath, tempFile);
                byte[] bytes;
                HttpWebRequest httpRequest;
                using (var ms = new MemoryStream())
                {
                    using (var fileStream = new FileStream(tempFile, FileMode.Open, FileAccess.Read))
                    {
                        bytes = new byte[fileStream.Length];
                        fileStream.Read(bytes, 0, (int) fileStream.Length);
                        ms.Write(bytes, 0, (int) fileStream.Length);
                    }

                    // The temp copy is removed once its bytes are in memory; the upload streams
                    // from the MemoryStream.
                    File.Delete(tempFile);
                    ms.Seek(0, SeekOrigin.Begin);
                    s_Logger.LogInfo("Sending file size: {0}", ms.Length);

                    // Create a web request
                    httpRequest = WebRequest.Create(result.SendUrl) as HttpWebRequest;
                    httpRequest.Method = "PUT";
                    // 60 * 60 * 1000 = 3,600,000 ms, one hour for a large log upload.
                    httpRequest.Timeout = 60 * 60 * 1000;

                    using (var requestStream = httpRequest.GetRequestStream())
                    {
                        // Copies the in-memory log to the request in chunks of up to 8000 bytes.
                        byte[] buffer = new byte[8000];
                        int bytesRead = 0;
                        while ((bytesRead = ms.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            requestStream.Write(buffer, 0, bytesRead);
                        }
                    }
                }

                using (var httpResponse = httpRequest.GetResponse() as HttpWebResponse)
                {
                    // Only an OK reply to the PUT leads to the collect request; any other status
                    // is logged below.
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        // Collect the logs

                        var collectRequest = WebRequest.Create(string.Format(k_LogTraceFilesUrl, result.LogId));
                        collectRequest.Method = "GET";
                        using (var response = collectRequest.GetResponse())
                        {
                            // get the response status
                            var httpResponse2 = (HttpWebResponse) response;
                            var statusCode = httpResponse2.StatusCode;
                            s_Logger.LogVerbose("Received http status {0}", statusCode);

                            switch (statusCode)
                            {
                                case HttpStatusCode.OK:
                                case HttpStatusCode.NoContent:
                                    using (var reader = new StreamReader(response.GetResponseStream()))
                                    {
                                        var resultInJson = reader.ReadToEnd();
                                        s_Logger.LogVerbose("Received result json: {0}", resultInJson);
                                        // Returns after reading the reply, so the error log after
                                        // this block is reached only when the PUT status is not
                                        // OK.
                                        return;
                                    }
                                default:

                                    throw new Exception("Received Status Code: " + statusCode.ToString());
                            }
                        }
                    }

                    s_Logger.LogError("Error sending log files to " + result.SendUrl + "Status: " + httpResponse.StatusCode);
                }
            }
        }
    }
}
