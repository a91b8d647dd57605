namespace IxneVia.Client.CommonUtils.Utils
{
    public static class StringUtils
    {
        /// <summary>The string, or an empty string for null.</summary>
        public static string GetNonNull(this string value)
        {
            return value ?? string.Empty;
        }
    }
}
