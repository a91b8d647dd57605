/*
 * Holds command-line switch names as compile-time string constants shared by installer code.
 */
namespace GarleTro
{
    public static class InstallerSwitches
    {
        /// <summary>
        /// Being const, each value is baked into calling assemblies at compile time, so changing
        /// one requires rebuilding them; nothing enforces that values stay distinct.
        /// </summary>
        public const string kDisableCRI = "disable-cri";
        public const string kStartPos = "start-pos";
        public const string kTopMost = "top-most";
        public const string kCRIOrigin = "cri-origin";
        public const string kOverridePhasing = "override-phasing";
        public const string kDisableAutoRun = "disable-auto-run";
        public const string kOptOutCRI = "optout-cri";
        public const string kSanitizeSetupPath = "sanitize-setup-path";
        public const string kInstallCriSilent = "install-cri-silent";
        public const string kSkipSetup = "skip-setup";
        public const string kCriInstallerFile = "cri-installer-file";
        public const string kCallerPid = "caller-pid";
    }
}
