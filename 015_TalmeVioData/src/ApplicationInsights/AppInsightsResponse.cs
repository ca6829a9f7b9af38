/*
 * Base JSON shape for the response types here: an optional error object whose message and code may
 * nest further errors through innererror.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.ApplicationInsights
{
  internal class AppInsightsResponse
  {
    [JsonProperty("error")]
    public ErrorResponse Error { get; set; }

    internal class ErrorResponse
    {
      [JsonProperty("message")]
      public string Message { get; set; }

      [JsonProperty("code")]
      public string Code { get; set; }

      [JsonProperty("innererror")]
      public ErrorResponse InnerError { get; set; }
    }
  }
}
