namespace GarleTro.Enums
{
    // The outcome of running the Ixnevia setup (IxneviaInstaller.InstallIxneviaSetup and its callback).
    public enum eIxneviaInstallationResult
    {
        NotInstalled = 0,
        InstalledSuccesfully,
        InstallationFailed,
        InstallationFatalError,
        InstallationTimedout,
        InstallationCancelledIxneviaIsRunning,
        SetupCheckSumError,
        SetupExtractError,
        SetupMissing,
        SetupConfigurationFailed,
        SetupLaunchFailed,
        SetupElevationDeclined,
        SetupExitedWithError,
    }
}
