/*
 * A column allocator that keeps each select group to one table. A column joins the last group of
 * its own table if that group still accepts columns. Adding a column that cannot be summarized
 * closes every group, so later columns start new groups.
 */
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data.TabularDefinition;
using TalmeVio.Logging;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    internal class SummarizeByTable : ColumnAllocator
    {
        internal SummarizeByTable(Query qry)
            : base(qry)
        {
        }

        internal override bool TryGetQueryColumns(List<QueryColumnCollection> select, MemberColumn tcol, out QueryColumnCollection summary)
        {
            summary = null;

            // Only the last group of the table is checked, even when an earlier one is still open.
            QueryColumnCollection lastCol = select.LastOrDefault(selCol => selCol.TableName == tcol.TableName);
            if (lastCol != null)
            {
                if (lastCol.CanSummarizeMoreColumns)
                    summary = lastCol;
            }

            return (summary != null);
        }

        internal override void ColumnAdded(List<QueryColumnCollection> select, bool canSumm)
        {
            if (!canSumm)
            {
                foreach (var qcc in select)
                {
                    qcc.CanSummarizeMoreColumns = false;
                }
            }
        }

        internal override bool RequiresNoMeasureFilters
        {
            get
            {
                return true;
            }
        }
    }
}
