using Newtonsoft.Json;

namespace GarleTro.WebApp.Manifest
{
    /// <summary>
    /// JSON model of one window entry in the app manifest, with JsonProperty mapping each
    /// snake_case key to a property. The constructor sets the defaults before deserialization, so
    /// any key that is missing keeps them: empty strings, a taskbar entry shown, no size and not
    /// modal.
    /// </summary>
    public class AppManifestWindow
    {
        [JsonProperty("file")]
        public string IndexFile { get; set; }

        [JsonProperty("show_in_taskbar")]
        public bool ShowInTaskBar { get; set; }

        [JsonProperty("icon")]
        public string IconFile { get; set; }

        /// <summary>
        /// The setter is private, but the JsonProperty attribute still lets Json.NET set it during
        /// deserialization.
        /// </summary>
        [JsonProperty("size")]
        public WindowSize Size { get; private set; }

        [JsonProperty("is_modal")] 
        public bool IsModal { get; set; }

        [JsonProperty("transparency_key")] 
        public string TransparencyKey { get; private set; }

        public AppManifestWindow()
        {
            IndexFile = string.Empty;
            IconFile = string.Empty;
            // A missing show_in_taskbar leaves this true.
            ShowInTaskBar = true;
            Size = null;
            TransparencyKey = string.Empty;
        }
        
        /// <summary>
        /// Width and height are ints, and either one stays 0 if its key is missing.
        /// </summary>
        public class WindowSize
        {
            [JsonProperty("width")]
            public int Width { get; set; }

            [JsonProperty("height")]
            public int Height { get; set; }
        }
    }
}
