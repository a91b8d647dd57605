namespace IxneVia.Client.CommonUtils.IxneviaAPI.Enums
{
    /// <summary>
    /// Counter ids of the tracking statistics. The values are those of <see cref="eIxneviaTracking"/>,
    /// which the installer casts them to for IxneviaAPI.Tracking.InsertStats.
    /// </summary>
    public enum eCounterDefinitions
    {
        COUNTER_ID_OW_INSTALLED_SUCCESSFULLY = 1,
        COUNTER_ID_OW_INSTALLER_UNABLE_TO_OPEN_THANKYOU_PAGE = 2,
        COUNTER_ID_GET_BUNDLED_APPS_DATA_FAILD = 3,
        COUNTER_ID_GET_GAMELIST_DATA_FAILD = 4,
    }

    /// <summary>
    /// Tracking statistics sent with IxneviaAPI.Tracking.InsertStats (same ids as <see cref="eCounterDefinitions"/>).
    /// </summary>
    public enum eIxneviaTracking
    {
        COUNTER_ID_OW_INSTALLED_SUCCESSFULLY = eCounterDefinitions.COUNTER_ID_OW_INSTALLED_SUCCESSFULLY,
        COUNTER_ID_OW_INSTALLER_UNABLE_TO_OPEN_THANKYOU_PAGE = eCounterDefinitions.COUNTER_ID_OW_INSTALLER_UNABLE_TO_OPEN_THANKYOU_PAGE,
        COUNTER_ID_GET_BUNDLED_APPS_DATA_FAILD = eCounterDefinitions.COUNTER_ID_GET_BUNDLED_APPS_DATA_FAILD,
        COUNTER_ID_GET_GAMELIST_DATA_FAILD = eCounterDefinitions.COUNTER_ID_GET_GAMELIST_DATA_FAILD,
    }
}
