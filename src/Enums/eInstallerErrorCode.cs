namespace GarleTro.Enums
{
    // The installer's error codes. The values are the process exit codes (full silent install prints
    // them as "Overwolf-<code>") and the value sent with the analytics error event, so they must not change.
    public enum eInstallerErrorCode
    {
        NoError = 0,
        Success = NoError,

        // Installation (process and host checks)
        GeneralInstallationError = 20001,
        InstallationFatalError = 20002,
        DotNetPrerequisitesError = 20003,
        LocalAppDataWritePermissionsError = 20004,
        InstallationTimeout = 20005,
        NsisError = 20006,
        InstallationCancelledOverwolfIsRunning = 20007,

        // Download of the setup and the other files
        ChecksumError = 20008,
        SetupExtractError = 20009,
        DownloadFailed = 20010,
        ServerConnectionError = 20011,
        SetupDownloadDiskSpaceError = 20012,
        AlternativeDownloadSuccess = 20013,

        // Install info and the web app's parameters
        InstallInfoConnectionError = 20014,
        InstallInfoConfigurationError = 20015,
        MissingGlobalParams = 20016,
        UnexpectedState = 20017,

        // Running the setup
        SetupTimedoutError = 20018,
        SetupFailureError = 20019,
        SetupMissingError = 20020,
        SetupConfigurationError = 20021,
        SetupLaunchError = 20022,
        SetupElevationDeclinedError = 20023,

        // The web app (a silent ow-electron install exits with this code when it can't load)
        InstallUnableToLoadWebView = 20024,
        WebappRenderError = 20025,

        SilentInstallNoProgressError = 20026,
        UserOn32BitOSArchitecture = 20027,
        SetupExitCodeError = 20028,
    }
}
