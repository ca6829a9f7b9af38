using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using TalmeVio.Collections;

namespace TalmeVio.Data.Salesforce
{
  /// <summary>
  /// An analytics report description, which can be accessed as /services/data/{SalesforceServerDefaultDataVersion}/analytics/reports/{ID}/describe
  /// </summary>
  class AnalyticsReportDescription : SalesforceResponse
  {
    /// <summary>
    /// Information on the report itself
    /// </summary>
    [JsonProperty("reportMetadata")]
    public AnalyticsReportMetadata Metadata
    {
      get; set;
    }

		/// <summary>
		/// Metadata on the type of report
		/// </summary>
    [JsonProperty("reportTypeMetadata")]
    public AnalyticsReportTypeMetadata TypeMetadata
    {
      get; set;
    }

		/// <summary>
		/// Extended report info for augmenting report info CLASSIC
		/// </summary>
    [JsonProperty("reportExtendedMetadata")]
    public AnalyticsReportExtendedMetadata ExtendedMetadata
    {
      get; set;
    }

    /// <summary>
    /// Deserialized from "reportMetadata" and also sent back as the body of AnalyticsReportRequest,
    /// so renaming a JsonProperty here changes both what is read and what is posted to run a
    /// report.
    /// </summary>
    public class AnalyticsReportMetadata
    {
      #region Nested Classes

      /// <summary>
      /// Not used (obviously, it's sensibly undocumented as well)
      /// </summary>
      public class BucketFieldMetadata
      {}

      /// <summary>
      /// Not used
      /// </summary>
      public class CrossfilterMetadata
      {}

      /// <summary>
      /// Not used
      /// </summary>
      public class CustomSummaryFormulaMetadata
      {}

      /// <summary>
      /// How results from the report are sorted
      /// </summary>
      [DebuggerDisplay("{SortColumn} - {SortOrder}")]
      public class SortingMetadata
      {
        [JsonProperty("sortColumn")]
        public string SortColumn
        {
          get; set;
        }

        /// <summary>
        /// e.g. Ascending or Descending
        /// </summary>
        [JsonProperty("sortOrder")]
        public string SortOrder
        {
          get; set;
        }
      }

      /// <summary>
      /// How the report will be filtered by date criteria
      /// </summary>
      [DebuggerDisplay("{Column}")]
      public class DateFilterMetadata
      {
        [JsonProperty("column")]
        public string Column
        {
          get; set;
        }

        [JsonProperty("durationValue")]
        public string DurationValue
        {
          get; set;
        }

        [JsonProperty("startDate")]
        public string StartDate
        {
          get; set;
        }

        [JsonProperty("endDate")]
        public string EndDate
        {
          get; set;
        }
      }

      [DebuggerDisplay("{Name}")]
      public class StandardFilterMetadata
      {
				/// <summary>
				/// Name of the standard filter (e.g. TASK.TYPE or TEST_REP)
				/// </summary>
        [JsonProperty("name")]
        public string Name
        {
          get; set;
        }

        /// <summary>
        /// Value or comma-separated list of values on which to filter.
        /// </summary>
        [JsonProperty("value")]
        public string Value
        {
          get; set;
        }
      }

      /// <summary>
      /// How the report is grouped, and the sorting thereof.
      /// </summary>
      [DebuggerDisplay("{Name}")]
      public class GroupingMetadata
      {
				/// <summary>
				/// Name of the column, or the type of grouping to be individually specified below (Assigned To, Created Date)
				/// </summary>
        [JsonProperty("name")]
        public string Name
        {
          get; set;
        }

        /// <summary>
        /// Ascending or descending sort order
        /// </summary>
        [JsonProperty("sortOrder")]
        public string SortOrder
        {
          get; set;
        }

				/// <summary>
				/// What granularity to use on a Date grouping
				/// </summary>
        [JsonProperty("dateGranularity")]
        public string DateGranularity
        {
          get; set;
        }

