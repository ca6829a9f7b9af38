namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  /// Used by PivotTableDefinition.ServerQueryMode
  /// </summary>
  public enum ServerQueryModes
  {
    /// <summary>
    /// The current default for SQL queries. Uses a Distinct to dedupe values from different branches of the hierarchy, which is unnecessary for non-governed measures
    /// </summary>
    Default,
    /// <summary>
    /// Reverts to the pre v8.0 strategy for generating SQL queries
    /// </summary>
    Standard,
    /// <summary>
    /// A new strategy for generating SQL queries that separates measures and non-governed measures out into separate queries
    /// </summary>
    LargeData
  }
}
