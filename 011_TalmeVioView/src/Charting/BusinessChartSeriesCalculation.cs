using System;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Model.Charting;

namespace TalmeVio.View.Charting
{
    public class BusinessChartSeriesCalculation : SeriesCalculationWithOutliers
    {
        /// <summary>
        /// Initialize runs after construction, so overridden members can rely on _part being set.
        /// </summary>
        public static BusinessChartSeriesCalculation Create(SeriesChartType type, SeriesChartTypeEx typeEx, BusinessChartPart part)
        {
            BusinessChartSeriesCalculation calculation = new BusinessChartSeriesCalculation(type, typeEx, part);
            calculation.Initialize();
            return calculation;
        }

        private BusinessChartPart _part;

        protected BusinessChartSeriesCalculation(SeriesChartType type, SeriesChartTypeEx typeEx, BusinessChartPart part) : base(type, typeEx, part.Template)
        {
            _part = part;
        }

        /// <summary>
        /// Stacked variance charts compare extremes point by point, whatever the base would choose.
        /// </summary>
        protected override bool GetGatherMinMaxPerPoint()
        {
            if (IsStackedVariance)
                return true;

            return base.GetGatherMinMaxPerPoint();
        }

        protected override void UpdateValues(IAutoScaleSeries series, AxisDirection axDir, ref double?[] values)
        {
            // Only Y values of data series are changed; X values and other series types go
            // straight to the base calculation.
            if (axDir == AxisDirection.Y && series.SeriesType == SeriesTypes.Data)
            {
                if (IsStackedVariance)
                    UpdateValuesForStackedVariance(series, ref values);
                else if (IsWaterfall)
                    UpdateValuesForWaterfall(series, ref values);
            }
            // The base update always runs, after any sign flip or running total, so it sees the
            // converted values.
            base.UpdateValues(series, axDir, ref values);
        }

        private bool UpdateValuesForStackedVariance(IAutoScaleSeries series, ref double?[] values)
        {
            bool completed = false;
            int depSeries, varSeries, source;
            SmallMultipleChart.ParseSeriesName(series.Series.Name, out depSeries, out varSeries, out source);

            // The source index parsed from the series name can point past the part's series list;
            // such series are left unchanged.
            if (source < _part.Series.Count)
            {
                if (_part.Series[source].Calculation == BusinessChartSeries.CalculationTypes.Variance)
                {
                    //For waterfall series under the Stacked variance chart we need to invert the sign of each value 
                    //in order for the graph to display correctly. 
                    double?[] vals = new double?[values.Length];
                    // Nullable negation keeps null entries as null, so missing points stay missing
                    // rather than becoming zero.
                    for (int i = 0; i < values.Length; i++)
                        vals[i] = -values[i];

                    // A new array is assigned rather than negating in place, so the caller's
                    // original array is left untouched.
                    values = vals;
                    completed = true;
                }
            }
            return completed;
        }

        private static bool UpdateValuesForWaterfall(IAutoScaleSeries series, ref double?[] values)
        {
            // Point types are read in point order and must line up index for index with values for
            // the totals to fall on the right points.
            BusinessChart.PointTypes[] pointTypes = series.Series.Points.Select(pt => pt.Type).ToArray();

            //For Waterfall, we calculate the totals using this function.
            values = BusinessChartHelper.GetTotalsForWaterfall(values, pointTypes, null, null);

            return true;
        }

        //Overriding the base function so we cover the converted types, because the stacked variance charts use are only drawn as Pyramids BUT we still need to test for 
        //what these values would typically return if they were a regular stacked chart. 
        protected override bool IsStackedAdditive
        {
            get { return IsStackedVariance; }
        }

        internal bool IsStackedVariance
        {
            get 
            {
                // A plain StackedBar counts as stacked variance too, so it also gets the sign flip
                // and per-point extremes.
                if (_part.ChartType == BusinessChartPart.ChartTypes.ValueAndVarianceBar ||
                  _part.ChartType == BusinessChartPart.ChartTypes.ValueComparisonOverlappingBars)
                {
                    return true;
                }        
                return false;
            }
        }

        //Test function to determine whether the supplied values are destined for a waterfall chart
        private bool IsWaterfall 
        {
            get 
            {
                if (_part.ChartType == BusinessChartPart.ChartTypes.WaterfallCategoryComparison ||
                  _part.ChartType == BusinessChartPart.ChartTypes.Variance ||
                  _part.ChartType == BusinessChartPart.ChartTypes.VariancePercent ||
                  _part.ChartType == BusinessChartPart.ChartTypes.WaterfallPeriodComparison)
                {
                    return true;
                }
                return false;
            }
        }
    }
}
