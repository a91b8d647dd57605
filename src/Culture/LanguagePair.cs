/*
 * Pairs a display name with a CultureInfo and shows that name with its first letter upper-cased.
 */
using System.Globalization;

namespace GarleTro.Culture
{
    public class LanguagePair
    {
        public string NativeName { get; set; }
        public CultureInfo CultureInfo { get; set; }

        public override string ToString()
        {
            var str = NativeName;

            // One-character names come back unchanged, and a null NativeName throws here.
            if (NativeName.Length > 1)
            {
                // ToUpper follows the current culture, so "español" becomes "Español".
                str = NativeName.Substring(0, 1).ToUpper() + NativeName.Substring(1, NativeName.Length - 1);
            }

            return str;
        }
    }
}
