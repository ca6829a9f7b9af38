/*
 * Writes DAX SELECTCOLUMNS over an inner table with a list of alias and expression pairs.
 */
using System.Text;
using System.Collections.Generic;

using TalmeVio.Logging;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    /// <summary>
    /// Defines the DAX SELECTCOLUMNS function
    /// </summary>
    internal class SelectColumns : TableExpression, IAliasedColumns
    {
        internal SelectColumns(Query query) : base(query)
        {
            this.AliasedColumns = new List<AliasedColumnExpression>();
        }

        #region Properties
        public TableExpression Table { get; set; }
        public List<AliasedColumnExpression> AliasedColumns { get; private set; }
        #endregion Properties
                
        protected override void WriteExpression(StringBuilder sbDax)
        {
            // With no columns the inner table is written alone, so an empty projection adds no
            // SELECTCOLUMNS call.
            if(this.AliasedColumns.Count == 0)
            {
                Table.WriteDax(sbDax);
                return;
            }

            Extensions.MakeAliasesUnique(this);

            sbDax.Append(" SelectColumns(");
            Table.WriteDax(sbDax);


            // Every pair is preceded by a comma because the table is always the first argument.
            foreach (var col in this.AliasedColumns)
            {
                sbDax.Append(", ");
                col.WriteAliasAndDax(sbDax);
            }

            sbDax.Append(" )");
		}
	}
}
