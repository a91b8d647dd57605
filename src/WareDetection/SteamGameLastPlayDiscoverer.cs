/*
 * Reads a game's last-played time from a per-user localconfig.vdf. It walks the userdata folder of
 * each cached library, optionally limited to one user folder name, and picks the first profile
 * that holds a folder named after the game ID. It then reads the LastPlayed value from that
 * profile's config with the NeXt.Vdf deserializer. Any missing piece yields DateTime.MinValue.
 */
using NeXt.Vdf;
using IxneVia.Client.CommonUtils.SharedFramework;
using System;
using System.IO;

namespace GarleTro.WareDetection
{
    public sealed class SteamGameLastPlayDiscoverer : ILastPlayHintDiscoverer
    {
        public DateTime GetLastPlayTime(string steamId, string steamGameId)
        {
            foreach (var curSteamLibrary in SteamGameHintDiscoverer.SteamLibraries)
            {
                var userDataDir = Path.Combine(curSteamLibrary, "userdata");
                if (Directory.Exists(userDataDir))
                {
                    var userDataDirs = Directory.GetDirectories(userDataDir);

                    foreach (var curUserDataDir in userDataDirs)
                    {
                        // A null or empty steamId matches every profile.
                        if (!string.IsNullOrEmpty(steamId) && Path.GetFileName(curUserDataDir) != steamId)
                        {
                            continue;
                        }

                        // make sure this game exists in this steam profile
                        var curSteamGameProfilePath = Path.Combine(curUserDataDir, steamGameId);
                        if (!Directory.Exists(curSteamGameProfilePath))
                        {
                            continue;
                        }

                        var steamVdfPath = Path.Combine(curUserDataDir, "config\\localconfig.vdf");
                        // Once a profile with the game folder is found, the search ends there; a
                        // missing config file returns MinValue without trying other profiles or
                        // libraries.
                        if (!File.Exists(steamVdfPath))
                        {
                            return DateTime.MinValue;
                        }

                        try
                        {
                            return GetTimeFromVdfFile(steamVdfPath, steamGameId);
                        }
                        catch
                        {
                            return DateTime.MinValue;
                        }
                    }
                }
            }

            return DateTime.MinValue;
        }

        private DateTime GetTimeFromVdfFile(string vdfFilePath, string steamGameId)
        {
            var vTable = VdfDeserializer.FromFile(vdfFilePath).Deserialize() as VdfTable;
            if (vTable == null)
            {
                return DateTime.MinValue;
            }

            try
            {
                // A missing key anywhere in the chain, or a value that is not a VdfInteger, ends
                // in the catch and gives MinValue.
                var lastPlayed = vTable["Software"]["valve"]["Steam"]["apps"][steamGameId]["LastPlayed"] as VdfInteger;

                return DateHelper.ConvertUnixTimeToUTC(lastPlayed.Content);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
}
