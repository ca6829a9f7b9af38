/*
 * Base class for expressions that yield a column. It adds a sort direction, ascending by default,
 * and a choice of writing the column with or without its table name; plain WriteDax writes the
 * table-qualified form. Create maps a tabular column to an expression: a measure to a
 * MeasureColumnExpression, a member column to a table and column reference, and a hierarchy column
 * to the column of the level the query currently selects.
 */
using System;
using System.Text;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    abstract class ColumnExpression: DaxExpression
    {
        protected abstract void WriteExpression(StringBuilder sbDax, bool IncludeTableName);

        internal bool SortAscending
        { get; set; }

        internal ColumnExpression(Query query) : base(query) { SortAscending = true; }

        internal void WriteDax(StringBuilder sb, bool IncludeTableName)
        {
            WriteExpression(sb, IncludeTableName);
        }

        protected override void WriteExpression(StringBuilder sbDax)
        {
            WriteExpression(sbDax, true);
        }

        internal static ColumnExpression Create(Query query, Column column)
        {
            if (column is MeasureColumn)
            {
                MeasureColumn mc = (MeasureColumn)column;
                return new MeasureColumnExpression(query) { Measure = mc };
            }
            else if (column is MemberColumn)
            {
                if (column is HierarchyColumn)
                {
                    HierarchyColumn mc = (HierarchyColumn)column;
                    MemberColumn mbc = query.GetHierarchySelectionLevel(mc);
                    return new MemberColumnExpression(query) { Table = mbc.TableName, Column = mbc.ColumnName };
                }
                else
                {
                    MemberColumn mc = (MemberColumn)column;
                    return new MemberColumnExpression(query) { Table = mc.TableName, Column = mc.ColumnName };
                }
            }
            // Any other Column subtype, and a null column, ends here and throws.
            throw new NotImplementedException("Invalid TabularDefinition.Column Type.");
        }

        /// <summary>
        /// Wrappers such as Calculate override this to return the column they wrap.
        /// </summary>
        internal virtual ColumnExpression GetLineageColumn()
        {
            return this;
        }
    }
}
