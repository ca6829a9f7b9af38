/*
 * Writes a DAX SummarizeColumns call: group columns, then an optional table, then the filters and
 * aliased columns. Aliases are made unique before any text is written.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax;

internal class SummarizeColumns : Summarize, ICalculable
{
    internal SummarizeColumns(Query query) : base(query)
    {
        Filters = new List<DaxExpression>();
    }


    public List<DaxExpression> Filters { get; private set; }

    public  bool NonBlank { get; set; }

    protected override void WriteExpression(StringBuilder sbDax)
    {
        Extensions.MakeAliasesUnique(this);

        sbDax.Append(" SummarizeColumns(");
        var delim = "";
        foreach (var g in Columns)
        {
            sbDax.Append(delim);
            g.WriteDax(sbDax);
            delim = ", ";
        }

        if (Table != null)
        {
            sbDax.Append(delim);
            Table.WriteDax(sbDax);
            delim = ", ";
        }

        // With table filters on, each filter is its own argument; otherwise Filters appear only
        // inside each aliased column's expression, applied by AliasedColumnExpression.
        if (m_Query.Report.SummarizeColumnsUseTableFilters)
        {
            foreach (var f in Filters)
            {
                sbDax.Append(delim);
                f.WriteDax(sbDax);
                delim = ", ";
            }

            foreach (var g in AliasedColumns)
            {
                sbDax.Append(delim);
                g.WriteAliasAndDax(sbDax);
                delim = ", ";
            }
        }
        else
        {
            foreach (var g in AliasedColumns)
            {
                sbDax.Append(delim);
                AliasedColumnExpression.WriteAliasAndDaxWithFilterContext(m_Query, g, Filters, sbDax);
                delim = ", ";
            }
        }

        // The first argument written, whatever its kind, carries no leading ", ".
        sbDax.Append(" )");
    }
}
