/*
 * JSON model of a metrics response: a container with an id and a body wraps a tree of value
 * segments. Each node's dynamic keys are captured as extension data. A key whose value is a JSON
 * object is read as a metric with its aggregation numbers, and any other key is read as a segment
 * name and value. That parsing runs lazily on first access to any of those properties and is
 * cached. Start and end stay raw strings and are parsed on every read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.ApplicationInsights
{
  internal class MetricResultContainer : AppInsightsResponse
  {
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("body")]
    public MetricResult Body { get; set; }
  }

  internal class MetricResult : AppInsightsResponse
  {
    [JsonProperty("value")]
    public MetricValue Value { get; set; }

    internal class MetricValue : MetricValueSegment
    {
      [JsonProperty("interval")]
      public string Interval { get; set; }
    }

    internal class MetricValueSegment
    {
      [JsonProperty("start")]
      private string _start { get; set; }

      [JsonProperty("end")]
      private string _end { get; set; }

      [JsonProperty("segments")]
      public MetricValueSegment[] Segments { get; set; }

      /// <summary>
      /// Receives every JSON property not bound above: the metric and segment keys of this node.
      /// </summary>
      [JsonExtensionData]
      private Dictionary<string, object> _values { get; set; }

      public DateTime? Start
      {
        get
        {
          if (_start != null)
            return ParseDate(_start);
          return null;
        }
      }

      public DateTime? End
      {
        get
        {
          if (_end != null)
            return ParseDate(_end);
          return null;
        }
      }

      /// <summary>
      /// Keeps only the first 19 characters (date and time to the second). Any fractional seconds
      /// or zone suffix are dropped, and the time is read as UTC. Shorter strings make Substring
      /// throw.
      /// </summary>
      private static DateTime ParseDate(string str)
      {
        return DateTime
          .ParseExact(str.Substring(0, 19) + "Z", "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
      }

      private bool _hasReadValues;
      private string _metricname;
      private string _segmentname, _segmentvalue;
      private MetricValueSegmentAggregations _aggs;
      /// <summary>
      /// If several object-valued keys exist, the last one wins, and the same holds for scalar
      /// keys. Unknown aggregation keys are ignored. With no extension data everything stays null,
      /// but the node is still marked as read.
      /// </summary>
      private void PopulateFromValues()
      {
        if (_values != null)
        {
          foreach (var prop in _values)
          {
            if (prop.Value is Newtonsoft.Json.Linq.JObject)
            {
              _metricname = prop.Key;
              _aggs       = new MetricValueSegmentAggregations();

              if (prop.Value != null)
              {
                foreach (var agg in (Newtonsoft.Json.Linq.JObject)prop.Value)
                {
                  // Every aggregation value is converted through ReaderHelper.GetNumber, whatever
                  // its key.
                  double? aggNum = ReaderHelper.GetNumber(((Newtonsoft.Json.Linq.JValue)agg.Value).Value);
                  switch(agg.Key)
                  {
                  case "avg"   : _aggs.Average = aggNum; break;
                  case "count" : _aggs.Count   = aggNum; break;
                  case "max"   : _aggs.Maximum = aggNum; break;
                  case "min"   : _aggs.Minimum = aggNum; break;
                  case "sum"   : _aggs.Sum     = aggNum; break;
                  case "unique": _aggs.Unique  = aggNum; break;
                  }
                }
              }
            }
            else
            {
              _segmentname  = prop.Key;
              _segmentvalue = prop.Value != null ? prop.Value.ToString() : null;
            }
          }
        }

        _hasReadValues = true;
      }

      public string MetricName
      {
        get
        {
          if (!_hasReadValues)
            PopulateFromValues();
          return _metricname;
        }
      }

      public string SegmentName
      {
        get
        {
          if (!_hasReadValues)
            PopulateFromValues();
          return _segmentname;
        }
      }

      public string SegmentValue
      {
        get
        {
          if (!_hasReadValues)
            PopulateFromValues();
          return _segmentvalue;
        }
      }

      public MetricValueSegmentAggregations Aggregations
      {
        get
        {
          if (!_hasReadValues)
            PopulateFromValues();
          return _aggs;
        }
      }

      /// <summary>
      /// Reads the extension data directly, without the cache, yielding types in JSON key order. It
      /// throws on a node without extension data. FindColumns only calls it once Aggregations is
      /// non-null, which implies an object key was present.
      /// </summary>
      public IEnumerable<TabularAggregateTypes> GetAggregationTypes()
      {
        foreach (var prop in _values)
        {
          if (prop.Value is Newtonsoft.Json.Linq.JObject)
          {
            foreach (var agg in (Newtonsoft.Json.Linq.JObject)prop.Value)
            {
              yield return DataAccessor.AggregationTypeFromString(agg.Key);
            }
          }
        }
      }

      /// <summary>
      /// Each property stays null when the response did not include that aggregation.
      /// </summary>
      public class MetricValueSegmentAggregations
      {
        public double? Average { get; set; }

        public double? Sum { get; set; }

        public double? Minimum { get; set; }

        public double? Maximum { get; set; }

        public double? Count { get; set; }

        public double? Unique { get; set; }
      }
    }
  }
}
