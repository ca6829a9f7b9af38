/*
 * Draws a repeater into one bitmap. Each repeat range that RepeaterSerialiser yields is rendered
 * as a SpreadsheetGear cell image at a position set by the repeater's layout. Charts whose
 * top-left corner lies inside that range are then drawn over the cells. The bitmap is three times
 * the pixel size, and the Graphics is scaled to match, so all positions are worked out in unscaled
 * pixels. The size and first input value of the previous repeat drive where the next one goes.
 */
namespace TalmeVio.Web.Mvc.View.Repeaters
{
    using System.Drawing;

    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.Web.Mvc.Model;
    using TalmeVio.Web.Mvc.View.Charts;

    using SSGDrawing = SpreadsheetGear.Drawing;

    /// <summary>
    /// ImageRenderer - Class to generate serverside image of repeater. (5d)
    /// </summary>
    internal class ImageRenderer
    {
        private DataEngine _de;
        private WebBook _book;
        private WebRepeater _repeater;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageRenderer"/> class.
        /// </summary>
        public ImageRenderer(DataEngine de, WebBook book, WebRepeater repeater)
        {
            _de = de;
            _book = book;
            _repeater = repeater;
        }

        internal Image Render()
        {
            //+Generate empty bitmap

            int IMG_SCALE = 3;

            // Set parameters of repeater
            string sheetName = _repeater.RepeatRange.Worksheet.Name;
            var repeaterSerialiser = new RepeaterSerialiser(_de, _book, _repeater);
            // Margins are given in points and are converted to whole pixels once here.
            var marginPx = new Margin(
                (int)System.Math.Round(_repeater.Margin.Top * _book.WindowInfo.PointToPixelRatio),
                (int)System.Math.Round(_repeater.Margin.Right * _book.WindowInfo.PointToPixelRatio),
                (int)System.Math.Round(_repeater.Margin.Bottom * _book.WindowInfo.PointToPixelRatio),
                (int)System.Math.Round(_repeater.Margin.Left * _book.WindowInfo.PointToPixelRatio));
            // Each side is converted to pixels, truncated and then multiplied by the scale. For
            // example, 200 points at a ratio of 1.333 gives 266 pixels, so the bitmap is 798
            // pixels wide.
            var bmp = new System.Drawing.Bitmap((int)(_repeater.Width * _book.WindowInfo.PointToPixelRatio) * IMG_SCALE, (int)(_repeater.Height * _book.WindowInfo.PointToPixelRatio) * IMG_SCALE);
            object lastRenderInputValue = null;
            Size lastSize = Size.Empty;

            // Draw on bitmap
            using (var g = Graphics.FromImage(bmp))
            {
                // After this, every coordinate passed to g is in unscaled pixels, and each one
                // covers three bitmap pixels.
                g.ScaleTransform(IMG_SCALE, IMG_SCALE);
                var drawingPos = new System.Drawing.Point();

                foreach (var repeat in repeaterSerialiser.GetRenderRanges())
                {
                    int repeatIndex = repeat.Item1;
                    object[] inputValues = repeat.Item2;
                    var rng = repeat.Item3;

                    // The first repeat stays at the origin. Every later one is moved on from the
                    // previous repeat's size.
                    if (repeatIndex != 0)
                    {
                        UpdateDrawingPosition(lastSize, marginPx, bmp, inputValues, ref drawingPos, ref lastRenderInputValue, IMG_SCALE);
                    }

                    Point drawPos = new System.Drawing.Point(drawingPos.X + marginPx.Left, drawingPos.Y + marginPx.Top);

                    // Get image of range
                    var ssgRange = ((TalmeVio.Web.Mvc.Model.Range)rng).UnwrapRange();
                    var bookImg = new SSGDrawing.Image(ssgRange);
                    var sheet = rng.Worksheet as WebSheet;

                    float width = 0;
                    float height = 0;
                    // The width adds up the column widths along the first row, and the height adds
                    // up the row heights down the first column. Both are in points.
                    for (int col = 0; col < rng.ColumnCount; col++)
                    {
                        width += sheet.ColumnWidth(rng[0, col]);
                    }

                    for (int row = 0; row < rng.RowCount; row++)
                    {
                        height += sheet.RowHeight(rng[row, 0]);
                    }

                    Size size = new Size((int)(width * _book.WindowInfo.PointToPixelRatio), (int)(height * _book.WindowInfo.PointToPixelRatio));
                    Rectangle rect = new Rectangle(drawPos, size);
                    int zoom = ssgRange.Worksheet.WindowInfo.Zoom;
                    // The sheet zoom is raised to 300 percent so the cell image has the resolution
                    // the scaled Graphics draws at. The earlier zoom is put back after the bitmap
                    // is taken.
                    ssgRange.Worksheet.WindowInfo.Zoom = IMG_SCALE * 100;

                    using (Bitmap internalCellImg = bookImg.GetBitmap())
                    {
                        g.DrawImage(internalCellImg, rect);
                    }

                    ssgRange.Worksheet.WindowInfo.Zoom = zoom;

                    // Get charts
                    int chartIndex = 0;
                    // chartIndex counts every chart on the sheet, including charts outside the
                    // range. This keeps it equal to the chart's position in that collection.
                    foreach (var chart in ((WebSheet)_book.Worksheets[repeaterSerialiser.WorksheetName]).Charts)
                    {
                        // Only the chart's top-left corner, cut down to whole points, is tested. A
                        // chart that starts inside the range is drawn even if it extends past it.
                        if (rng.Rectange.Contains(new PointF((int)chart.Left, (int)chart.Top)))
                        {
                            var chartInfo = Imaging.GetChartInfo(_book, sheetName, chartIndex, chart.RepeaterInfo);

                            Imaging.GetBitmap(
                                this._de,
                                this._book,
                                chartInfo,
                                true,
                                chart.RepeaterInfo,
                                new System.Action<Bitmap>(
                                    b =>
                                    {
                                        // The chart's offset from the range's top-left corner is
                                        // converted from points to pixels and added to the range's
                                        // drawing position.
                                        PointF pos = new PointF(
                                            (float)(drawPos.X + ((chart.Left - rng.Left) * _book.WindowInfo.PointToPixelRatio)),
                                            (float)(drawPos.Y + ((chart.Top - rng.Top) * _book.WindowInfo.PointToPixelRatio)));
                                        SizeF chrtSize = new SizeF(chart.Width * _book.WindowInfo.PointToPixelRatio, chart.Height * _book.WindowInfo.PointToPixelRatio);
                                        RectangleF drawRect = new RectangleF(pos, chrtSize);

                                        g.DrawImage(b, drawRect);
                                    }));
                        }

                        chartIndex++;
                    }

                    lastSize = size;
                    // The first input value is kept so that the Grid layout can start a new row
                    // when it changes.
                    lastRenderInputValue = (inputValues.Length > 0) ? inputValues[0] : null;
                }
            }

            return bmp;
        }

