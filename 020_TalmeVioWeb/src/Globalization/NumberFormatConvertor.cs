using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TalmeVio.Web.Globalization
{
    /// <summary>
    /// Convert Excel format name from one culture to another.
    /// Relies on the number, currency symbol and culture to be separated by '#' characters from
    /// other strings in the Excel FormatString.
    /// </summary>
    public static class NumberFormatConvertor
    {
        /// <summary>
        /// Build a Regex that will recognise the currency symbol, group and decimal separators valid for
        /// the passed cultureinfo.
        /// </summary>
        /// <param name="ci">The CultureInfo that defined the number format we're interested in.</param>
        /// <returns></returns>
        private static Regex CreateReplacementRegEx(CultureInfo ci)
        {
            // Each symbol is a plain alternative. For en-US the pattern is "\$|,|\." because '$'
            // and '.' are escaped.
            return new Regex
                (
                    GetAppendCharacter(ci.NumberFormat.CurrencySymbol) + '|' +
                    GetAppendCharacter(ci.NumberFormat.NumberGroupSeparator) + '|' +
                    GetAppendCharacter(ci.NumberFormat.NumberDecimalSeparator)
                );
        }


        //List of characters that are special to Regular Expressions
        private static bool IsSpecialRegexCharacter(string s)
        {
            // Only single-character strings are matched, so longer currency symbols such as "kr."
            // are not escaped.
            switch (s)
            {
                case "$":
                case "(":
                case ")":
                case "*":
                case "+":
                case ".":
                case "?":
                case "[":
                case "\\":
                case "]":
                case "^":
                case "|":
                    return true;
                default:
                    return false;
            }
        }

        //Appends a '\' character if the character is a Special Regular Expression character
        private static string GetAppendCharacter(string s)
        {
            return IsSpecialRegexCharacter(s)
                      ? @"\" + s
                      : s;
        }

        //This object is only used for locking the dictionary during reads and additions, it doesn't need to contain anything
        private static readonly object Lockable = new object();

        /// <summary>
        /// Used to cache the commonest conversions between the server culture and the known client cultures
        ///Key is in the format "NumberFormat" + (char)1 + "SourceCultureCode" + (char)1 + "TargetCultureCode"
        /// Value is the converted number string
        /// </summary>
        private static readonly Dictionary<string, string> KnownConversions = new Dictionary<string, string>();

        /// <summary>
        /// Static Reference to US Culture
        /// </summary>
        private static readonly CultureInfo UsCulture = CultureInfo.CreateSpecificCulture("en-US");

        /// <summary>
        /// Build a dictionary key from the parameters passed.
        /// </summary>
        /// <param name="NumberFormat"></param>
        /// <param name="CultureFrom"></param>
        /// <param name="CultureTo"></param>
        /// <returns></returns>
        private static string GetKey(string NumberFormat, CultureInfo CultureFrom, CultureInfo CultureTo)
        {
            // Character 1 separates the parts, so a format and a culture name cannot run together
            // into the same key.
            return NumberFormat + System.Convert.ToChar(1) + CultureFrom.Name + System.Convert.ToChar(1) + CultureTo.Name;
        }

        /// <summary>
        /// Convert the NumberFormat supplied so that it will be treated as a source in the current culture
        /// </summary>
        /// <param name="NumberFormat">The Number Format Excel format string</param>
        /// <param name="CultureTo">The CultureInfo that we want to Convert to</param>
        /// <returns>String containing a the Convert format that can be used with the culture</returns>
        public static string Convert(string NumberFormat, CultureInfo CultureTo)
        {
            return Convert(NumberFormat, UsCulture, CultureTo);
        }

        /// <summary>
        /// Convert the NumberFormat supplied so that it will be treated as a source in the current culture
        /// </summary>
        /// <param name="NumberFormat">The Number Format Excel format string</param>
        /// <param name="CultureFrom">The Number Format Excel format string</param>
        /// <param name="CultureTo">The CultureInfo that we want to Convert to</param>
        /// <returns>String containing a the Convert format that can be used with the culture</returns>
        public static string Convert(string NumberFormat, CultureInfo CultureFrom, CultureInfo CultureTo)
        {
            // Cultures whose three symbols are the same need no conversion, and their formats are
            // never cached.
            if (CultureFrom.Equals(CultureTo) || SymbolsMatch(CultureFrom, CultureTo))
                return NumberFormat;
            return ConvertByCulture(NumberFormat, CultureFrom, CultureTo);
        }

        private static string ConvertByCulture(string NumberFormat, CultureInfo CultureFrom, CultureInfo CultureTo)
        {
            //Get a unique key name for the conversion
            string DictionaryKey = GetKey(NumberFormat,CultureFrom,CultureTo);
             string CachedValue;

            //See if the value is known in our dictionary; reads are locked too, as Dictionary is not safe to read during an add
            lock (Lockable)
            {
                if (!KnownConversions.TryGetValue(DictionaryKey, out CachedValue))
                {
                    //If the value isn't in there, build the appropriate replacement from the regex
                    CachedValue = ConvertNumberFormat(NumberFormat, CultureFrom, CultureTo);
                    //Add it to the dictionary
                    KnownConversions.Add(DictionaryKey, CachedValue); //add has to be locked
                }
            }
            return CachedValue;
        }

        private static bool SymbolsMatch(CultureInfo CultureFrom, CultureInfo CultureTo)
        {
            return (CultureFrom.NumberFormat.CurrencySymbol == CultureTo.NumberFormat.CurrencySymbol &&
                CultureFrom.NumberFormat.NumberGroupSeparator == CultureTo.NumberFormat.NumberGroupSeparator &&
                CultureFrom.NumberFormat.NumberDecimalSeparator == CultureTo.NumberFormat.NumberDecimalSeparator);
        }

        private static string ConvertNumberFormat(string NumberFormat, CultureInfo CultureFrom, CultureInfo CultureTo)
        {
            // Date and time formats are returned unchanged, because their separators are not
            // number separators.
            if (TalmeVio.NumberFormatConvertor.IsExcelFormatStringDateTime(NumberFormat))
                return NumberFormat;

            //Create a Regular expression that will match the separators that are in use.
            return CreateReplacementRegEx(CultureFrom).Replace(NumberFormat, m => Replace(NumberFormat, CultureFrom, CultureTo, m));
        }

        private static string Replace(string NumberFormat, CultureInfo CultureFrom, CultureInfo CultureTo, Match m)
        {
            //Check each capture group in turn and replace the date with the appropriate value.

            if (m.Value == CultureFrom.NumberFormat.CurrencySymbol)
            {
                // Test for explicit currency symbol. '$' and '[$$-809]' do not need replacing. $ could also be in quotes...
                if (m.Index > 0)
                {
                    // A currency symbol right after '[', '$' or a quote is literal text or locale
                    // tag syntax and is left unchanged, for example "[$$-809]".
                    if ("[$\"".Contains(NumberFormat[m.Index - 1].ToString()))
                    {
                        return CultureFrom.NumberFormat.CurrencySymbol;
                    }
                }

                return CultureTo.NumberFormat.CurrencySymbol;
            }

            // Checks run in order: currency, group, then decimal. If two cultures share a symbol,
            // the first matching branch wins.
            if (m.Value == CultureFrom.NumberFormat.NumberGroupSeparator)
                return CultureTo.NumberFormat.NumberGroupSeparator;

            if (m.Value == CultureFrom.NumberFormat.NumberDecimalSeparator)
                return CultureTo.NumberFormat.NumberDecimalSeparator;

            {
                // Only reached if the regex matched text equal to none of the three symbols.
                Exception Inner = new Exception("From "+CultureFrom.Name+", To "+CultureTo.Name+", NumberFormat "+NumberFormat+", Match "+m.Value);
                throw new ArgumentException("Invalid match in NumberFormat conversion.", Inner);
            }
        }
    }
}
