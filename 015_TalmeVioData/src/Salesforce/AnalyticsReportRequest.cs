using Newtonsoft.Json;

namespace TalmeVio.Data.Salesforce
{
  /// <summary>
  /// A request to a report
  /// </summary>
  class AnalyticsReportRequest
  {
		/// <summary>
		/// Which metadata should be run
		/// </summary>
    [JsonProperty("reportMetadata")]
    public AnalyticsReportDescription.AnalyticsReportMetadata Metadata
    {
      // Carries the same metadata shape that a describe call returns, so a description's Metadata
      // can be edited and posted as-is.
      get; set;
    }
  }
}
