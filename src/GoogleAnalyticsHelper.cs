/*
 * Collects installer telemetry and sends it along two routes: counters handed to the API client,
 * and events passed to an auditer object that needs an analytics ID. Each send method does nothing
 * when Offline is set. A shared dictionary of default extra data holds the OS build, the
 * silent-install flag and any non-empty URL parameters, and each queued counter gets a fresh copy
 * of it, so AddInstallerDefaults must run before sending if those keys are wanted. The auditer
 * events can also be forwarded to the funnel counter path, which adds a mode prefix to the name.
 * Per-instance state limits the finish counter and the unique analytics to one send each.
 */
using System.Collections.Generic;
using GarleTro.Enums;
using System.Reflection;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils.GAuditing;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.IxneviaAPI;
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;
using IxneVia.Client.CommonUtils.IxneviaAPI.DTOs;
using IxneVia.Client.CommonUtils.Settings;
using UpdaterService;
using GarleTro.CommandLine;
using System.Net;
using System;
using IxneVia.Client.CommonUtils;

namespace GarleTro
{
    public class GoogleAnalyticsHelper
    {
        /// <summary>
        /// Holds the executing assembly's version as text, set once in the constructor; if
        /// extraction throws, it stays null and is passed on as null to every queued counter.
        /// </summary>
        private string _currentVersion;

        /// <summary>
        /// Set before the finish counter is sent, so at most one finish counter goes out per
        /// instance, even when that send throws.
        /// </summary>
        private bool m_DidSendFinishAnalytics;
        private string m_GoogleAnalyticsID;
        private GAnalyticsAuditer m_GAnalyticsAuditer;
        private bool m_SilentMode;
        /// <summary>
        /// Only the keys matter here; a key is present once its analytic has gone through the
        /// unique path.
        /// </summary>
        private Dictionary<eIxneviaAnalytics, bool> _uniquePerSessionEvents = new Dictionary<eIxneviaAnalytics, bool>();
        public IxneviaAPI IxneviaAPI { get; set; }
        public SettingsCommon SettingsCommon { get; set; }
        public int PartnerID { get; set; }
        public bool Offline { get; private set; }

        /// <summary>
        /// Copied into each queued counter at send time, so keys added later reach only later
        /// sends; the finish counter and the auditer events never receive these values.
        /// </summary>
        public Dictionary<string, string> DefaultExtraData { get; private set; } = new Dictionary<string, string>();

        private static readonly ILogger s_Logger = LogHelper.GetLogger(logToConsole: false);

        /// <summary>
        /// The ten-digit name argument is used only by the auditer and is not kept on this
        /// instance.
        /// </summary>
        public GoogleAnalyticsHelper(SettingsCommon i_SettingsCommon, string i_GoogleAnalyticsID, string i_TenDigitsSemiUniqueOW_Name,
            bool i_SilentMode, bool offline, IxneviaAPI api = null)
        {
            SettingsCommon = i_SettingsCommon;
            m_GoogleAnalyticsID = i_GoogleAnalyticsID;
            m_SilentMode = i_SilentMode;
            Offline = offline;
            IxneviaAPI = api;
            m_GAnalyticsAuditer = new GAnalyticsAuditer(i_SettingsCommon,
               i_GoogleAnalyticsID, i_TenDigitsSemiUniqueOW_Name);

            // Seeded here so the OS build is attached even if AddInstallerDefaults is never
            // called.
            DefaultExtraData["OSBuild"] = OSInfoHelper.GetOsVerByKernelDllStr();
            TryExtractingCurrentVersion();
        }

        /// <summary>
        /// Any exception is logged and swallowed, and keys written before the failure stay in the
        /// defaults.
        /// </summary>
        public void AddInstallerDefaults(Options options)
        {
            try
            {
                var added = new List<string>();

                AddSilentInstallIndication(options, added);
                AddUrlParams(options, added);

                s_Logger.LogInfo($"attaching to every analytic: {string.Join(", ", added.ToArray())}");
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("failed building the analytics defaults", ex);
            }
        }

