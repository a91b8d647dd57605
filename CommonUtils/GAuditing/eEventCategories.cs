namespace IxneVia.Client.CommonUtils.GAuditing
{
    /// <summary>Google Analytics event categories (sent as the event's category).</summary>
    public enum eEventCategories
    {
        NONE,
        AverageDownloadRate,
        InstallerBandwidth,
        InstallerDownload,
        OVERWOLF_INSTALLER_ANALYTICS_EXIT,
        OVERWOLF_INSTALLER_EXIT_CODE,
    }

    /// <summary>Names of the extra information attached to Google Analytics events.</summary>
    public enum eInfo
    {
        OSVersion,
    }
}
