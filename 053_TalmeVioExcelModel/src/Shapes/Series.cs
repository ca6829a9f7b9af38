/*
 * Wraps one Excel chart series behind the model's ISeries, passing its formula and chart type
 * through inside ExcelSafeLocale scopes, and exposes the raw interop series for callers that need
 * more.
 */
namespace TalmeVio.Excel.Model.Shapes
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Model = TalmeVio.Model;

    public class Series : Model.Shapes.ISeries
    {
        private Excel.Series _series;

        internal Series(Excel.Series series)
        {
            _series = series;
        }

        #region ISeries Members

        public string Formula
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    // Excel's SERIES formula text for this series, read and written as a plain
                    // string.
                    return _series.Formula;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _series.Formula = value;
                }
            }
        }

        public Model.Shapes.XlChartType ChartType
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    // The cast keeps the numeric value, so the model enum must match Excel's
                    // XlChartType numbering; setting it changes only this series' type.
                    return (Model.Shapes.XlChartType)_series.ChartType;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _series.ChartType = (Excel.XlChartType)value;
                }
            }
        }
        #endregion

        public Excel.Series ExcelSeries
        {
            get
            {
                return _series;
            }
        }
    }
}
