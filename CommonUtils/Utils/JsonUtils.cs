using Newtonsoft.Json;

namespace IxneVia.Client.CommonUtils.Utils
{
    public static class JsonUtils
    {
        /// <summary>The object as JSON (Newtonsoft.Json defaults; members whose value is null are left out).</summary>
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }
    }
}
