using System.Globalization;
using System.Threading;

namespace IxneVia.Client.CommonUtils.Helper
{
    public static class CultureHelper
    {
        private const string kDefaultCultureName = "en-US";

        /// <summary>
        /// When the process has no specific culture (the invariant culture, e.g. no locale set, or a
        /// neutral one), makes en-US the culture of this thread and the default of every new thread.
        /// </summary>
        public static void SetDefaultCultureIfRelevant()
        {
            CultureInfo current = CultureInfo.CurrentCulture;
            if (!current.Equals(CultureInfo.InvariantCulture) && !current.IsNeutralCulture)
            {
                return;
            }

            CultureInfo culture = CultureInfo.GetCultureInfo(kDefaultCultureName);
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }
}
