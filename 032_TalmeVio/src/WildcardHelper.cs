using System;
using System.Text.RegularExpressions;

namespace TalmeVio
{
    /// <summary>
    /// Searches with the wildcards a user types: * for any run of characters and ? for one.
    /// </summary>
    public static class WildcardHelper
    {
        public static bool HasWildcard(string pattern) => pattern != null && pattern.IndexOfAny(new[] { '*', '?' }) >= 0;

        /// <summary>
        /// The regular expression matching the whole of a wildcard pattern; [..] stays a set of
        /// characters. isWildcard tells whether the pattern has any wildcard.
        /// </summary>
        public static string GetRegEx(string pattern, out bool isWildcard)
        {
            isWildcard = HasWildcard(pattern);
            return "^" + Regex.Escape(pattern ?? string.Empty).Replace(@"\[", "[").Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }

        /// <summary>
        /// As GetRegEx, but [ and ] are taken literally (as in MDX names such as [Measures]).
        /// </summary>
        public static string GetRegExWithEscapedSquareBrackets(string pattern, out bool isWildcard)
        {
            isWildcard = HasWildcard(pattern);
            return "^" + Regex.Escape(pattern ?? string.Empty).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }

        /// <summary>
        /// True when input matches the wildcard pattern (a pattern without wildcards must equal
        /// the input).
        /// </summary>
        public static bool IsMatch(string input, string pattern, bool ignoreCase)
        {
            if (input == null || pattern == null)
                return false;
            string regex = GetRegExWithEscapedSquareBrackets(pattern, out _);
            return Regex.IsMatch(input, regex, ignoreCase ? RegexOptions.IgnoreCase | RegexOptions.Singleline : RegexOptions.Singleline);
        }

        /// <summary>
        /// Wraps a search without wildcards in *..*, so it finds the text anywhere.
        /// </summary>
        public static string EnsureSearchIsWild(string search)
        {
            return string.IsNullOrEmpty(search) || HasWildcard(search) ? search : "*" + search + "*";
        }

        /// <summary>
        /// Splits typed text into what to look for and how: *abc* contains, abc* starts with,
        /// *abc ends with, abc exactly; other wildcards make a regular expression.
        /// </summary>
        public static void GetSearchCriteria(string text, out string searchFor, out SearchStringTypes searchType)
        {
            text = text ?? string.Empty;
            bool starts = text.StartsWith("*"), ends = text.Length > 1 && text.EndsWith("*");
            string inner = text.Substring(starts ? 1 : 0, text.Length - (starts ? 1 : 0) - (ends ? 1 : 0));
            if (HasWildcard(inner))
            {
                searchFor = GetRegExWithEscapedSquareBrackets(text, out _);
                searchType = SearchStringTypes.RegularExpression;
                return;
            }
            searchFor = inner;
            searchType = starts && ends ? SearchStringTypes.Contains
                : starts ? SearchStringTypes.EndsWith
                : ends ? SearchStringTypes.StartsWith
                : SearchStringTypes.Exact;
        }

        public static StringComparison GetCaseSensitivity(CaseSensitivities caseSensitivity)
        {
            return caseSensitivity == CaseSensitivities.Sensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
        }

        /// <summary>
        /// The test (value, searchFor, comparison) for a kind of search; Unknown searches for the
        /// text anywhere.
        /// </summary>
        public static Func<string, string, StringComparison, bool> GetPredicate(SearchStringTypes searchType)
        {
            switch (searchType)
            {
                case SearchStringTypes.NotContains: return (s, f, c) => !Contains(s, f, c);
                case SearchStringTypes.StartsWith: return (s, f, c) => s != null && s.StartsWith(f, c);
                case SearchStringTypes.NotStartsWith: return (s, f, c) => s == null || !s.StartsWith(f, c);
                case SearchStringTypes.EndsWith: return (s, f, c) => s != null && s.EndsWith(f, c);
                case SearchStringTypes.NotEndsWith: return (s, f, c) => s == null || !s.EndsWith(f, c);
                case SearchStringTypes.Exact: return (s, f, c) => string.Equals(s, f, c);
                case SearchStringTypes.NotExact: return (s, f, c) => !string.Equals(s, f, c);
                case SearchStringTypes.RegularExpression:
                    return (s, f, c) => s != null && Regex.IsMatch(s, f, IgnoresCase(c) ? RegexOptions.IgnoreCase : RegexOptions.None);
                default: return Contains;
            }
        }

        private static bool Contains(string s, string f, StringComparison c) => s != null && s.IndexOf(f, c) >= 0;

        private static bool IgnoresCase(StringComparison c) =>
            c == StringComparison.CurrentCultureIgnoreCase || c == StringComparison.InvariantCultureIgnoreCase || c == StringComparison.OrdinalIgnoreCase;
    }
}
