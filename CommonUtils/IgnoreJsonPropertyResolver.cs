using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace IxneVia.Client.CommonUtils
{
    /// <summary>
    /// Serializes objects under their C# member names, ignoring the [JsonProperty] names that the
    /// API's wire format gives them (e.g. ContentRecommendation handed on to the web app).
    /// </summary>
    public class IgnoreJsonPropertyResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            IList<JsonProperty> properties = base.CreateProperties(type, memberSerialization);
            foreach (JsonProperty property in properties)
            {
                property.PropertyName = property.UnderlyingName;
            }

            return properties;
        }
    }
}
