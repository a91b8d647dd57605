/*
 * Writes a per-user configuration under the roaming ApplicationData folder. It first makes sure a
 * base folder and then a subfolder named by the uid exist, and stops with false if either cannot
 * be created. It then rewrites a small text file holding the channel. Last, it serializes a JSON
 * object built from the UTM parameters, channel, silent-install flag or consent data, and ad
 * opt-out flag, but never replaces an existing JSON file. Failures are logged and reported as
 * false rather than thrown.
 */
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.Utils;
using System;
using System.IO;

namespace GarleTro.Installers
{
    public class ElectronConfigurationHelper
    {
        /// <summary>
        /// The fields are typed Object so each can hold a URL-params instance, an anonymous object
        /// or a boxed bool; fields that are never assigned keep their default null.
        /// </summary>
        private struct ZenleNexJson
        {
            public Object cmp;
            public Object utmParams;
            public string channel;
            public Object silentInstall;
            public Object optAd;
        }

        const string kZenleNexConfigFile = "ow-electron.json";
        const string kZenleNexFolderName = "ow-electron";
        const string kZenleNexDummyFile = "garletro.txt";


        private readonly string _uid;
        private readonly InstallerParamters _paramters;
        private readonly IxneVia.Client.CommonUtils.IxneviaAPI.DTOs.URLParams _UTMparms;
        private readonly string _channel;
        private readonly bool _silentInstall = false;

        private static readonly ILogger _logger = LogHelper.GetLogger();

        public ElectronConfigurationHelper(InstallerParamters paramters,
            string uid,
            IxneVia.Client.CommonUtils.IxneviaAPI.DTOs.URLParams urlParams,
            string channel = null,
            bool silentInstall = false)
        {
            _uid = uid;
            _paramters = paramters;
            _UTMparms = urlParams;
            _channel = channel;
            _silentInstall = silentInstall;
        }

        /// <summary>
        /// Write Electron application config file (if missing) & dummy file
        /// </summary>
        /// <returns>False if the config file already exists or there are issues writing it</returns>
        public bool WriteZenleNexConfig()
        {
            // The base folder must exist before the uid subfolder can be created inside it.
            if (!AssureZenleNexFolder())
                return false;

            if (!CreateAppConfigFolder())
                return false;

            // The result is ignored, so a failed text-file write does not stop the JSON write; the
            // text file is rewritten on every call.
            WriteDummyConfig();
            // Passing false leaves an existing JSON file untouched and returns false for it.
            return WriteConfig(false);
        }

        /// <summary>
        /// The default of true applies only to callers that pass nothing; the public entry point
        /// passes false.
        /// </summary>
        private bool WriteConfig(bool overrideIfExist = true)
        {
            try
            {
                ZenleNexJson packObj = new ZenleNexJson();

                if (!_UTMparms.IsEmpty(false))
                {
                    packObj.utmParams = _UTMparms;
                }

                if (!string.IsNullOrEmpty(_channel))
                {
                    packObj.channel = _channel;
                }

                // Silent install takes precedence, so no cmp block is written in that case, even
                // when consent data exists.
                if (_silentInstall)
                {
                    packObj.silentInstall = true;
                }
                else if (_paramters.UserConsentTime != 0 || !string.IsNullOrEmpty(_paramters.CmpString))
                {
                    // The consent block is built when a consent time is nonzero or a CMP string is
                    // present.
                    var unifiedConsentString = CreateUnifiedConsentString();
                    // ts falls back to an empty string when CmpString is null. cs is
                    // percent-encoded, so "cmp=X&ac=Y" is stored as "cmp%3DX%26ac%3DY".
                    packObj.cmp = new
                    {
                        ts = _paramters.CmpString ?? "",
                        date = _paramters.UserConsentTime,
                        cs = Uri.EscapeDataString(unifiedConsentString) ?? "",
                    };
                }
                // optAd is only ever written as false; otherwise it stays null.
                if (_paramters.DisableAdOpt)
                {
                    packObj.optAd = false;
                }

                var path = Path.Combine(AppConfigFolder, kZenleNexConfigFile);
                // The existence check comes after the object is built but before anything is
                // written.
                if (File.Exists(path) && !overrideIfExist)
                    return false;

                var json = JsonUtils.Serialize(packObj);
                File.WriteAllText(path, json);
                return true;
            }
            catch(Exception ex)
            {
                // Errors from serialization or file I/O end up here and are turned into a false
                // result.
                _logger.LogErrorEx("error creating config app file", ex);
                return false;
            }
        }

        private bool WriteDummyConfig()
        {
            try
            {
                // With channel "beta" the file contains "channel=beta" followed by a newline; with
                // no channel an empty file is still created.
                var dummy = string.IsNullOrEmpty(_channel) ? string.Empty: "channel=" + _channel + Environment.NewLine;
                File.WriteAllText(Path.Combine(AppConfigFolder, kZenleNexDummyFile), dummy);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("error creating garletro Dummy txt file", ex);
                return false;
            }
        }

        private string CreateUnifiedConsentString()
        {
            // An empty string is returned only when both values are null. If one is null, its part
            // keeps an empty value: CmpString "X" with AcString null gives "cmp=X&ac=".
            if (_paramters.CmpString == null && _paramters.AcString == null)
            {
                return string.Empty;
            }
            string cmp = "cmp=" + _paramters.CmpString;
            string ac = "ac=" + _paramters.AcString;

            return cmp + "&" + ac;
        }

        private bool CreateAppConfigFolder()
        {
            try
            {
                var path = AppConfigFolder;
                if (Directory.Exists(path))
                    return true;

                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("error creating app '" + AppConfigFolder + "' folder", ex);
                return false;
            }
        }

        private static bool AssureZenleNexFolder()
        {
            try
            {
                if (Directory.Exists(ZenleNexFolder))
                    return true;

                Directory.CreateDirectory(ZenleNexFolder);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("error creating ow-electron '" + ZenleNexFolder + "' folder", ex);
                return false;
            }
        }

        /// <summary>
        /// This is recomputed on each access as the base folder joined with the uid.
        /// </summary>
        private string AppConfigFolder => Path.Combine(ZenleNexFolder, _uid);

        private static string ZenleNexFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            kZenleNexFolderName);
    }
}
