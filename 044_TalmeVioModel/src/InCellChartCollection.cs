/*
 * Holds InCellChart objects under the "incellcharts" element, lets callers find a chart by Guid,
 * and removes charts flagged as deleted by the user.
 */
using System;
using System.Linq;

namespace TalmeVio.Model
{
#pragma warning disable CS1591
  public class InCellChartCollection : Xml.Serialization.SerialisableObjectCollection<InCellChart>
  {
    public InCellChartCollection() : base("incellcharts") { }

    public InCellChart this[Guid Guid]
    {
      get
      {
        // Gives null when no chart has this Guid.
        return this.FirstOrDefault(incellchart => incellchart.Guid == Guid);
      }
    }

    public void RemoveUserDeletedCharts()
    {
      // Each chart's flag is checked again before the test, and only the charts still flagged are
      // removed.
      this.RemoveAll(chart =>
      {
        chart.CheckUserDeleted();
        return chart.UserDeleted;
      });
    }
  }
#pragma warning restore CS1591
}
