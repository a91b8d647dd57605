using System;

namespace IxneVia.Client.CommonUtils.Helper
{
    public static class HttpUtility
    {
        /// <summary>
        /// Decodes a URL-encoded value: '+' becomes a space and %XX sequences (UTF-8) their characters.
        /// </summary>
        public static string UrlDecode(string value)
        {
            if (value == null)
            {
                return null;
            }

            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }
}
