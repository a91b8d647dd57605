namespace GarleTro.ThankYouPage
{
    // The tagged thank-you page: its URL, the extension it thanks for, and the browser to open it in.
    public class ThankYouPageParams
    {
        public string Url { get; set; }
        public string ExtensionId { get; set; }
        /// <summary>
        /// Plain holder; each value stays null unless the caller sets it.
        /// </summary>
        public string Browser { get; set; }
    }
}
