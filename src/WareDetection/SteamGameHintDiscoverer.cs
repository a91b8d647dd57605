/*
 * Decides whether a game is installed from per-library app manifests, keyed by a numeric hint ID.
 * It finds the launcher's install directory through the registry and collects library folders from
 * libraryfolders.vdf. That list is cached in a static field under a lock for the whole process.
 * Discover finds the ID's manifest in the first library that holds it, checks its state flag
 * against a fixed set, and takes DateModified from the game's common folder. The files are parsed
 * by splitting lines on double tabs and stripping quotes.
 */
using Microsoft.Win32;
using NeXt.Vdf;
using IxneVia.Client.CommonUtils.SharedFramework;
using IxneVia.Client.CommonUtils.Utils.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarleTro.WareDetection
{
    public sealed class SteamGameHintDiscoverer : IGameHintDiscoverer
    {

        private const string k64SteamRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Valve\\Steam";
        private const string k32SteamRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Valve\\Steam";
        private const string kSteamUserRegKey = "HKEY_CURRENT_USER\\SOFTWARE\\Valve\\Steam";
        private const string kGameInstallStateFlagKey = "stateflags";
        /// <summary>
        /// The flag is compared as a string after SanitizePath, so the manifest value must equal
        /// one of these entries exactly.
        /// </summary>
        private static readonly IList<string> kGameInstalledStateValues = new List<string>() { "4", "6" }.AsReadOnly();
        private const string kDefaultSteamInstallDir = @"c:\program files (x86)\steam";

        /// <summary>
        /// Null until the first library scan; after that it holds a finished list, possibly empty,
        /// that every caller reuses, including the last-play discoverer.
        /// </summary>
        private static List<string> _steamGamesFolders;

        public static List<string> SteamLibraries => GetAllSteamLibraries();

        private static object _sync = new object();

        public bool Discover(Game game, GameDetectionHint hint)
        {
            // A non-numeric key such as "abc" returns false before any disk access.
            if (!int.TryParse(hint.HintKey, out int steamGameId))
            {
                return false;
            }

            var manifestPath = GetSteamGameManifestPath(steamGameId);
            if (manifestPath == null)
            {
                return false;
            }

            var installFlagState = GetSteamGameManifestProperty(manifestPath, kGameInstallStateFlagKey);
            var gameIsInstalled = kGameInstalledStateValues.Contains(installFlagState);
            if (gameIsInstalled)
            {
                var installDir = GetSteamGameManifestProperty(manifestPath, "installdir");
                foreach (var libraryPath in SteamLibraries)
                {
                    var finalPath = new DirectoryInfo(Path.Combine(libraryPath, "steamapps/common/" + installDir));

                    // The loop does not stop at a match, so when the folder exists in several
                    // libraries, the last one in list order sets DateModified.
                    if (finalPath.Exists)
                        game.DateModified = DateHelper.ConvertToUnixTimestamp(finalPath.LastWriteTimeUtc);
                }

            }

            // The installed status depends only on the state flag; a missing common folder leaves
            // DateModified untouched but still returns true.
            return gameIsInstalled;
        }

        private static string GetSteamInstallPath()
        {
            // Registry.GetValue returns the supplied default when the key exists but lacks the
            // value, and null only when the key is absent. So the later keys are tried only if the
            // earlier keys are missing entirely.
            var steamInstallDir = Registry.GetValue(k64SteamRegKey, "InstallPath", kDefaultSteamInstallDir) as string;
            if (steamInstallDir != null)
            {
                return steamInstallDir.Trim('"');
            }

            steamInstallDir = Registry.GetValue(kSteamUserRegKey, "SteamPath", kDefaultSteamInstallDir) as string;
            if (steamInstallDir != null)
            {
                return steamInstallDir.Trim('"');
            }

            steamInstallDir = Registry.GetValue(k32SteamRegKey, "InstallPath", kDefaultSteamInstallDir) as string;
            return steamInstallDir?.Trim('"');
        }

        private static string GetSteamGameManifestPath(int steamGameId)
        {
            foreach (var curLibPath in SteamLibraries)
            {
                // Libraries are tried in list order, with the install directory first, and the
                // first one holding appmanifest_<id>.acf wins.
                var manifestFile = Path.Combine(curLibPath, string.Format("steamapps\\appmanifest_{0}.acf", steamGameId));
                if (File.Exists(manifestFile))
                {
                    return manifestFile;
                }
            }

            return null;
        }

        private static string GetSteamGameManifestProperty(string manifestPath, string propertyName)
        {
            var manifestContent = File.ReadAllLines(manifestPath);

            foreach (var manifestLine in manifestContent)
            {
                // A line made of a tab, quoted installdir, two tabs and a quoted "Game Name"
                // splits into two tokens, which sanitize to installdir and game name; the token
                // after the property name is returned. Property names must be passed in lowercase
                // because the tokens are lowercased.
                var tokens = new List<string>(manifestLine.Split(new string[] { "\t\t" }, StringSplitOptions.RemoveEmptyEntries));
                if (tokens.Count < 2)
                {
                    continue;
                }

                var sanitizedTokens = new List<string>();
                foreach (var curToken in tokens)
                {
                    sanitizedTokens.Add(SanitizePath(curToken));
                }

                var propertyIndex = sanitizedTokens.IndexOf(propertyName);
                if (propertyIndex != -1 && sanitizedTokens.Count >= propertyIndex + 2)
                {
                    return sanitizedTokens[propertyIndex + 1];
                }
            }

            return null;
        }

        private static string SanitizePath(string path)
        {
            // Lowercases the text, strips quotes, closing braces, newlines and tabs, and turns
            // doubled backslashes into single ones, so a quoted D:\\Games becomes d:\games.
            return path.ToLower().Replace("\"", "").Replace("}", "").Replace("\n", "").Replace("\t", "").Replace(@"\\", @"\");
        }

        private static List<string> GetAllSteamLibraries(bool force = false)
        {
            // The check outside the lock returns a published list cheaply; the repeat check inside
            // the lock stops two threads from both scanning.
            if (_steamGamesFolders != null && !force)
            {
                return _steamGamesFolders;
            }

            lock (_sync)
            {
                try
                {
                    if (_steamGamesFolders != null && !force)
                    {
                        return _steamGamesFolders;
                    }

                    // filled aside and published whole: readers outside the lock never see a list being filled
                    var steamGamesFolders = new List<string>();

                    var steamInstallDir = GetSteamInstallPath();
                    if (string.IsNullOrEmpty(steamInstallDir) || !Directory.Exists(steamInstallDir))
                    {
                        // A missing install directory publishes an empty list, and because it is
                        // cached, later calls do not retry unless force is set.
                        return _steamGamesFolders = steamGamesFolders;
                    }

                    steamGamesFolders.Add(SanitizePath(steamInstallDir));

                    var libraryFoldersFile = Path.Combine(steamInstallDir, "steamapps" + Path.DirectorySeparatorChar + "libraryfolders.vdf");

                    if (!File.Exists(libraryFoldersFile))
                    {
                        return _steamGamesFolders = steamGamesFolders;
                    }

                    foreach (var curLine in File.ReadAllLines(libraryFoldersFile))
                    {
                        var tokens = curLine.Split(new string[] { "\t\t" }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (var curToken in tokens)
                        {
                            var sanitized = SanitizePath(curToken);

                            // Every token of every line is tried as a path, and only tokens naming
                            // an existing directory not already listed are kept.
                            if (!Directory.Exists(sanitized) || steamGamesFolders.Contains(sanitized))
                            {
                                continue;
                            }

                            steamGamesFolders.Add(sanitized);
                        }
                    }

                    _steamGamesFolders = steamGamesFolders;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error while trying to get steam libraries: " + e.Message);
                    // A failed scan also caches an empty list, so detection continues with no
                    // libraries.
                    _steamGamesFolders = new List<string>();
                }
            }

            return _steamGamesFolders;
        }
    }
}
