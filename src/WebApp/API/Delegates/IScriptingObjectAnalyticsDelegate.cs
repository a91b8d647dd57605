/*
 * Declares one void callback for each analytics event the page reports. Most of them take the
 * page's raw strings, such as the parameters of a click or a window name, and none of them returns
 * anything to the page.
 */
namespace GarleTro.WebApp.API.Delegates
{
    // The analytics events the page reports through its "analytics" host object (ScriptingObjectAnalytics).
    public interface IScriptingObjectAnalyticsDelegate
    {
        void SettingsClicked();
        void NextClicked(string extraInfo);
        void LanguageChanged(string langCode);
        void UserDeclinedNet45();
        void ErrorHelpClicked(string helpType);
        void ExitClicked(string windowName);
        void ExitApproved(string windowName);
        void InstallClicked(string parameters);
        void UserOn32BitOSArchitecture();
        void OSInsiderUnsupported();
        void OSVersionUnsupported();
        void ManageCmpClicked();
        void ManageCmpViewed();
        void CmpDefaultChanged();
        void CmpAcceptInstallClick(string parameters);
        void CmpPurposesManagement(string parameters);
        /// <summary>
        /// The experiment name, variant and extra parameters default to null when the caller leaves
        /// them out. The option and action describe what the user did with the recommendation.
        /// </summary>
        void ContentRecommendation(int option, string action, string extensionId, string expName = null, string variant = null, string extraParameters = null);
        /// <summary>
        /// Logs that a recommendation was shown. It carries both the recommended extension and the
        /// one already installed, plus a numeric game id.
        /// </summary>
        void ContentRecommendationImpression(string CRIextensionId, string installedExtensionId, int gameId, string expName = null, string variant = null, string extraParameters = null);
    }
}
