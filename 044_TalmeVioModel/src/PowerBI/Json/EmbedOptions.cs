/*
 * Power BI embed settings, serialised by Newtonsoft.Json under camel-case names.
 */
using Newtonsoft.Json;

namespace TalmeVio.Model.PowerBI.Json
{
  public class EmbedOptions
  {
    /// <summary>
    /// Defaults to "View" mode and "FitToPage" display, with the filter and navigation panes
    /// hidden.
    /// </summary>
    public EmbedOptions()
    {
      View = "View";
      Display = "FitToPage";
      FilterPane = false;
      NavPane = false;
    }

    [JsonProperty(PropertyName = "view")]
    public string View { get; set; }
    [JsonProperty(PropertyName = "display")]
    public string Display { get; set; }
    [JsonProperty(PropertyName = "filterPane")]
    public bool FilterPane { get; set; }
    [JsonProperty(PropertyName = "navPane")]
    public bool NavPane { get; set; }

  }
}