        private void AddSilentInstallIndication(Options options, List<string> added)
        {
            // Null options or a null flag both give "false", so the silentInstall key is always
            // written.
            var value = options?.IsSilentInstallMode == true ? "true" : "false";
            DefaultExtraData["silentInstall"] = value;
            added.Add($"silentInstall={value}");
        }

        private void AddUrlParams(Options options, List<string> added)
        {
            var urlParams = options?.TaggedData?.UrlParams;
            // With no URL parameters, or when they report themselves empty, no URL keys are added.
            if (urlParams == null || urlParams.IsEmpty(false))
            {
                return;
            }

            AddIfNotEmpty("source", urlParams.Source, added);
            AddIfNotEmpty("medium", urlParams.Medium, added);
            AddIfNotEmpty("campaign", urlParams.Campaign, added);
            AddIfNotEmpty("term", urlParams.Term, added);
            AddIfNotEmpty("content", urlParams.Content, added);
            AddIfNotEmpty("referrer", urlParams.Referrer, added);
        }

        /// <summary>
        /// Overwrites any earlier value for the key; for example, source "abc" sets
        /// DefaultExtraData["source"] to "abc" and adds "source=abc" to the logged list.
        /// </summary>
        private void AddIfNotEmpty(string key, string value, List<string> added)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            DefaultExtraData[key] = value;
            added.Add($"{key}={value}");
        }

        private void TryExtractingCurrentVersion()
        {
            try
            {
                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                _currentVersion = currentVersion.ToString();

            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Failed extacting current version", ex);
            }
        }

        public void LogInfo(string i_LogLine)
        {
            s_Logger.LogInfo(i_LogLine);
        }

        /// <summary>
        /// handles a the logging of a catch
        /// </summary>
        public void CatchException(string i_Message, Exception ex)
        {
            s_Logger.HandleCatch(ex, i_Message);
        }

        #region tracking related - counters and google analytics api

        internal void IxneviaAPIAuditingFunnelEvent(string i_CounterName, Dictionary<string, string> extra = null)
        {
            if (Offline)
            {
                return;
            }

            // Adds the mode prefix and turns spaces into underscores before the name is logged and
            // queued.
            i_CounterName = fixCounterName(i_CounterName);

            // Caller values override defaults with the same key; for example, a default
            // silentInstall=false with extra silentInstall=true sends true.
            var combined = new Dictionary<string, string>(DefaultExtraData);
            if (extra != null)
            {
                foreach (var key in extra.Keys)
                {
                    combined[key] = extra[key];
                }
            }
        
            if(!string.IsNullOrEmpty(i_CounterName))
            {
                LogInfo(string.Format("Ixnevia setup - Auditing to Datacenter counter {0}", i_CounterName));
                // Queues a count of 1 tagged with the executing assembly's version and PartnerID.
                IxneviaAPI.EnqueueAddCounter(_currentVersion, "", PartnerID, i_CounterName, "", default(int?), 1, combined);
            }
        }

        internal void IxneviaAPIAuditingEvent(eIxneviaAnalytics i_Analytic, IDictionary<string, string> i_Extra)
        {
            if (Offline)
            {
                return;
            }

            // The counter name is the enum member's name, with no mode prefix, unlike the funnel
            // path.
            var name = i_Analytic.ToString();
            var combined = new Dictionary<string, string>(DefaultExtraData);
            if (i_Extra != null)
            {
                foreach (var key in i_Extra.Keys)
                {
                    combined[key] = i_Extra[key];
                }
            }
            LogInfo(string.Format("Ixnevia setup - Auditing to analyticsnew {0}", name));
            IxneviaAPI.EnqueueAddCounter(_currentVersion, "", PartnerID, name, "", default(int?), 1, combined);
        }

