/*
 * Answers the web app's read-only questions about the installer: options, install location and
 * status, OS checks, state times, content recommendations, experiments and help links. Each method
 * reads the options or installer captured in the constructor. The JSON getters return null rather
 * than the text "null", and most of them log exceptions and return null instead of throwing.
 */
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.IxneviaAPI.DTOs;
using GarleTro.Helpers;
using GarleTro.CommandLine;
using GarleTro.WebApp.API.Delegates;
using System;
using System.Linq;

namespace GarleTro.WebApp.API.DelegateHandlers
{
    public class ScriptingObjectInformationDelegateHandler : IScriptingObjectInformationDelegate
    {
        private readonly Options _options;
        private readonly IIxneviaInstaller _installer;
        private static ILogger _logger = LogHelper.GetLogger();

        public ScriptingObjectInformationDelegateHandler(IIxneviaInstaller installer)
        {
            _options = installer.Options;
            _installer = installer;
        }

        public Options GetOptions()
        {
            return _options;
        }

        public string GetInstallationTargetDirectory()
        {
            string result = _installer.DefaultInstallLocation;
            _logger.LogInfo($"installation target directory given to the web app: '{result ?? "<null>"}' (already installed: {_installer.IsAlreadyInstalled})");
            return result;
        }

        public bool IsAlreadyInstalled()
        {
            return _installer.IsAlreadyInstalled;
        }

        /// <summary>
        /// AllowOSInsider takes precedence: when it is set, the OS is never reported as an insider
        /// build. Otherwise SimulateOSInsider forces true, and only when neither is set is the real
        /// OS checked.
        /// </summary>
        public bool IsInsiderOSVersion()
        {
            if (_options.AllowOSInsider)
            {
                return false;
            }
            else if (_options.SimulateOSInsider)
            {
                return true;
            }
            else
            {
                return OSInfoHelper.IsWindows10Insider();
            }
        }

        public bool IsOSVersionSupported()
        {
            return OSInfoHelper.IsWindows10OrGreater();
        }

        public string GetStateTimes()
        {
            try
            {
                string result = JsonConvert.SerializeObject(_installer.StateTimes);
                // A null StateTimes serializes to the literal "null", which is returned to the
                // page as a real null.
                if (string.Compare(result, "null") == 0) return null;
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to parse StateTimes", ex);
                return null;
            }
        }

        public string GetContentRecommendation()
        {
            try
            {
                // Only the first recommendation is serialized. A missing installer, a null list or
                // an empty list returns null.
                ContentRecommendation val = _installer?.ContentRecommendations?.FirstOrDefault();
                if (val == null) return null;

                return SerializeObject(val);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to parse ContentRecommendation", ex);
                return null;
            }
        }

        public string GetContentRecommendations()
        {
            try
            {
                var val = _installer.ContentRecommendations;
                // An empty or null collection gives null rather than "[]".
                return val!= null && val.Count()>0 ? SerializeObject(val) : null;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to parse ContentRecommendation", ex);
                return null;
            }
        }

        public bool VideoEncoderSupport()
        {
            return _installer.VideoEncoderSupport;
        }

        public string GetExperiements()
        {
            try
            {
                string result = JsonConvert.SerializeObject(_installer.GlobalParamters.Experiments);
                if (string.Compare(result, "null") == 0) return null;
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to parse Experiments", ex);
                return null;
            }
        }

        /// <summary>
        /// Maps a link id to a URL and returns null for unknown ids. The direct-download link
        /// exists only in the ZenleNex flow.
        /// </summary>
        public string GetUrlForNotificationLink(string id)
        {
            switch (id)
            {
                case "direct_download_url":
                    return _installer.Options.IsZenleNex? _installer.Options.ZenleNexUrl : null;
                case "troubleshoot_url":
                    string troubleshootLink = _installer.Options.TroubleshootUrl;
                    // A configured troubleshoot URL is always used. Outside the ZenleNex flow the
                    // configured value is returned even when it is empty. Only ZenleNex with no
                    // configured URL falls back to the fixed support article.
                    if (!string.IsNullOrEmpty(troubleshootLink) || !_installer.Options.IsZenleNex) return troubleshootLink;

                    if (_installer.Options.IsZenleNex)
                        return "https://support.example/en/support/solutions/articles/electron-installer-troubleshooting";
                    else
                        return _installer.Options.TroubleshootUrl;
                case "discord_url":
                    return _installer.Options.DiscordUrl;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Serializes with IgnoreJsonPropertyResolver and indented formatting. This output differs
        /// from the plain JsonConvert calls used for state times and experiments.
        /// </summary>
        private static string SerializeObject(object value)
        {
            if (value == null) return null;

            var serializeSettings = new JsonSerializerSettings
            {
                ContractResolver = new IgnoreJsonPropertyResolver(),
                Formatting = Formatting.Indented
            };

            string result = JsonConvert.SerializeObject(value, serializeSettings);
            if (string.Compare(result, "null") == 0) return null;
            return result;
        }
    }
}
