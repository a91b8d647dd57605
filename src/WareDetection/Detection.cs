/*
 * Pairs an untyped detection value with a type string for JSON mapping.
 */
using Newtonsoft.Json;

namespace GarleTro.WareDetection
{
    public class Detection
    {
        /// <summary>
        /// The key must appear when read, though it may be null; null is dropped when written.
        /// </summary>
        [JsonProperty("value", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public object Value
        {
            get;
            set;
        }

        [JsonProperty("type", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Type
        {
            get;
            set;
        }
    }
}