        /// <summary>
        /// Same as the overload above, but sends the caller's value instead of 1.
        /// </summary>
        internal void IxneviaAPIAuditingEvent(eIxneviaAnalytics i_Analytic, double value, IDictionary<string, string> i_Extra)
        {
            if (Offline)
            {
                return;
            }

            string name = i_Analytic.ToString();
            LogInfo("Ixnevia setup - Auditing to analyticsnew " + name);
            var combined = new Dictionary<string, string>(DefaultExtraData);
            if (i_Extra != null)
            {
                foreach (var key in i_Extra.Keys)
                {
                    combined[key] = i_Extra[key];
                }
            }
            IxneviaAPI.EnqueueAddCounter(_currentVersion, "", PartnerID, name, "", default(int?), value, combined);
        }

        internal void IxneviaAPIUniqueAuditingEvent(eIxneviaAnalytics i_Analytic, IDictionary<string, string> i_Extra = null)
        {
            if (Offline)
            {
                return;
            }

            // The analytic is marked before it is sent, so a send that throws still counts as done
            // for this instance.
            if (_uniquePerSessionEvents.ContainsKey(i_Analytic))
            {
                return;
            }

            _uniquePerSessionEvents[i_Analytic] = true;
            this.IxneviaAPIAuditingEvent(i_Analytic, i_Extra);
        }

        /// <summary>
        /// Silent mode wins over the settings value; for example, "Setup Started" in silent mode
        /// becomes "Silent_Setup_Started", and otherwise "Manual_Setup_Started" unless the
        /// analytics parameter matches the compared value. A null name throws on Replace.
        /// </summary>
        private string fixCounterName(string i_CounterName)
        {
            string prefix = "";
            if (m_SilentMode)
            {
                prefix = "Silent_";
            }
            else if (SettingsCommon.Basic.AnalyticsParameters.Value == "TeamSpeakClient")
            {
                prefix = "TeamSpeak_";
            }
            else
            {
                prefix = "Manual_";
            }

            return prefix + i_CounterName.Replace(' ', '_');
        }

        internal void IxneviaAPIAuditFinishInstaller(eInstallerFinishTypes i_FinishType, Dictionary<string, string> i_ExtraData)
        {
            if (Offline)
            {
                return;
            }

            if (m_DidSendFinishAnalytics)
            { 
                return;
            }

            m_DidSendFinishAnalytics = true;
            
            // For example, in manual mode a finish type named Done gives "Manual_Finish_Done".
            string counterName = fixCounterName("Finish_" + i_FinishType.ToString());

            if (string.IsNullOrEmpty(counterName))
            {
                return;
            }

            LogInfo(string.Format("Ixnevia setup - Auditing Finish of install to Datacenter counter {0}", counterName));
            // Uses the entry assembly's version rather than the cached executing-assembly version
            // used by the queued counters.
            string assemblyVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
            // A synchronous send carrying only the caller's extra data, unlike the other counter
            // methods, which enqueue and merge the defaults.
            this.IxneviaAPI.AddCounterSync(assemblyVersion, "", PartnerID, counterName, "", default(int?), 1, i_ExtraData, true);
        }

        /// <summary>
        /// Sends with an empty label and a duration of zero.
        /// </summary>
        internal void GAnalyticsAuditingEvent(eEventCategories i_Category, string i_Action, bool i_SendToOWAuditing = true)
        {
            GAnalyticsAuditingEvent(i_Category, i_Action, string.Empty, 0, i_SendToOWAuditing);
        }

        internal void GAnalyticsAuditingEvent(eEventCategories i_Category, string i_Action, string i_Label, bool i_SendToOWAuditing = true)
        {
            GAnalyticsAuditingEvent(i_Category, i_Action, i_Label, 0, i_SendToOWAuditing);
        }

