/*
 * Writes a member column wrapped in DAX RELATED, passing the table-name flag through.
 */
using System.Text;

using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    internal class RelatedColumnExpression : ColumnExpression
    {
        internal RelatedColumnExpression(Query query) : base(query)
        {
        }

        internal MemberColumnExpression Column { get; set; }

        /// <summary>
        /// Lineage skips the RELATED wrapper and reports the inner column.
        /// </summary>
        internal override ColumnExpression GetLineageColumn()
        {
            return Column;
        }

        protected override void WriteExpression(StringBuilder sbDax, bool IncludeTableName)
        {
            sbDax.Append("Related(");
            Column.WriteDax(sbDax, IncludeTableName);
            sbDax.Append(")");
        }
    }
}
