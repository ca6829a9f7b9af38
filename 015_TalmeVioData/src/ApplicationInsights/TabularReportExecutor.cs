/*
 * Turns a tabular report definition into Application Insights REST requests, sends them and passes
 * the responses to a row handler. An override whose first character is '[' is parsed as a JSON
 * array of metric requests, and any other non-empty override is sent as a query. Otherwise the
 * select and where columns are folded into metric requests: member columns become segments and
 * filter expressions, metric columns become metric ids with aggregations, and reserved columns
 * supply the time span and interval. CreateTable fills one of the two request fields, and ReadAll
 * sends whichever field is set.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using TalmeVio;
using TalmeVio.Data.Access;
using System.Text;
using System.Globalization;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.ApplicationInsights
{
    /// <summary>
    /// Builds the request objects in CreateTable and keeps them in fields, so GetJson and ReadAll
    /// can both use them after it has run.
    /// </summary>
    class TabularReportExecutor : IDisposable
    {
        DataAccessor _accessor;
		TabularReport _report;

        /// <summary>
        /// Set by CreateTable for metric reports, either parsed from the override or built from the
        /// columns; it stays null for query reports.
        /// </summary>
        MetricRequest[] _metricRequests;
        /// <summary>
        /// Set only when the override text does not start with '['; while it is non-null, ReadAll
        /// uses it in place of the metric requests.
        /// </summary>
        QueryRequest _queryRequest;

        public TabularReportExecutor(DataAccessor dataAccessor, TabularReport tblrep)
        {
            _accessor = dataAccessor;
            _report = tblrep;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Query reports always build their request, and metric reports build theirs only when the
        /// handler asks for data.
        /// </summary>
        internal void Execute(RowsetReaderHandler handler)
        {
            if (handler.ReadData || IsQuery)
            {
                CreateTable();
            }

            // Gets all the results and pumps them 
            ReadAll(handler);
        }

        /// <summary>
        /// Builds the requests the same way Execute does and serializes them, so the output is the
        /// JSON body that would be sent. When both request fields are null, the null query request
        /// is what gets serialized.
        /// </summary>
        internal string GetJson()
        {
            CreateTable();

            if (_metricRequests != null)
                return JsonConvert.SerializeObject(_metricRequests);
            return JsonConvert.SerializeObject(_queryRequest);
        }

        /// <summary>
        /// Both checks look only at the first character of the override, so any text not starting
        /// with '[' is treated as a query, including text that is not a query at all.
        /// </summary>
        bool IsMetricOverride { get { return !StringExtensions.IsNullOrEmpty(_report.DaxOverride) && _report.DaxOverride[0] == '['; } }
        bool IsQuery { get { return !StringExtensions.IsNullOrEmpty(_report.DaxOverride) && _report.DaxOverride[0] != '['; } }

        void CreateTable()
        {
            if (IsQuery)
            {
                // Arbitrary Kusto query run here
                _queryRequest = new QueryRequest { Query = _report.DaxOverride };

                return;
            }

            if (IsMetricOverride)
            {
                _metricRequests = JsonConvert.DeserializeObject<MetricRequest[]>(_report.DaxOverride);
                return;
            }

            // Metric requests are keyed by metric id, while segments, filters, time span and
            // interval are gathered first and then copied onto every request at the end.
            List<MetricRequest> requests = new List<MetricRequest>();

            List<String> segments = new List<String>();
            List<String> filterStrings = new List<String>();

            object from = null;
            object to = null;
            string startEnd = null;
            string interval = null;

            foreach (var col in _report.SelectColumns)
            {
                var memCol = col as MemberColumn;
                if (memCol != null)
                {
                    // e.g. operatingsystem
                    switch (memCol.ColumnName)
                    {
                        // Segment start and end columns are skipped here and are not added as
                        // segments. In the where list they raise an error.
                        case "XL3_AI_SEGSTART":
                        case "XL3_AI_SEGEND":
                            // These have already been applied as filters.
                            continue;

                        // The time range and interval columns act only as parameters, so selecting
                        // them would ask for a segment that does not exist.
                        case "XL3_AI_FROM":
                        case "XL3_AI_TO":
                        case "XL3_AI_INTERVAL":
                            throw new InvalidOperationException("Column '" + col.Caption + "' is not allowed in Select.");
                    }

                    // A selected member column becomes a segment, and any filter on it is also
                    // added to the shared filter list.
                    segments.Add(memCol.ColumnName);
                    string filter = CreateFilter(memCol);

                    if (!StringExtensions.IsNullOrEmpty(filter))
                        filterStrings.Add(filter);

                    continue;
                }

                // Assume is metric
                var metricCol = col as MetricColumn;

                if (metricCol != null)
                {
                    // Selecting the same metric twice with different aggregates, such as avg and
                    // then sum, gives one request whose aggregations list is [avg, sum], not two
                    // requests.
                    var request = requests.FirstOrDefault(r => r.Parameters.MetricId == col.ColumnName);

                    if (request == null)
                    {
                        // Ids number the requests in the order they are created, starting at zero.
                        request = new MetricRequest { Id = "reqest" + requests.Count.ToString(CultureInfo.InvariantCulture), Parameters = new MetricRequestParameters { MetricId = col.ColumnName } };
                        requests.Add(request);
                    }

                    if (!request.Parameters.Aggregations.Contains(metricCol.Aggregate))
                        request.Parameters.Aggregations.Add(metricCol.Aggregate);
                }
            }

            // Where columns are only used for filtering and are never added as segments. Metric
            // columns in this list are ignored.
            foreach (var col in _report.WhereColumns)
            {
                var memCol = col as MemberColumn;
                if (memCol != null)
                {
                    // e.g. operatingsystem
                    switch (memCol.ColumnName)
                    {
                        // The range and interval columns use only the first value of a single-item
                        // filter; any other filter shape leaves the value null.
                        case "XL3_AI_FROM":
                            {
                                from = GetSingleFilterValue(memCol);
                                continue;
                            }
                        case "XL3_AI_TO":
                            {
                                to = GetSingleFilterValue(memCol);
                                continue;
                            }
                        case "XL3_AI_INTERVAL":
                            {
                                object val = GetSingleFilterValue(memCol);
                                interval = val == null ? null : val.ToString();
                                continue;
                            }
                        case "XL3_AI_SEGSTART":
                        case "XL3_AI_SEGEND":
                            throw new InvalidOperationException("Column '" + col.Caption + "' is not allowed in Select.");
                    }
                    
                    string filter = CreateFilter(memCol);

                    if (!StringExtensions.IsNullOrEmpty(filter))
                        filterStrings.Add(filter);
                }
            }

            // With only one bound, that bound alone becomes the time span. With both, they are
            // joined as "from/to".
            if (from != null || to != null)
            {
                if (from == null)
                    startEnd = TimeSpanFromObject(to);
                else if (to == null)
                    startEnd = TimeSpanFromObject(from);
                else
                    startEnd = TimeSpanFromObject(from) + "/" + TimeSpanFromObject(to);
            }

            // Each request gets the same segments, in the order the columns were selected.
            if (segments.Count > 0)
            {
                foreach (var r in requests)
                    r.Parameters.Segments.AddRange(segments);
            }

            if (filterStrings.Count > 0)
            {
                var sb = new StringBuilder();
                string sep = "";
                foreach (var fs in filterStrings)
                {
                    // Each filter is wrapped in parentheses before joining, so "a eq 'x'" and "b
                    // or c" become "(a eq 'x') and (b or c)" and the or stays inside its group.
                    sb.Append(sep + "(" + fs + ")");
                    sep = " and ";
                }
                var mergedFilterString = sb.ToString();

                foreach (var r in requests)
                {
                    r.Parameters.Filter = mergedFilterString;
                }
            }

            if (startEnd != null)
            {
                foreach (var r in requests)
                    r.Parameters.Timespan = startEnd;
            }

            if (interval != null)
            {
                foreach (var r in requests)
                    r.Parameters.Interval = interval;
            }

            // With no metric columns this array is empty, even when segments or filters were
            // collected.
            _metricRequests = requests.ToArray();
        }

        /// <summary>
        /// A double is read as an OLE Automation date and written in UTC-style ISO form with a
        /// literal Z; any other value is used as its own string form.
        /// </summary>
        string TimeSpanFromObject(object o)
        {
            if (o == null)
                return null;

            if (o is Double)
                return DateTime.FromOADate((double)o).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                
            return o.ToString();
        }

        /// <summary>
        /// Returns null unless the filter has exactly one item. For an array item it returns only
        /// the first element and drops the rest.
        /// </summary>
        private object GetSingleFilterValue(MemberColumn memCol)
        {
            var tableFilter = memCol.Function as TalmeVio.Data.TabularDefinition.TableFilter;

            if (tableFilter == null)
                return null;

            var items = tableFilter.Filter as CombinationFilterItem;
            if (items == null || items.Items.Count == 0)
                return null;

            if (items.Items.Count != 1)
                return null;

            var onearr = items.Items[0] as IArrayFilterItem;
            var oneVal = items.Items[0] as IFilterValueItem;

            var oneItem = onearr?.Variable ?? oneVal?.Variable;

            object val = oneItem.UnderlyingValue;
            if (val is Array)
                return ((Array)val).Cast<object>().FirstOrDefault();
            return val;
        }

        /// <summary>
        /// Builds one expression for a member column's filter. Items are joined with " or " when
        /// the filter is an or-combination, and with " and " otherwise.
        /// </summary>
        string CreateFilter(MemberColumn memCol)
        {
            var tableFilter = memCol.Function as TalmeVio.Data.TabularDefinition.TableFilter;

            if (tableFilter == null)
                return null;

            var items = tableFilter.Filter as CombinationFilterItem;
            if (items == null || items.Items.Count == 0)
                return null;

            var sb = new StringBuilder();

            string combinator = items is OrFilterItem ? " or " : " and ";

            var sep = "";
            bool anySep = false;
            foreach (var item in items.Items)
            {
                sb.Append(sep);

                var strOp = item as IStringFilterItem;
                var compOp = item as IComparisonFilterItem;

                var arr = item as IArrayFilterItem;
                var val = item as IFilterValueItem;

                GetStringOperator(strOp);
                GetComparison(compOp);

                // Each array value is turned into its own criterion, and the criteria are joined
                // by the array's combinator inside one pair of parentheses.
                if (arr != null)
                {
                    // arrays joined by (a or b or c)
                    var arrInnerSep = arr.Combinator == LogicalTypes.Or ? " or " : " and ";
                    bool anyInner = false;
                    var arrInnerSepInner = "";

                    var innerSB = new StringBuilder();

                    innerSB.Append("(");

                    foreach (var val2 in (object[])arr.ValuesBoxed)
                    {
                        var criterion = CreateFilter(memCol, val2, strOp, compOp);
                        if (!StringExtensions.IsNullOrEmpty(criterion))
                        {
                            innerSB.Append(arrInnerSepInner + criterion);
                            arrInnerSepInner = arrInnerSep;
                            anyInner = true;
                        }
                    }

                    innerSB.Append(")");

                    // An array that yields no criteria adds nothing, so it cannot leave an empty
                    // "()" in the output.
                    if (anyInner)
                    {
                        sb.Append(innerSB.ToString());
                        anySep = true;
                    }
                }
                else if (val != null)
                {
                    var criterion = CreateFilter(memCol, val.ValueBoxed, strOp, compOp); // always object because otherwise we'd have to stuff around with numerics and conversion

                    if (!StringExtensions.IsNullOrEmpty(criterion))
                    {
                        sb.Append(criterion);
                        anySep = true;
                    }
                }

                    // The separator is switched on only after some criterion has been written, so
                    // a leading item that produces nothing does not leave a dangling " and ".
                    if (anySep)
                        sep = combinator;
            }

            // A filter whose items all produce nothing returns null, and the caller then leaves it
            // out of the merged filter.
            if (!anySep)
                return null;

            return sb.ToString();
        }

        /// <summary>
        /// Without a string operator the value is compared with the comparison operator, which is
        /// equality when none is given; with one, a string function is used.
        /// </summary>
        string CreateFilter(MemberColumn memCol, object val, IStringFilterItem strOp, IComparisonFilterItem compOp)
        {
            var stringOp = GetStringOperator(strOp);

            if (stringOp == SearchStringTypes.Unknown)
                return GetComparison(memCol, val, compOp);
                
            return GetStringComparison(memCol, val, strOp);
        }

        /// <summary>
        /// For example, column "city" with operator GreaterThan and value 5 gives "city gt '5'",
        /// because every value is quoted as a string.
        /// </summary>
        string GetComparison(MemberColumn memCol, object val, IComparisonFilterItem compOp)
        {
            return GetColumnFieldName(memCol) + GetComparison(compOp) + EscapeString(val);
        }

        SearchStringTypes GetStringOperator(IStringFilterItem strOp)
        {
            return strOp?.SearchType ?? SearchStringTypes.Unknown;
        }

        string GetColumnFieldName(MemberColumn memCol)
        {
            return memCol.ColumnName;
        }

        string EscapeString(object val)
        {
            return EscapeString(val?.ToString());
        }

        /// <summary>
        /// Quotes are doubled inside a single-quoted literal, so O'Brien becomes 'O''Brien'. A null
        /// value is written as the bare word null.
        /// </summary>
        string EscapeString(string str)
        {
            if (str == null)
                return "null";

            string escaped = str.Replace("'", "''");
            return "'" + escaped + "'";
        }

        /// <summary>
        /// Each negated search uses the same function as its positive form, and the second switch
        /// then compares that result with false.
        /// </summary>
        string GetStringComparison(MemberColumn memCol, object val, IStringFilterItem strOp)
        {
            string comp;

            switch (strOp.SearchType)
            {
                case SearchStringTypes.StartsWith:
                case SearchStringTypes.NotStartsWith:
                    comp = "startswith(" + GetColumnFieldName(memCol) + ", " + EscapeString(val) + ")";
                    break;

                case SearchStringTypes.EndsWith:
                case SearchStringTypes.NotEndsWith:
                    comp = "endswith(" + GetColumnFieldName(memCol) + ", " + EscapeString(val) + ")";
                    break;

                case SearchStringTypes.Contains:
                case SearchStringTypes.NotContains:
                    // Contains and ContainsNot both emit substringof with the value first and the
                    // field name second.
                    comp = "substringof(" + EscapeString(val) + ", " + GetColumnFieldName(memCol) + ")";
                    break;

                case SearchStringTypes.Exact:
                    comp = GetColumnFieldName(memCol) + GetComparison(ComparisonOperators.EqualTo) + EscapeString(val);
                    break;

                case SearchStringTypes.NotExact:
                    comp = GetColumnFieldName(memCol) + GetComparison(ComparisonOperators.NotEqualTo) + EscapeString(val);
                    break;

                default:
                    throw new NotImplementedException();
            }

            // Exact and NotExact are already complete comparisons and are left as they are.
            switch (strOp.SearchType)
            {
                case SearchStringTypes.NotStartsWith:
                case SearchStringTypes.NotEndsWith:
                case SearchStringTypes.NotContains:
                    comp += GetComparison(ComparisonOperators.EqualTo) + " false";
                    break;
            }

            return comp;
        }

        /// <summary>
        /// A missing comparison item falls back to equality. An operator not listed in the switch
        /// throws NotImplementedException.
        /// </summary>
        string GetComparison(IComparisonFilterItem compOp)
        {
            ComparisonOperators comp = compOp?.Operator ?? ComparisonOperators.EqualTo;

            return GetComparison(comp);
        }

        string GetComparison(ComparisonOperators comp)
        {
            switch (comp)
            {
                case ComparisonOperators.EqualTo: return " eq ";

                // The field sits on the left of the expression, so each operator is emitted as it reads.
                case ComparisonOperators.GreaterThan: return " gt ";
                case ComparisonOperators.LessThan: return " lt ";
                case ComparisonOperators.GreaterThanOrEqualTo: return " ge ";
                case ComparisonOperators.LessThanOrEqualTo: return " le ";
                case ComparisonOperators.NotEqualTo: return " ne ";
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// The query request is sent when it is set; otherwise the metric requests are sent, as
        /// built by CreateTable.
        /// </summary>
        void ReadAll(RowsetReaderHandler handler)
        {
            if (_queryRequest != null)
            {
                ReadAll(handler, _queryRequest);
                return;
            }

            ReadAll(handler, _metricRequests);
        }

        /// <summary>
        /// All metric requests go in one call to the "metrics" endpoint, and the reader turns the
        /// array of results into rows for the handler.
        /// </summary>
        void ReadAll(RowsetReaderHandler handler, MetricRequest[] request)
        {
            MetricResultContainer[] metricResultContainers = _accessor.RequestArray<MetricResultContainer>(_report.Connection, "metrics", request);
            
            MetricResponseReader reader = new MetricResponseReader(_accessor, _report, handler, metricResultContainers);
            reader.ReadAll();
        }

        /// <summary>
        /// The query goes to the "query" endpoint, and its tables response is read with the
        /// connection, not the report.
        /// </summary>
        void ReadAll(RowsetReaderHandler handler, QueryRequest request)
        {
            TablesResponse tablesResponse = _accessor.Request<TablesResponse>(_report.Connection, "query", request);

            TablesResponseReader reader = new TablesResponseReader(_accessor, _report.Connection, handler, tablesResponse);
            reader.ReadAll();
        }
    }
}
