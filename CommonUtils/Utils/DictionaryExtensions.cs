using System.Collections.Generic;

namespace IxneVia.Client.CommonUtils.Utils
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// A new dictionary holding the entries of both (either may be null); on a shared key the
        /// entry of <paramref name="dictionary"/> is kept.
        /// </summary>
        public static Dictionary<TKey, TValue> Merge<TKey, TValue>(this Dictionary<TKey, TValue> dictionary,
            IDictionary<TKey, TValue> other)
        {
            var merged = dictionary == null ? new Dictionary<TKey, TValue>() : new Dictionary<TKey, TValue>(dictionary);
            if (other == null)
            {
                return merged;
            }

            foreach (KeyValuePair<TKey, TValue> pair in other)
            {
                if (!merged.ContainsKey(pair.Key))
                {
                    merged.Add(pair.Key, pair.Value);
                }
            }

            return merged;
        }
    }
}
