/*
 * COM-visible object whose public methods the hosted page script calls to report user actions.
 * Each method passes its event and arguments unchanged to the analytics delegate.
 * ContentRecommendationImpression also notifies the installer when one was supplied.
 */
using System.Runtime.InteropServices;
using GarleTro.WebApp.API.Delegates;


namespace GarleTro.WebApp.API
{
    /// <summary>
    /// AutoDual with ComVisible exposes these public methods over COM, so renaming one changes what
    /// the script must call.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual),
    ComVisible(true)]
    public class ScriptingObjectAnalytics
    {
        /// <summary>
        /// Required: every method calls it without a null check, so a null delegate throws on the
        /// first call.
        /// </summary>
        private IScriptingObjectAnalyticsDelegate _delegate;
        private IIxneviaInstaller installer;


        /// <summary>
        /// installer may be omitted, and then only the installer notification on impressions is
        /// skipped.
        /// </summary>
        public ScriptingObjectAnalytics(IScriptingObjectAnalyticsDelegate i_Delegate, IIxneviaInstaller installer = null)
        {
            _delegate = i_Delegate;
            this.installer = installer;
        }

        #region Analytics Delegate Methods

        public void SettingsClicked()
        {
            _delegate.SettingsClicked();
        }

        /// <summary>
        /// extraInfo is forwarded as given, with no parsing here.
        /// </summary>
        public void NextClicked(string extraInfo)
        {
            _delegate.NextClicked(extraInfo);
        }

        public void LanguageChanged(string langCode)
        {
            _delegate.LanguageChanged(langCode);
        }

        public void UserDeclinedNet45()
        {
            _delegate.UserDeclinedNet45();
        }

        public void ExitClicked(string windowName)
        {
            _delegate.ExitClicked(windowName);
        }

        public void ExitApproved(string windowName)
        {
            _delegate.ExitApproved(windowName);
        }

        /// <summary>
        /// parameters is the raw string from the page and is passed on unparsed.
        /// </summary>
        public void InstallClicked(string parameters)
        {
            _delegate.InstallClicked(parameters);
        }

        public void ErrorHelpClicked(string helpType)
        {
            _delegate.ErrorHelpClicked(helpType);
        }

        public void UserOn32BitOSArchitecture()
        {
            _delegate.UserOn32BitOSArchitecture();
        }

        public void OSInsiderUnsupported()
        {
            _delegate.OSInsiderUnsupported();
        }

        public void OSVersionUnsupported()
        {
            _delegate.OSVersionUnsupported();
        }

        public void ManageCmpClicked()
        {
            _delegate.ManageCmpClicked();
        }

        public void ManageCmpViewed()
        {
            _delegate.ManageCmpViewed();
        }

        public void CmpDefaultChanged()
        {
            _delegate.CmpDefaultChanged();
        }

        public void CmpAcceptInstallClick(string parameters)
        {
            _delegate.CmpAcceptInstallClick(parameters);
        }

        public void CmpPurposesManagement(string parameters)
        {
             _delegate.CmpPurposesManagement(parameters);
        }

        /// <summary>
        /// The arguments are forwarded in the same order without validation.
        /// </summary>
        public void ContentRecommendation(int option, string action, string extensionId, string expName, string variant, string extraParameters)
        {
            _delegate.ContentRecommendation(option, action, extensionId, expName, variant, extraParameters);
        }

        public void ContentRecommendationImpression(string CRIextensionId, string installedExtensionId, int gameId, string expName, string variant, string extraParameters)
        {
            _delegate.ContentRecommendationImpression(CRIextensionId, installedExtensionId, gameId, expName, variant, extraParameters);
            // Runs after the delegate call and is skipped when no installer was given.
            this.installer?.OnContentRecommendationImpression();
        }
        
        #endregion
    }
}
