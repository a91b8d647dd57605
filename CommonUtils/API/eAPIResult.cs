namespace IxneVia.Client.API
{
    /// <summary>Outcome of an Ixnevia API request.</summary>
    public enum eAPIResult
    {
        Success,
        Failure,
    }
}
