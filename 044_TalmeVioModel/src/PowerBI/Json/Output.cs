/*
 * Names one table column, serialised as lower-case "table" and "column" properties.
 */
using Newtonsoft.Json;

namespace TalmeVio.Model.PowerBI.Json
{
  public class Output
  {
    [JsonProperty(PropertyName = "table")]
    public string Table { get; set; }
    [JsonProperty(PropertyName = "column")]
    public string Column { get; set; }
  }
}