        private void UpdateDrawingPosition(
            Size lastSize,
            Margin marginPx,
            Bitmap bmp,
            object[] inputValues,
            ref Point pos,
            ref object gridLayoutRowInput,
            float scaleFactor)
        {
            switch (_repeater.RenderLayout)
            {
                case Repeater.Layouts.Horizontal:
                    // The step is the previous repeat's full box. For example, margins of 5 and 5
                    // around a 100-pixel-wide repeat move the position 110 pixels right.
                    pos.X += marginPx.Left + lastSize.Width + marginPx.Right;
                    break;

                case Repeater.Layouts.Vertical:
                    pos.Y += marginPx.Top + lastSize.Height + marginPx.Bottom;
                    break;

                case Repeater.Layouts.HorizontalWrap:
                    pos.X += marginPx.Left + lastSize.Width + marginPx.Right;

                    // Wrap
                    if (pos.X + lastSize.Width > bmp.Width / scaleFactor)
                    {
                        pos.X = 0;
                        pos.Y += marginPx.Top + lastSize.Height + marginPx.Bottom;
                    }

                    break;

                case Repeater.Layouts.Grid:
                    // A change in the first input value starts a new row at the left edge. Repeats
                    // with the same value continue along the current row.
                    if (inputValues.Length > 0 && !object.Equals(gridLayoutRowInput, inputValues[0]))
                    {
                        pos.X = 0;
                        pos.Y += marginPx.Top + lastSize.Height + marginPx.Bottom;
                    }
                    else
                    {
                        pos.X += marginPx.Left + lastSize.Width + marginPx.Right;
                    }

                    break;
            }
        }
    }
}
