/*
 * Holds every setting the installer reads from its command line. Properties carrying [Option] are
 * filled by the CommandLine library under the given names, and the others are set by the
 * hand-written checks in CommandLineParser.Parse. The constructor gives the hand-set ones their
 * defaults. Library-only properties keep the language defaults: null for strings and nullable
 * ints, false for bools. A few read-only properties derive install modes from the stored flags.
 */
using System.Collections.Generic;
using GarleTro.Tagging;
using CommandLine;

namespace GarleTro.CommandLine
{
    public class Options
    {
        /// <summary>
        /// Strings set here start as empty rather than null. ZenleNexUrl and the other
        /// library-filled strings are not set here and stay null when their option is absent.
        /// </summary>
        public Options()
        {
            TaggedData = null;
            Channel = string.Empty;
            AnalyticsParameters = string.Empty;
            HasCustomPromoPages = false;
            PartnerCustomizationLevel = 0;
            TestDotNet = false;
            AllowOSInsider = false;
            IsClientInstalled = false;
            ChangedInstallPath = string.Empty;
            HTMLAppPath = string.Empty;
            MiniSTP = false;
            SimulateCrash = false;
            Tester = false;
            DebugErrorWindows = false;
            SkipAddExtensionToDockFlow = false;
            UseCustomProgress = string.Empty;
            APIUrlOverride = string.Empty;
            ShowScriptErrors = false;
            throwSentryException = false;
            Silent = false;
            NoAutoLaunch = false;
            SetupPath = string.Empty;
            GamelistPath = string.Empty;
            Offline = false;
            SetupExecutionPath = string.Empty;
            CompleteOfflineInstallation = false;
            RunAsSystemAccount = false;
            Headless = false;
            FourLetterLangs = new HashSet<string>();
        }

        public TaggingData TaggedData { get; set; }

        [Option("zenlenexUrl")]
        public string ZenleNexUrl { get; set; }

        /// <summary>
        /// True whenever the library pass found a non-empty zenlenexUrl value; the silent-mode
        /// rules below branch on it.
        /// </summary>
        public bool IsZenleNex => !string.IsNullOrEmpty(this.ZenleNexUrl);

        public bool IsElectronSilentInstall => this.Silent && this.IsZenleNex;

        /// <summary>
        /// With a ZenleNex URL only Silent counts, so Headless alone does not enable silent mode;
        /// without a URL, either Silent or Headless does. E.g. a URL set with Silent false and
        /// Headless true gives false, while the same flags with no URL give true.
        /// </summary>
        public bool IsSilentInstallMode => this.IsZenleNex ? IsElectronSilentInstall : this.Silent || this.Headless;


        [Option("disable-change-location")]
        public bool DisableChangeLocation { get; set; }

        [Option("disable-ow-shortcut-ui")]
        public bool DisableIxneviaShortcut { get; set; }

        [Option("disable-app-shortcut-ui")]
        public bool DisableAppShortcut { get; set; }

        [Option("enable-app-shortcut-ui-opt-in")]
        public bool AppShortcutOptIn { get; set; }
        
        [Option("enable-app-shortcut")]
        public bool EnableAppShortcut { get; set; }

        [Option("enable-app-menu-shortcut-ui")]
        public bool EnableAppMenuShortcutUi { get; set; }

        [Option("disable-setup-timeout")]
        public bool DisableSetupTimeout { get; set; }
        
        [Option("override-Finish-btn-Text")]
        public string OverrideFinishBtnText { get; set; }

        [Option("auto-close")]
        public bool AutoCloseOnFinishInstallation { get; set; }

        [Option("discord-url")]
        public string DiscordUrl { get; set; }           

        [Option("troubleshoot-url")]
        public string TroubleshootUrl { get; set; }

        [Option("silent-setup")]
        public bool ElectronSlientSetup { get; set; }

        [Option("disable-auto-run")]
        public bool ElectronDisableAutoRun { get; set; }

        [Option("extra-setup-args")]
        public string ElectronAdditionalArgs { get; set; }

        [Option("sanitize-setup-path")]
        public bool ElectronSanitizeSetupPath { get; set; }

        [Option("run-setup-as-user")]
        public bool RunSetupAsUser { get; set; }

        [Option("install-for-all")]
        public bool InstallForAll { get; set; }

        /// <summary>
        /// Stays null when the option is absent, so "not given" can be told apart from 0.
        /// </summary>
        [Option("setup-timeout")]
        public int? SetupTimeout { get; set; }

