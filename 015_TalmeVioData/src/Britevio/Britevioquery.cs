/*
 * JSON shapes for sending a query and reading its result. A QueryRequest wraps a Query whose rows
 * and columns hold SelectField dimensions and whose measures hold aggregated Measure fields;
 * filters, aggregate filters and sorting narrow and order the result. Query.axes lets code reach
 * rows or columns by an Axes value instead of by field name. Result pages are read into
 * QueryData<T>, with paging counters, headers, a footer of pivot column headers and a grid of
 * cells. Formula checks use ValidateFormulaRequest and ValidateFormulaResponse.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Britevio
{
    class QueryRequest
    {
        public Query query;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool stringify;
        /// <summary>
        /// Left out when null, so a request with no username sends no such key.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string username;
    }

    class Query
    {
        public int version;
        /// <summary>
        /// Unlike the optional arrays further down, measures and rows carry no ignore rule, so an
        /// unset value is written as an explicit JSON null.
        /// </summary>
        public Measure[] measures;
        /// <summary>
        /// JsonIgnore keeps the accessor out of the request; it only reads and writes the rows and
        /// columns fields.
        /// </summary>
        [JsonIgnore]
        public AxesAccessor axes { get; }
        public string queryType;
        public bool showDetails;
        public bool showHeader;
        public bool formatted;
        public int pageSize;
        public int startRow;
        public int maxRowsLimit;
        public bool isSampled;
        public bool sortWithinGroups;
        /// <summary>
        /// Nullable so it can be omitted: null leaves the key out, while true or false is sent.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? ensureParentSubtotal;

        // Rows
        public SelectField[] rows;
        public bool rowTotal;
        public bool rowSubTotal;

        // Columns
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public SelectField[] columns;
        /// <summary>
        /// Nullable for the same reason: null drops colTotal from the JSON.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? colTotal;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Filter[] filters;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DynamicFormula[] dynamicFormulas;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public AggregateFilter[] aggregateFilters;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Sorting[] sorting;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public JoinRule[] joinRules;
        /// <summary>
        /// Nested queries keyed by name; with no ignore rule, null is written as a JSON null.
        /// </summary>
        public Dictionary<string, Query> subQueries;

        /// <summary>
        /// Binds the accessor to this instance, so every Query has a working axes indexer from
        /// construction on.
        /// </summary>
        public Query()
        {
            axes = new AxesAccessor(this);
        }

        /// <summary>
        /// Holds only a back reference to its Query, so reads and writes go straight to the query's
        /// own fields and are seen by serialization at once.
        /// </summary>
        internal class AxesAccessor
        {
            private Query _query;

            internal AxesAccessor(Query query)
            {
                _query = query;
            }

            /// <summary>
            /// Axes.Columns maps to columns and Axes.Rows to rows; any other value throws
            /// ArgumentOutOfRangeException on both get and set. Example: axes[Axes.Rows] = fields
            /// does the same as rows = fields.
            /// </summary>
            internal SelectField[] this[Axes axis]
            {
                get
                {
                    if (axis == Axes.Columns)
                    {
                        return _query.columns;
                    }
                    else if (axis == Axes.Rows)
                    {
                        return _query.rows;
                    }
                    throw new System.ArgumentOutOfRangeException();
                }
                set
                {
                    if (axis == Axes.Columns)
                    {
                        _query.columns = value;
                        return;
                    }
                    else if (axis == Axes.Rows)
                    {
                        _query.rows = value;
                        return;
                    }
                    throw new System.ArgumentOutOfRangeException();
                }
            }
        }
    }

    /// <summary>
    /// Base for measures and select fields. The Order values fix the sequence in which Json.NET
    /// writes members, 0 to 5 here, and the subclasses continue from 6. Null members are left out.
    /// </summary>
    [DebuggerDisplay("{field ?? formula} - {label}")]
    class Field
    {
        [JsonProperty(Order = 0, NullValueHandling = NullValueHandling.Ignore)]
        public string id;   // has to be first
        [JsonProperty(Order = 1, NullValueHandling = NullValueHandling.Ignore)]
        public string field;    // has to be second
        [JsonProperty(Order = 2, NullValueHandling = NullValueHandling.Ignore)]
        public string label;
        /// <summary>
        /// Nullable so the key is sent only when it is set.
        /// </summary>
        [JsonProperty(Order = 3, NullValueHandling = NullValueHandling.Ignore)]
        public bool? datePart;
        [JsonProperty(Order = 4, NullValueHandling = NullValueHandling.Ignore)]
        public string formula;
        [JsonProperty(Order = 5, NullValueHandling = NullValueHandling.Ignore)]
        public FieldFormat[] formats;
    }

    /// <summary>
    /// Adds aggregation at Order 6. It has no ignore rule, so it is always written, as null when
    /// unset.
    /// </summary>
    class Measure : Field
    {
        [JsonProperty(Order = 6)]
        public string aggregation;
        [JsonProperty(Order = 7, NullValueHandling = NullValueHandling.Ignore)]
        public bool? runningTotal;
        [JsonProperty(Order = 8, NullValueHandling = NullValueHandling.Ignore)]
        public Filter[] filters;
        [JsonProperty(Order = 9, NullValueHandling = NullValueHandling.Ignore)]
        public DynamicFormula[] dynamicFormulas;
        [JsonProperty(Order = 10, NullValueHandling = NullValueHandling.Ignore)]
        public ConditionalFormat[] conditionalFormats;

        /// <summary>
        /// Excluded from the JSON, so it can hold a local name without changing the request body.
        /// </summary>
        [JsonIgnore]
        internal string UniqueName;
    }
    /// <summary>
    /// Row or column field; its own members take Order 6 to 9, after the inherited Field members.
    /// </summary>
    class SelectField : Field
    {
        [JsonProperty(Order = 6, NullValueHandling = NullValueHandling.Ignore)]
        public bool? subTotal;
        [JsonProperty(Order = 7, NullValueHandling = NullValueHandling.Ignore)]
        public Sorting[] sorting;
        /// <summary>
        /// Ordered after sorting, so Json.NET writes it after the members above.
        /// </summary>
        [JsonProperty(Order = 8, NullValueHandling = NullValueHandling.Ignore)]
        public bool? showEmptyGroups;
        /// <summary>
        /// Object to add Hierarchy information for the field
        /// </summary>
        /// <remarks>
        /// Use only with hierarchy dimensions
        /// </remarks>
        [JsonProperty(Order = 9, NullValueHandling = NullValueHandling.Ignore)]
        public SelectFieldHierarchy hierarchy;

        [JsonIgnore]
        public string hierarchyUniqueName;  // Kept to reuse a single SelectField object for multiple hierarchies
    }
    /// <summary>
    /// Carries the hierarchy level number; once the object is present, level is always written, as
    /// 0 when it is not set.
    /// </summary>
    class SelectFieldHierarchy
    {
        public int level;
    }

    internal class FieldFormat
    {
        public string type;
        public string format;
    }

    /// <summary>
    /// type and value are always written. fieldKey and formulaKey are dropped when null, so only
    /// the key that is set is sent.
    /// </summary>
    class Filter
    {
        public string type;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string fieldKey;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string formulaKey;
        public FilterValue value;

        [JsonIgnore]
        public string hierarchyUniqueName;  // Kept to use a single Filter object for multiple hierarchies
    }

    /// <summary>
    /// All three members are written as they stand, so an unset options object is sent as null.
    /// </summary>
    class FilterValue
    {
        public string[] values;
        public string op;
        public FilterValueOptions options;
    }

    class FilterValueOptions
    {
        /// <summary>
        /// Filter the values for a specific level of a hierarchy
        /// </summary>
        /// <remarks>
        /// Use only with hierarchy dimensions
        /// </remarks>
        public int level;
    }

    /// <summary>
    /// No member is skipped when null; values are numbers compared with op against the aggregated
    /// field or formula.
    /// </summary>
    class AggregateFilter
    {
        public string aggregation;
        public string field;
        public string formula;
        public string op;
        public double[] values;
    }

    class DynamicFormula
    {
    }

    class JoinRule
    {
    }

    /// <summary>
    /// Each key is dropped when null, so a sort sends only the field or formula and direction that
    /// are set.
    /// </summary>
    class Sorting
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string field;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string formula;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string dir;
    }

    class ConditionalFormat
    {
    }

    /// <summary>
    /// The result arrives in data as one string, not as a parsed structure.
    /// </summary>
    class QueryResponse : Response
    {
        public string data;
    }

    /// <summary>
    /// One page of results. startRow, endRow and totalRows place the page within the full result,
    /// and T sets how each cell is read.
    /// </summary>
    class QueryData<T> : Response
    {
        public bool isSampled;
        public bool subqueryComplete;
        public bool isAggregated;
        public int startRow;
        public int endRow;
        public int totalRows;
        public bool complete;
        /// <summary>
        /// The raw option is used for failure diagnostics and for running ad-hoc queries that return results in raw form.
        /// The query will return raw data without any metadata and attributes.
        /// It shows the headers, measure headers, and footer objects do not return.
        /// </summary>
        public bool raw;
        public QueryDataSelectFieldHeader[] colHeaders;
        public QueryDataSelectFieldHeader[] rowHeaders;
        public QueryDataMeasureHeader[] measureHeaders;
        public QueryDataFooter footer;
        /// <summary>
        /// One inner array per result row, one T per cell. QueryDataCell and QueryDataFormattedCell
        /// are the cell shapes defined here.
        /// </summary>
        public T[][] data;
    }

    [DebuggerDisplay("{value}")]
    class QueryDataCell
    {
        public string value;
    }

    class QueryDataFormattedCell : QueryDataCell
    {
        public string formatted;
    }

    [DebuggerDisplay("{label}")]
    class QueryDataFieldHeader
    {
        public string label;
        public string dataType;
    }

    class QueryDataSelectFieldHeader : QueryDataFieldHeader
    {
        public int index;
    }

    class QueryDataMeasureHeader : QueryDataFieldHeader
    {
    }

    class QueryDataFooter
    {
        /// <summary>
        /// One inner array per header row of pivot column items.
        /// </summary>
        public QueryDataFooterItem[][] pivotColumnHeaders;
        /// <summary>
        /// Projects each header row to the formatted text of its items, for example [[{value 1,
        /// formatted "1.0"}]] becomes [["1.0"]]. The Select is deferred, so the projection runs
        /// again on each enumeration.
        /// </summary>
        public IEnumerable<string[]> pivotColumnHeaderTexts {
            get {
                return pivotColumnHeaders.Select(x => {
                    return x.Select(y => y.formatted).ToArray();
                });
            }
        }
    }

    class QueryDataFooterItem
    {
        public object value;
        public string formatted;
    }

    class ValidateFormulaRequest
    {
        public string formula;
    }

    class ValidateFormulaResponse
    {
        /// <summary>
        /// valid is a string, not a bool, so callers compare its text.
        /// </summary>
        public string valid;
        public string returnType;
        public string errorCode;
        public string errorMessage;
    }
}