				/// <summary>
				/// Which row/column total to sort on
				/// </summary>
        [JsonProperty("sortAggregate")]
        public string SortAggregate
        {
          get; set;
        }
      }

      [DebuggerDisplay("{Column}")]
      public class FilterDetailMetadata
      {
				/// <summary>
				/// Name of the column to filter on
				/// </summary>
        [JsonProperty("column")]
        public string Column
        {
          get; set;
        }

        /// <summary>
        /// If the filter can be changed once the report's been run.
        /// </summary>
        [JsonProperty("isRunPageEditable")]
        public bool IsRunPageEditable
        {
          get; set;
        }

        /// <summary>
        /// One of the set of operators defined by column type e.g. Text = {equals, not equal to, contains, etc}
        /// </summary>
        [JsonProperty("operator")]
        public string Operator
        {
          get; set;
        }

        /// <summary>
        /// Value or comma-separated list of values on which to filter
        /// </summary>
        [JsonProperty("value")]
        public string Value
        {
          get; set;
        }
      }

      [DebuggerDisplay("{RowLimit}")]
      public class TopRowsMetadata
      {
				/// <summary>
				/// Number of rows at the head/groupings of a report to show
				/// </summary>
        [JsonProperty("rowLimit")]
        public int RowLimit
        {
          // A plain int, so a missing "rowLimit" deserializes as 0 rather than null.
          get; set;
        }

				/// <summary>
				/// "Top" or "Bottom" rows
				/// </summary>
        [JsonProperty("direction")]
        public string Direction
        {
          get; set;
        }
      }

      /// <summary>
      /// This nested type shares its name with the outer
      /// AnalyticsReportDescription.AnalyticsReportTypeMetadata but holds only label and type;
      /// inside AnalyticsReportMetadata the short name resolves to this one, which is what
      /// ReportType uses.
      /// </summary>
      [DebuggerDisplay("{Type}")]
      public class AnalyticsReportTypeMetadata
      {
        /// <summary>
        /// e.g. "Tabular Reports"
        /// </summary>
        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }

        /// <summary>
        /// e.g. "Tabular"
        /// </summary>
        [JsonProperty("type")]
        public string Type
        {
          get; set;
        }
      }
      
      #endregion

      /// <summary>
      /// Metrics of the columns to calculate, in the form RowGrouping!ColumnGrouping!ColumnInRow. E.g. "s!T!1" = Summary band, Grand Total, first column
      /// </summary>
      [JsonProperty("aggregates")]
      public string[] Aggregates
      {
        // Each entry is a key that AnalyticsReportExtendedMetadata.AggregateColumnInfo is keyed
        // by, so the two must be read together to label an aggregate.
        get; set;
      }

			/// <summary>
			/// Not used
			/// </summary>
      [JsonProperty("buckets")]
      public BucketFieldMetadata Buckets
      {
        // An empty class, so any properties in the JSON object are ignored by Newtonsoft.Json;
        // only presence or null survives the round trip.
        get; set;
      }

			/// <summary>
			/// Unused crossfilters from Analytics cross filters
			/// </summary>
      [JsonProperty("crossFilters")]
      public CrossfilterMetadata[] CrossFilters
      {
        // Elements are empty classes, so only the count of cross filters survives deserialization.
        get; set;
      }

      [JsonProperty("customSummaryFormula")]
      public CustomSummaryFormulaMetadata CustomSummaryFormula
      {
        // Empty class as with Buckets; its contents are dropped when this metadata is
        // re-serialized into a run request.
        get; set;
      }

			/// <summary>
			/// Human-readable label of the currency of monetary Aggregates
			/// </summary>
      [JsonProperty("currency")]
      public string Currency
      {
        get; set;
      }

      [JsonProperty("detailColumns")]
      public string[] DetailColumns
      {
        // Each name here is expected as a key in ExtendedMetadata.DetailColumnInfo, and the order
        // matches the order of DataCells in each result row.
        get; set;
      }

      [JsonProperty("developerName")]
      public string DeveloperName
      {
        get; set;
      }

