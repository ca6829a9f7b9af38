/*
 * Writes the DAX ROW function as comma-separated alias and expression pairs.
 */
using System.Text;
using System.Collections.Generic;

using TalmeVio.Logging;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    /// <summary>
    /// Defines the DAX ROW function
    /// </summary>
    internal class Row : TableExpression, IAliasedColumns
    {
        internal Row(Query query) : base(query)
        {
            this.AliasedColumns = new List<AliasedColumnExpression>();
        }

        #region Properties
        public List<AliasedColumnExpression> AliasedColumns { get; private set; }
        #endregion Properties
                
        protected override void WriteExpression(StringBuilder sbDax)
        {
            // Aliases are made unique before any of them is written.
            Extensions.MakeAliasesUnique(this);

            sbDax.Append(" Row(");

            // Starts as null so the first pair has no separator, since appending a null string
            // adds nothing; an empty list writes " Row( )".
            string comma = null;

            foreach (var col in this.AliasedColumns)
            {
                sbDax.Append(comma);
                col.WriteAliasAndDax(sbDax);

                comma = ",";
            }

            sbDax.Append(" )");
        }
    }
}
