using XL = Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// Copies a chart built in another workbook into a chart object: its type and each series' name and values, read
    /// out as values so the copy keeps no link to the source workbook, which the caller closes afterwards.
    /// </summary>
    internal static class ExcelChartHelper
    {
        public static void CopyChart(XL.Chart source, XL.Chart dest, XL.Workbook sourceBook, XL.Workbook destBook)
        {
            dest.ChartType = source.ChartType;
            foreach (dynamic series in source.SeriesCollection())
            {
                dynamic copy = dest.SeriesCollection().NewSeries();
                copy.Name = series.Name;
                copy.Values = series.Values;
                copy.XValues = series.XValues;
            }
        }
    }
}
