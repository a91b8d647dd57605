/*
 * The Ixnevia API as this client calls it (plain HTTP/HTTPS, JSON bodies in UTF-8 with
 * Content-Type: application/json; any status other than 2xx is a failure).
 *
 * Base URL: kDefaultApiUrl (https://api.vendor.example), or the one handed to the constructor (the installer's -apiurl,
 * Options.APIUrlOverride). GetInstallInfo can name another base for one call. Trailing '/' are dropped.
 *
 * GET  {base}/installer/info?partnerId=&channel=&extensionId=&appChannel=&language=&installerVersion=&muid=
 *                           &phasing=&utm_source=&utm_medium=&utm_campaign=&utm_term=&utm_content=&referrer=
 *      (parameters without a value are left out)
 *      200 -> {
 *        "setupVersionInfo": { "version": "1.2.3", "url": "http://host/IxneviaSetup.7z",
 *                              "md5": "<hex MD5 of the IxneviaSetup.exe inside the 7z>", "sha1": "<hex SHA1 of it>",
 *                              "isDotNetSetup": false },
 *        "gameListUrl": "http://host/gamelist.gz",
 *        "bundledApps": { "<extensionId>": { "name": "...", "version": "...", "url": "http://host/<app package>" } },
 *        "contentRecommendations": [ { "extension_id": "...", "name": "...", "description": "...",
 *                                      "icon_url": "...", "experiment_name": "...", "variant": "..." } ],
 *        "stateTimes": { "<installer state name>": 12.5 },
 *        "experiments": { "<experiment name>": "<variant>" }
 *      }   (every field may be missing or null)
 *
 * POST {base}/counters  { "version": "...", "channel": "...", "partnerId": 0, "name": "<counter name>",
 *                         "extensionId": "...", "gameId": null, "value": 1.0, "extra": { "<key>": "<value>" } }
 *      sent by EnqueueAddCounter / AddCounterSync, and for the exceptions that loggers report
 *      (LogExceptionAsync: name = its counter name, extra = message, exception, info).
 *
 * POST {base}/tracking  { "id": 1, "name": "COUNTER_ID_OW_INSTALLED_SUCCESSFULLY", "info": "..." }
 *      sent by Tracking.InsertStats.
 *
 * Counters and tracking calls go out in order from one background queue; AddCounterSync(..., flushQueue: true)
 * first waits for that queue to empty, and so does the process's exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using IxneVia.Client.CommonUtils.IxneviaAPI;
using IxneVia.Client.CommonUtils.IxneviaAPI.DTOs;
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;
using IxneVia.Client.CommonUtils.Logging;
using Newtonsoft.Json;

namespace IxneVia.Client.API
{
    public class IxneviaAPI
    {
        private const string kDefaultApiUrl = "https://api.vendor.example";

        private const string kInstallInfoPath = "/installer/info";
        private const string kCountersPath = "/counters";
        private const string kTrackingPath = "/tracking";
        private const int kRequestTimeoutMs = 30000;
        private static readonly TimeSpan kFlushTimeout = TimeSpan.FromSeconds(30);

        private static readonly ILogger s_Logger = LogHelper.GetLogger();

        // One queue for the whole process: counters of every instance, tracking and logger reports.
        private static readonly Queue<KeyValuePair<string, object>> s_PendingPosts = new Queue<KeyValuePair<string, object>>();
        private static bool s_Sending;

        // Base URL of the latest instance, used by the static Tracking and by the loggers' reports.
        private static string s_CurrentBaseUrl = kDefaultApiUrl;

        static IxneviaAPI()
        {
            // A process that ends (Environment.Exit too) sends what is still queued first.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => FlushQueue();
        }

        /// <param name="apiUrlOverride">The base URL to use instead of the default one (null or empty: the default).</param>
        public IxneviaAPI(string apiUrlOverride = null)
        {
            BaseUrl = TrimBase(string.IsNullOrEmpty(apiUrlOverride) ? kDefaultApiUrl : apiUrlOverride);
            s_CurrentBaseUrl = BaseUrl;
        }

        private string BaseUrl { get; }

        /// <summary>The latest install info received (or failed) through GetInstallInfo.</summary>
        public InstallInfo InstallInfo { get; private set; }

        /// <summary>
        /// Asks {apiUrl or BaseUrl}/installer/info which setup to install. The answer also becomes
        /// <see cref="InstallInfo"/>. On failure the result's Result is Failure and InstallInfoException says
        /// why; with throwOnError the exception is thrown as well.
        /// </summary>
        public InstallInfo GetInstallInfo(int partnerId, string channel, string extensionId, string appChannel,
            string apiUrl, string language, string installerVersion, string muid, URLParams urlParams,
            int? overridePhasing, bool throwOnError)
        {
            var query = new List<string>();
            AddQuery(query, "partnerId", partnerId.ToString());
            AddQuery(query, "channel", channel);
            AddQuery(query, "extensionId", extensionId);
            AddQuery(query, "appChannel", appChannel);
            AddQuery(query, "language", language);
            AddQuery(query, "installerVersion", installerVersion);
            AddQuery(query, "muid", muid);
            AddQuery(query, "phasing", overridePhasing?.ToString());
            if (urlParams != null && !urlParams.IsEmpty(false))
            {
                query.Add(urlParams.ToQueryString());
            }

            string baseUrl = string.IsNullOrEmpty(apiUrl) ? BaseUrl : TrimBase(apiUrl);
            string url = baseUrl + kInstallInfoPath + "?" + string.Join("&", query.ToArray());

            InstallInfo installInfo;
            try
            {
                s_Logger.LogInfo("Requesting install info: " + url);
                installInfo = JsonConvert.DeserializeObject<InstallInfo>(Send("GET", url, null));
                installInfo.Result = eAPIResult.Success;
                s_Logger.LogInfo("Install info received, setup version " + installInfo.SetupVersionInfo?.Version);
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Install info request failed: " + url, ex);
                InstallInfo = new InstallInfo { Result = eAPIResult.Failure, InstallInfoException = ex };
                if (throwOnError)
                {
                    throw;
                }

                return InstallInfo;
            }

            InstallInfo = installInfo;
            return installInfo;
        }

        /// <summary>Queues the counter; it is POSTed to {BaseUrl}/counters in the background.</summary>
        public void EnqueueAddCounter(string version, string channel, int partnerId, string counterName,
            string extensionId, int? gameId, double value, IDictionary<string, string> extraData)
        {
            Enqueue(BaseUrl + kCountersPath,
                CounterBody(version, channel, partnerId, counterName, extensionId, gameId, value, extraData));
        }

        /// <summary>
        /// POSTs the counter to {BaseUrl}/counters and returns once it is sent (or failed, which is logged);
        /// with flushQueue the counters queued before it are sent first.
        /// </summary>
        public void AddCounterSync(string version, string channel, int partnerId, string counterName,
            string extensionId, int? gameId, double value, IDictionary<string, string> extraData, bool flushQueue)
        {
            if (flushQueue)
            {
                FlushQueue();
            }

            Post(BaseUrl + kCountersPath,
                CounterBody(version, channel, partnerId, counterName, extensionId, gameId, value, extraData));
        }

        public static class Tracking
        {
            /// <summary>Queues the statistic; it is POSTed to {base}/tracking in the background.</summary>
            public static void InsertStats(eIxneviaTracking tracking, string info = null)
            {
                Enqueue(s_CurrentBaseUrl + kTrackingPath, new { id = (int)tracking, name = tracking.ToString(), info });
            }
        }

        /// <summary>Queues an exception report of a logger as the counter counterName.</summary>
        internal static void EnqueueExceptionCounter(string version, string counterName, IDictionary<string, string> extraData)
        {
            Enqueue(s_CurrentBaseUrl + kCountersPath,
                CounterBody(version, string.Empty, 0, counterName, string.Empty, null, 1, extraData));
        }

        private static object CounterBody(string version, string channel, int partnerId, string counterName,
            string extensionId, int? gameId, double value, IDictionary<string, string> extraData)
        {
            return new
            {
                version,
                channel,
                partnerId,
                name = counterName,
                extensionId,
                gameId,
                value,
                extra = extraData
            };
        }

        private static void Enqueue(string url, object body)
        {
            lock (s_PendingPosts)
            {
                s_PendingPosts.Enqueue(new KeyValuePair<string, object>(url, body));
                if (!s_Sending)
                {
                    s_Sending = true;
                    ThreadPool.QueueUserWorkItem(_ => SendPending());
                }
            }
        }

        private static void SendPending()
        {
            while (true)
            {
                KeyValuePair<string, object> post;
                lock (s_PendingPosts)
                {
                    if (s_PendingPosts.Count == 0)
                    {
                        s_Sending = false;
                        Monitor.PulseAll(s_PendingPosts);
                        return;
                    }

                    post = s_PendingPosts.Dequeue();
                }

                Post(post.Key, post.Value);
            }
        }

        private static void FlushQueue()
        {
            lock (s_PendingPosts)
            {
                while (s_Sending)
                {
                    if (!Monitor.Wait(s_PendingPosts, kFlushTimeout))
                    {
                        s_Logger.LogWarning("Timed out waiting for the queued API calls to be sent");
                        return;
                    }
                }
            }
        }

        private static void Post(string url, object body)
        {
            try
            {
                Send("POST", url, JsonConvert.SerializeObject(body));
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("API call failed: POST " + url, ex);
            }
        }

        private static string Send(string method, string url, string jsonBody)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = kRequestTimeoutMs;
            if (jsonBody != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }

            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static void AddQuery(List<string> query, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                query.Add(name + "=" + Uri.EscapeDataString(value));
            }
        }

        private static string TrimBase(string url)
        {
            return url.TrimEnd('/');
        }
    }
}
