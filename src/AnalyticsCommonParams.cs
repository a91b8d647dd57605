/*
 * Carries the selected app and app channel strings, both null until set.
 */
namespace GarleTro
{
    public class AnalyticsCommonParams
    {
        public AnalyticsCommonParams()
        {
            SelectedApp = null;
            SelectedAppChannel = null;
        }

        public string SelectedApp { get; set; }
        public string SelectedAppChannel { get; set; }
    }
}
