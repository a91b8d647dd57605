namespace GarleTro.Enums
{
    // The installer's states, in the order an installation goes through them.
    // IxneviaInstaller raises InstallerStateChanged with these; the state machine moves on them.
    public enum eInstallerState
    {
        Idle = 0,
        FetchingSetupLink,
        Initialized,
        DownloadingSetup,
        DownloadingGamesList,
        DownloadingBundledApps,
        SetupReadyForInstall,
        Installing,
        SetupInstalled,
        InstallingDotNetPrerequisites,
        PostInstallation,
        UpdateDefaultExtensions,
        InstalledSuccessfully,
        ErrorState,
    }
}
