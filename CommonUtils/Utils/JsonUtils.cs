using Newtonsoft.Json;

namespace IxneVia.Client.CommonUtils.Utils
{
    public static class JsonUtils
    {
        /// <summary>The object as JSON (Newtonsoft.Json defaults).</summary>
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
