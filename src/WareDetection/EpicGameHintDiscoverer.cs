/*
 * Decides whether a game is installed by looking for a launcher JSON manifest under the
 * machine-wide application data folder whose CatalogItemId equals the hint key. Discover lists
 * that folder once per process into a static array and deserializes each file with
 * Newtonsoft.Json. It passes any manifest with a matching ID to IsGameInstalled, which confirms
 * the launch executable exists and writes its full path and write time onto the Game. Unreadable
 * or non-matching manifests are skipped, and the first installed match returns true.
 */
using System;
using System.IO;
using IxneVia.Client.CommonUtils.SharedFramework;
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils.Utils;

namespace GarleTro.WareDetection
{
    public sealed class EpicGameHintDiscoverer : IGameHintDiscoverer
    {

        private readonly string epicManifestsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic\\EpicGamesLauncher\\Data\\Manifests");

        /// <summary>
        /// Shared by every instance and filled on the first call that finds the folder, so
        /// manifests added later in the process are never seen.
        /// </summary>
        private static string[] manifestPaths = null;

        private class EpicGameManifest
        {
            [JsonProperty("CatalogItemId")]
            public string CatalogItemID { get; set; }

            [JsonProperty("InstallLocation")]
            public string InstallLocation { get; set; }

            [JsonProperty("LaunchExecutable")]
            public string LaunchExecutable { get; set; }
        }

        public bool Discover(Game game, GameDetectionHint hint)
        {
            // shortcut for if the epic manifests dir does not exist
            if (!Directory.Exists(epicManifestsDir))
            {
                return false;
            }

            manifestPaths = manifestPaths ?? Directory.GetFiles(epicManifestsDir);

            foreach (var curManifestFile in manifestPaths)
            {
                // make sure its an item and not a directory
                if (!File.Exists(curManifestFile))
                {
                    continue;
                }

                try
                {
                    using (StreamReader sr = new StreamReader(curManifestFile))
                    {
                        EpicGameManifest gameManifest = JsonConvert.DeserializeObject<EpicGameManifest>(sr.ReadToEnd());

                        // A matching ID whose executable is missing does not end the search; later
                        // manifests with the same ID are still tried.
                        if (gameManifest.CatalogItemID != hint.HintKey)
                        {
                            continue;
                        }

                        if (IsGameInstalled(game, gameManifest))
                        {
                            return true;
                        }
                    }

                }
                catch
                {
                    // Malformed JSON, or a null result whose property access throws, ends up here
                    // and the file is skipped.
                    continue;
                }
            }

            return false;
        }

        private bool IsGameInstalled(Game game, EpicGameManifest gameManifest)
        {
            try
            {
                // A null InstallLocation or LaunchExecutable makes Path.Combine throw, and the
                // outer catch turns that into false.
                string gameExecutablePath = Path.Combine(gameManifest.InstallLocation, gameManifest.LaunchExecutable);


                if (!File.Exists(gameExecutablePath))
                {
                    return false;
                }

                // Failures while reading metadata are swallowed, so the game still counts as
                // installed even when InstallPath or DateModified was not set.
                try
                {
                    var fileInfo = new FileInfo(gameExecutablePath);
                    game.InstallPath = fileInfo.FullName;
                    game.DateModified = DateHelper.ConvertToUnixTimestamp(fileInfo.LastWriteTimeUtc);
                }
                catch { }

                return true;

            }
            catch
            {
                return false;
            }
        }
    }
}
