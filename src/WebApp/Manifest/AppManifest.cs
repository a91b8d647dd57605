using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils.Logging;

namespace GarleTro.WebApp.Manifest
{
    public partial class AppManifest
    {
        /// <summary>
        /// Locates app\manifest.json under an installer folder and hands it to SafeParseWindows.
        /// The folder is the current directory unless the constructor receives a non-empty path,
        /// which is logged as an override. RetreiveWindows tries the configured folder first, then
        /// the current directory at call time, and returns null if neither file exists.
        /// </summary>
        private static ILogger _logger = LogHelper.GetLogger(false);
        /// <summary>
        /// Captured when the object is built, before the constructor body can override it.
        /// </summary>
        private string _path = Directory.GetCurrentDirectory();
        /// <summary>
        /// Joins with a backslash, giving a Windows-style path such as C:\dir\app\manifest.json.
        /// </summary>
        private const string kManifestFileFormat = "{0}\\app\\manifest.json";

        public AppManifest(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            _logger.LogWarning("installer folder overridden: " + path);
            _path = path;
        }

        public Dictionary<string, AppManifestWindow> RetreiveWindows()
        {
            FileInfo fileInfo = new FileInfo(string.Format(kManifestFileFormat, _path));
            if (!fileInfo.Exists)
            {
                _logger.LogWarning("couldn't find app manifest.json under: " + _path);
                // Falls back to the current directory as it is now, which may differ from the one
                // captured at construction.
                fileInfo = new FileInfo(string.Format(kManifestFileFormat, Directory.GetCurrentDirectory()));
            }
            
            if (!fileInfo.Exists)
            {
                _logger.LogWarning("couldn't find app manifest.json");
                return null;
            }

            return SafeParseWindows(fileInfo);
        }
    }
}