        /// <summary>
        /// Without an analytics ID nothing is sent, and the funnel forwarding below is skipped too.
        /// </summary>
        internal void GAnalyticsAuditingEvent(eEventCategories i_Category, string i_Action, string i_Label, int i_DurationInMinutes, bool i_SendToOWAuditing = true)
        {   
            if (Offline)
            {
                return;
            }
            
            if (string.IsNullOrEmpty(m_GoogleAnalyticsID))
            {
                return;
            }

            try
            {
                IDictionary<string, object> extra = new Dictionary<string, object>();
                // Only the major and minor parts of the OS version are sent, such as "10.0".
                extra.Add(eInfo.OSVersion.ToString(), (Environment.OSVersion.Version.Major.ToString() + "." + Environment.OSVersion.Version.Minor.ToString()));
                LogInfo(string.Format("Ixnevia setup - Auditing To Google event category {0}, Action {1}, label {2}", 
                    i_Category, i_Action, i_Label));
                m_GAnalyticsAuditer.AuditEvent(i_Action, i_Label, i_DurationInMinutes, i_Category, extra);
                if(i_SendToOWAuditing)
                {
                    // For example, category Setup with action "Step One" gives "Setup_Step One",
                    // which the funnel path turns into "Manual_Setup_Step_One" in manual mode.
                    string ixneviaAnalyticsName = i_Category.ToString() + "_" + i_Action;
                    IxneviaAPIAuditingFunnelEvent(ixneviaAnalyticsName,null);
                }
            }
            catch (WebException webExcetpion)
            {
                this.CatchException("Unable to send auditing request, web exception", webExcetpion);
            }
            catch (Exception exception)
            {
                this.CatchException("Unable to send auditing request", exception);
            }
        }

        internal void SendSetupDownloadAverageGAnalyticsEvent(string SetupUrl, double i_AverageDownloadRate)
        {
            if (Offline)
            {
                return;
            }

            // A zero or negative rate sends nothing on either route.
            if (i_AverageDownloadRate <= 0)
            {
                return;
            }

            // The bucketed rate text becomes the label for both auditer events below.
            string label = CommonUpdaterMethods.ConvertAverageDownloadRateToBulkRate(i_AverageDownloadRate);
            this.IxneviaAPIAuditingEvent(eIxneviaAnalytics.DownloadRate, i_AverageDownloadRate, null);
            // Not forwarded to the funnel counters, because the exact rate was already sent as a
            // value above.
            this.GAnalyticsAuditingEvent(eEventCategories.AverageDownloadRate, "Setup Download Rate", label, false);

            try
            {
                if (string.IsNullOrEmpty(SetupUrl))
                {
                    return;
                }

                // A malformed or relative URL makes the Uri constructor throw; that is caught
                // below, and only the host event is lost, since the two events above have already
                // been sent.
                Uri updateMsiUrl = new Uri(SetupUrl);
                string hostName = updateMsiUrl.Host;
                this.GAnalyticsAuditingEvent(eEventCategories.InstallerDownload, hostName, label, i_SendToOWAuditing: false);
            }
            catch (Exception ex)
            {
                this.LogInfo("Unable to parse update msi url for auditing purposes: " + ex);
            }
        }

        internal void SendSetupDownloadBandwidthGAnalyticsEvent(string SetupUrl, int i_TotalBytes)
        {
            if (Offline)
            {
                return;
            }

            if (string.IsNullOrEmpty(SetupUrl))
            {
                return;
            }

            try
            {
                Uri updateMsiUrl = new Uri(SetupUrl);
                string hostName = updateMsiUrl.Host;
                // Bytes become whole kilobytes through integer division and fill the duration
                // slot; for example, 5000 bytes gives 4, and anything under 1024 gives 0.
                this.GAnalyticsAuditingEvent(eEventCategories.InstallerBandwidth, hostName, "", i_TotalBytes / 1024, false);
            }
            catch (Exception ex)
            {
                this.LogInfo("error parsing update setup url for bandwidth auditing: " + ex);
            }
        }

        #endregion
    }
}
