/*
 * Finds a game from a registry string value that names either its install folder or a file inside
 * it. It records the folder as InstallPath and a last-write time as DateModified.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils.SharedFramework;
using System.IO;

namespace GarleTro.WareDetection
{
    public sealed class RegistryGameHintDiscoverer : IGameHintDiscoverer
    {
        public bool Discover(Game game, GameDetectionHint hint)
        {
            // The as cast turns non-string values into null. GetValue sits outside any try, so its
            // exceptions reach the caller.
            var regValue = Registry.GetValue(hint.HintPath, hint.HintKey, null) as string;

            if (regValue == null)
            {
                return false;
            }

            if (Directory.Exists(regValue))
            {
                game.InstallPath = regValue;
                game.DateModified = DateHelper.ConvertToUnixTimestamp(Directory.GetLastWriteTimeUtc(regValue));
                return true;
            }
            var fileInfo = new FileInfo(regValue);
            if (fileInfo.Exists)
            {
                try
                {
                    // For a file value, InstallPath is the file's parent folder and DateModified
                    // is the file's own last-write time.
                    game.InstallPath = fileInfo.Directory.FullName;
                    game.DateModified = DateHelper.ConvertToUnixTimestamp(fileInfo.LastWriteTimeUtc);
                    return true;
                }
                catch
                {
                    // nothing to do, we'll return false
                }
            }

            return false;
        }
    }

}
