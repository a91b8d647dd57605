using IxneVia.Client.CommonUtils.IxneviaAPI.DTOs;

namespace GarleTro.Tagging
{
    // What the installer was tagged with (see TagExtract for how the tag is given).
    public class TaggingData
    {
        public string ExtensionId { get; set; }
        public string AppName { get; set; }
        public string AppChannel { get; set; }
        public string Channel { get; set; }
        public int? PartnerId { get; set; }
        public string Language { get; set; }
        public string Browser { get; set; }
        public string ThankYouPageUrl { get; set; }
        public bool NoAds { get; set; }
        public bool SelectedApp { get; set; }

        // The campaign (utm_*) parameters; never null.
        public URLParams UrlParams { get; set; } = new URLParams();
    }
}
