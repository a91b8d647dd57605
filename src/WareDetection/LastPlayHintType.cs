/*
 * Lists the kinds of source a last play time can be read from.
 */
namespace GarleTro.WareDetection
{
    public enum LastPlayHintType
    {
        FileInInstallDir = 1,
        FileFullPath = 2,
        SystemPath = 3,
        SteamGameId = 4,
        SystemPathWithUnknownDir = 5,
        UplayGameId = 6
    }
}
