/*
 * Chooses rows for alternate-row banding and restarts the pattern after custom rows.
 */
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Core;
using TalmeVio.Data.Access;

namespace TalmeVio.View.Tabular
{
    public class TableFormatterBase
    {
        /// <summary>
        /// Custom rows are never yielded and make the next row count as first. With even false,
        /// Height 5 and row 2 custom, it yields rows 0 and 3.
        /// </summary>
        protected IEnumerable<int> GetAlternateRows(Rectangle oRect, TableDisplayHelper displayHelper, bool even)
        {
            bool defaultDoRow = !even;
            var dorow = defaultDoRow;
            for (int i = 0; i < oRect.Height; i++)
            {
                // Need to watch out for custom rows
                if (displayHelper.IsCustomRow(i))
                {
                    dorow = defaultDoRow;
                    continue;
                }

                if (dorow)
                {
                    yield return i;
                }

                dorow = !dorow;
            }
        }
    }
}
