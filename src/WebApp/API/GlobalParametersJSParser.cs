/*
 * Turns a JSON object string into GlobalParameters, reading each known key through GetParam and
 * logging every value. All input passes through ParseToJObject first. Failures are logged and
 * never thrown: empty or invalid JSON gives null from Parse and GetPropertyDictionary, while a
 * missing, JSON-null or unconvertible key gives the default for its type. GetPropertyDictionary
 * flattens the top-level properties into strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.StateMachine;

namespace GarleTro.WebApp.API
{
    public class GlobalParametersJSParser
    {
        private static ILogger _logger = LogHelper.GetLogger(false);

        /// <summary>
        /// These are the exact key names looked up in the JSON; renaming one stops that key from
        /// matching.
        /// </summary>
        public static readonly string kParamTargetDirectory = "targetDirectory";
        public static readonly string kParamCreateDesktopIcon = "createIxneviaDesktopIcon";
        public static readonly string kParamCreateAppDesktopIcon = "createAppDesktopIcon";
        public static readonly string kParamCreateAppStartMenuShortcut = "createAppStartMenuShortcut";
        public static readonly string kParamStartOnStartup = "startIxneviaOnStartup";
        public static readonly string kParamCleanPrev = "cleanPrevInstalledDataAndSettings";
        public static readonly string kLanguage = "language";

        /// <summary>
        /// Returns null rather than an empty GlobalParameters when the input is null, empty or not
        /// a JSON object.
        /// </summary>
        public static GlobalParameters Parse(string parameters)
        {
            GlobalParameters res = new GlobalParameters();

            _logger.LogInfo("Parsing GlobalParameters...");

            try
            {
                var obj = ParseToJObject(parameters);
                // ParseToJObject has already logged why parsing failed.
                if (obj == null)
                {
                    return null;
                }

                res.TargetDirectory = GetParam<string>(kParamTargetDirectory, obj);
                _logger.LogInfo("TargetDirectory = " + res.TargetDirectory);

                // Missing bool keys become false through default(bool).
                res.CreateIxneviaDesktopIcon = GetParam<bool>(kParamCreateDesktopIcon, obj);
                _logger.LogInfo("CreateIxneviaDesktopIcon = " + res.CreateIxneviaDesktopIcon);

                res.CreateAppDesktopIcon = GetParam<bool>(kParamCreateAppDesktopIcon, obj);
                _logger.LogInfo("CreateAppDesktopIcon = " + res.CreateAppDesktopIcon);
                
                // This key is read as bool? so that a missing key gives null, and ?? turns that
                // into true. Example: for {"targetDirectory":"x"} this option is true while
                // CreateAppDesktopIcon is false.
                res.CreateAppStartMenuShortcut = GetParam<bool?>(kParamCreateAppStartMenuShortcut, obj) ?? true;
                _logger.LogInfo("CreateAppStartMenuShortcut = " + res.CreateAppStartMenuShortcut);
                
                res.StartIxneviaOnStartup = GetParam<bool>(kParamStartOnStartup, obj);
                _logger.LogInfo("StartIxneviaOnStartup = " + res.StartIxneviaOnStartup);

                res.CleanPreviouslyInstalledDataAndSettings = GetParam<bool>(kParamCleanPrev, obj);
                _logger.LogInfo("CleanPreviouslyInstalledDataAndSettings = " + res.CleanPreviouslyInstalledDataAndSettings);

                // A missing language gives null.
                res.Language = GetParam<string>(kLanguage, obj);
                _logger.LogInfo("Language = " + res.Language);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to parse global parameters", ex);
                return null;
            }

            return res;
        }

        /// <summary>
        /// Parses the whole string on every call, so reading several keys this way repeats the
        /// parsing.
        /// </summary>
        public static T GetParam<T>(string paraName, string parameters)
        {
            JObject jObj = ParseToJObject(parameters);
            return GetParam<T>(paraName, jObj);
        }

        public static T GetParam<T>(string paraName, JObject parameters)
        {
            try
            {
                // A null object, as from a failed parse, gives default(T).
                if (parameters is null)
                {
                    return default;
                }

                JToken jToken = parameters[paraName];
                // An absent key (the indexer returns null) and an explicit JSON null are treated
                // the same and give default(T).
                if (jToken is null || jToken.Type == JTokenType.Null)
                {
                    return default;
                }

                // A value that can't convert to T throws; the catch below logs the key and returns
                // default(T).
                return jToken.ToObject<T>();
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to parse global parameter: " + paraName, ex);
                return default;
            }
        }

        /// <summary>
        /// Maps each top-level property to a string. JSON null becomes the text "null", plain
        /// values use their string form, and nested objects or arrays become their JSON text.
        /// Example: {"a":1,"b":null} gives a:"1" and b:"null".
        /// </summary>
        public static Dictionary<string, string> GetPropertyDictionary(string parameters)
        {
            try
            {
                JObject jObj = ParseToJObject(parameters);
                if (jObj == null)
                {
                    return null;
                }

                return jObj.Properties().ToDictionary(
                    p => p.Name,
                    p => p.Value.Type == JTokenType.Null ? "null" : p.Value.ToString()
                );
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to get property dictionary", ex);
                return null;
            }
        }

        /// <summary>
        /// Null or empty input gives null without logging. Bad JSON is logged together with the
        /// full input string.
        /// </summary>
        private static JObject ParseToJObject(string parameters)
        {
            if (string.IsNullOrEmpty(parameters))
            {
                return null;
            }
            
            try
            {
                // JObject.Parse throws when the top level is not an object, so an input such as
                // [1] is also treated as invalid.
                return JObject.Parse(parameters);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to parse JSON parameters: [" + parameters + "]", ex);
                return null;
            }
        }
    }
}
