/*
 * A plain property bag with no logic: one target folder path, one language string and five yes/no
 * switches. Strings start as null and switches start as false until they are set.
 */
namespace GarleTro.StateMachine
{
    // The installation choices the page sends (control.SetGlobalParameters), see GlobalParametersJSParser.
    public class GlobalParameters
    {
        public string TargetDirectory { get; set; }
        public bool CreateIxneviaDesktopIcon { get; set; }
        public bool CreateAppDesktopIcon { get; set; }
        public bool CreateAppStartMenuShortcut { get; set; }
        public bool StartIxneviaOnStartup { get; set; }
        public bool CleanPreviouslyInstalledDataAndSettings { get; set; }
        public string Language { get; set; }
    }
}
