using Microsoft.Win32;

namespace IxneVia.Client.CommonUtils.Settings
{
    /// <summary>
    /// The Ixnevia settings shared by the client's programs, read from the current user's registry
    /// (HKCU\Software\Ixnevia\Ixnevia).
    /// </summary>
    public class SettingsCommon
    {
        internal const string kRegistrySubKey = @"Software\Ixnevia\Ixnevia";

        public BasicSettings Basic { get; } = new BasicSettings();
    }

    public class BasicSettings
    {
        /// <summary>Which host program the analytics come from (e.g. "TeamSpeakClient").</summary>
        public RegistrySetting AnalyticsParameters { get; } = new RegistrySetting("AnalyticsParameters");
    }

    /// <summary>A string value of the settings key; empty when not set.</summary>
    public class RegistrySetting
    {
        private readonly string m_Name;

        public RegistrySetting(string name)
        {
            m_Name = name;
        }

        public string Value
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsCommon.kRegistrySubKey, false))
                {
                    return key?.GetValue(m_Name) as string ?? string.Empty;
                }
            }
        }
    }
}
