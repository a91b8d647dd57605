/*
 * Turns installer events into analytics calls. Each public method builds a string dictionary of
 * extra fields and hands it, with an event id or name, to the router given to the constructor; a
 * few also insert tracking counters through IxneviaAPI.Tracking. Many methods add the shared
 * sel_app and sel_app_channel fields from CommonParams through AddCommonParams. Methods that check
 * the router's Offline flag return early and send nothing. Window names from ExitClicked are kept
 * in a static dictionary, so each name is reported once per process, across all instances.
 */
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils.GAuditing;
using IxneVia.Client.CommonUtils.IxneviaAPI.DTOs;
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;
using IxneVia.Client.CommonUtils.Utils;
using System.Collections.Generic;
using GarleTro.Enums;

namespace GarleTro
{
    public class IxneviaInstallerAnalytics
    {
        /// <summary>
        /// These are event names for the GAnalytics calls. kInstallerExitCategory is passed with
        /// the reason text by InstallerExit.
        /// </summary>
        private const string kInstallerExitCategory = "Installer Exit";
        private const string kInstallerExitCode = "Installer Exit Code";
        private const string kLaunchButtonClicked = "Installer Launch Clicked";
        private const string kInstallerLaunched = "Installer Launched";
        /// <summary>
        /// Used only for the GAnalytics event of a silent launch; the funnel event always keeps
        /// kInstallerLaunched.
        /// </summary>
        private const string kSilentInstallerLaunched = "Slient Installer Launched";

        private const string kInstalledSuccessfully = "Installed Successfully";
        private const string kInstallingSetup = "Installing Setup";
        private const string kDownloadingSetup = "Downloading Setup";
        private const string kDownloadingGameList = "Downloading GameList";
        private const string kDownloadingBundledApps = "Downloading Bundled Apps";
        private const string kUsingPrevSetup = "Using previously downloaded Setup";

        /// <summary>
        /// AddCommonParams sends this as sel_app when CommonParams.SelectedApp is null.
        /// </summary>
        private const string kAppstoreUid = "ojgnfnbjckbpfaciphphehonokbggjhpnnoafack";

        /// <summary>
        /// Sent as DotNetVersion, with the text "4_8", by each of the .NET events below.
        /// </summary>
        private const string kRequiredDotNetVersion = "4_8";

        /// <summary>
        /// Every event goes out through this router. It is set once in the constructor, and its
        /// Offline flag gates the methods that check it.
        /// </summary>
        private GoogleAnalyticsHelper _analyticsRouter;
        private AnalyticsCommonParams _commonParams = new AnalyticsCommonParams();
        /// <summary>
        /// The setter swaps null for a new AnalyticsCommonParams, so CommonParams is never null and
        /// AddCommonParams can read it without a check.
        /// </summary>
        public AnalyticsCommonParams CommonParams
        {
            get
            {
                return this._commonParams;
            }
            set
            {
                if (value == null)
                    this._commonParams = new AnalyticsCommonParams();
                else
                    this._commonParams = value;
            }
        }
        
        public IxneviaInstallerAnalytics(GoogleAnalyticsHelper analyticsRouter)
        {
            this._analyticsRouter = analyticsRouter;
            // Until a caller replaces CommonParams, AddCommonParams reads a fresh
            // AnalyticsCommonParams.
            this.CommonParams = new AnalyticsCommonParams();
        }

        /// <summary>
        /// The dictionary is static, so ExitClicked's window names are shared by all instances and
        /// are never cleared. Only its keys are used.
        /// </summary>
        private static Dictionary<string, bool>
            _uniqueExitClickedWindowNames = new Dictionary<string, bool>();

        /// <summary>
        /// Reports the same name on two channels: a GAnalytics event and a funnel event.
        /// </summary>
        public void LaunchButtonClicked()
        {
            _analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.NONE,
                kLaunchButtonClicked,
                true);

            _analyticsRouter.IxneviaAPIAuditingFunnelEvent(kLaunchButtonClicked);
        }
        public void InstallerLaunched(bool silent, string dotNetVersion, Dictionary<string, string> extra = null)
        {
            string eventName = kInstallerLaunched;
            if (silent)
            {
                eventName = kSilentInstallerLaunched;
            }

            _analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.NONE,
                eventName,
                dotNetVersion,
                true);

