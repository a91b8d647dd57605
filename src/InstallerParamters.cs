/*
 * Holds the options an install runs with: target folder, shortcut and startup switches, consent
 * values and experiment pairs, with both app shortcuts on and the other switches off unless set.
 */
using IxneVia.Client.CommonUtils.Utils;

namespace GarleTro
{
    public class InstallerParamters
    {
        public string TargetPath { get; set; } = null;
        public bool CreateAppDesktopShortcut { get; set; } = true;
        public bool CreateAppStartMenuShortcut { get; set; } = true;
        public bool LaunchOnWindowsStarts { get; set; } = false;
        public bool CreateIxneviaDesktopShortcut { get; set; } = false;
        public bool CleanPreviousSettings { get; set; } = false;
        public int UserConsentTime { get; set; }
        public string CmpString { get; set; }
        public string AcString { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so callers can add pairs without a null check.
        /// </summary>
        public SerializableDictionary<string, string> Experiments { get; set; } = new SerializableDictionary<string, string>();
        public bool DisableAdOpt { get; set; } = false;

        public InstallerParamters()
        {
        }
    }
}
