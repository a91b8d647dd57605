/*
 * Decides whether a game is installed by checking that a hint path exists, first expanding any
 * %-prefixed segments to environment folders. It records a folder write time as the game's
 * DateModified. With the IncludeSubFolders option it takes the newest immediate subfolder's write
 * time instead, and otherwise falls back to the folder's own time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.SharedFramework;
using GarleTro.Enums;
using IxneVia.Client.CommonUtils.Utils;

namespace GarleTro.WareDetection
{
    public sealed class FileGameHintDiscoverer : IGameHintDiscoverer
    {

        public bool Discover(Game game, GameDetectionHint hint)
        {
            string hintPath = hint.HintPath;

            // Each segment starting with % is replaced whole by
            // PathUtils.GetEnvironmentFolderPath. For example, "%AppData%/Vendor/Game" splits into
            // three segments, only the first is replaced, and they are rejoined with the platform
            // separator.
            if (hint.HintPath.Contains("%"))
            {
                var pathTokens = hint.HintPath.Replace("/", "\\").Split('\\');

                for (int i = 0; i < pathTokens.Length; i++)
                {
                    if (pathTokens[i].StartsWith("%"))
                    {
                        pathTokens[i] = PathUtils.GetEnvironmentFolderPath(pathTokens[i]);
                    }
                }
                hintPath = string.Join(Path.DirectorySeparatorChar.ToString(), pathTokens);
            }

            if (EnumExtensions.HasFlag(hint.HintOptions, GameDetectionHintOption.IncludeSubFolders))
            {
                DirectoryInfo parentDir = new DirectoryInfo(hintPath);
                if (parentDir.Exists)
                {
                    List<DirectoryInfo> subFolders = new List<DirectoryInfo>(parentDir.GetDirectories("*", SearchOption.TopDirectoryOnly));
                    if (subFolders.TrueForAll(dir => Directory.Exists(dir.FullName)))
                    {
                        // Picks the first subfolder whose write time is at least every other's.
                        // With no subfolders, TrueForAll is vacuously true and Find returns null,
                        // so the method returns true without touching DateModified.
                        var newestFolder = subFolders.Find(dir => subFolders.TrueForAll(curDir => dir.LastWriteTimeUtc >= curDir.LastWriteTimeUtc));
                        if (newestFolder != null)
                            game.DateModified = DateHelper.ConvertToUnixTimestamp(newestFolder.LastWriteTimeUtc);
                        return true;
                    }
                }
            }

            // Reached when the subfolder option is off or its checks fail; from here only the
            // existence of hintPath itself decides the result.
            DirectoryInfo dirInfo = new DirectoryInfo(hintPath);

            if (dirInfo.Exists)
            {
                game.DateModified = DateHelper.ConvertToUnixTimestamp(dirInfo.LastWriteTimeUtc);
                return true;
            }
            return false;
        }
    }
}
