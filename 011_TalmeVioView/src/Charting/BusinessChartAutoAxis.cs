/*
 * Replaces the base grouping of series with one built for business chart parts. New groups are
 * made through BusinessChartSeriesCalculation together with the part, and a group flagged as
 * stacked variance takes in any series.
 */
using TalmeVio.Core;
using Interop = TalmeVio.Core.Interop;

using System.Drawing;

using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.View.Charting;

namespace TalmeVio.View.Charting
{
  /// <summary>
  /// Replaces axix defaults with logis for Business Charts
  /// </summary>
  public class BusinessChartAutoAxis : AxisCalculation
  {
    BusinessChartPart _part;

    public BusinessChartAutoAxis(Chart chart, SizeF plotArea, BusinessChartPart part) :
      base(chart, part.Template, plotArea)
    {
      _part = part;
    }

    protected override SeriesCalculation CreateSeriesCalculation(IAutoScaleSeries ser)
    {
      return BusinessChartSeriesCalculation.Create(
        ser.Series.ChartType, 
        ser.TypeEx, 
        _part);
    }

    /// <summary>
    /// A stacked-variance group accepts every series; other groups fall back to the base matching
    /// rules.
    /// </summary>
    protected override bool UseSeriesCalculationForSeries(SeriesCalculation calc, IAutoScaleSeries ser)
    {
      if (UseBusinessSeriesCalculationForSeries(calc, ser))
        return true;
      return base.UseSeriesCalculationForSeries(calc, ser);
    }
    static internal bool UseBusinessSeriesCalculationForSeries(SeriesCalculation calc, IAutoScaleSeries ser)
    {
      if (calc is BusinessChartSeriesCalculation bcc && bcc.IsStackedVariance)
        return true;
      return false;
    }
  }
}
