using System;
using System.Collections.Generic;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils.IxneviaAPI.DTOs;
using Newtonsoft.Json;

namespace IxneVia.Client.CommonUtils.IxneviaAPI
{
    /// <summary>
    /// What the API answers to the install-info request (JSON, see IxneviaAPI.cs), plus the outcome.
    /// </summary>
    public class InstallInfo
    {
        /// <summary>Success when the answer was received and read; Failure otherwise.</summary>
        [JsonIgnore]
        public eAPIResult Result { get; internal set; }

        /// <summary>Why the request failed (null on success).</summary>
        [JsonIgnore]
        public Exception InstallInfoException { get; internal set; }

        public SetupVersionInfo SetupVersionInfo { get; set; }

        public string GameListUrl { get; set; }

        /// <summary>Bundled apps by extension id.</summary>
        public Dictionary<string, BundledApp> BundledApps { get; set; }

        public List<ContentRecommendation> ContentRecommendations { get; set; }

        /// <summary>Expected milliseconds per installer state, by state name (handed to the web app; setup_installed waits for their sum).</summary>
        public Dictionary<string, double> StateTimes { get; set; }

        /// <summary>Experiment name -> variant.</summary>
        public Dictionary<string, string> Experiments { get; set; }
    }

    /// <summary>
    /// The setup to download: its version, URL (a 7z holding IxneviaSetup.exe) and the setup's checksums.
    /// </summary>
    public class SetupVersionInfo
    {
        public string Version { get; set; }

        public string Url { get; set; }

        public string MD5 { get; set; }

        public string SHA1 { get; set; }

        /// <summary>True when the setup is the .NET one.</summary>
        public bool IsDotNetSetup { get; set; }
    }
}
