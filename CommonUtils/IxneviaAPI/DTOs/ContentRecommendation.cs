using Newtonsoft.Json;

namespace IxneVia.Client.CommonUtils.IxneviaAPI.DTOs
{
    /// <summary>
    /// An app the installer recommends (install info's contentRecommendations). The API names the
    /// fields in snake_case; the web app gets the C# names (IgnoreJsonPropertyResolver).
    /// </summary>
    public class ContentRecommendation
    {
        [JsonProperty("extension_id")]
        public string ExtensionId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("icon_url")]
        public string IconUrl { get; set; }

        [JsonProperty("experiment_name")]
        public string ExperimentName { get; set; }

        [JsonProperty("variant")]
        public string Variant { get; set; }
    }
}
