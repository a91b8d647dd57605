/*
 * Shared helpers for the updater: well-known file, service and registry names; install locations
 * read from the registry with fallbacks; and a bucketing of download rates into labels. The main
 * and Electron install directories are cached in static fields after their first lookup. The cache
 * is keyed on the last app id asked for in the Electron case, and a cached empty result is looked
 * up again on the next call. Registry failures are mostly swallowed, and the methods return null,
 * an empty string, a default value or false instead.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;
using IxneVia.Client.CommonUtils;

namespace UpdaterService
{
    public static class CommonUpdaterMethods
    {
        // Registry Keys
        public const string k_IxneviaCurrentUserRegistrySubKey = @"Software\Ixnevia\Ixnevia\";
        /// <summary>
        /// Value name read by GetUserActivityStateFromRegistry under the current-user subkey above.
        /// </summary>
        public const string k_IxneviaUserActivityState = "UserActivityState";

        // Service
        public const string k_UpdaterServiceName = @"IxneviaUpdaterService";
        public const string k_UpdaterServiceFileName = @"IxneviaUpdater.exe";

        // Setup
        public const string k_IxneviaExeFileName = "Ixnevia.exe";
        public const string k_SetupFileName = "IxneviaSetup.exe";
        public const string k_7zSetupFileName = "IxneviaSetup.7z";

        // Install directories
        private static string m_ixneviaInstallDirectory = null;
        /// <summary>
        /// These two fields form one cache entry. The directory is valid only for the app id stored
        /// next to it, and a call with another id replaces both.
        /// </summary>
        private static string m_electronInstallDirectory = null;
        private static string m_electronAppId = null;

        // Registry Keys
        private const string _kOWLocalMachineRegSubKey = @"Software\Ixnevia\";
        /// <summary>
        /// Fallback path tried by GetOWLocalMachineKey when the first subkey cannot be opened.
        /// </summary>
        private const string _kOWLocalMachineRegSubKey64 = @"Software\Wow6432Node\Ixnevia\";
        private const string _kZenleNexCurrentUserRegSubKey = @"Software\IxneviaElectron\";
        public static string GetIxneviaInstallDirectory()
        {
            if (string.IsNullOrEmpty(m_ixneviaInstallDirectory))
            {
                // default installation directory
                var programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Used when the registry has no InstallFolder value. The result is cached even
                // then, so a registry value added later is not seen in this process.
                var ixneviaInstallDirectory = Path.Combine(programFilesPath, "Ixnevia");

                using (var regOW = GetOWLocalMachineKey(false))
                {
                    if (regOW != null)
                    {
                        object value = regOW.GetValue("InstallFolder");
                        if (value != null)
                        {
                            ixneviaInstallDirectory = value.ToString();
                        }
                    }
                }

                m_ixneviaInstallDirectory = ixneviaInstallDirectory;
            }

            return m_ixneviaInstallDirectory;
        }

        public static string GetElectronInstallDirectory(string appid)
        {
            if (string.IsNullOrEmpty(m_electronInstallDirectory) || m_electronAppId != appid)
            {
                string ixneviaElectronInstallDirectory = string.Empty;

                try
                {
                    // Any exception from the registry leaves the directory as an empty string.
                    // Because the cache check tests for empty, that result is read again on the
                    // next call.
                    using (var regOW = GetElectronCurrentUserKey(appid, false))
                    {
                        if (regOW != null)
                        {
                            object value = regOW.GetValue("InstallLocation");
                            if (value != null)
                            {
                                ixneviaElectronInstallDirectory = value.ToString();
                            }
                        }
                    }
                }
                catch
                {
                }

                // A later InitIxneviaElectronRegistryKey for the same app id does not touch this
                // cache, so a directory cached earlier stays in place.
                m_electronInstallDirectory =  ixneviaElectronInstallDirectory;
                m_electronAppId = appid;
            }

            return m_electronInstallDirectory;
        }
        
        public static string GetElectronShortcutName(string appid)
        {
            string shortcutName = string.Empty;
            using (var regOW = GetElectronCurrentUserKey(appid, false))
            {
                if (regOW != null)
                {
                    // A missing value or a missing key gives an empty string. Registry exceptions
                    // here are already caught inside GetElectronCurrentUserKey.
                    shortcutName = regOW.GetValue("ShortcutName")?.ToString() ?? string.Empty;
                }
            }

            return shortcutName;
        }

        public static string IxneviaMSIFolder
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixnevia"), "Setup");
            }
        }

        /// <summary>
        /// Maps a rate to a fixed label. Each bucket includes its lower bound and excludes its
        /// upper one, so 50 gives "50-100KBps" and 75 does too. NaN fails every comparison and
        /// returns the empty string.
        /// </summary>
        public static string ConvertAverageDownloadRateToBulkRate( double i_AverageDownloadRate )
        {

            string results = string.Empty;

            if ( i_AverageDownloadRate < 10 )
            {
                results = "<10KBps";
            }
            else if ( i_AverageDownloadRate >= 10 && i_AverageDownloadRate < 50 )
            {
                results = "10-50KBps";
            }
            else if ( i_AverageDownloadRate >= 50 && i_AverageDownloadRate < 100 )
            {
                results = "50-100KBps";
            }
            else if ( i_AverageDownloadRate >= 100 && i_AverageDownloadRate < 200 )
            {
                results = "100-200KBps";
            }
            else if ( i_AverageDownloadRate >= 200 && i_AverageDownloadRate < 500 )
            {
                results = "200-500KBps";
            }
            else if ( i_AverageDownloadRate >= 500 && i_AverageDownloadRate < 1000 )
            {
                results = "500-1000KBps";
            }
            else if ( i_AverageDownloadRate >= 1000 )
            {
                results = ">1000KBps";
            }

            return results;
        }

        public static string GetUserActivityStateFromRegistry()
        {
            // Starts as the Zombie name, which is returned unless a value is found.
            string results = eUserActivityState.Zombie.ToString();
            using (var regOW = Registry.CurrentUser.OpenSubKey(k_IxneviaCurrentUserRegistrySubKey, false))
            {
                object value = null;
                try
                {
                    // If the subkey does not exist, regOW is null and this call throws. The empty
                    // catch then leaves the Zombie default in place. The using block itself
                    // accepts a null key.
                    value = regOW.GetValue(k_IxneviaUserActivityState);
                }
                catch (Exception)
                {
                }

                if (value != null)
                {
                    results = value.ToString();
                }
            }

            return results;
        }

        public static string GetUpdaterLocation()
        {
            // Uses the ProgramFiles(x86) environment variable. If it is undefined, Path.Combine
            // receives null and throws ArgumentNullException.
            return Path.Combine(Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), "Common Files\\Ixnevia"), k_UpdaterServiceFileName);
        }

        public static RegistryKey GetOWLocalMachineKey(bool writable = false)
        {
            string key = _kOWLocalMachineRegSubKey;

            try
            {
                // The caller owns the returned key and must dispose it. A null result means
                // neither subkey could be opened, or opening threw an exception.
                RegistryKey regSubKey = Registry.LocalMachine.OpenSubKey(key, writable);
                if (regSubKey != null)
                {
                    return regSubKey;
                }

                key = _kOWLocalMachineRegSubKey64;
                regSubKey = Registry.LocalMachine.OpenSubKey(key, writable);
                return regSubKey;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns zenlenex key 
        /// </summary>
        /// <param name="appId">Just appId</param>
        public static RegistryKey GetElectronCurrentUserKey(string appId, bool writable = false)
        {
            try
            {
                string regSubKey = _kZenleNexCurrentUserRegSubKey + appId;
                // Returns null when the subkey is absent or opening it fails. The caller disposes
                // a non-null key.
                return Registry.CurrentUser.OpenSubKey(regSubKey, writable);
            }
            catch
            {
                return null;
            }
        }

        public static void InitIxneviaElectronRegistryKey(string appId, string InstallPath)
        {
            try
            {
                string regSubKey = _kZenleNexCurrentUserRegSubKey + appId;

                // Opens the per-app subkey, creating it if needed, and writes the InstallLocation
                // value that GetElectronInstallDirectory reads.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regSubKey, true))
                {
                    key.SetValue("InstallLocation", InstallPath);
                }
            }
            catch (Exception)
            {
                // not handling the exception
            }
        }

        /// <summary>
        /// Edits registry key by name ("keyName") in address ("key"), to the specified value ("value")
        /// </summary>
        public static bool SetIxneviaElectronRegistryKeyByName(string key, string keyName, object value)
        {
            try
            {
                string regSubKey = _kZenleNexCurrentUserRegSubKey + key;

                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(regSubKey, true))
                {
                    // SetValue infers the registry value type from the runtime type of value. Any
                    // failure, including a write that is denied, yields false instead of an
                    // exception.
                    regKey.SetValue(keyName, value);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
