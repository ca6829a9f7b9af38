/*
 * JSON body of a query request, carrying only the query text.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.ApplicationInsights
{
  internal class QueryRequest
  {
    [JsonProperty("query")]
    public string Query { get; set; }
  }
}
