/*
 * Holds the UTM campaign parameters and the referrer, which the JsonProperty names map to their
 * snake_case JSON keys. IsEmpty tells whether any is set, and ToQueryString turns the set ones
 * into the query fragment that IxneviaAPI.GetInstallInfo appends to its request when
 * IsEmpty(false) is false.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxneVia.Client.CommonUtils.IxneviaAPI.DTOs
{
    /// <summary>
    /// The UTM parameters (and referrer) that the installer was tagged with.
    /// </summary>
    public class URLParams
    {
        [JsonProperty("utm_source")]
        public string Source { get; set; }

        [JsonProperty("utm_medium")]
        public string Medium { get; set; }

        [JsonProperty("utm_campaign")]
        public string Campaign { get; set; }

        [JsonProperty("utm_term")]
        public string Term { get; set; }

        [JsonProperty("utm_content")]
        public string Content { get; set; }

        [JsonProperty("referrer")]
        public string Referrer { get; set; }

        /// <summary>True when no parameter is set (the referrer left out of the test when ignoreReferrer).</summary>
        public bool IsEmpty(bool ignoreReferrer)
        {
            // With ignoreReferrer true, an object holding only a referrer still counts as empty;
            // GetInstallInfo passes false, so a lone referrer is still sent.
            return string.IsNullOrEmpty(Source) &&
                   string.IsNullOrEmpty(Medium) &&
                   string.IsNullOrEmpty(Campaign) &&
                   string.IsNullOrEmpty(Term) &&
                   string.IsNullOrEmpty(Content) &&
                   (ignoreReferrer || string.IsNullOrEmpty(Referrer));
        }

        /// <summary>The set parameters as "utm_source=..&amp;utm_medium=..&amp;...&amp;referrer=..", values escaped.</summary>
        public string ToQueryString()
        {
            var parts = new List<string>();
            AddPart(parts, "utm_source", Source);
            AddPart(parts, "utm_medium", Medium);
            AddPart(parts, "utm_campaign", Campaign);
            AddPart(parts, "utm_term", Term);
            AddPart(parts, "utm_content", Content);
            AddPart(parts, "referrer", Referrer);
            // Null or empty values are skipped. With only Source = "a b" and Referrer = "x" set,
            // the result is "utm_source=a%20b&referrer=x"; with none set it is an empty string.
            return string.Join("&", parts.ToArray());
        }

        private static void AddPart(List<string> parts, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                parts.Add(name + "=" + Uri.EscapeDataString(value));
            }
        }
    }
}
