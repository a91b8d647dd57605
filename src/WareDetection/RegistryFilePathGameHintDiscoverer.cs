/*
 * Finds a game by reading a folder path from the registry and confirming that a named file or
 * folder exists inside it. That inner path, not the registry folder, becomes the game's
 * InstallPath.
 */
using Microsoft.Win32;
using IxneVia.Client.CommonUtils.SharedFramework;
using System;
using System.IO;

namespace GarleTro.WareDetection
{
    public sealed class RegistryFilePathGameHintDiscoverer : IGameHintDiscoverer
    {
        public bool Discover(Game game, GameDetectionHint hint)
        {
            try
            {
                // HintPath is split at its last backslash into key and value name, so
                // HKEY_LOCAL_MACHINE\SOFTWARE\X\Dir gives key ...\X and value Dir. With no
                // backslash, Substring throws and the catch returns false.
                var hintPathSepIndex = hint.HintPath.LastIndexOf('\\');
                var hintPathTokens = new string[2] { hint.HintPath.Substring(0, hintPathSepIndex), hint.HintPath.Substring(hintPathSepIndex + 1) };
                var regValue = Registry.GetValue(hintPathTokens[0], hintPathTokens[1], null) as string;

                if (regValue == null || !Directory.Exists(regValue))
                {
                    return false;
                }

                // make sure file / folder exists
                var fileCheckPath = Path.Combine(regValue, hint.HintKey);
                if (!File.Exists(fileCheckPath) && !Directory.Exists(fileCheckPath))
                {
                    return false;
                }

                game.InstallPath = fileCheckPath;

                return true;

            }
            catch
            {
                return false;
            }
        }
    }
}
