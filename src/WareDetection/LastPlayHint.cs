/*
 * Carries one last-play hint as JSON with camelCase names. LastPlayDetector picks a discoverer
 * from HintType and hands it HintPath and HintKey, whose meaning depends on the type; for
 * SystemPath, for example, they are a special-folder name and a relative file.
 */
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils.Utils;

namespace GarleTro.WareDetection
{
    public class LastPlayHint
    {
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "hintType")]
        public LastPlayHintType HintType { get; set; }

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "hintPath")]
        public string HintPath { get; set; }

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "hintKey")]
        public string HintKey { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }


        public static LastPlayHint FromJson(string data)
        {
            return JsonConvert.DeserializeObject<LastPlayHint>(data);
        }
    }
}
