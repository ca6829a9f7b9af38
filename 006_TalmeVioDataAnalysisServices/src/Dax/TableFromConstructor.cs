/*
 * Writes a DAX table constructor from either Rows, a sequence of object arrays, or Data, a
 * two-dimensional array read through a variable. Rows wins when both are set, and neither set
 * throws. Each row becomes a parenthesised tuple, with each value converted by
 * DataAccessorBase.ToDaxString. The conversion uses the matching ColumnTypes entry when that entry
 * has a value. Two rows of two values give {(a, b), (c, d)}.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax;

internal class TableFromConstructor : TableExpression
{
    public TableFromConstructor(Query query) : base(query)
    {
    }

    /// <summary>
    /// WriteData indexes this by the raw array column index, so with a lower bound of 1 the first
    /// column uses ColumnTypes[1]. WriteRows indexes from 0.
    /// </summary>
    public DataTypes?[] ColumnTypes { get; set; }

    public TalmeVio.IVariable<object[,]> Data { get; set; }

    public IEnumerable<object[]> Rows { get; set; }

    protected override void WriteExpression(StringBuilder sbDax)
    {
        sbDax.Append("{");
        if (Rows != null)
        {
            WriteRows(sbDax);
        }
        else if (Data != null)
        {
            WriteData(sbDax);
        }
        else
        {
            throw new InvalidOperationException("No table values set.");
        }

        sbDax.Append("}");
    }

    private void WriteData(StringBuilder sbDax)
    {
        var data = Data.Value;
        // Bounds come from the array itself, so arrays with non-zero lower bounds are walked in
        // full.
        var firstRow = data.GetLowerBound(0);
        var lastRow = data.GetUpperBound(0);
        var firstColumn = data.GetLowerBound(1);
        var lastColumn = data.GetUpperBound(1);

        var rowDelim = "";
        for (var r = firstRow; r <= lastRow; r++)
        {
            sbDax.Append(rowDelim + "(");
            var delim = "";
            for (var c = firstColumn; c <= lastColumn; c++)
            {
                if (ColumnTypes != null && ColumnTypes[c].HasValue)
                {
                    sbDax.Append(delim + DataAccessorBase.ToDaxString(data[r, c], ColumnTypes[c].Value)); 
                }
                else
                {
                    sbDax.Append(delim + DataAccessorBase.ToDaxString(data[r, c]));
                }
                delim = ", ";
            }
            sbDax.Append(")");
            rowDelim = ", ";
        }
    }

    private void WriteRows(StringBuilder sbDax)
    {
        var rowDelim = "";
        foreach (var r in Rows)
        {
            sbDax.Append(rowDelim + "(");
            var delim = "";
            // Each row's own length sets its column count, so rows need not all be the same width.
            for(var i = 0; i < r.Length; i++)
            {
                if (ColumnTypes != null && ColumnTypes[i].HasValue)
                {
                    sbDax.Append(delim + DataAccessorBase.ToDaxString(r[i], ColumnTypes[i].Value));
                }
                else
                {
                    sbDax.Append(delim + DataAccessorBase.ToDaxString(r[i]));
                }
                delim = ", ";
            }
            sbDax.Append(")");
            rowDelim = ", ";
        }
    }
}
