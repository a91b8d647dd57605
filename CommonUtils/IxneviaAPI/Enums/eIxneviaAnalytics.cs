/*
 * Enumerates the installer's analytics events. The member name itself is the counter name, so
 * renaming a member changes the counter the server receives, while reordering changes only the
 * numeric values.
 */
namespace IxneVia.Client.CommonUtils.IxneviaAPI.Enums
{
    /// <summary>
    /// Installer analytics events; each is sent to the API as a counter named after the member.
    /// </summary>
    public enum eIxneviaAnalytics
    {
        /// <summary>
        /// No values are assigned, so members get 0, 1, 2 and so on in declaration order:
        /// DownloadRate is 0 and ManageCmpViewed_InstallSummeryWindowEvent is 31. Inserting a
        /// member shifts every value after it.
        /// </summary>
        DownloadRate,
        eInstallerErrorEvent,
        eInstallerExitConfirmation,
        eInstallerOSInsiderUnsupportedEvent,
        eInstallerThankyouPageLoadedEvent,
        eInstallerURLParams,
        eIxneviaAnalyticsHelpClicked,
        eIxneviaAnalyticsInstallerInstallClicked,
        eIxneviaAnalytics_DotNetInstallFailed,
        eIxneviaAnalytics_DotNetMissing,
        eIxneviaAnalytics_DotNetMissingSilent,
        eIxneviaAnalytics_InstallSummeryWindowNextEvent,
        eIxneviaAnalytics_InstallerContentRecommendation,
        eIxneviaAnalytics_InstallerContentRecommendationClicked,
        eIxneviaAnalytics_InstallerExitClicked,
        eIxneviaAnalytics_InstallerGAFailedToDownloadBundledApps,
        eIxneviaAnalytics_InstallerGAFailedToDownloadGameList,
        eIxneviaAnalytics_InstallerLanguageChangedEvent,
        eIxneviaAnalytics_InstallerNet45InstalledSuccessfully,
        eIxneviaAnalytics_InstallerNet45UserDeclined,
        eIxneviaAnalytics_InstallerSettingsClickedEvent,
        eIxneviaAnalytics_Installer_CancelAfterStartDownload,
        eIxneviaAnalytics_Installer_CancelBeforStartDownload,
        eIxneviaAnalytics_Installer_webview2_Event,
        eIxneviaAnalytics_SlowDownladDetected,
        /// <summary>
        /// Members from here on carry no e prefix; the counter name is the member name as it
        /// stands, with a prefix or without one.
        /// </summary>
        CmpAcceptInstallClick_PurposeManagement,
        CmpDefult_InstallSummeryWindowEvent,
        CmpPurposesManagement_PurposeManagement,
        ErrorMessageLinkClick_InstallerErrorEvent,
        IxneviaAnalytics_ContentRecommendationAlreadyInstalled,
        ManageCmpClick_InstallSummeryWindowEvent,
        ManageCmpViewed_InstallSummeryWindowEvent,
    }
}
