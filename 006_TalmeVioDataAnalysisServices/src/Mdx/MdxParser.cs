using System;
using System.Collections.Generic;
using System.Text;

namespace TalmeVio.Data.Mdx
{
    /// <summary>
    /// Reads and writes the MDX text forms the engine passes around: "colon" members and sets (an MDX
    /// expression given where a member or set unique name is expected, written like the DAX colon forms as
    /// prefix + caption + ":=" + expression), WITH expressions kept from the data source, and bracketed
    /// unique names.
    /// </summary>
    public static class MdxParser
    {
        private const string MdxColonMemberPrefix = "MDX:";
        private const string MdxColonSetPrefix = "MDXSET:";
        private const string WithColonPrefix = "WITH:";
        private const string CaptionSeparator = ":=";

        public static string CreateMdxColonMember(string mdx) => MdxColonMemberPrefix + mdx;

        public static string CreateMdxColonMember(string mdx, string caption) => MdxColonMemberPrefix + caption + CaptionSeparator + mdx;

        public static bool IsMdxColonMember(string member, out string mdx, out string caption) => IsColonStatement(member, MdxColonMemberPrefix, out mdx, out caption);

        public static string CreateMdxColonSet(string mdx) => MdxColonSetPrefix + mdx;

        public static string CreateMdxColonSet(string mdx, string caption) => MdxColonSetPrefix + caption + CaptionSeparator + mdx;

        public static bool IsMdxColonSet(string member, out string mdx, out string caption) => IsColonStatement(member, MdxColonSetPrefix, out mdx, out caption);

        public static string CreateWithColonExpression(string expression) => WithColonPrefix + expression;

        public static bool IsWithColonExpression(string text, out string expression) => IsColonStatement(text, WithColonPrefix, out expression, out _);

        /// <summary>
        /// The prefix match ignores case; without ":=" the whole text after the prefix is the expression and
        /// the caption is null.
        /// </summary>
        private static bool IsColonStatement(string text, string prefix, out string expression, out string caption)
        {
            expression = caption = null;
            if (text == null || text.Length <= prefix.Length || !text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;
            var rest = text.Substring(prefix.Length);
            int index = rest.IndexOf(CaptionSeparator, StringComparison.Ordinal);
            if (index == -1)
            {
                expression = rest;
                return true;
            }
            caption = rest.Substring(0, index);
            expression = rest.Substring(index + CaptionSeparator.Length);
            return true;
        }

        /// <summary>
        /// Splits a unique name such as [Date].[Year].&amp;[2020] into its bracketed parts ("[Date]", "[Year]",
        /// "&amp;[2020]"); with unescapeParts the brackets and the key marker go and "]]" becomes "]". Gives
        /// false when the name is not a dotted list of bracketed parts. Without checkBrackets a part may also
        /// be bare text up to the next dot, as in [Product].[Category].Colour; with stripEnd whatever cannot
        /// be read at the end is dropped and the parts before it are given.
        /// </summary>
        public static bool TryParseUniqueNameParts(string uniqueName, out string[] parts, bool unescapeParts = false, bool checkBrackets = true, bool stripEnd = false)
        {
            var list = new List<string>();
            bool complete = ReadUniqueNameParts(uniqueName, list, unescapeParts, checkBrackets);
            parts = complete || (stripEnd && list.Count > 0) ? list.ToArray() : null;
            return parts != null;
        }

        private static bool ReadUniqueNameParts(string uniqueName, List<string> list, bool unescapeParts, bool checkBrackets)
        {
            if (string.IsNullOrEmpty(uniqueName))
                return false;
            int i = 0;
            while (i < uniqueName.Length)
            {
                int start = i;
                if (uniqueName[i] == '&')
                    i++;
                if (!checkBrackets && i < uniqueName.Length && uniqueName[i] != '[' && uniqueName[i] != '.')
                {
                    int end = uniqueName.IndexOf('.', i);
                    if (end == -1)
                        end = uniqueName.Length;
                    list.Add(uniqueName.Substring(unescapeParts ? i : start, end - (unescapeParts ? i : start)));
                    i = end;
                }
                else
                {
                    if (i >= uniqueName.Length || uniqueName[i] != '[')
                        return false;
                    var name = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= uniqueName.Length)
                            return false;
                        if (uniqueName[i] == ']')
                        {
                            if (i + 1 < uniqueName.Length && uniqueName[i + 1] == ']')
                            {
                                name.Append(']');
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        name.Append(uniqueName[i++]);
                    }
                    list.Add(unescapeParts ? name.ToString() : uniqueName.Substring(start, i - start));
                }
                if (i < uniqueName.Length)
                {
                    if (uniqueName[i] != '.' || i + 1 == uniqueName.Length)
                        return false;
                    i++;
                }
            }
            return true;
        }

        /// <summary>
        /// One part of a unique name without its brackets, "]]" read as "]" ("[First Char]" gives "First Char");
        /// bare text is given as it stands.
        /// </summary>
        public static string UnescapeNamePart(string part) => TryParseUniqueNameParts(part, out var parts, true) && parts.Length == 1 ? parts[0] : part;

        /// <summary>
        /// As above; isKey tells whether the last part is a key (&amp;[...]).
        /// </summary>
        public static bool TryParseUniqueNameParts(string uniqueName, out string[] parts, bool unescapeParts, out bool isKey)
        {
            isKey = false;
            if (!TryParseUniqueNameParts(uniqueName, out parts, false))
                return false;
            isKey = parts[parts.Length - 1].StartsWith("&", StringComparison.Ordinal);
            return !unescapeParts || TryParseUniqueNameParts(uniqueName, out parts, true);
        }

        /// <summary>
        /// Splits a list of unique names at the separator, except inside brackets, e.g.
        /// "[Date].[Year],[Product]" gives "[Date].[Year]" and "[Product]". Empty items are dropped.
        /// </summary>
        public static string[] ParseUniqueNames(string text, char separator)
        {
            var names = new List<string>();
            if (string.IsNullOrEmpty(text))
                return names.ToArray();
            bool inBrackets = false;
            int start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] == '[' && !inBrackets)
                    inBrackets = true;
                else if (i < text.Length && text[i] == ']' && inBrackets)
                {
                    if (i + 1 < text.Length && text[i + 1] == ']')
                        i++;
                    else
                        inBrackets = false;
                }
                else if (i == text.Length || (text[i] == separator && !inBrackets))
                {
                    var name = text.Substring(start, i - start).Trim();
                    if (name.Length > 0)
                        names.Add(name);
                    start = i + 1;
                }
            }
            return names.ToArray();
        }
    }
}