            // extra reaches only the funnel event, whose name stays kInstallerLaunched whether or
            // not the launch is silent.
            _analyticsRouter.IxneviaAPIAuditingFunnelEvent(kInstallerLaunched, extra);
        }

        public void WebBrowserInit(string version)
        {
            Dictionary<string, string> extras = new Dictionary<string, string>()
            {
                {"ver", version}
            };

            _analyticsRouter.IxneviaAPIUniqueAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_Installer_webview2_Event, extras);
        }

        public void SettingsClicked()
        {
            _analyticsRouter.IxneviaAPIUniqueAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_InstallerSettingsClickedEvent);
        }

        public void LanguageChanged(string langCode)
        {
            _analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_InstallerLanguageChangedEvent,
                new Dictionary<string, string>() { { "lang", langCode } });
        }

        /// <summary>
        /// SelectedApp goes in as it is, without the kAppstoreUid fallback that AddCommonParams
        /// applies, so ext can carry a null value.
        /// </summary>
        public void OSInsiderUnsupported()
        {
            // NOTICE - unique event (we want to track it for each extension)
            _analyticsRouter.IxneviaAPIUniqueAuditingEvent(eIxneviaAnalytics.eInstallerOSInsiderUnsupportedEvent,
                new Dictionary<string, string>() { { "ext", this._commonParams.SelectedApp } });
        }

        public void OSVersionUnsupported()
        {
        }

        public void NextClicked(string extraInfo)
        {
            // Stays null for a null or empty extraInfo, so the event then goes out with null
            // extras rather than an empty info field.
            Dictionary<string, string> info = null;
            if (!string.IsNullOrEmpty(extraInfo))
            {
                info = new Dictionary<string, string>()
                {
                    {"info", extraInfo}
                };
            }

            _analyticsRouter.IxneviaAPIUniqueAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_InstallSummeryWindowNextEvent,
                info);
        }

        public void ErrorHelpClicked(string helpType)
        {
            _analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalyticsHelpClicked,
                new Dictionary<string, string>() {{"click", helpType}});
        }

        /// <summary>
        /// The explicit cast gives the reason's text, such as "Download Failed", which is sent with
        /// kInstallerExitCategory under the exit category.
        /// </summary>
        public void InstallerExit(GarleTro.Enums.ExitReason exitReason)
        {
            this._analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.OVERWOLF_INSTALLER_ANALYTICS_EXIT,
                kInstallerExitCategory,
                (string)exitReason,
                true);
        }

        public void ExitClicked(string windowName = null)
        {
            // There are three cases. With no window name, the unique exit-clicked event is sent
            // with no extras. A name not seen before is recorded, then the regular event goes out
            // with window and the common params. A name already recorded sends nothing.
            if (string.IsNullOrEmpty(windowName))
            {
                this._analyticsRouter.IxneviaAPIUniqueAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_InstallerExitClicked);
            }
            else if (!string.IsNullOrEmpty(windowName) && 
                     !_uniqueExitClickedWindowNames.ContainsKey(windowName))
            {
                // The name is recorded before the send, so it counts as reported even if the event
                // call throws.
                _uniqueExitClickedWindowNames.Add(windowName, true);
                Dictionary<string, string> extraInfo = new Dictionary<string, string>() { { "window", windowName } };
                AddCommonParams(extraInfo);
                this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_InstallerExitClicked,
                    extraInfo);
            }
        }

        public void ExitApproved(string windowName)
        {
            // Unlike ExitClicked, this does no per-window deduplication: every approval with a
            // name is sent, and an empty name sends nothing.
            if (!string.IsNullOrEmpty(windowName))
            {
                Dictionary<string, string> extraInfo = new Dictionary<string, string>() { { "window", windowName } };
                AddCommonParams(extraInfo);
                this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eInstallerExitConfirmation,
                    extraInfo);
            }
        }

        /// <summary>
        /// Both analytics events go out even when offline; only the tracking counter after the
        /// Offline check is skipped.
        /// </summary>
        public void InstalledSuccessfully()
        {
            this._analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.NONE,
                kInstalledSuccessfully, true);

            _analyticsRouter.IxneviaAPIAuditingFunnelEvent(kInstalledSuccessfully);

            if (_analyticsRouter.Offline)
            {
                return;
            }

            // The cast keeps the counter's numeric value and changes only its enum type, to the
            // one InsertStats takes.
            IxneviaAPI.Tracking.InsertStats((eIxneviaTracking)eCounterDefinitions.COUNTER_ID_OW_INSTALLED_SUCCESSFULLY);
        }

        public void FailedToOpenThankyouPage(string taggedBrowserName)
        {
            // This counter is inserted with no Offline check, and the browser name is passed along
            // with it.
            IxneviaAPI.Tracking.InsertStats((eIxneviaTracking)eCounterDefinitions.COUNTER_ID_OW_INSTALLER_UNABLE_TO_OPEN_THANKYOU_PAGE, taggedBrowserName);
        }

        public void OpenThankyouPage(Dictionary<string, string> extraInfo = null)
        {
            // extraInfo may be null and is passed through unchanged. InstallClicked and the Cmp
            // events below do the same with null or the caller's dictionary.
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eInstallerThankyouPageLoadedEvent,
                extraInfo);
        }

        public void InstallClicked(Dictionary<string, string> extraInfo = null)
        {
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalyticsInstallerInstallClicked,
                extraInfo);
        }

        public void ManageCmpClicked()
        {
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.ManageCmpClick_InstallSummeryWindowEvent, null);
        }

        public void ManageCmpViewed()
        {
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.ManageCmpViewed_InstallSummeryWindowEvent, null);
        }

        public void CmpDefaultChanged()
        {
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.CmpDefult_InstallSummeryWindowEvent, null);
        }

        public void CmpAcceptInstallClick(Dictionary<string, string> parameters)
        {
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.CmpAcceptInstallClick_PurposeManagement, parameters);
        }

        public void CmpPurposesManagement(Dictionary<string, string> parameters)
        {
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.CmpPurposesManagement_PurposeManagement, parameters);
        }

        public void ErrorMessageLinkClick(string linkName, string linkAddress)
        {
            // Null link parts become empty strings before the common params are added.
            Dictionary<string, string> extraInfo = new Dictionary<string, string>()
            {
                {"link_name", linkName??""},
                {"link_address", linkAddress??""}
            };
            AddCommonParams(extraInfo);
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.ErrorMessageLinkClick_InstallerErrorEvent, extraInfo);
        }

        public void ErrorMessage(GarleTro.Enums.eInstallerErrorCode errorCode, string curState = null, Dictionary<string, string> ext = null)
        {
            // A copy of ext is filled, so the caller's dictionary is left unchanged. The
            // initializer's Add throws ArgumentException if ext already has a "state" key, and a
            // null curState is sent as a null value.
            Dictionary<string, string> extraInfo = new Dictionary<string, string>(ext ?? new Dictionary<string, string>())
            {
                {"state", curState}
            };
            AddCommonParams(extraInfo);
            
            // The error code's numeric value is sent as a double; for example, DownloadFailed goes
            // out as 20010.
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eInstallerErrorEvent, (double)errorCode, extraInfo);
        }
        
        public void InstallerFinished(eInstallerFinishTypes FinishType, Dictionary<string, string> FinishTypeInfo)
        {
            // Every finish type is audited. The two cancel types also raise their own unique
            // event, and the other types raise nothing more.
            this._analyticsRouter.IxneviaAPIAuditFinishInstaller(FinishType, FinishTypeInfo);

            if (FinishType == eInstallerFinishTypes.CancelBeforDownload)
            {
                this._analyticsRouter.IxneviaAPIUniqueAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_Installer_CancelBeforStartDownload);
            }

            if (FinishType == eInstallerFinishTypes.CancelAfterStartDownload)
            {
                this._analyticsRouter.IxneviaAPIUniqueAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_Installer_CancelAfterStartDownload);
            }
        }

        /// <summary>
        /// Sends a GAnalytics event only, as do the three download methods below; none of them
        /// reach the funnel.
        /// </summary>
        public void InstallingSetup()
        {
            this._analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.NONE,
                kInstallingSetup,
                true);
        }

        public void DownloadingSetup(string setupUrl)
        {
            this._analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.NONE,
                kDownloadingSetup,
                setupUrl,
                true);
        }

        public void DownloadingGameList(string gameListGzipUrl)
        {
            this._analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.NONE,
                kDownloadingGameList,
                gameListGzipUrl,
                true);
        }

        public void DownloadingBundledApps()
        {
            this._analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.NONE,
                kDownloadingBundledApps,
                true);
        }

        public void InstallerExitCode(string info)
        {
            // The info text is passed under the exit-code category.
            this._analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.OVERWOLF_INSTALLER_EXIT_CODE,
                kInstallerExitCode,
                info,
                true);
        }

        public void BundledAppsDownloadFailed(string uid = null)
        {
            // When offline, neither the counter nor the event is sent.
            if (_analyticsRouter.Offline)
            {
                return;
            }

            IxneviaAPI.Tracking.InsertStats((eIxneviaTracking)eCounterDefinitions.COUNTER_ID_GET_BUNDLED_APPS_DATA_FAILD);
            Dictionary<string, string> extraInfo = null;
            // uid is added only when it is non-empty, so otherwise the event has null extras;
            // GetNonNull changes nothing here.
            if (!string.IsNullOrEmpty(uid))
            {
                extraInfo = new Dictionary<string, string>()
                {
                    {"uid", StringUtils.GetNonNull(uid)}
                };
            }
            _analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_InstallerGAFailedToDownloadBundledApps, extraInfo);
        }

        public void GameListDownloadFailed()
        {
            if (_analyticsRouter.Offline)
            {
                return;
            }

            IxneviaAPI.Tracking.InsertStats((eIxneviaTracking)eCounterDefinitions.COUNTER_ID_GET_GAMELIST_DATA_FAILD);
            // The enum member's name, from ToString, is passed under the exit category, after the
            // counter is inserted.
            _analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.OVERWOLF_INSTALLER_ANALYTICS_EXIT,
                eIxneviaAnalytics.eIxneviaAnalytics_InstallerGAFailedToDownloadGameList.ToString(), true);
        }

        public void SendSetupDownloadBandwidth(string setupUrl, int totalBytes)
        {
            _analyticsRouter.SendSetupDownloadBandwidthGAnalyticsEvent(setupUrl, totalBytes);
        }

        public void SendSetupDownloadAverage(string setupUrl, double averageDownloadRate)
        {
            _analyticsRouter.SendSetupDownloadAverageGAnalyticsEvent(setupUrl, averageDownloadRate);
        }

        public void UsingPreviouslyDownloadedSetup(string setupSavedLocation)
        {
            this._analyticsRouter.GAnalyticsAuditingEvent(eEventCategories.NONE,
                kUsingPrevSetup,
                setupSavedLocation,
                true);
        }

        public void SendURLParams(URLParams urlParams, Dictionary<string, string> extra = null)
        {
            // Returns without sending for null params or when IsEmpty(false) reports them empty.
            if (urlParams == null || urlParams.IsEmpty(false))
            {
                return;
            }

            // A dictionary passed in is filled in place, so the caller sees the added keys. Add
            // throws ArgumentException if it already holds one of them, such as source.
            if (extra == null)
                extra = new Dictionary<string, string>();

            // Null URL fields are sent as empty strings.
            extra.Add("source", urlParams.Source.GetNonNull());
            extra.Add("medium", urlParams.Medium.GetNonNull());
            extra.Add("campaign", urlParams.Campaign.GetNonNull());
            extra.Add("term", urlParams.Term.GetNonNull());
            extra.Add("content", urlParams.Content.GetNonNull());
            extra.Add("referrer", urlParams.Referrer.GetNonNull());
            AddCommonParams(extra);
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eInstallerURLParams, extra);
        }

        public void ContentRecommendation(int option, string action, string extensionId, string expName = null, string variant = null, Dictionary<string, string> extraParma = null)
        {
            if (extraParma == null)
                extraParma = new Dictionary<string, string>();

            // Adds to the caller's dictionary in place; a key that is already present, such as
            // action or sel_app, makes Add throw.
            extraParma.Add("action", action.GetNonNull());
            AddCommonParams(extraParma);
            extraParma.Add("cri_app", extensionId.GetNonNull());
            // The experiment fields are sent only when both name and variant are given; if only
            // one is given, it is dropped.
            if (expName != null && variant != null)
            {
                extraParma.Add("experiment_name", expName);
                extraParma.Add("variant", variant);
            }
            // option is passed in the numeric argument, the same place ErrorMessage uses for its
            // error code.
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_InstallerContentRecommendationClicked, option, extraParma);
        }

        public void ContentRecommendationImpression(string CRIextensionId, string installedExtensionId, int gameId, string expName = null, string variant = null, Dictionary<string, string> extraParma = null)
        {
            if (extraParma == null)
                extraParma = new Dictionary<string, string>();

            // A positive gameId marks a game trigger: gameId 5 sends game_trigger "True" and
            // game_id "5", while 0 sends "False" and "0".
            bool isGameTrigger = gameId > 0;
            extraParma.Add("host_app", installedExtensionId.GetNonNull());
            extraParma.Add("rec_app", CRIextensionId.GetNonNull());
            // bool.ToString gives "True" or "False", not the lower-case text that
            // Net45InstalledSuccessfully sends.
            extraParma.Add("game_trigger", isGameTrigger.ToString().GetNonNull());
            extraParma.Add("game_id", gameId.ToString().GetNonNull());
            if (expName != null && variant != null)
            {
                extraParma.Add("experiment_name", expName);
                extraParma.Add("variant", variant);
            }
            AddCommonParams(extraParma);
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_InstallerContentRecommendation, extraParma);
        }

        /// <summary>
        /// GetNonNull makes null ids go out as empty strings.
        /// </summary>
        public void ContentRecommendationAlreadyInstalled(string CRIextensionId, string installedExtensionId)
        {
            Dictionary<string, string> extraParma = new Dictionary<string, string>
            {
                {"host_app", installedExtensionId.GetNonNull()},
                {"rec_app", CRIextensionId.GetNonNull()}
            };
            AddCommonParams(extraParma);
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.IxneviaAnalytics_ContentRecommendationAlreadyInstalled, extraParma);
        }

        public void SendCRIAnalytic(eIxneviaAnalytics analytics, string recommendedAppId = "", Dictionary<string, string> extra = null)
        {
            // A null extra gets a new dictionary, while one passed in is changed in place and
            // throws if it already has rec_app. The default recommendedAppId "" sends an empty
            // rec_app.
            extra = extra ?? new Dictionary<string, string>();
            extra.Add("rec_app", recommendedAppId.GetNonNull());
            AddCommonParams(extra);
            this._analyticsRouter.IxneviaAPIAuditingEvent(analytics, extra);
        }

        public void SlowDownladDetected()
        {
            // The event carries only the common params.
            Dictionary<string, string> extraInfo = new Dictionary<string, string>();
            AddCommonParams(extraInfo);
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_SlowDownladDetected, extraInfo);
        }

        public void DotNetMissing(bool silent)
        {
            if (_analyticsRouter.Offline)
            {
                return;
            }

            // silent selects the separate silent event id; both variants carry DotNetVersion.
            var eventType = silent ? eIxneviaAnalytics.eIxneviaAnalytics_DotNetMissingSilent : eIxneviaAnalytics.eIxneviaAnalytics_DotNetMissing;
            this._analyticsRouter.IxneviaAPIAuditingEvent(eventType,
            new Dictionary<string, string>()
            {
                { "DotNetVersion", kRequiredDotNetVersion }
            });
        }

        public void Net45UserDeclined()
        {
            if (_analyticsRouter.Offline)
            {
                return;
            }

            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_InstallerNet45UserDeclined,
            new Dictionary<string, string>()
            {
                { "DotNetVersion", kRequiredDotNetVersion }
            });
        }


        public void DotNetInstallFailed(string reason)
        {
            if (_analyticsRouter.Offline)
            {
                return;
            }

            // A null reason is sent as a null value.
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_DotNetInstallFailed,
            new Dictionary<string, string>()
            {
                { "Reason", reason },
                { "DotNetVersion", kRequiredDotNetVersion }
            });
        }

        public void Net45InstalledSuccessfully(bool restartNeeded)
        {
            if (_analyticsRouter.Offline)
            {
                return;
            }
            
            // Written out in lower case rather than with bool.ToString.
            string strRestartNeeded = restartNeeded ? "true" : "false";
            this._analyticsRouter.IxneviaAPIAuditingEvent(eIxneviaAnalytics.eIxneviaAnalytics_InstallerNet45InstalledSuccessfully,
                new Dictionary<string, string>()
                {
                    {"RestartNeeded", strRestartNeeded},
                    { "DotNetVersion", kRequiredDotNetVersion }
                });
        }

        private void AddCommonParams(Dictionary<string, string> extraParam)
        {
            // With no selected app, kAppstoreUid is sent as sel_app, and sel_app_channel is added
            // as "" when no channel is set.
            string selectedApp = this.CommonParams.SelectedApp ?? kAppstoreUid;
            // Add throws if the dictionary already holds sel_app, so each dictionary can pass
            // through here only once.
            extraParam.Add("sel_app", selectedApp.GetNonNull());

            string selectedChannel = this.CommonParams.SelectedAppChannel;
            if (selectedApp != null)
            {
                extraParam.Add("sel_app_channel", selectedChannel.GetNonNull());
            }
        }
    }
}