      [JsonProperty("division")]
      public string Division
      {
        get; set;
      }

      [JsonProperty("folderId")]
      public string FolderId
      {
        get; set;
      }

      /// <summary>
      /// [Across] Groupings, from the heavily nested groupings in AnalyticsReportResults -> GroupingsAcross -> GroupingsAcross...
      /// </summary>
      [JsonProperty("groupingsAcross")]
      public GroupingMetadata[] GroupingsAcross
      {
        // Index in this array corresponds to depth in the nested
        // AnalyticsReportResults.GroupingsAcross tree: element 0 describes the first level of
        // children, element 1 their children, and so on.
        get; set;
      }

			/// <summary>
			/// [Down] Groupings, from the heavily nested groupings in AnalyticsReportResults -> GroupingsDown -> GroupingsDown...
			/// </summary>
      [JsonProperty("groupingsDown")]
      public GroupingMetadata[] GroupingsDown
      {
        // Same depth-to-index rule as GroupingsAcross, applied to the down groupings tree.
        get; set;
      }

      [JsonProperty("hasDetailRows")]
      public bool HasDetailRows
      {
        get; set;
      }

      [JsonProperty("hasRecordCount")]
      public bool HasRecordCount
      {
        get; set;
      }

      [JsonProperty("historicalSnapshotDates")]
      public string[] HistoricalSnapshotDates
      {
        get; set;
      }

      [JsonProperty("id")]
      public string Id
      {
        get; set;
      }

      [JsonProperty("name")]
      public string Name
      {
        get; set;
      }

      [JsonProperty("reportBooleanFilter")]
      public string ReportBooleanFilter
      {
        // Kept as raw text; no parsing happens here, so the indices it refers to must stay aligned
        // with ReportFilters order.
        get; set;
      }

      [JsonProperty("reportFilters")]
      public FilterDetailMetadata[] ReportFilters
      {
        // Order matters if ReportBooleanFilter refers to filters by position.
        get; set;
      }

			/// <summary>
			/// How the report is displayed, e.g. "MATRIX" for a cross-grouped report
			/// </summary>
      [JsonProperty("reportFormat")]
      public string ReportFormat
      {
        get; set;
      }

      [JsonProperty("reportType")]
      public AnalyticsReportTypeMetadata ReportType
      {
        get; set;
      }

      [JsonProperty("scope")]
      public string Scope
      {
        get; set;
      }

      [JsonProperty("showGrandTotal")]
      public bool ShowGrandTotal
      {
        get; set;
      }

      [JsonProperty("showSubtotals")]
      public bool ShowSubtotals
      {
        get; set;
      }

      [JsonProperty("sortBy")]
      public SortingMetadata[] SortBy
      {
        get; set;
      }

      [JsonProperty("standardDateFilter")]
      public DateFilterMetadata StandardDateFilter
      {
        get; set;
      }

      [JsonProperty("standardFilters")]
      public StandardFilterMetadata[] StandardFilters
      {
        get; set;
      }

      [JsonProperty("supportsRoleHierarchy")]
      public bool SupportsRoleHierarchy
      {
        get; set;
      }

      [JsonProperty("topRows")]
      public TopRowsMetadata TopRows
      {
        get; set;
      }

      [JsonProperty("userOrHierarchyFilterId")]
      public string UserOrHierarchyFilterId
      {
        get; set;
      }
    }

    /// <summary>
    /// Machine-readable report type metadata: all possible report columns, filters and corresponding machine and human readable names
    /// </summary>
    public class AnalyticsReportTypeMetadata
    {
      #region Nested Classes

      /// <summary>
      /// Category of a column (e.g. Activity Columns, Task Columns, History)
      /// </summary>
      [DebuggerDisplay("{Label}")]
      public class CategoryMetadata
      {
        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }

        [JsonProperty("columns")]
        public OrderedDictionary<string, ColumnMetadata> Columns
        {
          get; set;
        }
      }

      /// <summary>
      /// A single possible report column
      /// </summary>
      [DebuggerDisplay("{Label}")]
      public class ColumnMetadata
      {
        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }

