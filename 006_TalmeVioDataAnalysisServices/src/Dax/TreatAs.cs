/*
 * Writes a DAX TreatAs call whose first argument is a table constructor built from the first
 * source that is set: a filter tree, explicit Rows, or a Data array. With none set it throws.
 * Column data types come from the data engine for columns whose lineage is a member column.
 * GetFilterRows flattens Or trees, value arrays and single values into one-value rows, and
 * CanWriteFilter lets callers check a filter beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax;

internal class TreatAs : TableExpression
{
    public List<ColumnExpression> Columns { get; private set; } = new List<ColumnExpression>();
    
    public TreatAs(Query query) : base(query)
    {
    }

    public IFilterItem Filter { get; set; }

    public IVariable<object[,]> Data { get; set; }

    public IEnumerable<object[]> Rows { get; set; }

    protected override void WriteExpression(StringBuilder sbDax)
    {
        var tbl = new TableFromConstructor(m_Query);
        // One type per column in Columns order; a null entry makes the constructor convert that
        // column without a type.
        tbl.ColumnTypes = Columns.Select(c => GetDataType(c)).ToArray();

        // Filter takes priority even when Rows or Data are also set.
        if (Filter != null)
        {
            tbl.Rows = GetFilterRows(Filter);
        }
        else if (Rows != null)
        {
            tbl.Rows = Rows;
        }
        else if (Data != null)
        {
            tbl.Data = Data;
        }
        else
        {
            throw new InvalidOperationException("No table values set.");
        }

        sbDax.Append("TreatAs(");
        tbl.WriteDax(sbDax);

        foreach (var c in Columns)
        {
            // Each column follows the table after a comma, giving TreatAs({...},col1,col2).
            sbDax.Append(",");
            c.WriteDax(sbDax);
        }
        sbDax.Append(")");
    }

    private DataTypes? GetDataType(ColumnExpression c)
    {
        var mc = c.GetLineageColumn() as MemberColumnExpression;

        if (mc != null)
        {
            var prop = m_Query.DataEngine.GetTableColumnProp(m_Query.Report.Connection, mc.Table, mc.Column, "XL3_COLUMN_DATATYPE");
            return TalmeVio.Data.Properties.Column.GetDataType(prop);
        }

        return null;
    }

    /// <summary>
    /// A lazy iterator, so rows are produced only when the constructor enumerates them while
    /// writing, and an unsupported filter throws then. Every row has one value; an Or of a value
    /// filter for 1 and an array filter for 2 and 3 yields rows {1}, {2}, {3}.
    /// </summary>
    private static IEnumerable<object[]> GetFilterRows(IFilterItem filt)
    {
        var co = filt as OrFilterItem;
        if (co != null)
        {
            foreach (var f in co.Items)
            {
                foreach(var r in GetFilterRows(f))
                {
                    yield return r;
                }
            }
            yield break;
        }

        var @in = filt as IArrayFilterItem;
        if (@in != null)
        {
            foreach (var f in @in.ValuesBoxed)
            {
                yield return new object[] { f };
            }
            yield break;
        }

        var var = filt as IFilterValueItem;
        if (var != null)
        {
            yield return new object[] { var.ValueBoxed };
            yield break;
        }

        throw new NotImplementedException("Filter can not be used in TreatAs clause.");
    }

    /// <summary>
    /// Checks the TableFilter's inner filter; CalculateAndSummarizeSingleTable validation calls
    /// this.
    /// </summary>
    internal static bool CanWriteFilter(TableFilter tableFunc)
    {
        return CanWriteFilter(tableFunc.Filter);
    }

    /// <summary>
    /// True only for Or trees whose leaves are all accepted: string filters that are Exact or
    /// plain Equal, or comparison filters with Equal. An empty Or counts as true.
    /// </summary>
    internal static bool CanWriteFilter(IFilterItem filter)
    {
        // String filters are tested before comparison filters, so a string filter with another
        // search type returns false even if it is also a comparison filter.
        var co = filter as OrFilterItem;
        if (co != null)
        {
            if (co.Items.All(f => CanWriteFilter(f)))
            {
                return true;
            }
        }
        else
        {
            var str = filter as IStringFilterItem;
            if (str != null)
            {
                if (str.SearchType == SearchStringTypes.Exact || (str.SearchType == SearchStringTypes.Unknown && str.Operator == ComparisonOperators.EqualTo))
                {
                    return true;
                }
            }
            else
            {
                var val = filter as IComparisonFilterItem;
                if (val != null)
                {
                    if (val.Operator == ComparisonOperators.EqualTo)
                    {
                        return true;
                    }
                }
            }

        }

        return false;
    }
}
