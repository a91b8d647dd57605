/*
 * Resolves a last-play time from a special-folder name plus a relative path. It returns the UTC
 * last-write time of a file there, else of a folder there, else DateTime.MinValue.
 */
using IxneVia.Client.CommonUtils.SharedFramework;
using System;
using System.IO;

namespace GarleTro.WareDetection
{
    public class SystemPathLastPlayDiscoverer : ILastPlayHintDiscoverer
    {
        public DateTime GetLastPlayTime(string systemPath, string key)
        {
            try
            {
                // systemPath must name an Environment.SpecialFolder member, matched
                // case-insensitively, e.g. "localapplicationdata" with key "Game\save.dat". An
                // unknown name makes Enum.Parse throw, and the catch returns DateTime.MinValue.
                var directory = Path.Combine(Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), systemPath, true)), key);

                var fileInfo = new FileInfo(directory);
                if (fileInfo.Exists)
                {
                    return fileInfo.LastWriteTimeUtc;
                }

                var directoryInfo = new DirectoryInfo(directory);
                if (directoryInfo.Exists)
                {
                    return directoryInfo.LastWriteTimeUtc;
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
