namespace GarleTro.StateMachine
{
    // The page's answer to a missing .NET prerequisite: {"runDotNetInstaller": true|false}.
    public class StateSetupInstalledParameters
    {
        /// <summary>
        /// Defaults to false, so it stays false unless the page sets it.
        /// </summary>
        public bool RunDotNetInstaller { get; set; }
    }
}
