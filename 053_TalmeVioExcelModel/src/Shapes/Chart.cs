/*
 * Wraps an Excel interop chart behind the model's IChart interface, exposing its series, name and
 * chart type. Each Excel access runs inside an ExcelSafeLocale scope, which the using block closes
 * even when the call throws.
 */
using System.Collections.Generic;

namespace TalmeVio.Excel.Model.Shapes
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Model = TalmeVio.Model;

    public class Chart : Model.Shapes.IChart
    {
        private Excel.Chart _chart;
        private SeriesCollection _series;

        internal Chart(Excel.Chart chart)
        {
            _chart = chart;
            // The series wrapper is built once here and reused, while SeriesCollection reads
            // Excel's series live each time it is enumerated.
            _series = new SeriesCollection(_chart.SeriesCollection());
        }

        #region IChart Members

        public IEnumerable<Model.Shapes.ISeries> SeriesCollection
        {
            get
            {
                return _series;
            }
        }

        public string Name
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _chart.Name;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _chart.Name = value;
                }
            }
        }

        #endregion

        public Model.Shapes.XlChartType ChartType
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    // The casts keep the numeric value, so the model's XlChartType members must
                    // carry the same numbers as Excel's.
                    return (Model.Shapes.XlChartType)_chart.ChartType;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _chart.ChartType = (Excel.XlChartType)value;
                }
            }
        }
    }
}
