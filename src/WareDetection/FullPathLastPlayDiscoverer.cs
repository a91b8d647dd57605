/*
 * Resolves a last-play time from a path made by joining a directory and a name. It returns the UTC
 * last-write time of a file at that path, else of a folder there, else DateTime.MinValue.
 */
using IxneVia.Client.CommonUtils.SharedFramework;
using System;
using System.IO;

namespace GarleTro.WareDetection
{
    public sealed class FullPathLastPlayDiscoverer : ILastPlayHintDiscoverer
    {
        public DateTime GetLastPlayTime(string directory, string file)
        {
            // Any exception, such as a null argument or illegal path characters, comes back as
            // DateTime.MinValue rather than being thrown.
            try
            {
                var filePath = Path.Combine(directory, file);
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    return fileInfo.LastWriteTimeUtc;
                }

                var directoryInfo = new DirectoryInfo(filePath);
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
