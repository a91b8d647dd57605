/*
 * Defines the kinds of hints for locating a game and the search options that go with them.
 */
using System;

namespace GarleTro.WareDetection
{
    /// <summary>
    /// Each option is a separate bit, so several can be combined with a bitwise or.
    /// </summary>
    [Flags]
    public enum GameDetectionHintOption
    {
        None = 1,
        IncludeSubFolders = 2,
        FolderOnly = 4
    }

    public enum GameDetectionHintType
    {
        Registry = 1,
        FilePath = 2,
        EpicGameId = 3,
        SteamId = 4,
        RegistryAndFilePath = 5,
        RiotGame = 6
    }
}
