/*
 * Holds spreadsheet constants: per-language boolean words for parsing TRUE/FALSE text, and a
 * colour palette read by 1-based index to choose sheet-tab text colour. TryParse reduces any
 * culture to its language's specific culture, looks that up in the static table and falls back to
 * the invariant entry. GetTabUseWhiteTextFromIndex reads the palette and compares a weighted
 * brightness against a threshold. Both tables are built once at type initialisation and are not
 * written afterwards by this code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalmeVio.Web
{
    public static class ExcelConstants
    {
        /// <summary>
        /// Keys are the specific cultures that CreateSpecificCulture returns for each language, so
        /// lookups must build their key the same way. Adding a language whose specific culture
        /// equals an existing key makes the initializer's Add throw, and the type fails to
        /// initialise.
        /// </summary>
        private static Dictionary<CultureInfo, ExcelCultureInfo> _cultureInfo = new Dictionary<CultureInfo, ExcelCultureInfo>
        {
            { CultureInfo.CreateSpecificCulture("en"), new ExcelCultureInfo { FalseString = "FALSE", TrueString = "TRUE" } },
            { CultureInfo.CreateSpecificCulture("cs"), new ExcelCultureInfo { FalseString = "NEPRAVDA", TrueString = "PRAVDA" } },
            { CultureInfo.CreateSpecificCulture("da"), new ExcelCultureInfo { FalseString = "FALSK", TrueString = "SAND" } },
            { CultureInfo.CreateSpecificCulture("nl"), new ExcelCultureInfo { FalseString = "ONWAAR", TrueString = "WAAR" } },
            { CultureInfo.CreateSpecificCulture("fi"), new ExcelCultureInfo { FalseString = "EPÄTOSI", TrueString = "TOSI" } },
            { CultureInfo.CreateSpecificCulture("fr"), new ExcelCultureInfo { FalseString = "FAUX", TrueString = "VRAI" } },
            { CultureInfo.CreateSpecificCulture("de"), new ExcelCultureInfo { FalseString = "FALSCH", TrueString = "WAHR" } },
            { CultureInfo.CreateSpecificCulture("hu"), new ExcelCultureInfo { FalseString = "HAMIS", TrueString = "IGAZ" } },
            { CultureInfo.CreateSpecificCulture("it"), new ExcelCultureInfo { FalseString = "FALSO", TrueString = "VERO" } },
            { CultureInfo.CreateSpecificCulture("no"), new ExcelCultureInfo { FalseString = "USANN", TrueString = "SANN" } },
            { CultureInfo.CreateSpecificCulture("pl"), new ExcelCultureInfo { FalseString = "FAŁSZ", TrueString = "PRAWDA" } },
            { CultureInfo.CreateSpecificCulture("pt"), new ExcelCultureInfo { FalseString = "FALSO", TrueString = "VERDADEIRO" } },
            { CultureInfo.CreateSpecificCulture("ru"), new ExcelCultureInfo { FalseString = "ЛОЖЬ", TrueString = "ИСТИНА" } },
            { CultureInfo.CreateSpecificCulture("es"), new ExcelCultureInfo { FalseString = "FALSO", TrueString = "VERDADERO" } },
            { CultureInfo.CreateSpecificCulture("sv"), new ExcelCultureInfo { FalseString = "FALSK", TrueString = "SANN" } },
            { CultureInfo.CreateSpecificCulture("tr"), new ExcelCultureInfo { FalseString = "YANLIŞ", TrueString = "DOĞRU" } },
            { CultureInfo.CreateSpecificCulture("eu"), new ExcelCultureInfo { FalseString = "FALTSUA", TrueString = "EGIAZKOA" } },
            { CultureInfo.CreateSpecificCulture("ca"), new ExcelCultureInfo { FalseString = "FALS", TrueString = "CERT" } },
            { CultureInfo.CreateSpecificCulture("gl"), new ExcelCultureInfo { FalseString = "FALSO", TrueString = "VERDADEIRO" } },
            { CultureInfo.InvariantCulture, new ExcelCultureInfo {FalseString = "FALSE", TrueString = "TRUE" } }
        };

        public static bool TryParse(string s, CultureInfo culture, out bool b)
        {
            ExcelCultureInfo cult;
            // The region is dropped: fr-CA and fr-BE both become "fr", whose specific culture
            // matches the "fr" key. A null culture throws here.
            CultureInfo specific = CultureInfo.CreateSpecificCulture(culture.TwoLetterISOLanguageName);
            if (!_cultureInfo.TryGetValue(specific, out cult))
                cult = _cultureInfo[CultureInfo.InvariantCulture];

            // The match ignores case, with casing rules taken from the current thread culture
            // rather than the culture argument. Example: under de-DE, "wahr" gives b = true, while
            // "TRUE" matches neither word.
            if (String.Equals(s, cult.FalseString, StringComparison.CurrentCultureIgnoreCase))
            {
                b = false;
                return true;
            }
            if (String.Equals(s, cult.TrueString, StringComparison.CurrentCultureIgnoreCase))
            {
                b = true;
                return true;
            }

            // When nothing matches, b is false and so is the return value, so callers must check
            // the return to tell "FALSCH" from text that could not be parsed.
            b = false;
            return false;
        }

        private class ExcelCultureInfo
        {
            public string FalseString;
            public string TrueString;
        }

        /// <summary>
        /// Entry n-1 holds the colour for 1-based index n, so the valid index range is 1 to Length.
        /// </summary>
        public static int[] ExcelPalette { get; private set; } = new int[]{
            0X4B4749,
            0XDDDDDD,
            0X1C76D0,
            0XBDBDFC,
            0XFFF9F2,
            0X8F8FF8,
            0X1818B0,
            0XE0E0FF,
            0X9D5717,
            0XF5D8C6,
            0XF8F8F8,
            0XE8B69D,
            0X93F8FF,
            0XFAEBE1,
            0XBBBBBB,
            0X7D7D7D,
            0XDB9570,
            0X439DFF,
            0X5BBA84,
            0X5D5DEB,
            0X85857F,
            0X74C3CC,
            0X5668AB,
            0XB06690,
            0XCF6818,
            0X007FFF,
            0X1A963C,
            0X0000DB,
            0X545052,
            0X008A95,
            0X202192,
            0XBF386F,
            0XF2F2FF,
            0XC7F2E0,
            0X95E5C4,
            0X7CD2A8,
            0XDEFFF2,
            0X286E3C,
            0XE6FFFF,
            0X64BF8C,
            0XE8F6FF,
            0XC7E8FF,
            0X73B6FF,
            0X5D5DEE,
            0X439DFF,
            0XDB9570,
            0X00E4F3,
            0X9B9B9B,
            0XEEEEEE,
            0XA1CFFF,
            0XD2D7D7,
            0XB4B4B9,
            0X85857F,
            0XC6FDFF,
            0XFFFFFF,
            0X000000
        };

        /// <summary>
        /// True when the palette colour at a 1-based Excel colour index (held as 0xBBGGRR) is dark enough that a
        /// sheet tab shows its name in white; false for light colours and for indexes outside the palette.
        /// </summary>
        public static bool GetTabUseWhiteTextFromIndex(int colorIndex)
        {
            // Indexes out of range, including 0 and negatives, give dark text rather than
            // throwing.
            if (colorIndex < 1 || colorIndex > ExcelPalette.Length)
                return false;
            int c = ExcelPalette[colorIndex - 1];
            // Weights the low, middle and high bytes by 299, 587 and 114, which sum to 1000, so
            // the test means weighted brightness below 128 on a 0–255 scale. Example: the last
            // entry, 0x000000, gives 0, so white text; the one before it, 0xFFFFFF, gives 255000,
            // so not white.
            return (c & 0xFF) * 299 + ((c >> 8) & 0xFF) * 587 + ((c >> 16) & 0xFF) * 114 < 128000;
        }
    }
}
