/*
 * Turns one last-play hint into a time. It picks a discoverer from the hint's type and passes it
 * HintPath and HintKey. Every failure collapses to DateTime.MinValue.
 */
using System;

namespace GarleTro.WareDetection
{
    public class LastPlayDetector
    {

        public DateTime GetLastPlayTime(LastPlayHint hint, Game game)
        {
            try
            {
                ILastPlayHintDiscoverer discoverer;
                // Only FileInInstallDir reads the game, taking its InstallPath, so a null game
                // matters only there. A null hint throws right at HintType. Both cases end in the
                // catch below.
                switch (hint.HintType)
                {
                    case LastPlayHintType.SystemPath:
                        discoverer = new SystemPathLastPlayDiscoverer();
                        break;
                    case LastPlayHintType.FileFullPath:
                        discoverer = new FullPathLastPlayDiscoverer();
                        break;
                    case LastPlayHintType.FileInInstallDir:
                        discoverer = new InstallPathLastPlayDiscoverer(game.InstallPath);
                        break;
                    case LastPlayHintType.SteamGameId:
                        discoverer = new SteamGameLastPlayDiscoverer();
                        break;
                    case LastPlayHintType.SystemPathWithUnknownDir:
                        discoverer = new SystemPathWithUnknownDirLastPlayDiscoverer();
                        break;
                    case LastPlayHintType.UplayGameId:
                        discoverer = new UplayPathLastPlayDiscoverer();
                        break;
                    default:
                        throw new Exception(string.Format("Unsupported play time hint {0}", hint.HintType));
                }
                // The kind of the returned time depends on the discoverer. The full-path,
                // install-path and system-path discoverers return UTC last-write times, while the
                // Uplay discoverer returns a parsed log timestamp of unspecified kind.
                return discoverer.GetLastPlayTime(hint.HintPath, hint.HintKey);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
}
