/*
 * Describes a detectable game as a JSON-mapped record. FromJson can read in the detection and
 * last-play hint lists, and discoverers fill InstallPath and sometimes DateModified. ToJson and
 * Get write back only id, name and dateModified, and Get wraps that JSON in a Detection tagged
 * "game".
 */
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils.Utils;
using System.Collections.Generic;

namespace GarleTro.WareDetection
{
    public class Game : IWare
    {
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// RegistryGameHintDiscoverer sets this from DateHelper.ConvertToUnixTimestamp, applied to
        /// the UTC last-write time of the install folder or file.
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "dateModified")]
        public long DateModified { get; set; }

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "gameDetectionHints")]
        public List<GameDetectionHint> GameDetectionHints { get; set; }

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "lastPlayDetectionHints")]
        public List<LastPlayHint> LastPlayDetectionHints { get; set; }

        public string InstallPath { get; set; }

        /// <summary>
        /// Newtonsoft calls ShouldSerializeX before it writes property X, and returning false
        /// leaves X out. The hint lists and InstallPath therefore never appear in ToJson output,
        /// though deserialization still reads the lists.
        /// </summary>
        public bool ShouldSerializeGameDetectionHints()
        {
            return false;
        }

        public bool ShouldSerializeLastPlayDetectionHints()
        {
            return false;
        }

        public bool ShouldSerializeLastPlayHints()
        {
            return false;
        }

        public bool ShouldSerializeInstallPath()
        {
            return false;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }


        public static Game FromJson(string data)
        {
            return JsonConvert.DeserializeObject<Game>(data);
        }
        public Detection Get()
        {
            return new Detection
            {
                Value = ToJson(),
                Type = "game"
            };
        }
    }
}
