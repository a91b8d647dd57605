namespace IxneVia.Client.CommonUtils.IxneviaAPI.DTOs
{
    /// <summary>
    /// An app bundled with the installation (install info's bundledApps, keyed by extension id).
    /// </summary>
    public class BundledApp
    {
        public string Name { get; set; }

        public string Version { get; set; }

        /// <summary>Where the app's package is downloaded from.</summary>
        public string Url { get; set; }
    }
}
