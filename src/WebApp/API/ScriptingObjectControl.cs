/*
 * Exposes installer actions to a COM script host. Every public member forwards straight to the
 * delegate passed to the constructor, so all behaviour, validation and return values come from
 * that delegate. ComVisible with an AutoDual class interface lets script call these members by
 * name, and each call reaches the delegate synchronously.
 */
using System.Runtime.InteropServices;
using GarleTro.WebApp.API.Delegates;
using GarleTro.privacy;

namespace GarleTro.WebApp.API
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class ScriptingObjectControl
	{
		/// <summary>
		/// The delegate is stored as given, with no null check, so a null delegate makes every
		/// member throw on first use.
		/// </summary>
		public ScriptingObjectControl(IScriptingObjectControlDelegate i_Delegate)
		{
			_delegate = i_Delegate;
		}

		/// <summary>
		/// This is read through the delegate on each access, so script sees the delegate's state at
		/// the moment of the read.
		/// </summary>
		public string		CurrentState => _delegate.GetCurrentState();

		public string		SelectedLanguage	{ get => _delegate.SelectedLanguage;
			set => _delegate.SelectedLanguage = value; }

		public string		GetInstallCriExtensions() => _delegate.GetInstallCriExtensions();
		public bool			SetInstallCriExtension(string extensionId, bool install) => _delegate.SetInstallCriExtension(extensionId, install);
		public bool			SetGlobalParameters(string parameters) => _delegate.SetGlobalParameters(parameters);
		public bool			Execute(string parameters) => _delegate.Execute(parameters);
		public bool			Reset() => _delegate.Reset();
		public bool			LaunchIxnevia() => _delegate.LaunchIxnevia();

		public bool			FinishInstall() => _delegate.FinishInstall();

		public bool			UserConsentedToTerms() => _delegate.UserConsentedToTerms();

		public void			SaveCmp(string cmp, string ac, bool disableAdOpt = false) => _delegate.SaveCmp(cmp, ac, disableAdOpt);

		public PrivacySettings GetCmp() =>  _delegate.GetCmp();

		public void UserAcceptedPrivacyPolicy() => _delegate.UserAcceptedPrivacyPolicy();

		public void AppDisplayFailed(string reason) => _delegate.AppDisplayFailed(reason);

		public void			PrepareDirectDownload(bool useTaggedExtension) => _delegate.PrepareDirectDownload(useTaggedExtension);

		public void InstallElectronCRI() => _delegate.InstallElectronCRI();

		public bool			DownloadHostBlocked() => _delegate.DownloadHostBlocked();

		private IScriptingObjectControlDelegate 		_delegate;
	}
}
