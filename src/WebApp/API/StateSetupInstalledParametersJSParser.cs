/*
 * Reads the "runDotNetInstaller" flag from a JSON string into StateSetupInstalledParameters. Empty
 * input, a missing key, invalid JSON or a value that won't convert all give null rather than an
 * object. Only the exceptions are logged.
 */
using System;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.StateMachine;
using JObject = Newtonsoft.Json.Linq.JObject;
using JToken = Newtonsoft.Json.Linq.JToken;

namespace GarleTro.WebApp.API
{
    public class StateSetupInstalledParametersJSParser
    {
        private static ILogger _logger = LogHelper.GetLogger(false);

        private const string kParamRunDotNetInstaller = "runDotNetInstaller";

        public static StateSetupInstalledParameters Parse(string parameters)
        {
            StateSetupInstalledParameters res = new StateSetupInstalledParameters();
            try
            {
                if (string.IsNullOrEmpty(parameters))
                {
                    return null;
                }

                JToken jToken = JObject.Parse(parameters)[kParamRunDotNetInstaller];
                // A missing key gives null rather than RunDotNetInstaller=false.
                if (jToken is null)
                {
                    return null;
                }

                // A value that can't become a bool throws, and the catch below returns null.
                res.RunDotNetInstaller = jToken.ToObject<bool>();
                return res;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to parse state_installing parameters", ex);
                return null;
            }
        }
    }
}
