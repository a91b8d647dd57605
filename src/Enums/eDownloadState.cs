namespace GarleTro.Enums
{
    // The state a download reports with each FileDownloadProgressChanged event.
    public enum eDownloadState
    {
        Downloading = 0,
        CheckSumTest,
        Extracting,
        FinishedSuccessfully,
        FinishedUnsuccessfully,
        ErrorDownloading,
        ErrorDiskSpace,
        ErrorExtracting,
        ErrorCheckSum,
    }
}
