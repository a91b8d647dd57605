/*
 * Drives one installation through a sequence of InstallerState values. Each value is set through
 * the InstallerState setter, which raises InstallerStateChanged and then starts the work that
 * state owns. The install info request runs on a pool thread and fills SetupUrl, the checksums and
 * the lists. StartInstallationProcess then downloads the setup, and its helper moves the state on
 * to the game list and then to the bundled apps, which download one after another until
 * SetupReadyForInstall. StartInstallingState runs the setup in the background and OnSetupFinished
 * reports its result. Post-installation writes the client's first-run data before the client is
 * launched and the process exits. Installs without a window also turn download and setup failures
 * into ErrorState and exit with the matching eInstallerErrorCode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Helper;
using IxneVia.Client.CommonUtils.IxneviaAPI;
using IxneVia.Client.CommonUtils.IxneviaAPI.DTOs;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.Settings;
using GarleTro.DownloadHelpers;
using GarleTro.Enums;
using GarleTro.Installers;
using GarleTro.CommandLine;
using GarleTro.Tagging;
using UpdaterService;

namespace GarleTro
{
    /// <summary>
    /// Always uses the two-argument constructor, so the given delegate, which may be null, is kept.
    /// </summary>
    public static class IxneviaInstallerFactory
    {
        public static IIxneviaInstaller Create(Options options, IIxneviaInstallerDelegate installerDelegate)
        {
            return new IxneviaInstaller(options, installerDelegate);
        }
    }

    /// <summary>
    /// Installs the Ixnevia client (or an ow-electron app for --zenlenexUrl): asks the API for the setup,
    /// downloads it with the game list and the bundled apps, runs it into the target folder, does the
    /// post-installation and launches the client. Every step is announced through InstallerStateChanged.
    /// </summary>
    public class IxneviaInstaller : IIxneviaInstaller
    {
        // Google Analytics property of the installer (placeholder id).
        private const string kGoogleAnalyticsID = "UA-00000000-1";
        /// <summary>
        /// Per-user Run key: a value here starts the client at logon.
        /// </summary>
        private const string kRunRegistrySubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string kRunValueName = "Ixnevia";
        private const string kDotNetRegistrySubKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        /// <summary>
        /// Release numbers at or above this satisfy IsDotNetVersionStandsForPrerequisite.
        /// </summary>
        private const int kDotNet48Release = 528040;
        private const string kDotNetInstallerUrl = "https://go.microsoft.com/fwlink/?LinkId=2085155";
        /// <summary>
        /// Exit code of the .NET installer that still counts as success, with a restart pending
        /// (Windows' ERROR_SUCCESS_REBOOT_REQUIRED).
        /// </summary>
        private const int kRestartRequiredExitCode = 3010;
        /// <summary>
        /// Win32 error (ERROR_CANCELLED) that Process.Start reports when the elevation prompt is
        /// declined.
        /// </summary>
        private const int kElevationCancelledError = 1223;
        /// <summary>
        /// Ten minutes. SetupTimeoutMs uses it unless the options give another value or disable the
        /// limit.
        /// </summary>
        private const int kSetupTimeoutMs = 10 * 60 * 1000;
        /// <summary>
        /// A game list or bundled app download that receives no data for a minute is cancelled by
        /// DownloadHelper's connectivity timer.
        /// </summary>
        private const int kFileDownloadTimeoutMs = 60 * 1000;
        private const string kFirstRunFileName = "InstallerFirstRun.xml";
        private const string kDesktopShortcutFileName = "Ixnevia.url";
        /// <summary>
        /// Matched as substrings of each video controller's name, ignoring case.
        /// </summary>
        private static readonly string[] kHardwareEncoderVendors = { "NVIDIA", "AMD", "Radeon", "Intel" };

        private static readonly ILogger s_Logger = LogHelper.GetLogger();

        private readonly IIxneviaInstallerDelegate m_Delegate;
        /// <summary>
        /// Guards the state swap in the setter and the once-only exit report.
        /// </summary>
        private readonly object m_Lock = new object();
        // Silent, offline and headless installs have no window (and no state machine): the installer ends them.
        private readonly bool m_RunsWithoutWindow;
        private eInstallerState m_InstallerState = eInstallerState.Idle;
        private InstallInfo m_InstallInfo;
        private DownloadSetupHelper m_SetupDownloader;
        private DownloadHelper m_FileDownloader;
        /// <summary>
        /// Bundled apps still to download, in BundledAppsData's enumeration order, with apps that
        /// have no URL left out.
        /// </summary>
        private readonly Queue<KeyValuePair<string, BundledApp>> m_BundledAppsToDownload = new Queue<KeyValuePair<string, BundledApp>>();
        /// <summary>
        /// Maps an app id to the local file it was downloaded to; written into the first-run data.
        /// </summary>
        private readonly Dictionary<string, string> m_BundledAppFiles = new Dictionary<string, string>();
        private readonly List<string> m_FailedBundledApps = new List<string>();
        /// <summary>
        /// The id a finished download's event is charged to. This works because bundled apps
        /// download one at a time.
        /// </summary>
        private string m_CurrentBundledApp;
        /// <summary>
        /// Set from InitializeInstaller or StartInstallationProcess; the result callback below
        /// comes from SetInstallationResultCallback. OnSetupFinished calls both, or only once when
        /// they are the same delegate.
        /// </summary>
        private InstallIxneviaSetupCallback m_InstallCallback;
        private InstallIxneviaSetupCallback m_InstallationResultCallback;
        /// <summary>
        /// The failure a windowless install exits with. These defaults apply when it fails without
        /// any SetFailure call, giving exit code 20001.
        /// </summary>
        private eInstallerErrorCode m_LastErrorCode = eInstallerErrorCode.GeneralInstallationError;
        private ExitReason m_LastExitReason = ExitReason.InstallationFailed;
        private eInstallerFinishTypes m_LastFinishType = eInstallerFinishTypes.InstallFailed;
        /// <summary>
        /// This flag and the next make the launch analytics and the exit report happen at most
        /// once.
        /// </summary>
        private bool m_LaunchReported;
        private bool m_ExitReported;
        /// <summary>
        /// Whether the recommended app from the command line gets installed. It starts as the
        /// opposite of OptOutCRI, and SetInstallCriExtension can change it.
        /// </summary>
        private bool m_InstallElectronCri;

        /// <summary>
        /// The default install folder, set in Init from DefaultInstallLocation. A TargetPath in
        /// GlobalParamters overrides it.
        /// </summary>
        public string m_IxneviaTargetDir;

        public event EventHandler<InstallerStateChangedEventArgs> InstallerStateChanged;
        public event EventHandler<FileDownloadProgressEventArgs> FileDownloadProgressChanged;
        public event EventHandler<EventArgs> ShuttingDown;
        public event EventHandler<EventArgs> TopMost;

        /// <summary>
        /// Without a delegate, bringing the window forward, reading its location and hiding it are
        /// all skipped.
        /// </summary>
        public IxneviaInstaller(Options options) : this(options, null)
        {
        }

        public IxneviaInstaller(Options options, IIxneviaInstallerDelegate installerDelegate)
        {
            // Options has to be set before Init, which reads it throughout.
            Options = options;
            m_Delegate = installerDelegate;
            // Example: --silent or --offline alone gives true. A silent install with
            // IsElectronSilentInstall gives false, so that install keeps its window and state
            // machine.
            m_RunsWithoutWindow = (options.Silent || options.Offline || options.Headless) && !options.IsElectronSilentInstall;
            Init();
        }

        #region Static members

        /// <summary>
        /// Static and set in Init, so the most recently constructed installer's tag applies to the
        /// whole process.
        /// </summary>
        public static int PartnerID { get; private set; }

        public static string Channel { get; private set; }

        public static string PartnerExtensionId { get; private set; }

        public static string IxneviaAppDataPath
        {
            get { return IxneviaTempFilename.IxneviaLocalAppData; }
        }

        public static string AssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static void LogInfo(string i_LogLine)
        {
            s_Logger.LogInfo("{0}", i_LogLine);
        }

        public static bool HasWriteAccessToFolder(string i_Folder)
        {
            try
            {
                // A random name keeps the probe from colliding with an existing file. Writing and
                // then deleting it tests both rights, and any exception counts as no access.
                string probe = Path.Combine(i_Folder, Path.GetRandomFileName());
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("No write access to " + i_Folder, ex);
                return false;
            }
        }

        /// <summary>
        /// The per-user part of an installation made offline: startup registration, desktop shortcut
        /// and the client's first launch.
        /// </summary>
        public static void CompleteOfflineInstallation()
        {
            // The offline setup is expected to have put the executable in the default install
            // location; without it nothing is done.
            string exePath = Path.Combine(GetInstallLocation(), CommonUpdaterMethods.k_IxneviaExeFileName);
            if (!File.Exists(exePath))
            {
                s_Logger.LogError("Ixnevia is not installed (" + exePath + ") - no offline installation to complete");
                return;
            }

            LogInfo("Completing the offline installation of " + exePath);
            RegisterOnStartup(exePath, true);
            CreateDesktopShortcut(exePath);
            StartClient(exePath, "-frominstaller");
        }

        // The registry's InstallFolder, else Program Files\Ixnevia (Mono has no Program Files: local application data).
        private static string GetInstallLocation()
        {
            string installDirectory = CommonUpdaterMethods.GetIxneviaInstallDirectory();
            // Example: a relative "Ixnevia" becomes <local application data>\Ixnevia, while a
            // rooted path is used as it is.
            return Path.IsPathRooted(installDirectory)
                ? installDirectory
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), installDirectory);
        }

        // The app's InstallLocation, else local application data\Programs\<app id> (where an ow-electron setup installs for the user).
        private static string GetElectronInstallLocation(string i_AppId)
        {
            string installLocation = CommonUpdaterMethods.GetElectronInstallDirectory(i_AppId);
            if (!string.IsNullOrEmpty(installLocation))
            {
                return installLocation;
            }

            // Example: app id "abc" gives <local application data>\Programs\abc. A null id gives
            // the Programs folder itself.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", i_AppId ?? string.Empty);
        }

        private static int GetDotNetRelease()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(kDotNetRegistrySubKey, false))
            {
                object release = key?.GetValue("Release");
                // 0 when the key or the value is missing, which fails the prerequisite check.
                return release == null ? 0 : Convert.ToInt32(release);
            }
        }

        private static void RegisterOnStartup(string i_ExePath, bool i_Register)
        {
            try
            {
                // CreateSubKey opens the key, creating it when missing. The path is quoted so a
                // path with spaces is read as one.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(kRunRegistrySubKey))
                {
                    if (i_Register)
                    {
                        run.SetValue(kRunValueName, "\"" + i_ExePath + "\"");
                    }
                    else
                    {
                        // With false, a missing value is no error, so unregistering twice is
                        // harmless.
                        run.DeleteValue(kRunValueName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Failed to update the startup registration", ex);
            }
        }

        // An Internet Shortcut file (.url) pointing at the client: a .lnk needs the COM shell.
        private static void CreateDesktopShortcut(string i_ExePath)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Directory.CreateDirectory(desktop);
                File.WriteAllLines(Path.Combine(desktop, kDesktopShortcutFileName), new[]
                {
                    "[InternetShortcut]",
                    "URL=" + new Uri(i_ExePath).AbsoluteUri,
                    "IconFile=" + i_ExePath,
                    "IconIndex=0"
                });
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Failed to create the desktop shortcut", ex);
            }
        }

        private static void StartClient(string i_ExePath, string i_Arguments)
        {
            // The working directory is the executable's own folder.
            var startInfo = new ProcessStartInfo(i_ExePath, i_Arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(i_ExePath)
            };
            ProcessHelper.Start(startInfo, false)?.Dispose();
        }

        #endregion

        #region Properties

        public Options Options { get; private set; }

        // For an ow-electron app: where it is installed, else where its setup installs it.
        public string DefaultInstallLocation
        {
            // Read in Init, so the Electron branch needs TaggedData.ExtensionId to be set by then.
            get { return Options.IsZenleNex ? GetElectronInstallLocation(Options.TaggedData.ExtensionId) : GetInstallLocation(); }
        }

        public string SetupVersion { get; private set; }

        public string SetupUrl { get; private set; }

        // Where the setup to run is kept: the downloaded ow-electron setup (under its URL's file name, which
        // --sanitize-setup-path unescapes and reduces to letters, digits, '.', '-' and '_'), or IxneviaSetup.exe once extracted.
        public string SetupSavedLocation
        {
            get
            {
                if (Options.IsZenleNex)
                {
                    // The name stays escaped here because it comes from the URI's AbsolutePath.
                    string fileName = FileNameOf(SetupUrl);
                    if (Options.ElectronSanitizeSetupPath)
                    {
                        // Example: My%20App%20Setup.exe unescapes to "My App Setup.exe" and
                        // becomes My_App_Setup.exe. Letters outside ASCII also become '_'.
                        fileName = new string(Uri.UnescapeDataString(fileName)
                            .Select(c => (c < 128 && char.IsLetterOrDigit(c)) || c == '.' || c == '-' ? c : '_').ToArray());
                    }

                    return Path.Combine(Path.GetTempPath(), "ow-electron", fileName);
                }

                // For the client setup the path is <app
                // data>\Setup\<SetupVersion>\<k_SetupFileName>. It needs SetupVersion, so it is
                // only valid once the install info has arrived.
                return Path.Combine(IxneviaAppDataPath, "Setup", SetupVersion, CommonUpdaterMethods.k_SetupFileName);
            }
        }

        public bool IsAlreadyInstalled
        {
            get { return Options.IsClientInstalled; }
        }

        public string Language { get; set; }

        // A GPU of a vendor whose chips encode video (NVENC, AMF, Quick Sync).
        public bool VideoEncoderSupport
        {
            get
            {
                try
                {
                    // Queried again on every read. Any failure of the query is logged and reads as
                    // false.
                    using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    {
                        foreach (ManagementBaseObject controller in searcher.Get())
                        {
                            string name = controller["Name"]?.ToString() ?? string.Empty;
                            // Example: a controller named "NVIDIA GeForce GTX 1060" matches, while
                            // "Microsoft Basic Display Adapter" matches none of the vendors.
                            if (kHardwareEncoderVendors.Any(vendor => name.IndexOf(vendor, StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    s_Logger.LogErrorEx("Failed to read the video controllers", ex);
                }

                return false;
            }
        }

        public bool IsSilentInstall
        {
            get { return Options.IsSilentInstallMode; }
        }

        public bool IsdotNetSetup
        {
            // False until the install info names a setup marked as a .NET setup.
            get { return m_InstallInfo?.SetupVersionInfo?.IsDotNetSetup == true; }
        }

        public eInstallerState InstallerState
        {
            get { return m_InstallerState; }
            set
            {
                eInstallerState prevState;
                // Only the compare-and-swap is locked. The event and OnStateEntered run outside
                // the lock on the caller's thread, so a listener may set the state again while
                // this call is still running.
                lock (m_Lock)
                {
                    if (m_InstallerState == value)
                    {
                        // Setting the current state does nothing: no event and no OnStateEntered.
                        // DownloadNextBundledApp relies on this, because a bundled app that is not
                        // the last sets DownloadingBundledApps again without re-running
                        // DownloadBundledApps, which would clear the queue.
                        return;
                    }

                    prevState = m_InstallerState;
                    m_InstallerState = value;
                }

                LogInfo("Installer state: " + prevState + " -> " + value);
                InstallerStateChanged?.Invoke(this, new InstallerStateChangedEventArgs { InstallerState = value, PrevState = prevState });
                // Runs after the event, so listeners see the new state before its work, such as a
                // download, starts. State changes caused by that work are raised inside this call.
                OnStateEntered(value, prevState);
            }
        }

        public InstallerParamters GlobalParamters { get; } = new InstallerParamters();

        public IxneviaInstallerAnalytics Analytics { get; private set; }

        public Dictionary<string, double> StateTimes
        {
            get { return m_InstallInfo?.StateTimes; }
        }

        public Dictionary<string, string> FinishTypeInfo { get; } = new Dictionary<string, string>();

        public List<string> RecommendedAppsToInstall { get; } = new List<string>();

        /// <summary>
        /// Null until the install info arrives, and always null for an Electron install, which
        /// requests none; readers treat null as empty.
        /// </summary>
        public Dictionary<string, BundledApp> BundledAppsData
        {
            get { return m_InstallInfo?.BundledApps; }
        }

        public List<ContentRecommendation> ContentRecommendations { get; private set; } = new List<ContentRecommendation>();

        public IxneviaAPI IxneviaAPI { get; private set; }

        public eInstallerFinishTypes FinishType { get; set; }

        private string InstallTargetDir
        {
            // A folder the user chose (TargetPath) wins; an empty TargetPath installs to
            // m_IxneviaTargetDir.
            get { return string.IsNullOrEmpty(GlobalParamters.TargetPath) ? m_IxneviaTargetDir : GlobalParamters.TargetPath; }
        }

        private int SetupTimeoutMs
        {
            get
            {
                if (Options.DisableSetupTimeout)
                {
                    return Timeout.Infinite;
                }

                // Example: a SetupTimeout of 300 seconds gives 300000 ms, unset gives 600000 ms,
                // and DisableSetupTimeout gives Timeout.Infinite (-1), on which WaitForExit waits
                // without limit.
                return Options.SetupTimeout.HasValue ? Options.SetupTimeout.Value * 1000 : kSetupTimeoutMs;
            }
        }

        #endregion

        public void Init()
        {
            TaggingData tag = Options.TaggedData;
            // A null PartnerId becomes 0, which is also what the install info request sends.
            PartnerID = tag.PartnerId ?? 0;
            Channel = tag.Channel;
            PartnerExtensionId = tag.ExtensionId;
            // The tag's language wins; otherwise the UI culture's two-letter code is used, e.g.
            // "en" for en-US.
            Language = string.IsNullOrEmpty(tag.Language) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : tag.Language;
            m_IxneviaTargetDir = DefaultInstallLocation;
            m_InstallElectronCri = !Options.OptOutCRI;

            IxneviaAPI = new IxneviaAPI(Options.APIUrlOverride);
            // Substring needs MUIDV2 to have at least 10 characters; otherwise it throws and
            // construction fails.
            var analyticsRouter = new GoogleAnalyticsHelper(new SettingsCommon(), kGoogleAnalyticsID, MuidHelper.MUIDV2.Substring(0, 10),
                IsSilentInstall, Options.Offline, IxneviaAPI) { PartnerID = PartnerID };
            analyticsRouter.AddInstallerDefaults(Options);
            Analytics = new IxneviaInstallerAnalytics(analyticsRouter);
            Analytics.CommonParams.SelectedApp = tag.ExtensionId;
            Analytics.CommonParams.SelectedAppChannel = tag.AppChannel;
        }

        public bool checkInstallerInitializationStatus()
        {
            // True once anything has moved the state off Idle, including a failed install info
            // request.
            return InstallerState != eInstallerState.Idle;
        }

        public bool IsDotNetVersionStandsForPrerequisite()
        {
            return GetDotNetRelease() >= kDotNet48Release;
        }

        #region Initialization and downloads

        public void InitializeInstaller(InstallIxneviaSetupCallback callback = null, object parameters = null)
        {
            // A null callback keeps the one set earlier, so calling again without one does not
            // drop it.
            if (callback != null)
            {
                m_InstallCallback = callback;
            }

            // The launch event is sent once per instance, even if this method is called again.
            if (!m_LaunchReported)
            {
                m_LaunchReported = true;
                Analytics.InstallerLaunched(IsSilentInstall, GetDotNetRelease().ToString());
            }

            if (Options.TopMost)
            {
                TopMost?.Invoke(this, EventArgs.Empty);
            }

            if (Options.IsZenleNex)
            {
                // Electron app: there is no install info request. The version is the URL's file
                // name without its extension, e.g. .../MyApp-Setup-1.2.3.exe gives
                // MyApp-Setup-1.2.3, and the state goes straight to Initialized.
                SetupUrl = Options.ZenleNexUrl;
                SetupVersion = Path.GetFileNameWithoutExtension(new Uri(SetupUrl).AbsolutePath);
                InstallerState = eInstallerState.Initialized;
                return;
            }

            InstallerState = eInstallerState.FetchingSetupLink;
            // The request runs on a pool thread, so Initialized or ErrorState and their events are
            // raised from there.
            Task.Run(() => FetchInstallInfo());
        }

        private void FetchInstallInfo()
        {
            TaggingData tag = Options.TaggedData;
            InstallInfo info = IxneviaAPI.GetInstallInfo(tag.PartnerId ?? 0, tag.Channel, tag.ExtensionId, tag.AppChannel, null,
                Language, AssemblyVersion(), MuidHelper.MUIDV2, tag.UrlParams, Options.OverridePhasing, false);

            // A failed request, or a setup without a URL or version, ends in ErrorState with
            // InstallInfoConnectionError. A windowless install then exits through OnStateEntered.
            if (info.Result != eAPIResult.Success ||
                string.IsNullOrEmpty(info.SetupVersionInfo?.Url) ||
                string.IsNullOrEmpty(info.SetupVersionInfo.Version))
            {
                s_Logger.LogError("No setup to install: the install info request failed or named no setup");
                SetFailure(eInstallerErrorCode.InstallInfoConnectionError, ExitReason.DownloadFailed, eInstallerFinishTypes.DownloadFailed);
                InstallerState = eInstallerState.ErrorState;
                return;
            }

            // Stored before Initialized is raised, so listeners of that state find the setup URL,
            // the version and the lists.
            m_InstallInfo = info;
            SetupUrl = info.SetupVersionInfo.Url;
            SetupVersion = info.SetupVersionInfo.Version;
            foreach (KeyValuePair<string, string> experiment in info.Experiments ?? new Dictionary<string, string>())
            {
                // Experiments from the server overwrite any of the same name already in
                // GlobalParamters.
                GlobalParamters.Experiments[experiment.Key] = experiment.Value;
            }

            // With SkipContentRecommendations set, the list stays empty.
            if (!Options.SkipContentRecommendations && info.ContentRecommendations != null)
            {
                ContentRecommendations = info.ContentRecommendations;
            }

            InstallerState = eInstallerState.Initialized;
        }

        public void StartInstallationProcess(InstallIxneviaSetupCallback callback)
        {
            if (callback != null)
            {
                m_InstallCallback = callback;
            }

            InstallerState = eInstallerState.DownloadingSetup;
            Analytics.DownloadingSetup(SetupUrl);

            // The helper of any earlier setup download is disposed before a new one starts.
            m_SetupDownloader?.Dispose();
            string target;
            if (Options.IsZenleNex)
            {
                // This downloader goes straight to SetupReadyForInstall: Electron setups have no
                // game list and no bundled apps.
                m_SetupDownloader = new ElectronCustomDownloader(this, eInstallerState.SetupReadyForInstall);
                target = SetupSavedLocation;
            }
            else
            {
                // Reads m_InstallInfo, so this path may only run after FetchInstallInfo succeeded.
                // When done, the helper moves the state on to DownloadingGamesList.
                m_SetupDownloader = new DownloadSetupHelper(this, eInstallerState.DownloadingGamesList, Options.Tester)
                {
                    SetupVersion = SetupVersion,
                    SetupChecksumMD5 = m_InstallInfo.SetupVersionInfo.MD5,
                    SetupChecksumSHA1 = m_InstallInfo.SetupVersionInfo.SHA1
                };
                // DownloadSetupHelper extracts the setup from here
                target = Path.Combine(Path.GetTempPath(), SetupVersion, CommonUpdaterMethods.k_7zSetupFileName);
            }

            // Makes sure the target's folder, e.g. <temp>\<version>\, exists before the download
            // writes into it.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            m_SetupDownloader.FileDownloadProgressChanged += OnFileDownloadProgressChanged;
            m_SetupDownloader.BeginDownload(new Uri(SetupUrl), target);
        }

        private void OnStateEntered(eInstallerState state, eInstallerState prevState)
        {
            // Only states with work of their own are handled here; the others are driven by
            // whoever sets them.
            switch (state)
            {
                case eInstallerState.DownloadingGamesList:
                    DownloadGameList();
                    break;
                case eInstallerState.DownloadingBundledApps:
                    DownloadBundledApps();
                    break;
                case eInstallerState.ErrorState:
                    if (m_RunsWithoutWindow)
                    {
                        // prevState is the state that failed; it is logged and sent with the error
                        // event.
                        ExitSilentInstallation(prevState);
                    }
                    break;
            }
        }

        private void DownloadGameList()
        {
            string url = m_InstallInfo?.GameListUrl;
            // Without a game list, the installer goes straight to the bundled apps.
            if (string.IsNullOrEmpty(url))
            {
                InstallerState = eInstallerState.DownloadingBundledApps;
                return;
            }

            Analytics.DownloadingGameList(url);
            // Saved under the URL's file name in local app data. A failed download still moves on
            // to the bundled apps, because DownloadHelper sets NextState on failure too.
            StartFileDownload(url, Path.Combine(IxneviaTempFilename.IxneviaLocalAppData, FileNameOf(url)), eInstallerState.DownloadingBundledApps, false);
        }

        private void DownloadBundledApps()
        {
            Analytics.DownloadingBundledApps();
            // Cleared so that entering this state again does not download leftover apps twice.
            m_BundledAppsToDownload.Clear();
            foreach (KeyValuePair<string, BundledApp> app in BundledAppsData ?? new Dictionary<string, BundledApp>())
            {
                if (!string.IsNullOrEmpty(app.Value?.Url))
                {
                    m_BundledAppsToDownload.Enqueue(app);
                }
            }

            DownloadNextBundledApp();
        }

        private void DownloadNextBundledApp()
        {
            if (m_BundledAppsToDownload.Count == 0)
            {
                // With nothing to download (no apps, or none with a URL), the setup is ready at
                // once.
                InstallerState = eInstallerState.SetupReadyForInstall;
                return;
            }

            KeyValuePair<string, BundledApp> app = m_BundledAppsToDownload.Dequeue();
            m_CurrentBundledApp = app.Key;
            string target = Path.Combine(IxneviaAppDataPath, "BundledApps", app.Key, FileNameOf(app.Value.Url));
            // The file is recorded before the download starts, so the first-run data names it even
            // if the download fails; its directDownload flag then marks the failure.
            m_BundledAppFiles[app.Key] = target;

            // the last download moves the installer on; the others leave it downloading bundled apps
            eInstallerState nextState = m_BundledAppsToDownload.Count == 0
                ? eInstallerState.SetupReadyForInstall
                : eInstallerState.DownloadingBundledApps;
            // Example with apps A and B: A's download gets DownloadingBundledApps, which changes
            // nothing. A's finish event starts B, and B, the last one, gets SetupReadyForInstall.
            StartFileDownload(app.Value.Url, target, nextState, true);
        }

        private void StartFileDownload(string i_Url, string i_Target, eInstallerState i_NextState, bool i_IsBundledApp)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(i_Target));
            // The previous helper's listeners are dropped so any event it raises later does not
            // reach the installer.
            m_FileDownloader?.DisposeEvents();
            // The connectivity timer is on: a minute without data cancels the download and retries
            // it, or restarts it in a silent install.
            m_FileDownloader = new DownloadHelper(this, i_NextState, true, kFileDownloadTimeoutMs);
            m_FileDownloader.FileDownloadProgressChanged += OnFileDownloadProgressChanged;
            if (i_IsBundledApp)
            {
                // Subscribed after the general handler, so FileDownloadProgressChanged listeners
                // hear of a finish before the next download starts.
                m_FileDownloader.FileDownloadProgressChanged += OnBundledAppDownloadProgressChanged;
            }

            m_FileDownloader.BeginDownload(new Uri(i_Url), i_Target);
        }

        private void OnBundledAppDownloadProgressChanged(object sender, FileDownloadProgressEventArgs e)
        {
            if (e.DownloadState == eDownloadState.FinishedUnsuccessfully)
            {
                // The failed app is kept so the client can download it directly.
                AddFailedBundledApp(m_CurrentBundledApp);
            }

            bool finished = e.DownloadState == eDownloadState.FinishedSuccessfully || e.DownloadState == eDownloadState.FinishedUnsuccessfully;
            // A finished download with apps left starts the next one. After the last, the queue is
            // empty and DownloadHelper itself moves the state to SetupReadyForInstall.
            if (finished && m_BundledAppsToDownload.Count > 0)
            {
                DownloadNextBundledApp();
            }
        }

        private void OnFileDownloadProgressChanged(object sender, FileDownloadProgressEventArgs e)
        {
            // Raised for every downloader alike: setup, game list and bundled apps.
            FileDownloadProgressChanged?.Invoke(this, e);

            if (!m_RunsWithoutWindow)
            {
                return;
            }

            // without a window no state machine turns a failed download into the error state
            switch (e.DownloadState)
            {
                // Only the error states map to a failure. FinishedUnsuccessfully falls to default,
                // so a game list or bundled app that fails all its attempts does not end a
                // windowless install.
                case eDownloadState.ErrorDownloading:
                    SetFailure(eInstallerErrorCode.DownloadFailed, ExitReason.DownloadFailed, eInstallerFinishTypes.DownloadFailed);
                    break;
                case eDownloadState.ErrorDiskSpace:
                    SetFailure(eInstallerErrorCode.SetupDownloadDiskSpaceError, ExitReason.DownloadFailed, eInstallerFinishTypes.DownloadFailed);
                    break;
                case eDownloadState.ErrorExtracting:
                    SetFailure(eInstallerErrorCode.SetupExtractError, ExitReason.SetupExtractError, eInstallerFinishTypes.SetupExtractError);
                    break;
                case eDownloadState.ErrorCheckSum:
                    SetFailure(eInstallerErrorCode.ChecksumError, ExitReason.ChecksumError, eInstallerFinishTypes.ChecksumError);
                    break;
                default:
                    return;
            }

            // Entering ErrorState calls ExitSilentInstallation, which exits with the code just
            // set, e.g. 20010 for ErrorDownloading.
            InstallerState = eInstallerState.ErrorState;
        }

        private static string FileNameOf(string i_Url)
        {
            // Example: .../lists/games.xml?v=2 gives games.xml, because AbsolutePath leaves out
            // the query.
            return Path.GetFileName(new Uri(i_Url).AbsolutePath);
        }

        #endregion

        #region Installation

        public void SetInstallationResultCallback(InstallIxneviaSetupCallback callback)
        {
            m_InstallationResultCallback = callback;
        }

        public bool StartInstallingState(bool skipClientRunningTest, ClientRunningCallback callback = null)
        {
            if (!skipClientRunningTest)
            {
                // Process names carry no extension, hence GetFileNameWithoutExtension. A running
                // client makes this return false before any state change, so the caller can deal
                // with it and call again.
                Process runningClient = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(CommonUpdaterMethods.k_IxneviaExeFileName)).FirstOrDefault();
                if (runningClient != null)
                {
                    LogInfo("Ixnevia is running - the setup is not started");
                    callback?.Invoke(runningClient);
                    return false;
                }
            }

            InstallerState = eInstallerState.Installing;
            Analytics.InstallingSetup();

            // Read on the calling thread before the task starts, so a later change of TargetPath
            // does not reach this setup run.
            string targetDir = InstallTargetDir;
            Task.Run(() =>
            {
                if (Options.IsZenleNex)
                {
                    WriteElectronConfiguration();
                    // the setup installs where the app's InstallLocation points: the folder chosen for it
                    CommonUpdaterMethods.InitIxneviaElectronRegistryKey(Options.TaggedData.ExtensionId, targetDir);
                }

                // The setup runs and is waited on in the pool thread, and OnSetupFinished and its
                // callbacks run there too.
                OnSetupFinished(InstallIxneviaSetup(targetDir, SetupSavedLocation, IsSilentInstall));
            });
            return true;
        }

        /// <summary>
        /// Runs the setup (IxneviaSetup.exe, or the one inside a .7z) into the target folder and waits for it.
        /// </summary>
        public eIxneviaInstallationResult InstallIxneviaSetup(string i_TargetDir, string i_SetupPath, bool i_Silent)
        {
            try
            {
                // Checked before anything runs. A missing file gives SetupMissing, which exits as
                // SetupMissingError (20020).
                if (string.IsNullOrEmpty(i_SetupPath) || !File.Exists(i_SetupPath))
                {
                    s_Logger.LogError("Setup not found: " + i_SetupPath);
                    return eIxneviaInstallationResult.SetupMissing;
                }

                if (string.Equals(Path.GetExtension(i_SetupPath), ".7z", StringComparison.OrdinalIgnoreCase))
                {
                    // A new folder for every run ("N" gives 32 hex digits without dashes), so runs
                    // never share extracted files.
                    string extractFolder = Path.Combine(Path.GetTempPath(), "IxneviaSetup_" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        Directory.CreateDirectory(extractFolder);
                        Nsis7zHandler.Extract(i_SetupPath, extractFolder);
                    }
                    catch (Exception ex)
                    {
                        s_Logger.LogErrorEx("Failed to extract " + i_SetupPath, ex);
                        return eIxneviaInstallationResult.SetupExtractError;
                    }

                    // The archive has to hold k_SetupFileName at its top level; otherwise this is
                    // also an extract error.
                    i_SetupPath = Path.Combine(extractFolder, CommonUpdaterMethods.k_SetupFileName);
                    if (!File.Exists(i_SetupPath))
                    {
                        s_Logger.LogError(CommonUpdaterMethods.k_SetupFileName + " is not in the archive");
                        return eIxneviaInstallationResult.SetupExtractError;
                    }
                }

                // UseShellExecute false starts the setup executable directly with its arguments.
                var startInfo = new ProcessStartInfo(i_SetupPath, SetupArguments(i_TargetDir))
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(i_SetupPath)
                };
                LogInfo("Running the setup: " + startInfo.FileName + " " + startInfo.Arguments);

                Process setup;
                try
                {
                    setup = Process.Start(startInfo);
                }
                catch (Win32Exception ex)
                {
                    s_Logger.LogErrorEx("Failed to start the setup", ex);
                    // A declined elevation prompt is told apart from any other start failure, such
                    // as a missing or blocked file.
                    return ex.NativeErrorCode == kElevationCancelledError
                        ? eIxneviaInstallationResult.SetupElevationDeclined
                        : eIxneviaInstallationResult.SetupLaunchFailed;
                }

                if (setup == null)
                {
                    return eIxneviaInstallationResult.SetupLaunchFailed;
                }

                using (setup)
                {
                    // Example with the default: a setup still running after 600000 ms is reported
                    // as InstallationTimedout.
                    if (!setup.WaitForExit(SetupTimeoutMs))
                    {
                        s_Logger.LogError("The setup did not finish in " + SetupTimeoutMs + " ms");
                        return eIxneviaInstallationResult.InstallationTimedout;
                    }

                    LogInfo("Setup exit code: " + setup.ExitCode);
                    if (!i_Silent)
                    {
                        // Once the setup exits, the installer window is brought back to the front.
                        m_Delegate?.BringWindowToFront();
                    }

                    if (setup.ExitCode == 0)
                    {
                        return eIxneviaInstallationResult.InstalledSuccesfully;
                    }

                    // Any nonzero exit code: Electron setups get SetupExitedWithError (exit code
                    // 20028), the client setup InstallationFailed (20019).
                    return Options.IsZenleNex ? eIxneviaInstallationResult.SetupExitedWithError : eIxneviaInstallationResult.InstallationFailed;
                }
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Setup installation error", ex);
                // Any other exception on the way counts as a fatal error, which also maps to
                // SetupFailureError.
                return eIxneviaInstallationResult.InstallationFatalError;
            }
        }

        // The Ixnevia setup is NSIS: silent, into the target folder (/D= comes last, unquoted).
        // An ow-electron setup (electron-builder's NSIS) gets the switches its command line asked for: /S (--silent-setup),
        // /allusers (--install-for-all), /currentuser (--run-setup-as-user) and the --extra-setup-args.
        private string SetupArguments(string i_TargetDir)
        {
            if (!Options.IsZenleNex)
            {
                // Example: "/S /D=C:\Program Files\Ixnevia". NSIS takes everything after /D= as
                // the path, spaces included.
                return "/S /D=" + i_TargetDir;
            }

            var args = new List<string>();
            if (Options.ElectronSlientSetup)
            {
                args.Add("/S");
            }

            if (Options.InstallForAll)
            {
                args.Add("/allusers");
            }

            if (Options.RunSetupAsUser)
            {
                args.Add("/currentuser");
            }

            if (!string.IsNullOrEmpty(Options.ElectronAdditionalArgs))
            {
                args.Add(Options.ElectronAdditionalArgs);
            }

            // Example: a silent setup installed for all users gives "/S /allusers"; with no
            // switches the setup gets an empty argument string.
            return string.Join(" ", args);
        }

        private void WriteElectronConfiguration()
        {
            TaggingData tag = Options.TaggedData;
            var configuration = new ElectronConfigurationHelper(GlobalParamters, tag.ExtensionId, tag.UrlParams, tag.Channel,
                Options.IsElectronSilentInstall);
            // A false result is only logged; the setup still runs.
            if (!configuration.WriteZenleNexConfig())
            {
                LogInfo("ow-electron configuration not written (it exists already or could not be written)");
            }
        }

        private void OnSetupFinished(eIxneviaInstallationResult i_Result)
        {
            LogInfo("Setup result: " + i_Result);
            // The result callback runs first. The install callback is skipped when it is the same
            // delegate, so that delegate runs once.
            m_InstallationResultCallback?.Invoke(i_Result);
            if (m_InstallCallback != m_InstallationResultCallback)
            {
                m_InstallCallback?.Invoke(i_Result);
            }

            if (i_Result == eIxneviaInstallationResult.InstalledSuccesfully)
            {
                // Success only moves the state on; the next step is started by whoever listens for
                // SetupInstalled.
                InstallerState = eInstallerState.SetupInstalled;
                return;
            }

            // These values are read only by ExitSilentInstallation.
            SetFailure(InstallErrorCode(i_Result), ExitReason.InstallationFailed, eInstallerFinishTypes.InstallFailed);

            // with a window, the state machine's installing state (the result callback) has reported the
            // failure and gone back to idle: a second error state would be reported as an unexpected state
            if (m_RunsWithoutWindow)
            {
                InstallerState = eInstallerState.ErrorState;
            }
        }

        private static eInstallerErrorCode InstallErrorCode(eIxneviaInstallationResult i_Result)
        {
            // Example: InstallationTimedout maps to SetupTimedoutError (20018). Results without a
            // mapping, such as NotInstalled, give GeneralInstallationError (20001).
            switch (i_Result)
            {
                case eIxneviaInstallationResult.InstallationTimedout:
                    return eInstallerErrorCode.SetupTimedoutError;
                case eIxneviaInstallationResult.InstallationFailed:
                case eIxneviaInstallationResult.InstallationFatalError:
                    return eInstallerErrorCode.SetupFailureError;
                case eIxneviaInstallationResult.InstallationCancelledIxneviaIsRunning:
                    return eInstallerErrorCode.InstallationCancelledOverwolfIsRunning;
                case eIxneviaInstallationResult.SetupCheckSumError:
                    return eInstallerErrorCode.ChecksumError;
                case eIxneviaInstallationResult.SetupExtractError:
                    return eInstallerErrorCode.SetupExtractError;
                case eIxneviaInstallationResult.SetupMissing:
                    return eInstallerErrorCode.SetupMissingError;
                case eIxneviaInstallationResult.SetupConfigurationFailed:
                    return eInstallerErrorCode.SetupConfigurationError;
                case eIxneviaInstallationResult.SetupLaunchFailed:
                    return eInstallerErrorCode.SetupLaunchError;
                case eIxneviaInstallationResult.SetupElevationDeclined:
                    return eInstallerErrorCode.SetupElevationDeclinedError;
                case eIxneviaInstallationResult.SetupExitedWithError:
                    return eInstallerErrorCode.SetupExitCodeError;
                default:
                    return eInstallerErrorCode.GeneralInstallationError;
            }
        }

        public bool StartInstallingDotNetPrerequisiteState()
        {
            InstallerState = eInstallerState.InstallingDotNetPrerequisites;
            // Returns at once. A failure ends in ErrorState; a success continues straight into
            // post-installation on the pool thread.
            Task.Run(() => InstallDotNet());
            return true;
        }

        // Downloads the .NET Framework 4.8 web installer and runs it quietly.
        private void InstallDotNet()
        {
            string installerPath = Path.Combine(Path.GetTempPath(), "ndp48-web.exe");
            int exitCode;
            try
            {
                using (var client = new WebClient())
                {
                    // A blocking download on the pool thread that raises no progress events.
                    client.DownloadFile(kDotNetInstallerUrl, installerPath);
                }

                // /q /norestart runs the installer with no UI and without restarting the machine.
                using (Process process = Process.Start(installerPath, "/q /norestart"))
                {
                    // Waits with no time limit.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Failed to install .NET", ex);
                Analytics.DotNetInstallFailed(ex.Message);
                SetFailure(eInstallerErrorCode.DotNetPrerequisitesError, ExitReason.InstallationFailed, eInstallerFinishTypes.InstallFailed);
                InstallerState = eInstallerState.ErrorState;
                return;
            }

            // Example: exit codes 0 and 3010 pass, any other, e.g. 1, ends in ErrorState with
            // DotNetPrerequisitesError.
            if (exitCode != 0 && exitCode != kRestartRequiredExitCode)
            {
                Analytics.DotNetInstallFailed("exit code " + exitCode);
                SetFailure(eInstallerErrorCode.DotNetPrerequisitesError, ExitReason.InstallationFailed, eInstallerFinishTypes.InstallFailed);
                InstallerState = eInstallerState.ErrorState;
                return;
            }

            // The flag says whether a restart is pending (exit code 3010).
            Analytics.Net45InstalledSuccessfully(exitCode == kRestartRequiredExitCode);
            StartPostInstallationState();
        }

        #endregion

        #region Post installation

        public bool StartPostInstallationState()
        {
            InstallerState = eInstallerState.PostInstallation;
            // Runs on a pool thread, so PostInstallation's successors are raised from there.
            Task.Run(() => RunPostInstallation());
            return true;
        }

        private void RunPostInstallation()
        {
            // The startup entry, the desktop shortcut and the first-run file are written for the
            // client only, never for an Electron app.
            if (!Options.IsZenleNex)
            {
                if (GlobalParamters.LaunchOnWindowsStarts)
                {
                    RegisterIxneviaOnStartup(true);
                }

                if (GlobalParamters.CreateIxneviaDesktopShortcut)
                {
                    SetDesktopShortcut();
                }

                WriteFirstRunXml();
            }

            Analytics.InstalledSuccessfully();
            // Set before the state so that listeners of InstalledSuccessfully and the later exit
            // report see the success.
            FinishType = eInstallerFinishTypes.InstalledSuccesfully;
            InstallerState = eInstallerState.InstalledSuccessfully;

            if (m_RunsWithoutWindow)
            {
                // Without a window nothing else ends the installer: this launches the client
                // unless auto-launch is off, then exits with 0.
                LaunchIxneviaAndCloseInstallerAsync(true);
            }
        }

        public void RegisterIxneviaOnStartup(bool i_Register)
        {
            // Uses InstallTargetDir, so the path follows the folder the setup was given.
            RegisterOnStartup(Path.Combine(InstallTargetDir, CommonUpdaterMethods.k_IxneviaExeFileName), i_Register);
        }

        public void SetDesktopShortcut()
        {
            CreateDesktopShortcut(Path.Combine(InstallTargetDir, CommonUpdaterMethods.k_IxneviaExeFileName));
        }

        public void AddFailedBundledApp(string extensionId)
        {
            // Locked because bundled app events and the first-run writer may run on different
            // threads. Blank and duplicate ids are ignored.
            lock (m_FailedBundledApps)
            {
                if (!string.IsNullOrEmpty(extensionId) && !m_FailedBundledApps.Contains(extensionId))
                {
                    m_FailedBundledApps.Add(extensionId);
                }
            }
        }

        public void ReGenerateFirstRunXmlAsync()
        {
            // A rewrite in the background; any failure is only logged.
            Task.Run(() => WriteFirstRunXml());
        }

        // What the client reads on its first run: the tag, the user's choices, the bundled apps (those that
        // failed to download are for the client to download directly) and the recommended apps to install.
        private void WriteFirstRunXml()
        {
            try
            {
                TaggingData tag = Options.TaggedData;
                List<string> failedApps;
                lock (m_FailedBundledApps)
                {
                    // A snapshot taken under the lock, so the XML is built without holding it.
                    failedApps = m_FailedBundledApps.ToList();
                }

                Dictionary<string, BundledApp> bundledApps = BundledAppsData ?? new Dictionary<string, BundledApp>();
                var bundledAppsElement = new XElement("BundledApps");
                foreach (KeyValuePair<string, BundledApp> app in bundledApps)
                {
                    string file;
                    // TryGetValue leaves file null for an app whose download never started, and it
                    // is written as an empty attribute.
                    m_BundledAppFiles.TryGetValue(app.Key, out file);
                    bundledAppsElement.Add(new XElement("App",
                        new XAttribute("id", app.Key),
                        new XAttribute("name", app.Value?.Name ?? string.Empty),
                        new XAttribute("version", app.Value?.Version ?? string.Empty),
                        new XAttribute("file", file ?? string.Empty),
                        new XAttribute("directDownload", failedApps.Contains(app.Key))));
                }

                // Failed ids that are not among the install info's bundled apps still get an
                // entry, with only id and directDownload="true".
                foreach (string appId in failedApps.Where(id => !bundledApps.ContainsKey(id)))
                {
                    bundledAppsElement.Add(new XElement("App", new XAttribute("id", appId), new XAttribute("directDownload", true)));
                }

                // Booleans are written by XElement as "true" or "false".
                var document = new XDocument(new XElement("FirstRun",
                    new XElement("PartnerId", PartnerID),
                    new XElement("Channel", tag.Channel ?? string.Empty),
                    new XElement("ExtensionId", tag.ExtensionId ?? string.Empty),
                    new XElement("AppChannel", tag.AppChannel ?? string.Empty),
                    new XElement("Language", Language ?? string.Empty),
                    new XElement("UrlParams", tag.UrlParams?.ToQueryString() ?? string.Empty),
                    new XElement("CreateAppDesktopShortcut", GlobalParamters.CreateAppDesktopShortcut),
                    new XElement("CreateAppStartMenuShortcut", GlobalParamters.CreateAppStartMenuShortcut),
                    new XElement("CleanPreviousSettings", GlobalParamters.CleanPreviousSettings),
                    new XElement("UserConsentTime", GlobalParamters.UserConsentTime),
                    new XElement("Cmp", GlobalParamters.CmpString ?? string.Empty),
                    new XElement("Ac", GlobalParamters.AcString ?? string.Empty),
                    new XElement("DisableAdOpt", GlobalParamters.DisableAdOpt),
                    new XElement("Experiments", GlobalParamters.Experiments.Select(experiment =>
                        new XElement("Experiment", new XAttribute("name", experiment.Key), new XAttribute("variant", experiment.Value ?? string.Empty)))),
                    bundledAppsElement,
                    new XElement("RecommendedApps", RecommendedAppsToInstall.ToList().Select(appId =>
                        new XElement("App", new XAttribute("id", appId))))));

                string path = Path.Combine(IxneviaTempFilename.IxneviaLocalAppData, kFirstRunFileName);
                // Overwrites any earlier file, so the last write wins.
                document.Save(path);
                LogInfo("First run data written to " + path);
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Failed to write the first run data", ex);
            }
        }

        #endregion

        #region Content recommendations

        // An ow-electron recommendation given on the command line (--cri-installer-file) is the installer's to keep.
        public bool SetInstallCriExtension(string extensionId, bool install, out bool result)
        {
            result = false;
            // Returns false, meaning not handled, unless this is an Electron install given a CRI
            // installer file.
            if (!Options.IsZenleNex || string.IsNullOrEmpty(Options.CriInstallerFile))
            {
                return false;
            }

            // result says whether the choice changed, e.g. true when install is true and the flag
            // was false.
            result = m_InstallElectronCri != install;
            m_InstallElectronCri = install;
            return true;
        }

        // Runs the recommended app's installer, telling it where the recommendation came from and which process started it.
        public void InstallElectronCRI()
        {
            if (!m_InstallElectronCri || string.IsNullOrEmpty(Options.CriInstallerFile))
            {
                LogInfo("No ow-electron recommendation to install");
                return;
            }

            // Example: "--<origin switch> myApp --<pid switch> 4321", followed by " --silent" when
            // InstallCriSilent is set.
            string args = "--" + InstallerSwitches.kCRIOrigin + " " + Options.TaggedData.ExtensionId +
                " --" + InstallerSwitches.kCallerPid + " " + Process.GetCurrentProcess().Id;
            if (Options.InstallCriSilent)
            {
                args += " --silent";
            }

            // The recommended app's installer opens where this window is, and takes its place.
            Point? location = m_Delegate?.GetWindowScreenLocation();
            // The location uses the X,Y form that InitializeWindow reads from the start position
            // option.
            if (location.HasValue)
            {
                args += " --" + InstallerSwitches.kStartPos + " " + location.Value.X + "," + location.Value.Y;
            }

            using (Process criInstaller = ProcessHelper.Start(new ProcessStartInfo(Options.CriInstallerFile, args), false))
            {
                if (criInstaller != null)
                {
                    // The window hides only when the process started. The installer does not wait
                    // for it to exit.
                    m_Delegate?.HideWindow();
                }
            }
        }

        public void OnContentRecommendationImpression()
        {
            // Analytics only: each recommendation already installed for this user is reported once
            // per call, and the list itself is left unchanged.
            foreach (ContentRecommendation recommendation in ContentRecommendations)
            {
                using (RegistryKey installedApp = CommonUpdaterMethods.GetElectronCurrentUserKey(recommendation.ExtensionId, false))
                {
                    if (installedApp != null)
                    {
                        Analytics.ContentRecommendationAlreadyInstalled(recommendation.ExtensionId, Options.TaggedData.ExtensionId);
                    }
                }
            }
        }

        public void SendURLParams(URLParams urlParams)
        {
            Analytics.SendURLParams(urlParams);
        }

        #endregion

        #region Finishing

        public void LaunchIxneviaAndCloseInstallerAsync(bool silent)
        {
            Task.Run(() =>
            {
                // Raised first, on the pool thread, so listeners can close windows before the
                // exit.
                ShuttingDown?.Invoke(this, EventArgs.Empty);

                // Example: a silent install with NoAutoLaunch, or an Electron install with
                // ElectronDisableAutoRun, exits without launching. A non-silent install with
                // NoAutoLaunch still launches.
                if ((silent && Options.NoAutoLaunch) || (Options.IsZenleNex && Options.ElectronDisableAutoRun))
                {
                    LogInfo("Not launching the installed client (no auto launch)");
                }
                else if (Options.IsZenleNex)
                {
                    string appId = Options.TaggedData.ExtensionId;
                    // Starts the app's shortcut in its install directory, with no arguments.
                    StartClient(Path.Combine(CommonUpdaterMethods.GetElectronInstallDirectory(appId), CommonUpdaterMethods.GetElectronShortcutName(appId)), string.Empty);
                }
                else
                {
                    StartClient(Path.Combine(InstallTargetDir, CommonUpdaterMethods.k_IxneviaExeFileName), "-frominstaller");
                }

                ExitReporting(ExitReason.InstalledSuccessfully);
                // Ends the process with exit code 0; nothing after this call runs.
                Environment.Exit((int)eInstallerErrorCode.NoError);
            });
        }

        public void ExitReporting(ExitReason exitReason)
        {
            lock (m_Lock)
            {
                // The first call wins; any later call sends nothing.
                if (m_ExitReported)
                {
                    return;
                }

                m_ExitReported = true;
            }

            // InstallerFinished reads FinishType, so callers set it before calling this.
            Analytics.InstallerExit(exitReason);
            // sent synchronously, after the analytics queued before it
            Analytics.InstallerFinished(FinishType, FinishTypeInfo);
        }

        // What a silent install that fails now reports and exits with.
        private void SetFailure(eInstallerErrorCode i_ErrorCode, ExitReason i_ExitReason, eInstallerFinishTypes i_FinishType)
        {
            // Only recorded here; nothing is reported until ExitSilentInstallation runs.
            m_LastErrorCode = i_ErrorCode;
            m_LastExitReason = i_ExitReason;
            m_LastFinishType = i_FinishType;
        }

        // A silent install that failed exits with its error code.
        private void ExitSilentInstallation(eInstallerState i_FailedState)
        {
            s_Logger.LogError("Silent installation failed in " + i_FailedState + ": " + (int)m_LastErrorCode + " (" + m_LastErrorCode + ")");
            // The error code and the name of the failed state go out before the exit report.
            Analytics.ErrorMessage(m_LastErrorCode, i_FailedState.ToString());
            Analytics.InstallerExitCode(((int)m_LastErrorCode).ToString());
            // FinishType becomes the failure's type, e.g. DownloadFailed, so the finish counter
            // names it.
            FinishType = m_LastFinishType;
            ExitReporting(m_LastExitReason);
            // The exit code is the numeric error code, e.g. 20010 for DownloadFailed, or 20001
            // when no SetFailure ran.
            Environment.Exit((int)m_LastErrorCode);
        }

        #endregion
    }
}
