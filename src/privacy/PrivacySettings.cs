/*
 * Holds two optional string values that Json.NET reads and writes under the keys "cmp" and "ac".
 */
using Newtonsoft.Json;

namespace GarleTro.privacy
{
    public class PrivacySettings
    {
        /// <summary>
        /// While the value is null, the key is left out of the serialized JSON; the same applies to
        /// AC.
        /// </summary>
        [JsonProperty("cmp", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Cmp { get; set; }

        [JsonProperty("ac", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string AC { get; set; }
    }
}
