/*
 * Writes DAX SUMMARIZE as the source table, then the group-by columns, then the named extra
 * columns, all separated by commas.
 */
using System.Text;
using System.Collections.Generic;

using TalmeVio.Logging;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    /// <summary>
    /// Defines the DAX SUMMARIZE function
    /// </summary>
    internal class Summarize : TableExpression, IAliasedColumns
    {
        internal Summarize(Query query) : base(query)
        {
            this.Columns = new List<ColumnExpression>();
            this.AliasedColumns = new List<AliasedColumnExpression>();
        }
                
        protected override void WriteExpression(StringBuilder sbDax)
        {
            // Aliases are made unique before writing, and Table must be set or writing fails.
            Extensions.MakeAliasesUnique(this);

            sbDax.Append(" Summarize(");
            Table.WriteDax(sbDax);

            // Group-by columns go before the named columns, because SUMMARIZE takes its name and
            // expression pairs last.
            foreach 
            (var col in Columns)
            {
                sbDax.Append(", ");
                col.WriteDax(sbDax);
            }

            foreach (var col in AliasedColumns)
            {
                sbDax.Append(", ");
                col.WriteAliasAndDax(sbDax);
            }

            sbDax.Append(" )");
		}
		
		/// <summary>
        /// The expression which we are summarising, often a table.
        /// </summary>
        public TableExpression Table { get; set; }

        /// <summary>
        /// The list columns being grouped by
        /// </summary>
        public List<ColumnExpression> Columns { get; private set; }

        /// <summary>
        /// Name and expression pairs, written after the group-by columns.
        /// </summary>
        public List<AliasedColumnExpression> AliasedColumns { get; private set; }
    }
}
