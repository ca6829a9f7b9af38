/*
 * Extension-method string helpers: comparison-aware Contains and Replace, joining with separators,
 * prefixes and suffixes, unique-name generation, address-prefix tests, SearchStringTypes negation,
 * character filtering and OEM decoding. Most methods stand alone. ReplaceLazy builds on Contains
 * and the comparison-aware Replace, and the shorter Join and GetNextUniqueOrdinal overloads
 * forward to their fullest overload with default arguments. No method keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio;

public static class StringExtensions
{
    public static bool Contains(this string outer, string value, StringComparison comparisonType)
    {
        // IndexOf gives -1 only when there is no match; an empty value matches at index 0, so it
        // always counts as contained.
        return !(outer.IndexOf(value, comparisonType) == -1);
    }

    // Replace a string in all locations, using the comparisonType to match
    public static string Replace(this string source, string oldValue, string newValue, StringComparison comparisonType)
    {
        if (source == null)
        {
            // A null source raises NullReferenceException, the same exception an instance call on
            // null gives.
            throw new NullReferenceException();
        }

        if (oldValue == null)
        {
            throw new ArgumentNullException("oldValue");
        }

        if (oldValue == string.Empty)
        {
            // An empty oldValue would match at startingPos on every pass without moving it
            // forward, so the loop below would never end.
            throw new ArgumentException("oldValue");
        }

        var result = new System.Text.StringBuilder();

        var startingPos = 0;
        int nextMatch = source.IndexOf(oldValue, comparisonType);
        // Example with OrdinalIgnoreCase, "aXbxc", "x" and "-": matches at 1 and 3 append "a-" and
        // "b-", the search from 4 finds none, and the tail "c" completes "a-b-c".
        while (nextMatch != -1)
        {
            result.Append(source.Substring(startingPos, nextMatch - startingPos));
            // A null newValue appends nothing, so matches are simply removed.
            result.Append(newValue);

            // Searching resumes after the whole match, so text just inserted from newValue is
            // never searched again, even when it contains oldValue.
            startingPos = nextMatch + oldValue.Length;
            nextMatch = source.IndexOf(oldValue, startingPos, comparisonType);
        }

        // This is the rest after the last match; with no match at all it is the whole source.
        result.Append(source.Substring(startingPos));
        return result.ToString();
    }

    public static string ReplaceLazy(this string source, string oldValue, Func<string> newValueFunc,
        StringComparison comparisonType)
    {
        // Because of this test newValueFunc runs only when there is at least one match, and it
        // runs once, its single result going into every occurrence.
        if (source.Contains(oldValue, comparisonType))
        {
            if (comparisonType == StringComparison.Ordinal)
            {
                //special case reuse of string.Replace where that can give hints.
                return source.Replace(oldValue, newValueFunc());
            }
            else
            {
                //General Replace function.
                return source.Replace(oldValue, newValueFunc(), comparisonType);
            }
        }
        else return source;
    }

    /// <summary>
    /// Replaces the last occurrence of a string, using the comparisonType to match.
    /// </summary>
    /// <param name="Source">string to be worked on</param>
    /// <param name="Find">string to find</param>
    /// <param name="Replace">String to replace with</param>
    /// <param name="comparisonType">Comparison type defaults to Ordinal</param>
    /// <returns>The new string</returns>
    public static string ReplaceLast(this string Source, string Find, string Replace,
        StringComparison comparisonType = StringComparison.Ordinal)
    {
        // Example: "a.b.c" with "." and "-" finds the last "." at 3, removes it and inserts "-"
        // there, giving "a.b-c".
        int Place = Source.LastIndexOf(Find, comparisonType);

        if (Place == -1)
            return Source;

        string result = Source.Remove(Place, Find.Length).Insert(Place, Replace);
        return result;
    }

    public static string Repeat(this string source, int times)
    {
        // The capacity is preset to the final length; a negative times with a non-empty source
        // makes it negative, which StringBuilder rejects with ArgumentOutOfRangeException.
        var sb = new System.Text.StringBuilder(times * source.Length);
        // A times of 0 leaves the builder empty and returns "".
        for (int i = 0; i < times; i++)
        {
            sb.Append(source);
        }

        return sb.ToString();
    }

    public static string Join(this IEnumerable<string> source, string Seperator,
        string Prefix, string Suffix)
    {
        var sb = new System.Text.StringBuilder();
        // Empty at first, so the first item gets no separator; {"a","b"} with ",", prefix "[" and
        // suffix "]" gives "[a,b]".
        string seperator = "";

        if (!string.IsNullOrEmpty(Prefix))
            sb.Append(Prefix);

        // An empty source adds nothing here, giving just prefix and suffix, e.g. "[]".
        foreach (var item in source)
        {
            sb.Append(seperator + item);
            seperator = Seperator;
        }

        if (!string.IsNullOrEmpty(Suffix))
            sb.Append(Suffix);

        return sb.ToString();
    }

    public static string Join(this IEnumerable<string> source, string Seperator)
    {
        // Null prefix and suffix are skipped by the IsNullOrEmpty checks, so {"a","b"} with ","
        // gives "a,b".
        return source.Join(Seperator, null, null);
    }

    public static string Join(this IEnumerable<KeyValuePair<string, string>> source,
        string PairSeperator, string ListSeperator, string Prefix, string Suffix)
    {
        var sb = new System.Text.StringBuilder();
        string seperator = "";

        if (!string.IsNullOrEmpty(Prefix))
            sb.Append(Prefix);

        foreach (var item in source)
        {
            // Example: pairs a/1 and b/2 with "=" and "&" give "a=1&b=2"; a null key or value
            // concatenates as empty text.
            sb.Append(seperator + item.Key + PairSeperator + item.Value);
            seperator = ListSeperator;
        }

        if (!string.IsNullOrEmpty(Suffix))
            sb.Append(Suffix);

        return sb.ToString();
    }

    public static string Join(this IEnumerable<KeyValuePair<string, string>> source,
        string PairSeperator, string ListSeperator)
    {
        return source.Join(PairSeperator, ListSeperator, null, null);
    }

    /// <summary>
    /// Escape the string, with or without the double-quote marks.
    /// </summary>
    public static string EscapeString(this string StringToWrite, bool addDoubleQuotes = true)
    {
        // Example: the text He said "hi" becomes "He said \"hi\"" with the quotes added, or the
        // same without the outer quotes when addDoubleQuotes is false.
        return System.Web.HttpUtility.JavaScriptStringEncode(StringToWrite, addDoubleQuotes);
    }

    /// <summary>
    /// Windows still uses \r\n for new lines, but Linux just uses \n.
    /// Many C# functions ignore this, which gets weird results when you output to a text file
    /// do this fix before you output.
    /// </summary>
    public static string FixNewLines(this string str)
    {
        if (string.IsNullOrEmpty(str))
            return str; //granted trival

        // The lookbehind changes only a \n with no \r before it, so "a\nb\r\nc" becomes
        // "a\r\nb\r\nc", running it twice changes nothing more, and a lone \r is left alone.
        return System.Text.RegularExpressions.Regex.Replace(str, "(?<!\r)\n", "\r\n");
    }

    public static string GetNextUniqueOrdinal(this string baseString, int? maxLength, Predicate<string> isUniqueFunc)
    {
        // Uses parenthesised ordinals and no attempt limit.
        return GetNextUniqueOrdinal(baseString, maxLength, true, isUniqueFunc);
    }

    /// <summary>
    /// As below, giving null once maximumAttempts candidates have all been refused.
    /// </summary>
    public static string GetNextUniqueOrdinal(this string baseString, Predicate<string> conditionSatisfied, int maximumAttempts)
    {
        // A null maxLength means candidates are never truncated.
        return GetNextUniqueOrdinal(baseString, null, true, conditionSatisfied, maximumAttempts);
    }

    public static string GetNextUniqueOrdinal(this string baseString, int? maxLength, bool includeParens,
        Predicate<string> isUniqueFunc, int maximumAttempts = int.MaxValue)
    {
        int i = 1;

        // Loops until isUniqueFunc accepts a candidate, so without maximumAttempts a predicate that
        // never returns true never ends.
        while (i <= maximumAttempts)
        {
            // The first attempt is the bare base; later ones add " (2)", " (3)" and so on, or "
            // 2", " 3" without parentheses.
            var ordinal = i == 1 ? "" : includeParens ? $" ({i})" : $" {i}";
            // Example with "Report" and maxLength 9: attempt 1 is "Report"; attempt 2 would be 10
            // characters, so the base is cut to "Repor" and gives "Repor (2)"; a maxLength shorter
            // than the ordinal makes Substring throw.
            var candidate = (!maxLength.HasValue || (baseString.Length + ordinal.Length) <= maxLength) ? (baseString + ordinal) : (baseString.Substring(0, maxLength.Value - ordinal.Length) + ordinal);
            if (isUniqueFunc(candidate))
            {
                return candidate;
            }

            i++;
        }
        // Reached only after maximumAttempts candidates were refused; a maximumAttempts below 1
        // returns null without calling the predicate.
        return null;
    }

    #region Internet Address Analysis

    public static bool IsInternetAddress(this string possibleAddr)
    {
        return possibleAddr.IsNullOrEmpty() == false &&
               (possibleAddr.StartsWith("www.", StringComparison.InvariantCultureIgnoreCase) == true
                || System.Text.RegularExpressions.Regex.IsMatch(possibleAddr, "^[a-z]+://", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
    }

    public static bool IsRelativeInternetAddress(this string possibleAddr)
    {
        // Only the "./" and "../" prefixes count, so "../img" is true and "/img" or "img/x" are
        // false.
        return (possibleAddr != null
                // specifically start with "./" or "../"
                && (possibleAddr.StartsWith("./") || possibleAddr.StartsWith("../")));
    }

    public static bool IsMailToAddress(this string possibleAddr)
    {
        // Only the prefix is tested, so "MAILTO:" with nothing after it is also true.
        return (possibleAddr != null
                && possibleAddr.StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase) == true);
    }

    public static bool IsPhoneAddress(this string possibleAddr)
    {
        // Either "callto:" or "tel:" in any letter case counts.
        return (possibleAddr != null
                && (possibleAddr.StartsWith("callto:", StringComparison.InvariantCultureIgnoreCase) == true
                    || possibleAddr.StartsWith("tel:", StringComparison.InvariantCultureIgnoreCase) == true));
    }

    #endregion

    #region Uppercase Splitting

    public static string SplitCamelCase(this string input)
    {
        // A space goes before each capital that follows a lowercase ASCII letter: "parseXmlValue"
        // becomes "parse Xml Value", "myXMLFile" becomes "my XMLFile", and "XMLFile" is unchanged.
        return System.Text.RegularExpressions.Regex.Replace(input, "(?<=[a-z])([A-Z])", " $1");
    }

    #endregion

    public static bool IsNullOrEmpty(this string str)
    {
        // As an extension method this can be called on a null reference and returns true.
        return string.IsNullOrEmpty(str);
    }

    public static bool IsNotNullOrEmpty(this string str) => !string.IsNullOrEmpty(str);

    public static string[] Split(this string str, string splitter, StringSplitOptions options = System.StringSplitOptions.None)
    {
        // The single separator is wrapped in an array for the string[] overload; "a::b" split on
        // "::" gives {"a","b"}, and with None "::a" keeps an empty first entry, giving {"", "a"}.
        return str.Split(new[] { splitter }, options);
    }

    #region SearchString

    public static bool IsNotSearch(this SearchStringTypes sst)
    {
        // True only for the four Not members.
        return sst == SearchStringTypes.NotExact || sst == SearchStringTypes.NotStartsWith ||
               sst == SearchStringTypes.NotContains || sst == SearchStringTypes.NotEndsWith;
    }

    public static SearchStringTypes Negate(this SearchStringTypes sst)
    {
        // Each listed member maps to its counterpart, so Negate applied twice gives back the
        // original, and each swap flips IsNotSearch.
        switch (sst)
        {
            case SearchStringTypes.Exact:
                return SearchStringTypes.NotExact;
            case SearchStringTypes.StartsWith:
                return SearchStringTypes.NotStartsWith;
            case SearchStringTypes.Contains:
                return SearchStringTypes.NotContains;
            case SearchStringTypes.EndsWith:
                return SearchStringTypes.NotEndsWith;
            case SearchStringTypes.NotExact:
                return SearchStringTypes.Exact;
            case SearchStringTypes.NotStartsWith:
                return SearchStringTypes.StartsWith;
            case SearchStringTypes.NotContains:
                return SearchStringTypes.Contains;
            case SearchStringTypes.NotEndsWith:
                return SearchStringTypes.EndsWith;
            default:
                // Any other member comes back unchanged.
                return sst;
        }
    }

    #endregion

    public static string RemoveWhiteSpace(this string str)
    {
        // char.IsWhiteSpace covers tabs, line breaks and non-breaking spaces as well as spaces, so
        // "a b\tc" becomes "abc".
        return new string(str.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    public static string RemoveCrLf(this string str)
    {
        // Only CR and LF go; spaces and tabs stay, so "a\r\n b" becomes "a b".
        return new string(str.Where(c => c != '\r' && c != '\n').ToArray());
    }

    /// <summary>
    /// Text whose characters are bytes of the OEM code page (one byte a character, as a service
    /// sends DOS-encoded text) decoded to Unicode. Text holding any character above 0xFF is
    /// already Unicode and is returned unchanged.
    /// </summary>
    public static string OEMToUnicode(this string str)
    {
        // An empty string passes this test and decodes to "".
        if (str == null || str.Any(c => c > 0xFF))
        {
            return str;
        }

        // The code page comes from the current culture, so the same input can decode differently
        // under another culture.
        var oem = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        // Each char becomes its low byte, which loses nothing because the test above lets through
        // only values up to 0xFF.
        return oem.GetString(str.Select(c => (byte)c).ToArray());
    }
}
