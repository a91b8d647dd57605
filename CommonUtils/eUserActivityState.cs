namespace IxneVia.Client.CommonUtils
{
    /// <summary>
    /// The client's user activity state as stored in the registry (UserActivityState).
    /// </summary>
    public enum eUserActivityState
    {
        Zombie,
    }
}