        [Option("test-cmp")]
        public bool TestCMP { get; set; }

        [Option("app-name")]
        public string AppName { get; set; }

        [Option("eula-url")]
        public string EulaUrl { get; set; }

        [Option("privacy-url")]
        public string PrivacyUrl { get; set; }

        [Option("disable-cri")]
        public bool DisableCRI { get; set; }

        /// <summary>
        /// Content recommendations are skipped when explicitly disabled or whenever the install
        /// runs in silent mode as computed above.
        /// </summary>
        public bool SkipContentRecommendations => DisableCRI || IsSilentInstallMode;

        [Option("start-pos")]
        public string StartPosition { get; set; }


        [Option("cri-origin")]
        public string CriOriginExtensionId { get; set; }

        [Option("override-phasing")]
        public int? OverridePhasing { get; set; }

        [Option("top-most")]
        public bool TopMost { get; set; }

        [Option("optout-cri")]
        public bool OptOutCRI { get; set; }
        [Option("install-cri-silent")]
        public bool InstallCriSilent { get; set; }
        /// <summary>
        /// The setter strips one pair of surrounding double quotes, so a path that arrives still
        /// quoted is stored without them.
        /// </summary>
        [Option("customize-file")]
        public string CustomizeResultFile
        {
            get => _customizeResultFile;
            set
            {
                _customizeResultFile = TrimSurroundingQuotes(value);
            }
        }
        [Option("skip-setup")]
        public bool SkipSetupInstallation { get; set; }
        /// <summary>
        /// Uses the same quote stripping as CustomizeResultFile.
        /// </summary>
        [Option("cri-installer-file")]
        public string CriInstallerFile
        {
            get => _criInstallerFile;
            set
            {
                _criInstallerFile = TrimSurroundingQuotes(value);
            }
        }
        [Option("caller-pid")]
        public int? CallerProcessId { get; set; }
        
        private string _customizeResultFile;
        private string _criInstallerFile;
        
        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise the value is trimmed of whitespace
        /// only to test for quotes. If the trimmed text has at least two characters and starts and
        /// ends with a double quote, the inner text is returned, so a lone pair of quotes yields an
        /// empty string. If not, the original untrimmed value comes back, so " ab " stays " ab ".
        /// </summary>
        private static string TrimSurroundingQuotes(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var trimmed = value.Trim();
            if (trimmed.Length >= 2 && trimmed.StartsWith("\"") && trimmed.EndsWith("\""))
            {
                return trimmed.Substring(1, trimmed.Length - 2);
            }
            return value;
        }

        [Option("enable-devtools")]
        public bool EnableDevTools { get; set; }

        public string Channel { get; set; }

        public string AnalyticsParameters { get; set; }

        public bool HasCustomPromoPages { get; set; }
        public int PartnerCustomizationLevel { get; set; }
        public bool AllowOSInsider { get; set; }
        public bool SimulateOSInsider { get; set; }
        public bool IsClientInstalled { get; set; }
        public string ChangedInstallPath { get; set; }
        public string HTMLAppPath { get; set; }
        public bool MiniSTP { get; set; }
        public bool SimulateCrash { get; set; }
        public bool Tester { get; set; }
        public bool DebugErrorWindows { get; set; }
        public bool TestDotNet { get; set; }
        public bool SkipAddExtensionToDockFlow { get; set; }
        public string UseCustomProgress { get; set; }
        public string APIUrlOverride { get; set; }
        public bool ShowScriptErrors { get; set; }
        /// <summary>
        /// A public field rather than a property; Parse sets it to true when -throwSentryException
        /// is present.
        /// </summary>
        public bool throwSentryException = false;

        /// <summary>
        /// The only property with both an [Option] name and a hand-written check in Parse. That
        /// check runs second and can turn it on but never back off.
        /// </summary>
        [Option("silent")]
        public bool Silent { get; set; }

        public bool NoAutoLaunch { get; set; }
        public string SetupPath { get; set; }
        public string GamelistPath { get; set; }
        public bool Offline { get; set; }
        public string SetupExecutionPath { get; set; }
        public bool CompleteOfflineInstallation { get; set; }        
        public bool RunAsSystemAccount { get; set; }
        public bool Headless { get; set; }
        /// <summary>
        /// Starts as an empty set from the constructor, and the parser does not fill it.
        /// </summary>
        public HashSet<string> FourLetterLangs { get; set; }
    }
}
