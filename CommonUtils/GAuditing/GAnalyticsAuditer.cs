using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.Settings;

namespace IxneVia.Client.CommonUtils.GAuditing
{
    /// <summary>
    /// Sends events to Google Analytics (Measurement Protocol v1, POST to kCollectUrl) in the background.
    /// A failed send is logged, never thrown.
    /// </summary>
    public class GAnalyticsAuditer
    {
        private const string kCollectUrl = "https://www.google-analytics.com/collect";
        private const string kDefaultDataSource = "installer";

        private static readonly ILogger s_Logger = LogHelper.GetLogger();

        private readonly SettingsCommon m_Settings;
        private readonly string m_TrackingId;
        private readonly string m_ClientId;

        /// <param name="settings">its Basic.AnalyticsParameters, when set, is sent as the events' data source</param>
        /// <param name="trackingId">the Google Analytics property (tid)</param>
        /// <param name="clientId">the id of this machine/user (cid)</param>
        public GAnalyticsAuditer(SettingsCommon settings, string trackingId, string clientId)
        {
            m_Settings = settings;
            m_TrackingId = trackingId;
            m_ClientId = clientId;
        }

        /// <summary>
        /// Sends the event (category, action, label, value = durationInMinutes); the extra entries go as
        /// custom dimensions cd1, cd2, ... in their order.
        /// </summary>
        public void AuditEvent(string action, string label, int durationInMinutes, eEventCategories category,
            IDictionary<string, object> extra)
        {
            string dataSource = m_Settings?.Basic.AnalyticsParameters.Value;
            var fields = new List<string>
            {
                "v=1",
                "tid=" + Uri.EscapeDataString(m_TrackingId ?? string.Empty),
                "cid=" + Uri.EscapeDataString(m_ClientId ?? string.Empty),
                "t=event",
                "ds=" + Uri.EscapeDataString(string.IsNullOrEmpty(dataSource) ? kDefaultDataSource : dataSource),
                "ec=" + Uri.EscapeDataString(category.ToString()),
                "ea=" + Uri.EscapeDataString(action ?? string.Empty),
                "el=" + Uri.EscapeDataString(label ?? string.Empty),
                "ev=" + durationInMinutes
            };

            if (extra != null)
            {
                int index = 1;
                foreach (KeyValuePair<string, object> pair in extra)
                {
                    fields.Add("cd" + index + "=" + Uri.EscapeDataString(Convert.ToString(pair.Value) ?? string.Empty));
                    index++;
                }
            }

            string body = string.Join("&", fields.ToArray());
            ThreadPool.QueueUserWorkItem(_ => Send(body));
        }

        private static void Send(string body)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.UploadString(kCollectUrl, "POST", body);
                }
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Google Analytics event was not sent", ex);
            }
        }
    }
}
