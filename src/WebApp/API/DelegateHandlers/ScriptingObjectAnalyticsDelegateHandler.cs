/*
 * Turns installer UI events, which arrive as plain strings and JSON text, into calls on
 * IxneviaInstallerAnalytics. Each call either forwards its arguments unchanged or first builds a
 * string dictionary from them. The constructor first attaches common parameters, the selected app
 * and channel, to the analytics object, so every later event carries them. Events that parse JSON
 * log their parse failures through a shared static logger and do not throw to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;
using GarleTro.StateMachine;
using GarleTro.WebApp.API.Delegates;

namespace GarleTro.WebApp.API.DelegateHandlers
{
	public class ScriptingObjectAnalyticsDelegateHandler : IScriptingObjectAnalyticsDelegate
	{
		/// <summary>
		/// Both fields must be assigned before SetCommonParams runs, because it reads _information
		/// and writes to _analytics.
		/// </summary>
		public ScriptingObjectAnalyticsDelegateHandler(IxneviaInstallerAnalytics analytics, IScriptingObjectInformationDelegate information)
		{
			_analytics = analytics;
			_information = information;
			SetCommonParams();
		}

		public void SettingsClicked() => _analytics.SettingsClicked();
		public void NextClicked(string extraInfo) => _analytics.NextClicked(extraInfo);
		public void LanguageChanged(string langCode) => _analytics.LanguageChanged(langCode);
		public void UserDeclinedNet45() => _analytics.Net45UserDeclined();
		public void ErrorHelpClicked(string helpType) => _analytics.ErrorHelpClicked(helpType);
		public void ExitClicked(string windowName) => _analytics.ExitClicked(windowName);
		public void ExitApproved(string windowName) => _analytics.ExitApproved(windowName);

		public void InstallClicked(string parameters)
		{
			// When Parse returns null, the event is still sent, with no parameter dictionary.
			var param = GlobalParametersJSParser.Parse(parameters);
			if (param == null)
			{
				_analytics.InstallClicked(null);
				return;
			}

			// Boolean options are sent as "1" or "0", and the language passes through unchanged;
			// for example, a desktop icon with no clean-up gives "1" and "0" under those keys.
			var analyticsParams = new Dictionary<string, string>
			{
				{GlobalParametersJSParser.kParamCreateDesktopIcon, param.CreateIxneviaDesktopIcon ? "1" : "0"},
				{GlobalParametersJSParser.kParamCreateAppDesktopIcon, param.CreateAppDesktopIcon ? "1" : "0"},
				{GlobalParametersJSParser.kParamCleanPrev, param.CleanPreviouslyInstalledDataAndSettings ? "1" : "0"},
				{GlobalParametersJSParser.kLanguage, param.Language}
			};

			_analytics.InstallClicked(analyticsParams);
		}

		public void UserOn32BitOSArchitecture() => _analytics.ErrorMessage(eInstallerErrorCode.UserOn32BitOSArchitecture, null, null);

		public void OSInsiderUnsupported() => _analytics.OSInsiderUnsupported();

		public void OSVersionUnsupported() => _analytics.OSVersionUnsupported();

		public void ManageCmpClicked() => _analytics.ManageCmpClicked();

		public void ManageCmpViewed() => _analytics.ManageCmpViewed();

		public void CmpDefaultChanged() => _analytics.CmpDefaultChanged();

		public void CmpPurposesManagement(string parameters)
		{
			// Any exception from reading the parameters is logged, and then no CMP event is sent
			// for this call.
			try
			{
				// Only this event sets page_source to "Installer"; CmpAcceptInstallClick starts
				// from an empty dictionary.
				var fields = new Dictionary<string, string>() { { "page_source", "Installer" } };
				AddCmpAnalyticFields(fields, parameters);
				_analytics.CmpPurposesManagement(fields);
			}
			catch (Exception ex)
			{
				_logger.LogErrorEx($"CmpPurposesManagement: Failed to parse parameters", ex);
			}
		}

		public void CmpAcceptInstallClick(string parameters)
		{
			try
			{
				var fields = new Dictionary<string, string>();
				AddCmpAnalyticFields(fields, parameters);
				_analytics.CmpAcceptInstallClick(fields);
			}
			catch (Exception ex)
			{
				_logger.LogErrorEx($"CmpAcceptInstallClick: Failed to parse parameters", ex);
			}
		}

		public void ContentRecommendation(int option, string action, string extensionId, string expName = null, string variant = null, string extraParameters = null)
		{
			// fields is null when extraParameters is null or is not a valid JSON object, and the
			// event is still sent in that case.
			AddExtraParamFields(extraParameters, out Dictionary<string, string> fields);
		    _analytics.ContentRecommendation(option, action, extensionId, expName, variant, fields);
		}

        public void ContentRecommendationImpression(string CRIextensionId, string installedExtensionId, int gameId, string expName = null, string variant = null, string extraParameters = null)
		{
		    AddExtraParamFields(extraParameters, out Dictionary<string, string> fields);
		    _analytics.ContentRecommendationImpression(CRIextensionId, installedExtensionId, gameId, expName, variant, fields);
		}

        private void AddCmpAnalyticFields(Dictionary<string, string> fields, string parameters)
        {
            // The three keys are added with Add, so the dictionary must not already hold them.
            // vendor_list_version is read as an int and then sent as its decimal text.
            fields?.Add("consent_type", GlobalParametersJSParser.GetParam<string>("consent_type", parameters));
            fields?.Add("legitimate_interest_type", GlobalParametersJSParser.GetParam<string>("legitimate_interest_type", parameters));
            fields?.Add("vendor_list_version", GlobalParametersJSParser.GetParam<int>("vendor_list_version", parameters).ToString());
        }

        /// <summary>
        /// JSON null values become empty strings. Other values use JToken.ToString, so a nested
        /// object or array is sent as JSON text. A JSON string is sent without quotes.
        /// </summary>
        private void AddExtraParamFields(string parameters, out Dictionary<string, string> fields)
        {
            fields = null;
            if (parameters != null)
            {
                try
                {
                    JObject parameterDict = JObject.Parse(parameters);

                    fields = parameterDict.Properties().ToDictionary(p => p.Name,
                        p => p.Value.Type == JTokenType.Null ? string.Empty : p.Value.ToString());
                }
                catch (Exception ex)
                {
                    _logger.LogErrorEx(
                        $"AddExtraParamFields: Failed to parse parameters [{parameters}]",
                        ex);
                }
            }
        }

        private void SetCommonParams()
		{
			var commonParams = new AnalyticsCommonParams();
			// GetOptions is called outside the try block, so an exception here escapes the
			// constructor.
			var options = _information.GetOptions();
			// If reading TaggedData fails, the error is logged, and commonParams is still assigned
			// with whatever values were set before the failure.
			try
			{
				commonParams.SelectedApp = options.TaggedData.ExtensionId;
				// A null channel is sent as an empty string, while a null ExtensionId stays null.
				commonParams.SelectedAppChannel = options.TaggedData.AppChannel ?? string.Empty;
			}
			catch (Exception ex)
			{
				_logger.LogErrorEx("", ex);
			}

			_analytics.CommonParams = commonParams;
		}

		IxneviaInstallerAnalytics _analytics;

		IScriptingObjectInformationDelegate _information;
		/// <summary>
		/// Shared by every instance, and created once when the class is first used.
		/// </summary>
		static ILogger _logger = LogHelper.GetLogger(false);
	}
}
