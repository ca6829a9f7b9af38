using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace TalmeVio.Data.Salesforce
{
  /// <summary>
  /// The results of a report run. A large JSON structure containing the full result hierarchies.
  /// </summary>
  class AnalyticsReportResults : SalesforceResponse
  {
    #region Nested Classes

    public class AnalyticsReportAttributes
    {
      /// <summary>
      /// e.g. /services/data/v37.0/analytics/reports/{ID}/describe
      /// </summary>
      [JsonProperty("describeUrl")]
      public string DescribeUrl
      {
        get; set;
      }

      [JsonProperty("instancesUrl")]
      public string InstancesUrl
      {
        get; set;
      }

      [JsonProperty("type")]
      public string Type
      {
        get; set;
      }

      [JsonProperty("reportName")]
      public string ReportName
      {
        get; set;
      }

      [JsonProperty("reportId")]
      public string ReportId
      {
        get; set;
      }
    }

    /// <summary>
    /// One entry of FactMap: detail rows may be absent when the report has no detail rows, while
    /// aggregates line up with the report's Aggregates array by position.
    /// </summary>
    public class AnalyticsReportFactMapValue
    {
      [JsonProperty("rows")]
      public AnalyticsReportDataRow[] Rows
      {
        get; set;
      }

      [JsonProperty("aggregates")]
      public AnalyticsReportAggregateCell[] Aggregates
      {
        get; set;
      }
    }

    public class AnalyticsReportDataRow
    {
      [JsonProperty("dataCells")]
      public AnalyticsReportDataCell[] DataCells
      {
        get; set;
      }
    }

    [DebuggerDisplay("{Label}")]
    public class AnalyticsReportDataCell
    {
      [JsonProperty("label")]
      public string Label
      {
        get; set;
      }

      /// <summary>
      /// Typed object because cell values vary by column type; Newtonsoft.Json yields primitives or
      /// JToken instances depending on the JSON.
      /// </summary>
      [JsonProperty("value")]
      public object Value
      {
        get; set;
      }
    }

    [DebuggerDisplay("{Label}")]
    public class AnalyticsReportAggregateCell
    {
      [JsonProperty("label")]
      public string Label
      {
        get; set;
      }

      /// <summary>
      /// A double; a null aggregate in the JSON is skipped and leaves the value at zero.
      /// </summary>
      [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
      public double Value
      {
        get; set;
      }
    }

    /// <summary>
    /// Recursive node; the root holds only child Groupings, and each child's Key forms part of the
    /// FactMap keys used to find its data.
    /// </summary>
    [DebuggerDisplay("{Label}")]
    public class AnalyticsReportGrouping
    {
      [JsonProperty("value")]
      public string Value
      {
        get; set;
      }

      [JsonProperty("key")]
      public string Key
      {
        get; set;
      }

      [JsonProperty("label")]
      public string Label
      {
        get; set;
      }

      [JsonProperty("groupings")]
      public AnalyticsReportGrouping[] Groupings
      {
        get; set;
      }
    }
    #endregion
    /// <summary>
    /// Attributes of the report - where it is, and how (in this case) the data has been written "BUCKETED"
    /// </summary>
    [JsonProperty("attributes")]
    public AnalyticsReportAttributes Attributes
    {
      get; set;
    }
    
    [JsonProperty("allData")]
    public bool AllData
    {
      get; set;
    }

		/// <summary>
		/// Holds the data values of the report - "AGG!*" and so onwards
		/// </summary>
    [JsonProperty("factMap")]
    public Dictionary<string, AnalyticsReportFactMapValue> FactMap
    {
      // Keys combine the down and across grouping keys, with "T" standing for a total; for example
      // "T!T" holds the grand total row and aggregates.
      get; set;
    }

    [JsonProperty("groupingsAcross")]
    public AnalyticsReportGrouping GroupingsAcross
    {
      // A single root node whose Groupings array holds the first level; deeper levels nest inside
      // each child.
      get; set;
    }

    [JsonProperty("groupingsDown")]
    public AnalyticsReportGrouping GroupingsDown
    {
      get; set;
    }

    [JsonProperty("hasDetailRows")]
    public bool HasDetailRows
    {
      get; set;
    }

		/// <summary>
		/// If the result data was sorted or filtered, contains the metadata about how the Results were presented.
		/// Probably also useful for contextual data.
		/// </summary>
    [JsonProperty("reportMetadata")]
    public AnalyticsReportDescription.AnalyticsReportMetadata Metadata
    {
      get; set;
    }

		/// <summary>
		/// Extended metadata on the report (grouping levels etc)
		/// </summary>
    [JsonProperty("reportExtendedMetadata")]
    public AnalyticsReportDescription.AnalyticsReportExtendedMetadata ExtendedMetadata
    {
      get; set;
    }
  }
}
