/*
 * ReportContext carries an untyped Container. GetCalculatedMembers returns calculated members only
 * when that container is a SmallMultipleChart: it builds a SmallMultipleChartBuilder over the
 * workbook and chart and asks it for the members. Any other container, including null, gives null.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View.SmallMultipleCharts;

namespace TalmeVio.View.DataView
{
  public class ReportContext
  {
    public object Container { get; set; }
  }

  public static class ReportContextExtensions
  {
    public static Dictionary<string, List<KeyValuePair<string, string>>> GetCalculatedMembers(this ReportContext ctx, DataEngine de, Workbook book)
    {
      if (ctx.Container is SmallMultipleChart smallMultipleChart)
      {
        var builder = new SmallMultipleChartBuilder(book, smallMultipleChart);
        return builder.GetCalculatedMembers(de);
      }

      return null;
    }
  }
}
