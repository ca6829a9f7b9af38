using Newtonsoft.Json;

namespace TalmeVio.Data.Salesforce
{
  /// <summary>
  /// Collection of URIs pointing to various Wave endpoints
  /// </summary>
  class WaveInformation : SalesforceResponse
  {
    /// <summary>
    /// e.g. /services/data/v41.0/wave/dashboards
    /// </summary>
    [JsonProperty("dashboards")]
    public string Dashboards
    {
      // Values are relative paths, so they need the instance host prepended before use.
      get; set;
    }

    [JsonProperty("datasets")]
    public string Datasets
    {
      // Relative path to the listing deserialized as WaveDatasetsResponse.
      get; set;
    }

    [JsonProperty("folders")]
    public string Folders
    {
      get; set;
    }

    [JsonProperty("lenses")]
    public string Lenses
    {
      get; set;
    }

    [JsonProperty("query")]
    public string Query
    {
      get; set;
    }
  }
}
