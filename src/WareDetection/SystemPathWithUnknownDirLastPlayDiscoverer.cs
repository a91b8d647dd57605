/*
 * Finds a last-played time under a special folder where one directory level has an unknown name,
 * marked by '*' in the key. The first subdirectory, in enumeration order, under which the rest of
 * the path exists as a file or directory supplies its last write time. Anything else, including
 * any exception, gives DateTime.MinValue.
 */
using IxneVia.Client.CommonUtils.SharedFramework;
using System;
using System.IO;

namespace GarleTro.WareDetection
{
    public class SystemPathWithUnknownDirLastPlayDiscoverer : ILastPlayHintDiscoverer
    {
        public DateTime GetLastPlayTime(string systemPath, string key)
        {
            try
            {
                // For systemPath "LocalApplicationData" and key Vendor\*\save.dat, the split gives
                // the folder ending in Vendor\ and \save.dat, and only the text around the first
                // '*' is used. A name that is not a SpecialFolder member throws into the catch.
                var pathTokens = Path.Combine(Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), systemPath, true)), key).Split('*');

                if (pathTokens == null || pathTokens.Length < 2)
                {
                    return DateTime.MinValue;
                }

                var dirInfo = new DirectoryInfo(pathTokens[0]);
                if (!dirInfo.Exists)
                {
                    return DateTime.MinValue;
                }

                foreach (var curSubDirectory in dirInfo.GetDirectories())
                {
                    // The parts are concatenated rather than combined, so the second token must
                    // begin with a separator.
                    var curPath = curSubDirectory.FullName + pathTokens[1];
                    var fileInfo = new FileInfo(curPath);
                    if (fileInfo.Exists)
                    {
                        return fileInfo.LastWriteTimeUtc;
                    }

                    dirInfo = new DirectoryInfo(curPath);
                    if (dirInfo.Exists)
                    {
                        return dirInfo.LastWriteTimeUtc;
                    }
                }

                return DateTime.MinValue;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
}
