/*
 * Holds a binary name and two directory names as compile-time string constants.
 */
namespace GarleTro.WareDetection.Minecraft
{
    public static class MCConstants
    {
        public const string kMinecraftBinary = "minecraft.exe";
        public const string kCurseForgeDirectory = "curseforge";
        public const string kMinecraftDirectory = "minecraft";
    }
}
