/*
 * JSON model of metrics metadata: a dictionary from metric id to that metric's display name,
 * units, default aggregation, supported aggregations and supported group-by entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;

namespace TalmeVio.Data.ApplicationInsights
{
  internal class MetricsMetadata : AppInsightsResponse
  {
    [JsonProperty("metrics")]
    public TalmeVio.Collections.OrderedDictionary<string, MetricMetadata> Metrics { get; set; }
  }

  [DebuggerDisplay("{DisplayName}")]
  internal class MetricMetadata
  {
    [JsonProperty("supportedAggregations")]
    public string[] SupportedAggregations { get; set; }

    [JsonProperty("displayName")]
    public string DisplayName { get; set; }

    [JsonProperty("supportedGroupBy")]
    public Dictionary<string, string[]> SupportedGroupBy { get; set; }

    [JsonProperty("defaultAggregation")]
    public string DefaultAggregation { get; set; }

    [JsonProperty("units")]
    public string Units { get; set; }
  }
}
