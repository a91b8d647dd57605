namespace IxneVia.Client.CommonUtils
{
    /// <summary>
    /// Options for how the process formats the entries it queues to its log.
    /// </summary>
    public static class ProcessQueueOptions
    {
        /// <summary>
        /// true: log entries (dates, formatted arguments) use the user's own ("natural") culture;
        /// false: they use the invariant culture, so every log reads the same whatever the locale.
        /// </summary>
        public static bool UseNatureCulture { get; set; } = true;
    }
}
