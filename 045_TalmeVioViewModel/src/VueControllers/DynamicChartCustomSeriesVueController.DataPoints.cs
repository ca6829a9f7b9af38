/*
 * Reads and updates the selected data point of the custom chart series held in Properties. It
 * returns the series, categories, selected indexes and the custom data point template as JSON, and
 * applies an edited template before signalling that the chart changed.
 */
namespace TalmeVio.ViewModel.VueControllers
{
  using TalmeVio.Data;
  using Newtonsoft.Json;
  using System.Collections.Generic;


  internal partial class DynamicChartCustomSeriesVueController : VueController
  {
    private string GetDataPoints(Dictionary<string, string> query)
    {
      // Without a series key, the series index keeps its previous value and only the category
      // resets to 0. With one, a category key must also be present or the dictionary lookup
      // throws.
      if (query.ContainsKey("series"))
      {
        Properties.SelectedDataPointSeriesIndex = int.Parse(query["series"]);
        Properties.SelectedCategoryIndex = int.Parse(query["category"]);
      }
      else
      {
        Properties.SelectedCategoryIndex = 0;
      }

      var response = new { series = Properties.DataPointSeries, categories = Properties.Categories, selectedSeriesIndex = Properties.SelectedDataPointSeriesIndex,
        selectedCategoryIndex = Properties.SelectedCategoryIndex, template = GetSeriesJson(Properties.CustomDataPoint)
      };
      
      return JsonConvert.SerializeObject(response);
    }

    private string SetSelectedDataPoint(Dictionary<string, string> query)
    {
      Properties.SelectedDataPointSeriesIndex = int.Parse(query["series"]);
      Properties.SelectedCategoryIndex = int.Parse(query["category"]);

      return JsonConvert.SerializeObject("ok");
    }

    private string SetDataPointTemplate(string json)
    {
      dynamic response = JsonConvert.DeserializeObject(json);

      SetSeriesFromJson(Properties.CustomDataPoint, response);
      // The flag is inverted, so applyToSelfAndAfter true gives ApplyToSelf false.
      Properties.CustomDataPoint.ApplyToSelf = (!(bool)response.applyToSelfAndAfter);

      OnChartChanged();

      return JsonConvert.SerializeObject("ok");
    }
  }
}
