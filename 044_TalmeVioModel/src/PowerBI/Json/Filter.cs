/*
 * A Power BI filter on one table column, serialised by Newtonsoft.Json under lower-case names.
 */
using Newtonsoft.Json;

namespace TalmeVio.Model.PowerBI.Json
{
  public class Filter
  {
    [JsonProperty(PropertyName = "table")]
    public string Table { get; set; }
    [JsonProperty(PropertyName = "column")]
    public string Column { get; set; }
    /// <summary>
    /// Declared as object[], so the values can be of mixed types.
    /// </summary>
    [JsonProperty(PropertyName = "values")]
    public object[] Values { get; set; }
  }
}
