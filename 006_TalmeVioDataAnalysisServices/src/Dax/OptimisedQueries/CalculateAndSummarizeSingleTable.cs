/*
 * Builds a DAX Summarize over one table from a query's report, grouping by the select columns.
 * GetExpression first runs ValidateQuery. ValidateQuery throws unless every select, where and
 * table-values column is a MemberColumn of the same table, and each filter needing writing can
 * become TreatAs or Filter. Select columns, where columns and TableValues where-filters that need
 * writing add TreatAs filters to a CalculateTable around the table. TableFilter where-filters then
 * wrap the result in Filter calls, and the outermost table becomes the Summarize source.
 */
using System;
using System.Linq;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax.OptimisedQueries;

internal class CalculateAndSummarizeSingleTable
{
    private Query _query;

    public CalculateAndSummarizeSingleTable(Query query)
    {
        _query = query;
    }

    /// <summary>
    /// GetExpression does not consult this, so callers decide whether to use this builder.
    /// </summary>
    public bool Supported => _query.SupportsVar && _query.SupportsTreatAs;

    public DaxExpression GetExpression()
    {
        // ValidateQuery throws its own specific exception for each rejected case and otherwise
        // returns true.
        if (!ValidateQuery())
        {
            throw new InvalidOperationException("Query not suitable for CalculateAndSummarizeSingleTable");
        }

        var report = _query.Report;

        var summ = new Summarize(_query);
        var calctbl = new CalculateTable(_query);
        // Validation has checked that every column shares one table, so the first select column
        // names it.
        var tbl = new Table(_query) { Name = report.SelectColumns[0].TableName };

        foreach (TabularDefinition.Column c in report.SelectColumns)
        {
            AddCalculateFilter(calctbl, c);
            AddSummarizeColumn(summ, c);
        }

        // Where columns only filter; unlike select columns they are not added as group columns.
        foreach (TabularDefinition.Column c in report.WhereColumns)
        {
            AddCalculateFilter(calctbl, c);
        }

        foreach (TableFunction c in report.WhereFilters)
        {
            AddCalculateFilter(calctbl, c);
        }

        TableExpression curr;


        // With no TreatAs filters the bare table is summarised, avoiding an empty CalculateTable.
        if (calctbl.Filters.Count == 0)
        {
            curr = tbl;
        }
        else
        {
            calctbl.Table = tbl;
            curr = calctbl;
        }

        // Each TableFilter adds an outer layer, so filters F1 then F2 give Filter(Filter(source,
        // F1), F2).
        foreach (TableFunction c in report.WhereFilters)
        {
            curr = AddFilter(curr, c); 
        }

        summ.Table = curr;
		
        return summ;
    }

    private void AddSummarizeColumn(Summarize summ, TabularDefinition.Column column)
    {
        var col = ColumnExpression.Create(_query, column);

        summ.Columns.Add(col);
    }

    private void AddCalculateFilter(CalculateTable calctbl, TabularDefinition.Column column)
    {
        // The cast holds because ValidateQuery rejects any column whose function needs writing
        // unless it is a TableFilter that TreatAs can write.
        if (_query.ColumnFunctionRequiresWriting(column.Function, true))
        {
            var f = (TableFilter)column.Function;

            var t = new TreatAs(_query) { WriteAsVariable = _query.UseVariables };
            t.Columns.Add(ColumnExpression.Create(_query, column));

            t.Filter = f.Filter;

            calctbl.Filters.Add(t);
        }
    }

    private void AddCalculateFilter(CalculateTable calctbl, TableFunction whereFilt)
    {
        if (_query.TableFunctionRequiresWriting(whereFilt, true))
        {
            // TableFilter where-filters fail this cast and are left to AddFilter; only TableValues
            // become TreatAs, carrying both its Data and Rows.
            var f = whereFilt as TableValues;
            if (f != null)
            {
                var t = new TreatAs(_query){ WriteAsVariable = _query.UseVariables };

                t.Columns.AddRange(f.Columns.Select(col => ColumnExpression.Create(_query, col)));
                t.Data = f.Data;
                t.Rows = f.Rows;

                calctbl.Filters.Add(t);
            }
        }
    }

    private TableExpression AddFilter(TableExpression tbl, TableFunction whereFilt)
    {
        // Returns the input unchanged when the function needs no writing or is not a TableFilter.
        if (_query.TableFunctionRequiresWriting(whereFilt, true))
        {
            var f = whereFilt as TableFilter;
            if (f != null)
            {
                return new Filter(_query) { Table = tbl, FilterClause = new ColumnFilterExpression(_query) { Filter = f.Filter } };
            }
        }
        return tbl;
    }

    private bool ValidateQuery()
    {
        var report = _query.Report;
        string baseTable = null;
        // Columns of TableValues where-filters join the same-table check, since they become
        // TreatAs columns over that table.
        foreach (TabularDefinition.Column col in report.SelectColumns.Concat(report.WhereColumns).Concat((from wf in report.WhereFilters where wf is TableValues select (TableValues)wf).SelectMany(tv => tv.Columns)))
        {
            var m = col as MemberColumn;
            if (m == null)
            {
                throw new InvalidOperationException($"Column {col.TableName}-{col.ColumnName} is not a MemberColumn");
            }
            if (baseTable == null)
                baseTable = col.TableName;
            else
            {
                if (col.TableName != baseTable)
                {
                    throw new InvalidOperationException($"Column {col.TableName}-{col.ColumnName} is not in {baseTable}");
                }
            }

            if (_query.ColumnFunctionRequiresWriting(col.Function, true))
            {
                if (report.SummarizeColumnsUseTreatAs)
                {
                    if (col.Function is TableFilter filter && TreatAs.CanWriteFilter(filter))
                    {
                        continue;
                    }
                }

                throw new InvalidOperationException($"Column {col.TableName}-{col.ColumnName} can not be used with TreatAs");
            }
        }


        foreach (TableFunction tbl in report.WhereFilters)
        {
            if (_query.TableFunctionRequiresWriting(tbl, true))
            {
                // TableValues need SummarizeColumnsUseTreatAs; a TableFilter is always accepted
                // because AddFilter writes it as Filter; any other kind needing writing throws.
                if (report.SummarizeColumnsUseTreatAs && tbl is TableValues)
                {
                    continue;
                }

                if (tbl is TableFilter)
                {
                    continue;
                }

                throw new InvalidOperationException("TableValues can not be used with TreatAs");
            }
        }

        // Reached only when select columns, where columns and table-values columns are all empty.
        if (baseTable == null)
        {
            throw new InvalidOperationException("No table selected");
        }

        return true;
    }
}
