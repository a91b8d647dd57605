/*
 * Finds when a game was last launched. path is the registry key whose InstallDir value gives the
 * launcher folder, and key is the product id matched at the end of a log line. The launcher log is
 * scanned backwards for the newest start line of that game. No folder or no log gives
 * DateTime.MinValue.
 */
using IxneVia.Client.CommonUtils.SharedFramework;
using IxneVia.Client.CommonUtils.Utils;
using IxneVia.Client.CommonUtils.Utils.Text;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarleTro.WareDetection
{
    public class UplayPathLastPlayDiscoverer : ILastPlayHintDiscoverer
    {
        private const string kRegexS = @"(\d{4}-\d{2}-\d{2}) (([0-1]?\d|2[0-3])(?::([0-5]?\d))?(?::([0-5]?\d))).*INFO.*ApiProcessConnection.*Game .* started with product id";
        private const int kMaxLinesToRead = 1000;

        public DateTime GetLastPlayTime(string path, string key)
        {
            Game game = new Game();
            var hint = new GameDetectionHint() { HintPath = path, HintKey = "InstallDir" };
            RegistryGameHintDiscoverer regHintDis = new RegistryGameHintDiscoverer();
            // Only the InstallPath that Discover may set is used, and the scratch Game is then
            // discarded. Registry exceptions are not caught here.
            regHintDis.Discover(game, hint);

            // verify that the install path isn't empty
            if (string.IsNullOrEmpty(game.InstallPath))
            {
                return DateTime.MinValue;
            }

            // get the last timestamp for the game execution from the file
            var launcherLogPath = Path.Combine(game.InstallPath, "logs/launcher_log.txt");
            if (!new FileInfo(launcherLogPath).Exists)
            {
                return DateTime.MinValue;
            }

            return FindTimeInLauncherLog(launcherLogPath, key);
        }

        private static DateTime FindTimeInLauncherLog(string launcherLogPath, string gameID)
        {
            Regex regex = new Regex(kRegexS + " (" + gameID + ")");

            ReverseLineReader reverseReader = new ReverseLineReader(launcherLogPath);
            int curLine = 0;
            // Reading from the end means the first match is the latest launch. Lines are counted
            // before matching, so at most 999 are tested before giving up.
            foreach (var line in reverseReader)
            {
                // reached the max number to read, quit...
                if ((++curLine) >= kMaxLinesToRead)
                {
                    return DateTime.MinValue;
                }

                Match match = regex.Match(line);
                if (match.Success)
                {
                    var date = match.Groups[1].Value;
                    var timeStr = match.Groups[2].Value;
                    // Group 1 holds the yyyy-MM-dd date and group 2 the time text. ParseExact
                    // needs the joined text to fit yyyy-MM-dd HH:mm:ss exactly, throws otherwise,
                    // and yields an unspecified-kind DateTime.
                    return DateTime.ParseExact(date + " " + timeStr, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            return DateTime.MinValue;
        }
    }


}
