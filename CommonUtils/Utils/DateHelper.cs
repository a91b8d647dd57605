/*
 * Converts a DateTime to whole Unix seconds.
 */
using System;

namespace IxneVia.Client.CommonUtils.Utils
{
    public static class DateHelper
    {
        private static readonly DateTime s_UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Seconds since 1970-01-01 UTC.</summary>
        public static int ConvertToUnixTimestamp(DateTime date)
        {
            // ToUniversalTime treats Unspecified kinds as local time, and the cast drops the
            // fraction, so 90.9 seconds gives 90.
            return (int)(date.ToUniversalTime() - s_UnixEpoch).TotalSeconds;
        }
    }
}
