/*
 * Resolves a last-play time for a name inside an install folder by handing off to
 * FullPathLastPlayDiscoverer. It uses the folder passed in the call when that is non-empty, and
 * otherwise the one fixed at construction.
 */
using IxneVia.Client.CommonUtils.SharedFramework;
using System;

namespace GarleTro.WareDetection
{
    public class InstallPathLastPlayDiscoverer : ILastPlayHintDiscoverer
    {
        private readonly string _installPath;

        public InstallPathLastPlayDiscoverer(string installPath)
        {
            // Empty is rejected as well as null, so a game with no InstallPath fails here, and
            // LastPlayDetector turns that into DateTime.MinValue.
            if (string.IsNullOrEmpty(installPath))
            {
                throw new ArgumentNullException(nameof(installPath));
            }
            _installPath = installPath;
        }

        public DateTime GetLastPlayTime(string installPath, string key)
        {
            try
            {
                var fullPathDis = new FullPathLastPlayDiscoverer();
                return fullPathDis.GetLastPlayTime(!string.IsNullOrEmpty(installPath) ? installPath : _installPath, key);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
}
