/*
 * Finds which entry of the Locales table fits a culture, trying the full culture name first and
 * then its first two characters.
 */
using System.Globalization;
using System.Linq;
using System.Web.UI;

namespace TalmeVio.Web.Site.UserControl
{
    public static class DatePicker
    {
        public static bool TryGetLocale(CultureInfo currentCulture, out string suffix)
        {
            // Ordinal comparison, so both matching steps are case-sensitive.
            if (Locales.Contains(currentCulture.Name, System.StringComparer.Ordinal))
            {
                suffix = currentCulture.Name;
                return true;
            }
            // Fallback step: "de-AT" is not in the table, so this tries "de", which matches and is
            // returned. For "en-US" the fallback "en" is not listed, so the method returns false
            // and sets suffix to null. A culture name shorter than two characters, such as the
            // empty name of the invariant culture, makes Substring throw.
            string localePart = currentCulture.Name.Substring(0, 2);
            if (Locales.Contains(localePart, System.StringComparer.Ordinal))
            {
                suffix = localePart;
                return true;
            }
            suffix = null;
            return false;
        }

        /// <summary>
        /// Public and mutable, so a caller that changes an entry changes what TryGetLocale matches.
        /// </summary>
        public static string[] Locales = {
            "af", "ar-DZ", "ar", "az", "bg", "bs", "ca", "cs", "cy-GB",
            "da", "de", "el", "en-AU", "en-GB", "en-NZ", "eo", "es",
            "et", "eu", "fa", "fi", "fo", "fr-CH", "fr", "ge", "gl",
            "he", "hi", "hr", "hu", "hy", "id", "is", "it", "ja",
            "kk", "km", "ko", "lb", "lt", "lv", "mk", "ml", "ms",
            "nl-BE", "nl", "no", "pl", "pt-BR", "pt", "rm", "ro", "ru",
            "sk", "sl", "sq", "sr-SR", "sr", "sv", "ta", "th", "tj",
            "tr", "uk", "vi", "zh-CN", "zh-HK", "zh-TW" };
    }
}
