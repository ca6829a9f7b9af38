/*
 * Turns one or more metric query results into a single tabular result. Each result's nested
 * segment tree is walked twice. The first walk follows only the first branch to lay out columns,
 * and the second visits every branch to emit one row per leaf. Each result becomes an in-memory
 * rowset query. The first query anchors full outer joins with the later ones on their segment
 * columns, which are merged into shared calculated fields. A mapping from joined columns to the
 * report's select columns then goes, with the joined query, to the accessor's
 * OnExecuteQueryReaderRequired. Captions come from the table and metric metadata loaded in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.ApplicationInsights
{
  internal class MetricResponseReader
  {
    private DataAccessor _accessor;
    private TabularReport _report;
    private RowsetReaderHandler _handler;
    private MetricResultContainer[] _results;
    /// <summary>
    /// Metadata rows from every table of the connection, searched by XL3_COLUMN_NAME when building
    /// captions.
    /// </summary>
    private List<Dictionary<string, string>> _columnMetadata;

    private Connection Connection => _report.Connection;

    internal MetricResponseReader(DataAccessor accessor, TabularReport report, RowsetReaderHandler handler, MetricResultContainer[] results)
    {
      _accessor       = accessor;
      _report         = report;
      _handler        = handler;
      _results        = results;
      _columnMetadata = new List<Dictionary<string, string>>();

      // Columns and metrics of all tables are loaded once here, so that later caption lookups only
      // search this list.
      foreach (var table in _accessor.GetTables(Connection, false))
      {
        _columnMetadata.AddRange(_accessor.GetTableColumns(Connection, (string)table["XL3_TABLE_NAME"], false));
        _columnMetadata.AddRange(_accessor.GetTableMetrics(Connection, (string)table["XL3_TABLE_NAME"], false));
      }
    }

    internal void ReadAll()
    {
      var joinQueries   = new JoinedQuery();
      List<RowsetColumn> joinCols = null;
      var allUsedCols = new List<RowsetColumn>();

      for (int i = 0; i < _results.Length; i++)
      {
        var result  = _results[i];
        // Column indices restart at 0 for each result, but field names carry the result index i.
        // So result 0 and result 1 give "X-0" and "X-1" for the same segment, and the two stay
        // distinct in the join.
        var cols    = FindColumns(result.Body.Value, i, 0);
        var rowset  = GetResults(result, cols);
        allUsedCols.AddRange(cols);

        var queryWithJoin = new JoinedQuery.QueryWithJoin();
        queryWithJoin.Query = new RowsetQuery(rowset);
        
        // The first query is the join anchor. Its columns are the ones later queries join against,
        // and it creates the shared calculated fields.
        bool isFirstQuery = joinQueries.Queries.Count == 0;
        if (isFirstQuery)
        {
          joinCols = cols;
        }
        else
          queryWithJoin.Join.JoinType = JoinTypes.FullOuter;
        
        // Counts only segment columns. FindColumns adds metric columns last, so the nth segment
        // column is also joinCols[n]. Later results are paired with the first by position, which
        // relies on their segment columns coming in the same order.
        int calcFieldIdx = 0;
        foreach (var col in cols)
        {
          if (!(col is MetricRowsetColumn))
          {
            JoinedQuery.CoalescedField calc;
            if (isFirstQuery)
            {
              calc = new JoinedQuery.CoalescedField();
              calc.Name = ((SegmentRowsetColumn)col).OriginalFieldName;
              calc.Caption = col.Caption;
              joinQueries.CalculatedFields.Add(calc);
            }
            else
              calc = (JoinedQuery.CoalescedField)joinQueries.CalculatedFields[calcFieldIdx];

            // Each calculated field gathers the same segment from every query, one reference per
            // query.
            calc.Fields.Add(new JoinedQuery.FieldReference()
            {
              QueryGuid = queryWithJoin.Guid,
              FieldName = col.FieldName
            });

            // Later queries join the anchor query on the matching segment column, by position.
            if (!isFirstQuery)
              queryWithJoin.Join.Add(new JoinedQuery.QueryWithJoin.JoinClause(joinQueries.Queries[0].Guid,
                joinCols[calcFieldIdx].FieldName, col.FieldName));

            calcFieldIdx++;
          }
        }

        joinQueries.Queries.Add(queryWithJoin);
      }
      
      // Need to map from our output columns to the internal joined query result columns.
      int[] mapping = new int[allUsedCols.Count + joinQueries.CalculatedFields.Count];
      for (int i = 0; i < mapping.Length; i++)
        mapping[i] = -1;

      for (int i = 0; i < _report.SelectColumns.Count; i++)
      {
        var col = _report.SelectColumns[i];
        if (col is MetricColumn)
        {
          // Metric columns match on unsuffixed name and aggregation. If several results carry the
          // same pair, only the first joined column gets mapped.
          var outColIdx = allUsedCols.FindIndex(c => c is MetricRowsetColumn && ((MetricRowsetColumn)c).OriginalFieldName == col.ColumnName && ((MetricRowsetColumn)c).AggType == ((MetricColumn)col).Aggregate);
          if (outColIdx != -1)
            mapping[outColIdx] = i;
        }
        else
        {
          // Non-metric select columns are matched to calculated fields by name, never to the
          // per-query segment columns.
          var outColIdx = joinQueries.CalculatedFields.FindIndex(calc => ((JoinedQuery.CoalescedField)calc).Name == col.ColumnName);
          if (outColIdx != -1)
          {
            mapping[allUsedCols.Count + outColIdx] = i;
          }
        }
      }

      ColumnAdjustingRowsetReaderHandler readerAdjust = new ColumnAdjustingRowsetReaderHandler(_handler, mapping);
      _accessor.OnExecuteQueryReaderRequired(this, new EventArgs<Tuple<object, RowsetReaderHandler>>(Tuple.Create<object, RowsetReaderHandler>(joinQueries, readerAdjust)));
    }

    /// <summary>
    /// Builds one result's rowset: copies of its columns, then one data row per leaf of its segment
    /// tree.
    /// </summary>
    private Access.Rowset GetResults(MetricResultContainer result, List<RowsetColumn> cols)
    {
      Rowset rowset = new Rowset();

      // Copy all the columns into the rowset
      foreach (var col in cols)
        rowset.Columns.Add(col.Clone());

      // Aggregation order follows the metric columns, which is the order the row writer fills
      // their slots.
      var aggs = cols.OfType<MetricRowsetColumn>().Select(c => c.AggType).ToArray();

      // Add rows of data.
      object[] rowValues = new object[cols.Count];
      GetResults(result.Body.Value, 0, rowset, rowValues, aggs);
      return rowset;
    }

    /// <summary>
    /// colIdx is passed by value, so sibling segments write the same slots and a leaf sees only the
    /// values along its own path.
    /// </summary>
    private void GetResults(MetricResult.MetricValueSegment value, int colIdx, Rowset rs, object[] rowValues, TabularAggregateTypes[] aggs)
    {
      var metricSeg = value as MetricResult.MetricValue;
      // This test mirrors FindColumns exactly. A MetricValue with an interval and child segments
      // adds no columns. Any other node adds its segment value, or a start/end pair when it has no
      // segment name. If the two tests differ, values land in the wrong slots.
      if (metricSeg == null || metricSeg.Interval == null || metricSeg.Segments == null || metricSeg.Segments.Length == 0)
      {
        if (value.SegmentName != null)
          rowValues[colIdx++] = value.SegmentValue;
        else
        {
          rowValues[colIdx++] = value.Start;
          rowValues[colIdx++] = value.End;
        }
      }
      
      if (value.Segments != null && value.Segments.Length > 0)
      {
        foreach (var item in value.Segments)
          GetResults(item, colIdx, rs, rowValues, aggs);
      }
      else if (value.Aggregations != null)
      {
        // Aggregation values fill the slots after the segment values, one slot per metric column.
        foreach (var agg in aggs)
        {
          switch (agg)
          {
          case TabularAggregateTypes.Average: rowValues[colIdx++] = value.Aggregations.Average; break;
          case TabularAggregateTypes.Minimum: rowValues[colIdx++] = value.Aggregations.Minimum; break;
          case TabularAggregateTypes.Maximum: rowValues[colIdx++] = value.Aggregations.Maximum; break;
          case TabularAggregateTypes.Sum:     rowValues[colIdx++] = value.Aggregations.Sum;     break;
          case TabularAggregateTypes.CountA:   rowValues[colIdx++] = value.Aggregations.Count;   break;
          case TabularAggregateTypes.DistinctCount:  rowValues[colIdx++] = value.Aggregations.Unique;  break;
          // An aggregation without a matching value property throws here.
          default: throw new NotImplementedException();
          }
        }

        // The copy is needed because rowValues is overwritten as the next leaf is reached.
        object[] dup = new object[rowValues.Length];
        Array.Copy(rowValues, dup, rowValues.Length);
        rs.Data.Add(dup);
      }
    }

    /// <summary>
    /// Keeps the unsuffixed segment name, which becomes the calculated field name and is matched
    /// against select column names.
    /// </summary>
    private class SegmentRowsetColumn : RowsetColumn
    {
      internal string OriginalFieldName { get; private set; }

      public SegmentRowsetColumn(int index, string field, string caption, DataTypes dataType, string originalName) : base(index, field, caption, dataType)
      {
        this.OriginalFieldName = originalName;
      }

      public override RowsetColumn Clone()
      {
        return new SegmentRowsetColumn(Index, FieldName, Caption, DataType, this.OriginalFieldName);
      }
    }

    /// <summary>
    /// Keeps the unsuffixed metric name and aggregation, used to match select columns.
    /// </summary>
    private class MetricRowsetColumn : RowsetColumn
    {
      internal string OriginalFieldName { get; private set; }

      internal TabularAggregateTypes AggType { get; private set; }

      public MetricRowsetColumn(int index, string field, string caption, DataTypes dataType, string originalName, TabularAggregateTypes aggType) : base(index, field, caption, dataType)
      {
        this.OriginalFieldName = originalName;
        this.AggType           = aggType;
      }

      public override RowsetColumn Clone()
      {
        return new MetricRowsetColumn(Index, FieldName, Caption, DataType, this.OriginalFieldName, this.AggType);
      }
    }

    private List<RowsetColumn> FindColumns(MetricResult.MetricValueSegment value, int resultIndx, int colIdx)
    {
      var cols = new List<RowsetColumn>();
      FindColumns(value, resultIndx, colIdx, cols);
      return cols;
    }

    /// <summary>
    /// Only Segments[0] is followed, so every sibling is assumed to have the same shape as the
    /// first.
    /// </summary>
    private void FindColumns(MetricResult.MetricValueSegment value, int resultIndx, int colIdx, List<RowsetColumn> columns)
    {
      var metricSeg = value as MetricResult.MetricValue;
      if (metricSeg == null || metricSeg.Interval == null || metricSeg.Segments == null || metricSeg.Segments.Length == 0)
      {
        if (value.SegmentName != null)
        {
          var newCol = new SegmentRowsetColumn(colIdx++, GetColumnFieldName(value.SegmentName, resultIndx), GetColumnCaption(value.SegmentName, resultIndx), DataTypes.String, value.SegmentName);
          columns.Add(newCol);
        }
        else
        {
          var startCol = new SegmentRowsetColumn(colIdx++, GetColumnFieldName("XL3_AI_SEGSTART", resultIndx), GetColumnCaption("XL3_AI_SEGSTART", resultIndx), DataTypes.DateTime, "XL3_AI_SEGSTART");
          var endCol = new SegmentRowsetColumn(colIdx++, GetColumnFieldName("XL3_AI_SEGEND", resultIndx), GetColumnCaption("XL3_AI_SEGEND", resultIndx), DataTypes.DateTime, "XL3_AI_SEGEND");
          columns.Add(startCol);
          columns.Add(endCol);
        }
      }

      if (value.Segments != null && value.Segments.Length > 0)
      {
        FindColumns(value.Segments[0], resultIndx, colIdx, columns);
      }
      else if (value.Aggregations != null)
      {
        // One metric column per aggregation key, in the order the JSON lists them.
        var aggs = value.GetAggregationTypes();
        foreach (var agg in aggs)
        {
          var newCol = new MetricRowsetColumn(colIdx++, GetColumnFieldName(value.MetricName, resultIndx, agg), GetColumnCaption(value.MetricName, resultIndx, agg), DataTypes.Numeric, value.MetricName, agg);
          columns.Add(newCol);
        }
      }
    }

    private string GetColumnFieldName(string columnName, int resultIndx)
    {
      return columnName + "-" + resultIndx.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For example ("m", 1, Sum) gives "m-Sum-1", so the same metric with different aggregations
    /// still yields distinct names.
    /// </summary>
    private string GetColumnFieldName(string columnName, int resultIndx, TabularAggregateTypes agg)
    {
      return columnName + "-" + agg.ToString() + "-" + resultIndx.ToString(CultureInfo.InvariantCulture);
    }

    private string GetColumnCaption(string columnName, int resultIndx)
    {
      // Takes the first metadata row with that name from any table, and falls back to the raw
      // name.
      var col = _columnMetadata.FirstOrDefault(c => c["XL3_COLUMN_NAME"] == columnName);
      if (col != null)
        return col["XL3_COLUMN_CAPTION"];
      return columnName;
    }

    private string GetColumnCaption(string columnName, int resultIndx, TabularAggregateTypes agg)
    {
      // Appends localized aggregation text looked up under "TabularAggregateTypes." plus the enum
      // name.
      return GetColumnCaption(columnName, resultIndx) + " " + Resources.TextResources.GetString("TabularAggregateTypes." + agg.ToString());
    }
  }
}
