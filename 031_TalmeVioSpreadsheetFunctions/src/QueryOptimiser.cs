/*
 * Static string helpers for building queries. They fix hierarchy names in bulk, fill arrays with
 * one repeated value, and split a delimited list of bracketed unique names.
 */
using System.Collections.Generic;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions
{
    public static class QueryOptimiser
    {
        /// <summary>
        /// Returns a new array of the same length and order, with each name passed through
        /// DataAccessorBase.FixHierarchyNameInternal. The input array is left unchanged.
        /// </summary>
        public static string[] FixHierNames(string[] Names)
        {
            var ret = new string[Names.Length];
            for (int i = 0; i < Names.Length; ++i)
            {
                ret[i] = DataAccessorBase.FixHierarchyNameInternal(Names[i]);
            }
            return ret;
        }

        /// <summary>
        /// Count 0 gives an empty array, while a negative Count throws.
        /// </summary>
        public static string[] GetRepeatedArray(string ToRepeat, int Count)
        {
            string[] ret = new string[Count];

            for (int i = 0; i < Count; ++i)
            {
                ret[i] = ToRepeat;
            }

            return ret;
        }

        /// <summary>
        /// Splits on Splitter only outside brackets. An item starts at the first '[' after the
        /// previous split. For example, "[A].[B],[C]" with ',' gives "[A].[B]" and "[C]". When
        /// IncludeItemsNotInBrackets is false, text before any '[' is skipped, so "x,[C]" gives
        /// only "[C]". When it is true, that input gives "x" and "[C]".
        /// </summary>
        public static List<string> ParseUniqueNames(string UniqueNames, char Splitter, bool IncludeItemsNotInBrackets)
        {
            var ret = new List<string>();

            var len = UniqueNames.Length;
            var startFound = false;
            var count = false;
            var start = 0;
            for (int i = 0; i < len; ++i)
            {
                switch (UniqueNames[i])
                {
                    case '[':
                        count = true;
                        // A later '[' in the same item, as in "[A].[B]", only marks the position
                        // as inside brackets and keeps the item's start.
                        if (startFound) continue;
                        start = i;
                        startFound = true;
                        break;
                    case ']':
                        count = false;
                        break;
                    default:
                        // '|' binds tighter than '&&', so the last test is (startFound |
                        // IncludeItemsNotInBrackets).
                        if (// Exclude splitters inside []
                            !count && 
                            UniqueNames[i] == Splitter && 
                            startFound | IncludeItemsNotInBrackets)
                        {
                            ret.Add(UniqueNames.Substring(start, i - start).Trim());
                            startFound = false;
                            start = i + 1;
                        }
                        break;
                }
            }

            // Adds the remainder after the last split. With the flag true, an empty input or a
            // trailing splitter adds an empty string.
            if (startFound | IncludeItemsNotInBrackets)
            {
                ret.Add(UniqueNames.Substring(start).Trim());
            }
            return ret;
        }

    }
}
