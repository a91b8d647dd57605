/*
 * Gives a COM script host read-only facts about the installer run. The constructor pulls the
 * command-line options from the delegate once, makes sure they carry tagging data, and stores a
 * snapshot of the target directory, the installed flag and the OS architecture. Other properties
 * either read the cached options or call the delegate on every access. Two members return JSON
 * text built from the options.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Linq;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using Utils = IxneVia.Client.CommonUtils.Utils;
using GarleTro.CommandLine;
using GarleTro.Tagging;
using GarleTro.WebApp.API.Delegates;

namespace GarleTro.WebApp.API
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class ScriptingObjectInformation
	{
		private const int					kDefaultPartnerId = 0;

		public ScriptingObjectInformation(	IScriptingObjectInformationDelegate	i_Delegate)
		{
			_delegate = i_Delegate;	
			_options = _delegate.GetOptions();
			// Putting an empty TaggingData in place of a missing one lets the tagged-data getters
			// below dereference it without null checks. This writes into the options object the
			// delegate returned.
			if (_options.TaggedData == null)
			{
				_options.TaggedData = new TaggingData();
			}

			InstallationTargetDirectory = _delegate.GetInstallationTargetDirectory();
			AlreadyInstalled = _delegate.IsAlreadyInstalled();
			try
			{
				OSArchitecture = OSInfoHelper.getOSArchitecture();
			}
			catch (Exception)
			{
				// If reading the architecture fails, script sees -1 and construction still
				// completes.
				OSArchitecture = -1;
			}
		}
		
		public string		InstallationTargetDirectory		{get; private set;}
		public bool			AlreadyInstalled				{get; private set;}
		public bool			IsOSInsiderVersion				{ get { return _delegate.IsInsiderOSVersion(); } }
		public bool			IsOSVersionSupported				{ get { return _delegate.IsOSVersionSupported(); } }

		public string		ShouldUseCustomProgress         { get { return _options.UseCustomProgress; } }
		/// <summary>
		/// The nullable tagged partner id is unwrapped, and kDefaultPartnerId (0) is returned when
		/// nothing was tagged.
		/// </summary>
		public int			PartnerId						{ get { if (_options.TaggedData.PartnerId != null) { return (int)_options.TaggedData.PartnerId; } return kDefaultPartnerId; } }
		public string		Channel		                    { get { return _options.TaggedData.Channel; } }
		public string		Language						{ get
			{
				// get the language used by the installer
				if (string.IsNullOrEmpty(_options.TaggedData.Language))
				{
					// With no tagged language, the value comes from the current culture. The
					// lowercased full name is returned when FourLetterLangs lists it, and
					// otherwise the two-letter ISO code. For example, en-US gives en-us if listed,
					// else en. Any exception falls through to returning the empty tagged value.
					try
					{
						var languages = _options.FourLetterLangs;
						return languages.Contains(CultureInfo.CurrentCulture.Name.ToLower())
							? CultureInfo.CurrentCulture.Name.ToLower()
							: CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
					}
					catch{}
				}
				return _options.TaggedData.Language;
			}}

		public bool			HasCustomPromoPages				{ get { return _options.HasCustomPromoPages; } }

		public int			PartnerCustomizationLevel		{ get { return _options.PartnerCustomizationLevel; } }
		public bool			NoAds		                    { get { return _options.TaggedData.NoAds; } }
		public bool			SelectedApp		                { get { return _options.TaggedData.SelectedApp; } }
		public string		ExtensionId		                { get { return _options.TaggedData.ExtensionId; } }
		public string		AppName							{ get { return _options.TaggedData.AppName; } }
		/// <summary>
		/// For ZenleNex runs this is the tagged app name, and otherwise a fixed literal.
		/// </summary>
		public string		ProductName						{ get { return _options.IsZenleNex ? _options.TaggedData.AppName : "Ixnevia"; } }
		public int			OSArchitecture					{ get; private set; }
		public string		StateTimes						{ get { return _delegate.GetStateTimes(); } }
		public string		ContentRecommendation			{ get { return _delegate.GetContentRecommendation(); } }
		public string		ContentRecommendations			{ get { return _delegate.GetContentRecommendations(); } }
		public bool			VideoEncoderSupport				{ get { return _delegate.VideoEncoderSupport(); } }
		public string		Experiements					{ get { return _delegate.GetExperiements(); } }
		public bool			IsZenleNex					{ get { return _options.IsZenleNex; } }
		public bool			IsCriOrigin						{ get { return _options.CriOriginExtensionId != null; } }

		/// <summary>
		/// This returns a JSON string typed as object. The install-app shortcut is offered unless a
		/// ZenleNex run disables it, and the app-menu shortcut is offered only for ZenleNex runs
		/// that enable it.
		/// </summary>
		public object		UIElementOptions				=>	Utils.JsonUtils.Serialize(new
		{
			isInstallAppInDesktopAvailable = _options.IsZenleNex ? !_options.DisableAppShortcut : true,
			isIxneviaIconInDesktopAvailable = !_options.DisableIxneviaShortcut,
			isChangeLocationAvailable = !_options.DisableChangeLocation,
			isOptedOutInstallAppInDesktop = !_options.AppShortcutOptIn,
			isAppMenuShortcutAvailable = _options.IsZenleNex && _options.EnableAppMenuShortcutUi,
		});

		public string GetOverrideFinishButtonTxt => _options.OverrideFinishBtnText;
		public string GetUrlForNotificationLink(string id)
		{
			try
			{
				// Any exception from the delegate is swallowed and reported to script as null.
				return _delegate.GetUrlForNotificationLink(id);
			}
			catch
			{
				return null;
			}
		}
		public object GetLinksUrls()
		{
			try
			{
				// Null option URLs fall back to built-in defaults, and a serialization failure
				// returns null.
				return Utils.JsonUtils.Serialize(new
				{
					eula = _options.EulaUrl ?? "https://legal.example/terms",
					privacy = _options.PrivacyUrl ?? "https://legal.example/privacy"
				});
			}
			catch
			{
				return null;
			}
		}

		private CommandLine.Options		_options;
		private IScriptingObjectInformationDelegate _delegate;
	}
}
