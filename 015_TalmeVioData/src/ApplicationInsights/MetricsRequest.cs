/*
 * JSON body for one metrics request: an id plus parameters. The aggregations and segments are kept
 * as typed lists and serialized only as comma-joined strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.ApplicationInsights
{
  internal class MetricRequest
  {
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("parameters")]
    public MetricRequestParameters Parameters { get; set; }
  }

  internal class MetricRequestParameters
  {
    /// <summary>
    /// Both lists are created here and have private setters, so callers fill them rather than
    /// replace them.
    /// </summary>
    public MetricRequestParameters()
    {

      Aggregations = new List<TabularAggregateTypes>();
      Segments     = new List<string>();
    }

    [JsonProperty("metricId")]
    public string MetricId { get; set; }

    [JsonProperty("timespan")]
    public string Timespan { get; set; }

    [JsonProperty("interval")]
    public string Interval { get; set; }

    [JsonProperty("top")]
    public int? Top { get; set; }

    [JsonProperty("orderby")]
    public string Orderby { get; set; }
	
    [JsonProperty("filter")]
    public string Filter { get; set; }

    
    [JsonIgnore]
    public List<TabularAggregateTypes> Aggregations { get; private set; }

    /// <summary>
    /// Joins each aggregation's string form with commas. It is null when no aggregation has been
    /// added.
    /// </summary>
    [JsonProperty("aggregation")]
    public string Aggregation
    {
      get
      {
        if (Aggregations.Count > 0)
          return string.Join(",", Aggregations.Select(a => DataAccessor.AggregationTypeToString(a)));
        return null;
      }
    }

    [JsonIgnore]
    public List<string> Segments { get; private set; }

    /// <summary>
    /// Segments ["a", "b"] serialize as "a,b", and an empty list gives null.
    /// </summary>
    [JsonProperty("segment")]
    public string Segment
    {
      get
      {
        if (Segments.Count > 0)
          return string.Join(",", Segments);
        return null;
      }
    }
  }
}
