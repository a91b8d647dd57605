/*
 * Finds a game by reading the client installs JSON under the common application data folder. Each
 * key of associated_client is a candidate install folder, and its values are not read. The first
 * folder that directly contains a file named by the hint key wins. A missing file, unreadable JSON
 * or absent map yields false, and InstallPath is set only on success.
 */
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace GarleTro.WareDetection
{
    public sealed class RiotGameHintDiscoverer : IGameHintDiscoverer
    {

        private class RiotInstalls
        {
            [JsonProperty("associated_client")]
            public Dictionary<string, string> AssociatedClient { get; set; }
        }

        private const string kRiotInstallsRelativePath = @"Riot Games\RiotClientInstalls.json";
        public bool Discover(Game game, GameDetectionHint hint)
        {
            string dataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            string filePath = Path.Combine(dataDir, kRiotInstallsRelativePath);

            if (!File.Exists(filePath))
            {
                return false;
            }

            RiotInstalls installInfo;
            try
            {
                var jsonData = File.ReadAllText(filePath);
                installInfo = JsonUtils.Deserialize<RiotInstalls>(jsonData);
            }
            catch
            {
                return false;
            }

            if (installInfo.AssociatedClient == null)
            {
                return false;
            }

            // Candidates are tried in dictionary enumeration order, so if several folders hold the
            // file, the first one enumerated wins.
            foreach (var installPath in installInfo.AssociatedClient.Keys)
            {
                if (IsGameProcessInDirectory(installPath, hint.HintKey))
                {
                    game.InstallPath = installPath;
                    return true;
                }
            }

            return false;
        }

        private bool IsGameProcessInDirectory(string path, string processName)
        {
            var directoryInfo = new DirectoryInfo(path);
            if (!directoryInfo.Exists)
            {
                return false;
            }

            try
            {
                // processName is matched as a file name, so a key of X.exe checks path\X.exe.
                // Access errors are swallowed and count as not found.
                if (File.Exists(Path.Combine(path, processName)))
                {
                    return true;
                }
            }
            catch
            {

            }

            return false;
        }
    }
}
