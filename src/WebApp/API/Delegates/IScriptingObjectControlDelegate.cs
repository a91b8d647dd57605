/*
 * Declares the operations the page calls to steer the installer. Most of them return bool, so the
 * page learns only whether each call succeeded. Parameters such as those of SetGlobalParameters
 * and Execute arrive as strings for the implementer to parse.
 */
using GarleTro.privacy;

namespace GarleTro.WebApp.API.Delegates
{
    // How the page's "control" host object drives the installation (ScriptingObjectControl).
    public interface IScriptingObjectControlDelegate
    {
        string SelectedLanguage { get; set; }

        string GetCurrentState();
        string GetInstallCriExtensions();
        bool SetInstallCriExtension(string extensionId, bool install);
        bool SetGlobalParameters(string parameters);
        bool Execute(string parameters);
        bool Reset();
        bool LaunchIxnevia();
        bool FinishInstall();
        bool UserConsentedToTerms();
        /// <summary>
        /// ac defaults to an empty string and disableAdOpt defaults to false when the page leaves
        /// them out.
        /// </summary>
        void SaveCmp(string cmp, string ac = "", bool disableAdOpt = false);
        PrivacySettings GetCmp();
        void UserAcceptedPrivacyPolicy();
        void AppDisplayFailed(string reason);
        void PrepareDirectDownload(bool useTaggedExtension);
        void InstallElectronCRI();
        bool DownloadHostBlocked();
    }
}
