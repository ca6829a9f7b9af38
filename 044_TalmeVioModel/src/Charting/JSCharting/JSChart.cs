/*
 * Lists, for each chart provider, the relative script paths a page loads; a provider with no case
 * yields an empty sequence.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TalmeVio.Model.Charting.JSCharting
{
  public static class JSChart
  {
    public static IEnumerable<string> GetProviderFiles(ChartProviders provider)
    {
      switch (provider)
      {
        case ChartProviders.CanvasJS:
          yield return "CanvasJs/canvasjs.min.js";
          yield return "CanvasJs/jquery.canvasjs.min.js";
          yield return "CanvasJs/TalmeVio.CanvasJs.js";
          break;
        case ChartProviders.Plotly:
          yield return "Plotly/plotly-latest.min.js";
          yield return "Plotly/TalmeVio.Plotly.js";
          break;
        // ChartJS has the longest list: the core library and its plugins, then the product
        // scripts, a map script and a design-mode plugin.
        case ChartProviders.ChartJS:
          yield return "ChartJS/Chart.js";
          yield return "ChartJS/ChartJS-Plugin-Zoom.js";
          yield return "ChartJS/ChartJS-Plugin-Stacked100.js";
          yield return "ChartJS/ChartJS-Plugin-DrillableCategoryScale.js";
          yield return "ChartJS/ChartJS-Plugin-Marimekko.js";
          yield return "ChartJS/chartjs-plugin-datalabels.js";

          // The TalmeVio scripts follow the third-party libraries and plugins, so list order is
          // load order and must be kept.
          yield return "ChartJS/TalmeVio.ChartJS.BusinessChart.js";
          yield return "ChartJS/TalmeVio.ChartJS.Plugins.js";
          yield return "ChartJS/TalmeVio.ChartJS.js";

          // The map script sits in the ChartJS list, so choosing ChartJS also loads it.
          yield return "BingMap/TalmeVio.BingMap.js";

          // The design-mode highlight plugin comes after every product script in the list.
          yield return "ChartJS/ChartJS-Plugin-DesignModeHighlight.js";
          break;
      }
    }
  }
}
