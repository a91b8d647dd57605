/*
 * Holds the game catalog and runs detection over it: a game is detected by the first of its hints
 * whose discoverer returns true. GameDetector picks a discoverer for each hint type and lets it
 * set DateModified, and sometimes InstallPath, on the shared Game object. It then refines
 * DateModified from the game's last-play hints. GameDetectionHint is the JSON shape of one hint,
 * and GamesDatabase is the top-level document, read by default from an embedded UTF-8 resource.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text;
using GarleTro.Enums;
using IxneVia.Client.CommonUtils.Utils;
using IxneVia.Client.CommonUtils.SharedFramework;

namespace GarleTro.WareDetection
{
    internal class GamesDatabase
    {
        /// <summary>
        /// Required.Always makes Newtonsoft.Json reject a document that has no "games" key.
        /// </summary>
        [JsonProperty(Required = Required.Always, NullValueHandling = NullValueHandling.Ignore, PropertyName = "games")]
        public List<Game> Games { get; set; }
    }

    public class GameDetectionHint
    {
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "hintType")]
        public GameDetectionHintType HintType { get; set; }

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "hintPath")]
        public string HintPath { get; set; }

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "hintKey")]
        public string HintKey { get; set; }

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "hintOptions")]
        public GameDetectionHintOption HintOptions { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }


        public static GameDetectionHint FromJson(string data)
        {
            return JsonConvert.DeserializeObject<GameDetectionHint>(data);
        }
    }

    /// <summary>
    /// This class holds the games database and has the ability to detect all the compatible games
    /// </summary>
    internal class GameDetector : IWareDetector
    {
        private readonly GamesDatabase _gamesDatabase;

        /// <summary>
        /// An injected database bypasses the embedded resource; otherwise a null from
        /// JsonUtils.TryDeserializing ends construction with ArgumentException.
        /// </summary>
        public GameDetector(GamesDatabase gamesDB = null)
        {
            _gamesDatabase = gamesDB ?? (JsonUtils.TryDeserializing<GamesDatabase>(GetGamesDBJson()) ?? throw new ArgumentException("Failed to initialize games database"));
        }

        private string GetGamesDBJson()
        {
            try
            {
                var bytes = Properties.Resources.game_detection_database;
                return UTF8Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }
            catch
            {
                // A missing resource or a decode failure yields null here instead of an exception.
                return null;
            }
        }

        /// <summary>
        /// Returns the catalog's own Game objects, already updated by the discoverers, and leaves
        /// out games with a null hint list.
        /// </summary>
        public List<IWare> Detect()
        {
            var detectedGames = new List<IWare>();

            if (_gamesDatabase.Games == null)
            {
                return detectedGames;
            }

            foreach (var game in _gamesDatabase.Games)
            {
                if (DetectGameByHints(game))
                {
                    detectedGames.Add(game);
                }
            }

            return detectedGames;
        }

        private bool DetectGameByHints(Game game)
        {
            if (game.GameDetectionHints == null)
            {
                return false;
            }

            // Only a single hint needs to find the game
            foreach (var curHint in game.GameDetectionHints)
            {
                // Hints run in list order and the loop stops at the first success, so the
                // DateModified entering the last-play step comes from that hint's discoverer
                // alone.
                if (ProcessGameDetectionHint(game, curHint))
                {
                    ProcessLastPlayDetectionHints(game);
                    return true;
                }
            }

            return false;
        }

        private void ProcessLastPlayDetectionHints(Game game)
        {
            if (game.LastPlayDetectionHints == null)
            {
                return;
            }

            // The discoverer's date is kept aside, and DateModified is reset to the MinValue
            // timestamp, which marks "no last-play time found yet".
            long dateModified = game.DateModified;
            game.DateModified = DateHelper.ConvertToUnixTimestamp(DateTime.MinValue);

            foreach (var curLastPlayHint in game.LastPlayDetectionHints)
            {
                var dateTime = GetDateFromLastPlayTimeHint(curLastPlayHint, game);

                if (dateTime != DateTime.MinValue)
                {
                    int timeStamp = DateHelper.ConvertToUnixTimestamp(dateTime);
                    // The maximum over the last-play hints wins even when it is older than the
                    // discoverer's date. A discoverer value of 1000 with hints giving 600 and 800
                    // ends at 800.
                    if (game.DateModified < timeStamp)
                    {
                        game.DateModified = timeStamp;
                    }
                }
            }

            // Restores the discoverer's date when no hint produced a time; with a discoverer value
            // of 1000 and every hint failing, DateModified stays 1000.
            if (game.DateModified == DateHelper.ConvertToUnixTimestamp(DateTime.MinValue))
            {
                game.DateModified = dateModified;
            }
        }

        /// <summary>
        /// A new discoverer is built for each hint. An unknown hint type throws, and that or any
        /// exception from Discover is logged and reported as false, so the caller moves on to the
        /// next hint.
        /// </summary>
        private bool ProcessGameDetectionHint(Game game, GameDetectionHint hint)
        {
            try
            {
                IGameHintDiscoverer gameHintDiscoverer;
                switch (hint.HintType)
                {
                    case GameDetectionHintType.Registry:
                        gameHintDiscoverer = new RegistryGameHintDiscoverer();
                        break;

                    case GameDetectionHintType.FilePath:
                        gameHintDiscoverer = new FileGameHintDiscoverer();
                        break;

                    case GameDetectionHintType.EpicGameId:
                        gameHintDiscoverer = new EpicGameHintDiscoverer();
                        break;

                    case GameDetectionHintType.SteamId:
                        gameHintDiscoverer = new SteamGameHintDiscoverer();
                        break;

                    case GameDetectionHintType.RegistryAndFilePath:
                        gameHintDiscoverer = new RegistryFilePathGameHintDiscoverer();
                        break;

                    case GameDetectionHintType.RiotGame:
                        gameHintDiscoverer = new RiotGameHintDiscoverer();
                        break;


                    default:
                        throw new Exception("Unsupported detection type!");

                };
                return gameHintDiscoverer.Discover(game, hint);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to process game detection hint! {0} {1}", e, new { Hint = hint });
            }
            return false;
        }

        /// <summary>
        /// A null hint and any LastPlayDetector failure both map to DateTime.MinValue, which the
        /// caller skips.
        /// </summary>
        private DateTime GetDateFromLastPlayTimeHint(LastPlayHint hint, Game game)
        {
            if (hint == null)
            {
                return DateTime.MinValue;
            }

            try
            {
                LastPlayDetector detector = new LastPlayDetector();
                return detector.GetLastPlayTime(hint, game);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to process last play hint! {0} {1}", e, new { Hint = hint });
            }
            return DateTime.MinValue;
        }
    }
}
