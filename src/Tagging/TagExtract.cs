// How tag data is given.
// The real product reads its tag from the signed installer file; here the tag is one command-line
// argument: "tag:" followed by a URL query string (values URL-encoded, keys case-insensitive), e.g.
//
//   GarleTro.exe "tag:extensionid=abcdefgh&appname=My%20App&browser=chrome&thankyoupage=https%3A%2F%2Fexample.com%2Fthanks&utm_source=site"
//
// Keys:
//   extensionid, appname, appchannel, channel, language, browser, thankyoupage (the thank-you page URL),
//   partnerid (an integer), noads and selectedapp (1 or true),
//   utm_source, utm_medium, utm_campaign, utm_term, utm_content, referrer (the UrlParams).
// Unknown keys are ignored. Without a tag argument every field is empty (UrlParams is never null).
// The first argument that starts with "tag:" is the tag.

using System;
using System.Collections.Specialized;
using System.Web;
using IxneVia.Client.CommonUtils.IxneviaAPI.DTOs;

namespace GarleTro.Tagging
{
    public static class TagExtract
    {
        private const string kTagPrefix = "tag:";

        public static TaggingData Extract(string[] args)
        {
            TaggingData data = new TaggingData();

            string tag = FindTag(args);
            if (tag == null)
            {
                return data;
            }

            NameValueCollection values = HttpUtility.ParseQueryString(tag);

            data.ExtensionId = values["extensionid"];
            data.AppName = values["appname"];
            data.AppChannel = values["appchannel"];
            data.Channel = values["channel"];
            data.Language = values["language"];
            data.Browser = values["browser"];
            data.ThankYouPageUrl = values["thankyoupage"];
            data.NoAds = ParseBool(values["noads"]);
            data.SelectedApp = ParseBool(values["selectedapp"]);

            if (int.TryParse(values["partnerid"], out int partnerId))
            {
                data.PartnerId = partnerId;
            }

            data.UrlParams = new URLParams
            {
                Source = values["utm_source"],
                Medium = values["utm_medium"],
                Campaign = values["utm_campaign"],
                Term = values["utm_term"],
                Content = values["utm_content"],
                Referrer = values["referrer"]
            };

            return data;
        }

        private static string FindTag(string[] args)
        {
            if (args == null)
            {
                return null;
            }

            foreach (string arg in args)
            {
                if (arg != null && arg.StartsWith(kTagPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return arg.Substring(kTagPrefix.Length);
                }
            }

            return null;
        }

        private static bool ParseBool(string value)
        {
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
