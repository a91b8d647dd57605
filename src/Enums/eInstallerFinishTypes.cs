namespace GarleTro.Enums
{
    // How an installation ended; its name makes the "Finish_<type>" analytics counter.
    // The default is CancelBeforDownload: nothing else has set it when the user leaves before a download.
    public enum eInstallerFinishTypes
    {
        CancelBeforDownload = 0,
        CancelAfterStartDownload,
        DownloadFailed,
        ChecksumError,
        SetupExtractError,
        InstallFailed,
        InstalledSuccesfully,
    }
}
