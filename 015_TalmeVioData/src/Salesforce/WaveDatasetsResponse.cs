/*
 * Maps a JSON listing of Wave datasets onto properties through their JSON names. Each dataset
 * carries its id, name, label and resource URLs, and the response adds a size count and a
 * next-page link.
 */
using System.Diagnostics;
using Newtonsoft.Json;

namespace TalmeVio.Data.Salesforce
{
  class WaveDatasetsResponse : SalesforceResponse
  {
    /// <summary>
    /// The debugger shows each dataset by its Name, so unnamed entries show blank.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    public class WaveDataset
    {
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

      [JsonProperty("label")]
      public string Label
      {
        get; set;
      }

      /// <summary>
      /// e.g. /services/data/v35.0/wave/datasets/{ID}
      /// </summary>
      [JsonProperty("url")]
      public string Url
      {
        get; set;
      }

      /// <summary>
      /// e.g. /services/data/v35.0/wave/datasets/{ID}/versions/{VersionID}
      /// </summary>
      [JsonProperty("currentVersionUrl")]
      public string CurrentVersionUrl
      {
        get; set;
      }

      /// <summary>
      /// e.g. /services/data/v35.0/wave/datasets/{ID}/versions
      /// </summary>
      [JsonProperty("versionsUrl")]
      public string VersionsUrl
      {
        get; set;
      }
    }

    /// <summary>
    /// Possibly null
    /// </summary>
    [JsonProperty("nextPageUrl")]
    public string NextPageUrl
    {
      get; set;
    }

    /// <summary>
    /// Stays 0 when the JSON omits "totalSize", as Newtonsoft.Json leaves missing members at their
    /// defaults.
    /// </summary>
    [JsonProperty("totalSize")]
    public int TotalSize
    {
      get; set;
    }

    /// <summary>
    /// Stays null rather than empty when "datasets" is absent, so callers must check before
    /// iterating.
    /// </summary>
    [JsonProperty("datasets")]
    public WaveDataset[] Datasets
    {
      get; set;
    }
  }
}
