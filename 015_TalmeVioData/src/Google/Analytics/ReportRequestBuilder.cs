/*
 * Turns a tabular query into a Google Analytics Reporting v4 ReportRequest and records how the
 * response columns map back to the query's output columns. CreateRequest converts the query with
 * QueryConvertor and inverts its field mapping into metric aliases. It then walks the Where
 * columns (date range, segments, dimension filters) and the Select columns (dimensions, metrics)
 * to fill the request. As it goes it notes which output column each requested dimension, then each
 * metric, feeds, or -1 when it feeds none. GetHandler reads that mapping and the numeric-member
 * flag, so it must run after CreateRequest.
 */
using Google.Apis.AnalyticsReporting.v4.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Data.Access;
using TalmeVio.Data.Common;
using TalmeVio.Data.Providers;
using TalmeVio.Data.Relational;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.Google.Analytics
{
    class ReportRequestBuilder
    {
        DataAccessor _de;
        private ITableQuery _originalQuery;
        private ITableQuery _originalQueryRoot;
        /// <summary>
        /// Response column position to output column index, dimensions first and then metrics, in
        /// the order they were added to the request; -1 marks a response column that no output
        /// takes. Example: Select [Measure M, Dim D] gives dims [1] and metrics [0], so [1, 0].
        /// </summary>
        private int[] _outputMapping;
        /// <summary>
        /// Set only when the query is a ColumnQuery; makes GetHandler add member sorting.
        /// </summary>
        private bool _membersAreNumeric;
        /// <summary>
        /// From the converter; its keys are used as metric aliases and its values are the column
        /// names they belong to.
        /// </summary>
        private Dictionary<string, string> _fieldMapping;
        /// <summary>
        /// Inverse of _fieldMapping, column name to its keys; CreateRequest removes entries from
        /// these lists as metrics take aliases.
        /// </summary>
        private Dictionary<string, List<string>> _fieldMappingAliases;

        public ReportRequestBuilder(DataAccessor de)
        {
            _de = de;
        }

        /// <summary>
        /// Column reordering is added only when the mapping isn't the identity. Member sorting is
        /// wrapped last, so it is the outermost handler and receives the reader's calls first.
        /// </summary>
        public RowsetReaderHandler GetHandler(RowsetReaderHandler handler)
        {
            // Rearrange mapping of output fields (dimensions and measures) into query output order.
            RowsetReaderHandler result = handler;
            if (_outputMapping != null && !InOrder(_outputMapping))
            {
                result = new ColumnAdjustingRowsetReaderHandler(result, _outputMapping);
            }

            if (_membersAreNumeric)
            {
                result = new MemberSortingHandler(result);
            }

            return result;
        }

        /// <summary>
        /// True when every entry equals its own index, as in [0, 1, 2]; any swap or -1, as in [1,
        /// 0] or [0, -1], gives false, and an empty array counts as in order.
        /// </summary>
        static bool InOrder(int[] outputMapping)
        {
            for (int iField = 0; iField < outputMapping.Length; iField++)
            {
                if (outputMapping[iField] != iField) return false;
            }
            return true;
        }

        /// <summary>
        /// Stores the query and its root, then builds the request; order-bys are written for every
        /// query type except AggregateQuery.
        /// </summary>
        public ReportRequest CreateRequest(ITableQuery Query)
        {
            _originalQuery = Query;
            _originalQueryRoot = DataAccessor.GetRootQuery(Query);
            bool writeOrderBy = !(_originalQuery is AggregateQuery);

            var map = new QueryConvertor(_de);
            TabularReport report = map.Convert(Query);
            _fieldMapping = map.FieldMapping;
            if (_fieldMapping != null)
            {
                // Two keys mapping to the same column end up in one list, in the dictionary's
                // enumeration order, so repeated measures of that column can get distinct aliases.
                _fieldMappingAliases = new Dictionary<string, List<string>>();
                foreach (var pair in _fieldMapping)
                {
                    List<string> aliases;
                    if (!_fieldMappingAliases.TryGetValue(pair.Value, out aliases))
                    {
                        aliases = new List<string>();
                        _fieldMappingAliases.Add(pair.Value, aliases);
                    }
                    aliases.Add(pair.Key);
                }
            }

            ReportRequest request = CreateRequest(report, writeOrderBy);

            ColumnQuery colQry = Query as ColumnQuery;
            if (colQry != null)
            {
                _membersAreNumeric = DataAccessor.HierarchyMembersAreNumeric(colQry.Column);
                // Replaces any date range set from the Where columns with one spanning
                // EarliestDate to today.
                SetDateRange(request, DataAccessor.EarliestDate, DateTime.Today);
                SetDefaultMetric(colQry, request);
            }

            return request;
        }

        /// <summary>
        /// outputIndex counts Select columns only, so no Where column ever owns an output; a
        /// segment dimension added from the Where area is recorded as -1.
        /// </summary>
        private ReportRequest CreateRequest(TabularReport report, bool writeOrderBy)
        {
            Connection conn = report.Connection;
            var request = CreateBaseRequest(report);

            List<int> dimOutputs = new List<int>();
            List<int> metricOutputs = new List<int>();

            int outputIndex = 0;
            foreach (Column col in report.WhereColumns)
            {
                TableColumn tcol = col as TableColumn;
                if (tcol != null)
                {
                    // The date range becomes a request-level setting, not a dimension.
                    if (tcol.ColumnName == "xl3:dateRange")
                    {
                        AddDateRangeClause(tcol, request);
                    }
                    else if (tcol.ColumnName == "ga:segment")
                    {
                        if (_originalQuery is TabularReport)
                            throw new InvalidOperationException("Segments must be in the Select area for Tabular Reports, found in Where area.");

                        AddSegmentsClause(report, tcol, request);
                        // The segment dimension is added only when at least one filter value
                        // matched a known segment.
                        if (request.Segments?.Count > 0)
                        {
                            var dim = CreateDimension("ga:segment");
                            request.Dimensions.Add(dim);
                            dimOutputs.Add(-1);
                        }
                    }
                    else
                        AddDimensionFilterClause(tcol, request);
                }
                else
                {
                    // Where columns must all be TableColumn instances.
                    throw new ArgumentException("Invalid column type: " + col.ColumnName + "(" + col.GetType().FullName + ")");
                }
            }

            foreach (Column col in report.SelectColumns)
            {
                TableColumn tcol = col as TableColumn;
                Measure measure = col as Measure;
                if (tcol != null)
                {
                    if (tcol.ColumnName == "xl3:dateRange")
                        throw new InvalidOperationException("Date Range must be in the Where area, found in Select area.");

                    if (tcol.ColumnName == "ga:segment")
                    {
                        AddSegmentsClause(report, tcol, request);
                        if (request.Segments?.Count > 0)
                        {
                            var dim = CreateDimension("ga:segment");
                            request.Dimensions.Add(dim);
                            dimOutputs.Add(outputIndex);
                        }
                    }
                    else
                    {
                        // Column metadata, used to decide ordering.
                        var dim = _de.GetColumn(conn, tcol.ColumnName);
                        Dimension colDim = CreateDimension(tcol);
                        AddDimensionFilterClause(tcol, request);
                        request.Dimensions.Add(colDim);
                        dimOutputs.Add(outputIndex);
                        // AddOrderBy may append -1 entries for sort-only dimensions after this
                        // column's own entry.
                        if (writeOrderBy)
                            AddOrderBy(report, request, dim, dimOutputs);
                    }
                }
                else if (measure != null)
                {
                    Metric colMetric = new Metric() { Expression = measure.ColumnName };
                    List<string> sourceNames;
                    if (_fieldMappingAliases != null && _fieldMappingAliases.TryGetValue(measure.ColumnName, out sourceNames) && sourceNames.Count > 0)
                    {
                        // Takes the first remaining alias and removes it, so a second measure of
                        // the same column gets the next alias; when none remain the metric has no
                        // alias.
                        colMetric.Alias = sourceNames[0];
                        sourceNames.RemoveAt(0);
                    }
                    request.Metrics.Add(colMetric);
                    metricOutputs.Add(outputIndex);
                }
                else
                {
                    throw new ArgumentException("Invalid column type: " + col.ColumnName + "(" + col.GetType().FullName + ")");
                }

                // Advances for every Select column, dimension or metric, so output indexes follow
                // Select order.
                outputIndex++;
            }

            // With no measures in the Select, a single -1 stands for a metric position that has no
            // output.
            if (metricOutputs.Count == 0)
                metricOutputs.Add(-1);

            _outputMapping = dimOutputs.Concat(metricOutputs).ToArray();
            return request;
        }

        /// <summary>
        /// When the column names a separate sort column, that column is ordered first and, if it
        /// isn't selected, is requested as an extra dimension with output -1. The column itself is
        /// then ordered too, unless an order on it already exists.
        /// </summary>
        private void AddOrderBy(TabularReport report, ReportRequest request, Dictionary<string, string> colProps, List<int> dimOutputs)
        {
            Connection conn = report.Connection;

            // The indexer requires this key in colProps; a null value means there is no separate
            // sort column.
            string orderByColumn = colProps["XL3_ORDER_BY_COLUMN"];

            // If we're ordering by this column, see if we need to add an artificial
            // dimension (no output will be copied into the result set).
            if (orderByColumn != null)
            {
                var sortCol = _de.GetColumn(conn, orderByColumn);
                if (!report.SelectColumns.Any(c => c.ColumnName == orderByColumn))
                {
                    var ga_dim = CreateDimension(orderByColumn);
                    request.Dimensions.Add(ga_dim);
                    dimOutputs.Add(-1);
                }

                AddOrderByIfMissing(request, sortCol);
            }
            AddOrderByIfMissing(request, colProps);
        }

        /// <summary>
        /// Adds one ascending OrderBy unless one already names the column. Numeric columns use
        /// DIMENSION_AS_INTEGER, so 10 sorts after 9 rather than after 1. Returns the new entry, or
        /// null when it is skipped.
        /// </summary>
        private OrderBy AddOrderByIfMissing(ReportRequest request, Dictionary<string, string> colProps)
        {
            string colName = colProps["XL3_COLUMN_NAME"];
            if (!request.OrderBys.Any(o => o.FieldName == colName))
            {
                string orderType =
                    Properties.Column.GetDataType(colProps) == DataTypes.Numeric
                    ? "DIMENSION_AS_INTEGER"
                    : "VALUE"
                    ;
                var orderBy = new OrderBy()
                {
                    FieldName = colName,
                    SortOrder = "ASCENDING",
                    OrderType = orderType,
                };
                request.OrderBys.Add(orderBy);
                return orderBy;
            }
            return null;
        }

        /// <summary>
        /// The root query must be a TabularReport, otherwise ArgumentException is thrown.
        /// </summary>
        private ReportRequest CreateBaseRequest(QueryModifier query)
        {
            TabularReport tabularQuery = query.GetRootQuery() as TabularReport;
            if (tabularQuery == null)
            {
                throw new ArgumentException("Invalid root query");
            }
            return CreateBaseRequest(tabularQuery);
        }

        private ReportRequest CreateBaseRequest(TabularReport report)
        {
            // An explicit view wins; otherwise the connection's first cube view is used, or null
            // when it has none.
            string viewID = report.View?.Value ?? GetDefaultView(report.Connection);

            return new ReportRequest()
            {
                ViewId = viewID,
                Dimensions = new List<Dimension>(),
                OrderBys = new List<OrderBy>(),
                DimensionFilterClauses = new List<DimensionFilterClause>(),
                Metrics = new List<Metric>(),
                MetricFilterClauses = new List<MetricFilterClause>(),
                HideTotals = true,

                // 20,000 is max actual output, but setting high page size means api requests server to provide entire result set
                // which means that unsampled queries which we might want to one day perform will still be possible. Claims by Google's
                // online documentation that this causes performance problems appear to be age-old (since abandoned in their interfaces).
                PageSize = 100000, 
            };
        }

        string GetDefaultView(Connection conn)
        {
            return _de.GetCubeViews(conn).FirstOrDefault()?["CUBEVIEW_NAME"];
        }

        Dimension CreateDimension(TableColumn tcol)
        {
            return CreateDimension(tcol.ColumnName);
        }

        Dimension CreateDimension(string tcol)
        {
            return new Dimension() { Name = tcol };
        }

        /// <summary>
        /// Only columns carrying a TableFilter function produce a filter; others add nothing.
        /// </summary>
        private void AddDimensionFilterClause(TableColumn tcol, ReportRequest request)
        {
            TableFilter tableFilter = tcol.Function as TableFilter;
            if (tableFilter != null)
            {
                AddDimensionFilterClause(tcol, tableFilter.Filter, request);
            }
        }


        /// <summary>
        /// An Or filter flattens all its leaf values into one IN_LIST clause, so Or(A, B) on a
        /// column gives expressions [A, B], and an empty Or adds no clause. Each And child adds its
        /// own clause. A string filter adds one case-insensitive operator clause, and any other
        /// filter type throws.
        /// </summary>
        private void AddDimensionFilterClause(TableColumn tcol, IFilterItem filter, ReportRequest request)
        {
            if (filter is OrFilterItem)
            {
                var dimFilter = CreateDimensionFilterClause(tcol.ColumnName);
                var dim = dimFilter.Filters[0];
                dim.Operator__ = "IN_LIST";
                // The cast holds because CreateDimensionFilterClause creates Expressions as a
                // List<string>.
                var expr = (List<string>)dim.Expressions;
                expr.AddRange(GetFilterValues(filter).Select(ObjectToString));
                if (expr.Count > 0)
                    request.DimensionFilterClauses.Add(dimFilter);
            }
            else if (filter is AndFilterItem)
            {
                var andFilter = (AndFilterItem)filter;
                foreach (var item in andFilter.Items)
                {
                    AddDimensionFilterClause(tcol, item, request);
                }
            }
            else if (filter is StringFilterItem)
            {
                var stringFilter = (StringFilterItem)filter;
                var dimFilter = CreateDimensionFilterClause(tcol.ColumnName);
                var dim = dimFilter.Filters[0];
                bool isNot;
                dim.Operator__ = GetFilterOperator(stringFilter.SearchType, out isNot);
                dim.Not = isNot;
                dim.CaseSensitive = false;
                var expr = (List<string>)dim.Expressions;
                expr.Add(stringFilter.Value.Value);
                if (expr.Count > 0)
                    request.DimensionFilterClauses.Add(dimFilter);
            }
            else
            {
                throw new NotImplementedException("Invalid set function: " + filter.GetType().FullName);
            }
        }

        /// <summary>
        /// Negated search types reuse the positive operator with not set, so NotContains gives
        /// PARTIAL with not = true. Unknown types fall back to EXACT without negation.
        /// </summary>
        private string GetFilterOperator(SearchStringTypes searchType, out bool not)
        {
            not = false;
            switch (searchType)
            {
                case SearchStringTypes.Exact:
                    return "EXACT";
                case SearchStringTypes.StartsWith:
                    return "BEGINS_WITH";
                case SearchStringTypes.Contains:
                    return "PARTIAL";
                case SearchStringTypes.EndsWith:
                    return "ENDS_WITH";

                case SearchStringTypes.NotExact:
                    not = true;
                    return "EXACT";
                case SearchStringTypes.NotStartsWith:
                    not = true;
                    return "BEGINS_WITH";
                case SearchStringTypes.NotContains:
                    not = true;
                    return "PARTIAL";
                case SearchStringTypes.NotEndsWith:
                    not = true;
                    return "ENDS_WITH";

                default:
                    return "EXACT";
            }
        }


        /// <summary>
        /// Returns a clause holding one case-insensitive filter on the column, with an empty
        /// List&lt;string&gt; that callers fill.
        /// </summary>
        static DimensionFilterClause CreateDimensionFilterClause(string colName)
        {
            var request = new DimensionFilterClause
            {
                Filters = new List<DimensionFilter>
                {
                    new DimensionFilter
                    {
                        CaseSensitive = false,
                        DimensionName = colName,
                        Expressions = new List<string>(),
                    }
                }
            };
            return request;
        }

        /// <summary>
        /// IConvertible values use invariant culture, so 1.5 becomes "1.5" whatever the current
        /// culture; null gives null.
        /// </summary>
        private string ObjectToString(object arg)
        {
            if (arg is string)
                return (string)arg;
            if (arg is IConvertible)
                return ((IConvertible)arg).ToString(CultureInfo.InvariantCulture);
            if (arg == null)
                return null;
            return arg.ToString();
        }

        /// <summary>
        /// Flattens a filter tree depth first into bare values. Combination items recurse,
        /// single-value items yield one value, array items yield each of theirs, and other item
        /// types yield nothing.
        /// </summary>
        private IEnumerable<object> GetFilterValues(IFilterItem item)
        {
            var combo = item as CombinationFilterItem;
            if (combo != null)
            {
                foreach (var innerItem in combo.Items)
                {
                    foreach (var value in GetFilterValues(innerItem))
                        yield return value;
                }
            }
            else
            {
                var valueItem = item as IFilterValueItem;
                if (valueItem != null)
                {
                    yield return valueItem.ValueBoxed;
                }
                else
                {
                    var arrayItem = item as IArrayFilterItem;
                    if (arrayItem != null)
                    {
                        foreach (var value in arrayItem.ValuesBoxed)
                            yield return value;
                    }
                }
            }
        }


        /// <summary>
        /// Each value becomes a segment ID by a case-insensitive match on segment name first, then
        /// caption, and unmatched values are dropped. Segments is replaced only when something
        /// matched, which both callers check before adding the ga:segment dimension.
        /// </summary>
        private void AddSegmentsClause(TabularReport report, TableColumn tcol, ReportRequest request)
        {
            TableFilter tableFilter = tcol.Function as TableFilter;
            if (tableFilter != null)
            {
                object[] values = GetFilterValues(tableFilter.Filter).ToArray();
                if (values.Length == 0)
                    return;

                var segments = _de.GetSegments(report.Connection);
                var seg = new List<Segment>();
                foreach (object value in values)
                {
                    string strID = ObjectToString(value);
                    var defn = segments.FirstOrDefault(s => string.Equals(s["XL3_GA_SEG_NAME"], strID, StringComparison.InvariantCultureIgnoreCase))
                        ?? segments.FirstOrDefault(s => string.Equals(s["XL3_GA_SEG_CAPTION"], strID, StringComparison.InvariantCultureIgnoreCase));
                    if (defn != null)
                        seg.Add(new Segment() { SegmentId = defn["XL3_GA_SEG_NAME"] });
                }
                if (seg.Count > 0)
                    request.Segments = seg;
            }
        }


        /// <summary>
        /// Needs exactly two values that both convert to dates; anything else leaves the request's
        /// date range untouched. Reversed bounds are swapped and the start is raised to
        /// EarliestDate; the end is not limited.
        /// </summary>
        private void AddDateRangeClause(TableColumn tcol, ReportRequest request)
        {
            TableFilter tableFilter = tcol.Function as TableFilter;
            if (tableFilter != null)
            {
                object[] values = GetFilterValues(tableFilter.Filter).ToArray();
                if (values.Length == 2)
                {
                    DateTime? start = GetDate(values[0]);
                    DateTime? end = GetDate(values[1]);
                    if (start != null && end != null)
                    {
                        if (start > end)
                        {
                            DateTime? tmp = start;
                            start = end;
                            end = tmp;
                        }

                        if (start < DataAccessor.EarliestDate)
                            start = DataAccessor.EarliestDate;

                        SetDateRange(request, start.Value, end.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the whole DateRanges list with a single range, so the last call wins.
        /// </summary>
        private static void SetDateRange(ReportRequest request, DateTime dt1, DateTime dt2)
        {
            request.DateRanges = new List<DateRange>()
            {
                new DateRange()
                {
                    StartDate = ToDateRangeString(dt1),
                    EndDate = ToDateRangeString(dt2),
                }
            };
        }

        /// <summary>
        /// A ga:productBrand column query gets ga:itemQuantity as an extra metric; other columns
        /// get no added metric.
        /// </summary>
        private void SetDefaultMetric(ColumnQuery colQry, ReportRequest request)
        {
            string metric = null;
            if (colQry.Column == "ga:productBrand")
            {
                // Only "filtered" results count here (which is a sampling size count) so just use
                // raw hits
                metric = "ga:itemQuantity";
            }
            if (metric != null)
                request.Metrics.Add(new Metric() { Expression = metric, });
        }

        /// <summary>
        /// Numbers are read as OLE Automation dates (whole days from the OADate origin, with the
        /// fraction as time of day), so 1.5 is noon one day after the origin. Strings try the
        /// number form first, so "2" is read as a day count; after that they are parsed with
        /// invariant culture and then the accessor's culture. Other types and unparseable strings
        /// give null.
        /// </summary>
        private DateTime? GetDate(object o)
        {
            if (o is double)
            {
                return DateTime.FromOADate((double)o);
            }
            if (o is int)
            {
                return DateTime.FromOADate((int)o);
            }
            if (o is string)
            {
                double d;
                if (double.TryParse((string)o, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    return DateTime.FromOADate(d);
                }
                DateTime dt;
                if (DateTime.TryParse((string)o, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) ||
                    DateTime.TryParse((string)o, _de.CurrentCulture, DateTimeStyles.None, out dt))
                {
                    return dt;
                }
            }
            return null;
        }

        private static string ToDateRangeString(DateTime dt)
        {
            // yyyy-MM-dd with invariant digits, the date form the Reporting API takes.
            return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

    }
}
