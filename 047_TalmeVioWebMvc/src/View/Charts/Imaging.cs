/*
 * Renders a spreadsheet chart shape to a bitmap for a web chart. GetChartInfo finds the worksheet,
 * the WebChart and the matching shape, switching to a repeater's sheet and chart index when
 * repeater info is given. GetBitmap resizes the shape to the web chart's size and raises the
 * window zoom to reach the target DPI. With repeater info it also swaps in repeater series data,
 * then renders through ChartPolyfillRenderer and passes the bitmap to a callback. Finally blocks
 * undo each temporary change, and series values are restored last.
 */
using System;
using System.Collections.Generic;
using SpreadsheetGear;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Drawing;
using SpreadsheetGear.Shapes;
using TalmeVio.Web.Mvc.Model;
using static TalmeVio.Web.Mvc.Model.WebChart;
using TalmeVio.Data;
using TalmeVio.Model;
using System.Drawing;
using TalmeVio.View;

namespace TalmeVio.Web.Mvc.View.Charts
{
    public class Imaging
    {
        public static Tuple<IWorksheet, WebChart, IShape> GetChartInfo(WebBook book, string sheet, int chartindex, RepeaterInformation repInfo)
        {
            if (repInfo != null)
            {
                sheet = book.FindRepeater(repInfo.Guid).RepeatRange.Worksheet.Name;
                chartindex = repInfo.ChartIndex;
            }

            IWorksheet worksheet = book.Workbook.Worksheets[sheet];
            WebChart wchart = book.WebSheets[sheet].Charts[chartindex];
            // The shape name is first taken as the web chart name with every "sheet " occurrence
            // removed. If that finds nothing, the text after the last space is tried, so for sheet
            // "Sales" and name "Sales Chart 1" the lookups are "Chart 1" and then "1".
            IShape shape = worksheet.Shapes[wchart.Name.Replace(sheet + " ", "")];
            if (shape == null)
            {
                string chartName = wchart.Name.Substring(wchart.Name.LastIndexOf(' ') + 1);
                shape = worksheet.Shapes[chartName];
            }

            return Tuple.Create(worksheet, wchart, shape);
        }
        
        public static void GetBitmap(DataEngine de, WebBook book, Tuple<IWorksheet, WebChart, IShape> chartInfo, bool useHighDpi, RepeaterInformation repInfo, Action<Bitmap> onBitmap)
        {
            List<Tuple<object, object>> repInfos = null;

            IWorksheet worksheet = chartInfo.Item1;
            WebChart wchart = chartInfo.Item2;
            IShape shape = chartInfo.Item3;

            try
            {
                if (repInfo != null)
                {
                    Repeater rep = book.FindRepeater(repInfo.Guid);

                    var ser = new RepeaterSerialiser(de, book, rep);
                    // Values and XValues of each series are captured before UpdateSeries
                    // overwrites them with repeater data, so the outer finally can put them back.
                    repInfos = SaveSeriesValues(shape);
                    ser.UpdateSeries(shape.Chart, repInfo.Offset);
                }

                double origHeight = shape.Height;
                double origWidth = shape.Width;
                var zoom = 100;

                try
                {
                    shape.Height = wchart.Height;
                    shape.Width = wchart.Width;

                    //maximise window zoom to max dpi
                    zoom = worksheet.WindowInfo.Zoom;
                    int newdpi = useHighDpi ? 400 : ServerSettings.Dpi;
                    // Zoom is the target DPI over the book's DPI as a percentage. A 400 target on
                    // a 96 DPI book gives 416.67, which rounds to 417 and is then clamped to 400.
                    int newZoom = (int)Math.Round(100f * ((float)newdpi / (float)book.WindowInfo.Dpi));
                    worksheet.WindowInfo.Zoom = newZoom.Clamp(10, 400);

                    var chart = new ChartPolyfillRenderer(book, wchart, shape);
                    try
                    {
                        chart.PrepareChart(1);
                        var spreadsheetgearimage = new SpreadsheetGear.Drawing.Image(shape);
                        spreadsheetgearimage.BackgroundBrush = System.Drawing.Brushes.Transparent;

                        using var b1 = spreadsheetgearimage.GetBitmap();
                        using var b2 = chart.UpdateImage(b1, 1);
                        // Both bitmaps are disposed when this block ends, so onBitmap must use or
                        // copy b2 before it returns.
                        onBitmap(b2);
                    }
                    finally
                    {
                        // RestoreChart is paired with PrepareChart and runs even when rendering
                        // throws.
                        chart.RestoreChart();
                    }
                }
                finally
                {
                    shape.Height = origHeight;
                    shape.Width = origWidth;
                    // zoom starts at 100, so if resizing throws before the real zoom is read, the
                    // window zoom is set to 100 here.
                    worksheet.WindowInfo.Zoom = zoom;
                }
            }
            finally { RestoreSeriesValues(shape, repInfos); }
        }

        private static List<Tuple<object, object>> SaveSeriesValues(IShape shape)
        {
            List<Tuple<object, object>> values = new List<Tuple<object, object>>();
            for (int i = 0; i < shape.Chart.SeriesCollection.Count; i++)
            {
                var oSeries = shape.Chart.SeriesCollection[i];
                values.Add(Tuple.Create((object)oSeries.Values, (object)oSeries.XValues));
            }
            return values;
        }
        /// <summary>
        /// Does nothing when no repeater was used. Otherwise the saved list is matched to series by
        /// position, which relies on the series count being unchanged since SaveSeriesValues.
        /// </summary>
        private static void RestoreSeriesValues(IShape shape, List<Tuple<object, object>> repInfos)
        {
            if (repInfos != null)
            {
                for (int i = 0; i < shape.Chart.SeriesCollection.Count; i++)
                {
                    var oSeries = shape.Chart.SeriesCollection[i];
                    oSeries.Values = repInfos[i].Item1;
                    oSeries.XValues = repInfos[i].Item2;
                }
            }
        }
    }
}
