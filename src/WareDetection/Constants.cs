/*
 * Holds one shared, read-only path fragment pointing into a steamapps folder.
 */
namespace GarleTro.WareDetection
{
    public static class Constants
    {
        public static readonly string kSteamappsPathPart = "steam\\steamapps";
    }
}
