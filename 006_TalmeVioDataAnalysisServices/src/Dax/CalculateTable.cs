/*
 * Wraps a table expression in a DAX CalculateTable call, with each filter written as a further
 * argument, or writes the bare table when the filter list is empty. Unlike Calculate, filters are
 * written as given and are not simplified.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    class CalculateTable : TableExpression, ICalculable
    {
        internal CalculateTable(Query query) : base(query) { Filters = new List<DaxExpression>(); }

        public TableExpression Table
        { get; set; }

        public List<DaxExpression> Filters
        { get; private set; }

        protected override void WriteExpression(StringBuilder sbDax)
        {
            if (Filters.Count == 0) Table.WriteDax(sbDax);
            else
            {
                sbDax.Append(" CalculateTable(");
                Table.WriteDax(sbDax);
                foreach (DaxExpression f in Filters)
                {
                    sbDax.Append(", ");
                    f.WriteDax(sbDax);
                }
                sbDax.Append(" )");
            }
        }
    }
}
