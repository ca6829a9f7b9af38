/*
 * Writes Rows as a DAX table constructor, converting each row with the supplied delegate; rows a
 * and b give {a, b}.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax;

internal class TableFromConstructor<T> : TableExpression
{
    private Func<T, string> _toDax;

    public TableFromConstructor(Query query, Func<T, string> toDax) : base(query)
    {
        _toDax = toDax;
    }

    public IEnumerable<T> Rows { get; set; }

    protected override void WriteExpression(StringBuilder sbDax)
    {
        var delim = "";

        sbDax.Append("{");
        // Rows is enumerated without a null check, so it must be set before writing.
        foreach (var r in Rows)
        {
            sbDax.Append(delim + _toDax(r));
            delim = ", ";
        }

        sbDax.Append("}");
    }
}
