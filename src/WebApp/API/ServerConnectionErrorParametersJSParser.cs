/*
 * Reads the "retry" flag from a JSON string into ServerConnectionErrorParameters, which is the
 * object StateInitializing.Execute expects for a retry. Empty input, a missing key, invalid JSON
 * or a value that won't convert all give null. Of these, only the exceptions are logged.
 */
using System;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.StateMachine;
using JObject = Newtonsoft.Json.Linq.JObject;
using JToken = Newtonsoft.Json.Linq.JToken;

namespace GarleTro.WebApp.API
{
    public class ServerConnectionErrorParametersJSParser
    {
        private static ILogger _logger = LogHelper.GetLogger(false);

        private const string kParamRetry = "retry";

        public static ServerConnectionErrorParameters Parse(string parameters)
        {
            ServerConnectionErrorParameters res = new ServerConnectionErrorParameters();
            try
            {
                if (string.IsNullOrEmpty(parameters))
                {
                    return null;
                }

                JToken jToken = JObject.Parse(parameters)[kParamRetry];
                // A missing key gives null rather than Retry=false, so the caller sees no
                // parameters at all.
                if (jToken is null)
                {
                    return null;
                }

                // A value that can't become a bool throws, and the catch below returns null.
                res.Retry = jToken.ToObject<bool>();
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