        [JsonProperty("filterValues")]
        public ColumnFilterValueMetadata[] FilterValues
        {
          get; set;
        }

        [JsonProperty("dataType")]
        public string DataType
        {
          get; set;
        }

        [JsonProperty("filterable")]
        public bool Filterable
        {
          get; set;
        }
      }

      [DebuggerDisplay("{Label}")]
      public class ColumnFilterValueMetadata
      {
        [JsonProperty("name")]
        public string Name
        {
          get; set;
        }

        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }
      }

      [DebuggerDisplay("{Label}")]
      public class DataTypeFilterOperatorMetadata
      {
        [JsonProperty("name")]
        public string Name
        {
          get; set;
        }

        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }
      }

      /// <summary>
      /// Information about the division that reports are in (for "Ask you colleagues" reports)
      /// </summary>
      public class DivisionInfoMetadata
      {
        [JsonProperty("defaultValue")]
        public string DefaultValue
        {
          get; set;
        }

        [JsonProperty("values")]
        public DivisionInfoValueMetadata[] Values
        {
          get; set;
        }
      }

      [DebuggerDisplay("{Label}")]
      public class DivisionInfoValueMetadata
      {
        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }

        [JsonProperty("name")]
        public string Name
        {
          get; set;
        }
      }

      public class ScopeInfoMetadata
      {
        [JsonProperty("defaultValue")]
        public string DefaultValue
        {
          get; set;
        }

        [JsonProperty("values")]
        public ScopeInfoValueMetadata[] Values
        {
          get; set;
        }
      }

      [DebuggerDisplay("{Label}")]
      public class ScopeInfoValueMetadata
      {
        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }

        [JsonProperty("value")]
        public string Value
        {
          get; set;
        }

        [JsonProperty("allowsDivision")]
        public bool AllowsDivision
        {
          get; set;
        }
      }

      [DebuggerDisplay("{Label}")]
      public class StandardDateFilterDurationGroupMetadata
      {
        /// <summary>
        /// e.g. "Fiscal Periods"
        /// </summary>
        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }

        /// <summary>
        /// e.g. "Previous Month-End.."
        /// </summary>
        [JsonProperty("standardDateFilterDurations")]
        public StandardDateFilterDurationInfo[] StandardDateFilterDurations
        {
          get; set;
        }
      }

      [DebuggerDisplay("{Label}")]
      public class StandardDateFilterDurationInfo
      {
        /// <summary>
        /// e.g. "Last Month"
        /// </summary>
        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }

        /// <summary>
        /// e.g. LAST_MONTH
        /// </summary>
        [JsonProperty("value")]
        public string Value
        {
          get; set;
        }

        [JsonProperty("startDate")]
        public string StartDate
        {
          get; set;
        }

        [JsonProperty("endDate")]
        public string EndDate
        {
          get; set;
        }
      }

      /// <summary>
      /// Information about a "standard filter" - the sorts of standard "Status" and "Name" filters you can apply to a Salesforce report in the web UI
      /// </summary>
      [DebuggerDisplay("{Label}")]
      public class StandardFilterInfoMetadata
      {
        [JsonProperty("type")]
        public string Type
        {
          get; set;
        }

        [JsonProperty("filterValues")]
        public StandardFilterInfoValueMetadata[] FilterValues
        {
          get; set;
        }

        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }
      }

      /// <summary>
      /// The values one can assume for the field in standard filter info
      /// </summary>
      [DebuggerDisplay("{Label}")]
      public class StandardFilterInfoValueMetadata
      {
        [JsonProperty("name")]
        public string Name
        {
          get; set;
        }

        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }
      }
      #endregion

      /// <summary>
      /// Categories of columns (e.g. Task Columns, Activity Columns, History), and the fields within them
      /// </summary>
      [JsonProperty("categories")]
      public CategoryMetadata[] Categories
      {
        get; set;
      }

      /// <summary>
      /// Map of DataType name (e.g. Text, Boolean, Picklist) to a set of possible filter values permitted in this report
      /// </summary>
      [JsonProperty("dataTypeFilterOperatorMap")]
      public Dictionary<string, DataTypeFilterOperatorMetadata[]> DataTypeFilterOperatorMap
      {
        // Keys are data type names such as those in ColumnMetadata.DataType; look up a column's
        // operators by its DataType.
        get; set;
      }

      /// <summary>
      /// NULL if the user doesn't restrict to a particular subset ("division") of the data.
      /// </summary>
      [JsonProperty("divisionInfo")]
      public DivisionInfoMetadata DivisionInfo
      {
        // A null here is the case where no division restriction applies, so callers must check
        // before reading DefaultValue or Values.
        get; set;
      }

      /// <summary>
      /// Definition of the scope that is used for this report ("Activities I Follow"/"Activities at Company Level")
      /// </summary>
      [JsonProperty("scopeInfo")]
      public ScopeInfoMetadata ScopeInfo
      {
        get; set;
      }

      /// <summary>
      /// List of date range filters one can apply
      /// </summary>
      [JsonProperty("standardDateFilterDurationGroups")]
      public StandardDateFilterDurationGroupMetadata[] StandardDateFilterDurationGroups
      {
        get; set;
      }

      /// <summary>
      /// Possible filter types available (map of name to availability parameters)
      /// </summary>
      [JsonProperty("standardFilterInfos")]
      public OrderedDictionary<string, StandardFilterInfoMetadata> StandardFilterInfos
      {
        get; set;
      }
    }

		/// <summary>
		/// Odd set of extended metadata - simplified description of the types of columns used in Aggregates/DetailColumns, Groupings**, etc
		/// </summary>
    public class AnalyticsReportExtendedMetadata
    {
      #region Nested Classes
      [DebuggerDisplay("{Label}")]
      public class AggregateColumnInfoMetadata
      {
        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }

        [JsonProperty("dataType")]
        public string dataType
        {
          get; set;
        }

        [JsonProperty("acrossGroupingContext")]
        public string AcrossGroupingContext
        {
          get; set;
        }

        [JsonProperty("downGroupingContext")]
        public string DownGroupingContext
        {
          get; set;
        }
      }

      [DebuggerDisplay("{Label}")]
      public class DetailColumnInfoMetadata
      {
        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }

        [JsonProperty("dataType")]
        public string DataType
        {
          get; set;
        }
      }

      [DebuggerDisplay("{Label}")]
      public class GroupingColumnInfoMetadata
      {
        [JsonProperty("label")]
        public string Label
        {
          get; set;
        }

        [JsonProperty("dataType")]
        public string dataType
        {
          get; set;
        }

        /// <summary>
        /// Depth in the GroupingsDown or GroupingsAcross array of the report metadata that this
        /// grouping column sits at.
        /// </summary>
        [JsonProperty("groupingLevel")]
        public int GroupingLevel
        {
          get; set;
        }
      }
      #endregion

      /// <summary>
      /// Columns of aggregate data (summaries) and their data type - typically "Currency" or "Numeric"
      /// </summary>
      [JsonProperty("aggregateColumnInfo")]
      public Dictionary<string, AggregateColumnInfoMetadata> AggregateColumnInfo
      {
        // Keyed by the same strings as AnalyticsReportMetadata.Aggregates.
        get; set;
      }

      [JsonProperty("detailColumnInfo")]
      public Dictionary<string, DetailColumnInfoMetadata> DetailColumnInfo
      {
        // Keyed by the names in AnalyticsReportMetadata.DetailColumns.
        get; set;
      }

      /// <summary>
      /// Column's name (possibly artificial, for date groupings, for example), and the data type of the column.
      /// </summary>
      [JsonProperty("groupingColumnInfo")]
      public Dictionary<string, GroupingColumnInfoMetadata> GroupingColumnInfo
      {
        // Keyed by grouping name, including generated names for date groupings that do not match a
        // real column.
        get; set;
      }
    }
  }
}
