/*
 * Builds a PowerPoint deck from report ranges in a spreadsheet workbook. Each configured slide's
 * source range becomes a native slide table. Shapes anchored inside that range are added as
 * pictures, native charts or nested viewport tables. RenderPowerPoint creates the presentation on
 * its first call and keeps it in the Presentation property, so later calls on the same instance
 * append slides; GetFile then saves everything as pptx bytes. For each slide, CreateSlide chooses
 * the layout and size, and OutputRange builds rows, cells and shapes. UpdateFormat, SetCellText
 * and FormatCell then style each cell, in that order. RenderPowerPointMultisheet limits the slides
 * to the worksheets of one multi-sheet set.
 */
using CsvHelper;
using CsvHelper.Configuration;
using GemBox.Presentation;
using GemBox.Presentation.Tables;
using GemBox.Spreadsheet.Charts;
using Quartz;
using SpreadsheetGear;
using SpreadsheetGear.Shapes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Model;

using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.Web.Core;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Site.FileRenderers;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
using GBWorkbook = GemBox.Spreadsheet.ExcelFile;
using SSGWorkbook = SpreadsheetGear.IWorkbook;
using ChartType = GemBox.Presentation.ChartType;
using Table = GemBox.Presentation.Tables.Table;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.Web.Site
{
    public class PowerPointRenderer : FileRendererBase
    {
        /// <summary>
        /// Used to map the template path in RenderPowerPoint and passed to GetImageStream to find
        /// background image files.
        /// </summary>
        IContext _context;
        /// <summary>
        /// Throws before any state is set up unless LicenseCheck.HasScheduling is true. The font
        /// directory is set only when it is empty, so a value set elsewhere is kept.
        /// </summary>
        public PowerPointRenderer(IContext context)
        {
            _context = context;

            if (!LicenseCheck.HasScheduling)
            {
                throw new System.Exception("PowerPoint export requires the enterprise version of SolreNix");
            }

            if (string.IsNullOrEmpty(FontSettings.FontsBaseDirectory))
                FontSettings.FontsBaseDirectory = FastPdfRenderer.CssPath;
        }

        /// <summary>
        /// Null until the first RenderPowerPoint call, then reused, so repeated renders on one
        /// instance add slides to the same document. GetFile needs it to be set.
        /// </summary>
        public PresentationDocument Presentation { get; private set; }
        /// <summary>
        /// Overwritten on every render from the workbook's download file name setting.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Renders every configured slide and discards the output parameters and the boolean
        /// result.
        /// </summary>
        public void RenderPowerPoint(DisposableObjectDictionary<MvcWorkbook> openWorkbooks, Guid reportId)
        {
            RenderPowerPoint(openWorkbooks, reportId, null, null, out _);
        }

        /// <summary>
        /// Renders the slides of the workbook opened under reportId. When overrideSlides is
        /// non-null it replaces the configured slide list, even if it is empty. The return value
        /// and emailAddresses come from FillOutputParameters after rendering.
        /// </summary>
        public bool RenderPowerPoint(DisposableObjectDictionary<MvcWorkbook> openWorkbooks, Guid reportId, string mustBeTrueParamName, string emailAddressesParamName, out string[] emailAddresses, PowerPointSlideCollection overrideSlides = null)
        {
            var mvcWorkbook = openWorkbooks[reportId];
            // A template is used only when the option is on and a template file name is given. The
            // same flag later picks the layout logic in CreateSlide.
            bool usingTemplate = mvcWorkbook.Book.PublicationOptions.UsePowerPointTemplate && !string.IsNullOrEmpty(mvcWorkbook.Book.PublicationOptions.PowerPointDownloadTemplate);

            // Only the first call loads or creates the document. Later calls keep it, and any
            // template, whatever the current workbook's template setting is.
            if (Presentation == null)
            {
                if (usingTemplate)
                {
                    // The template file name is resolved under a fixed repository folder and
                    // mapped to a physical path by the server.
                    Presentation = PresentationDocument.Load(_context.Server.MapPath(Path.CombinePath(Path.CombinePath("/Repository/__talmevio__/__powerpointtemplates__", mvcWorkbook.Book.PublicationOptions.PowerPointDownloadTemplate))));
                }
                else
                {
                    Presentation = new PresentationDocument();
                }
            }

            // All slides are built inside these three disposable scopes, which are disposed in
            // reverse order once the loop ends.
            using (new PowerpointRendererContext())
            {
                using (PrepareReport(_context, openWorkbooks, mvcWorkbook, "book", false, reportId, true))
                {
                    Name = GetOutputFileName(mvcWorkbook, mvcWorkbook.Book.WebDownloadFilename);

                    using (StaticifyWorkbook(_context, mvcWorkbook.Book, false, false, AppSettings.InlineMicrocharts, false, false))
                    {
                        // Recalculates after the static copy is set up and before any slide reads
                        // cell text, values or shapes.
                        mvcWorkbook.Book.Calculate();
                        foreach (var slide in overrideSlides ?? mvcWorkbook.Book.PublicationOptions.PowerPointSlides)
                        {
                            // Slides whose source range is missing or invalid are skipped without
                            // an error.
                            if (IsValid(slide))
                            {
                                CreateSlide(slide, Presentation, usingTemplate, mvcWorkbook.Book);
                            }
                        }
                    }
                }
            }

            // Runs after rendering whether or not any slide was added.
            return FillOutputParameters(mvcWorkbook, mustBeTrueParamName, emailAddressesParamName, out emailAddresses);
        }

        /// <summary>
        /// A slide is usable only when it has a source range and that range reports itself as
        /// valid.
        /// </summary>
        private bool IsValid(PowerPointSlide slide)
        {
            if (slide.SourceRange == null || !slide.SourceRange.IsValid)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Saves the whole accumulated presentation to memory as pptx. A NullReferenceException is
        /// thrown if no render has run yet, because Presentation is still null.
        /// </summary>
        public byte[] GetFile()
        {
            using var stream = new MemoryStream();
            Presentation.Save(stream, SaveOptions.Pptx);
            stream.Flush();
            byte[] data = stream.ToArray();
            return data;
        }

        /// <summary>
        /// Adds one slide for a source range. The slide's area comes from the template's object
        /// placeholder, or from the full widescreen slide. It is shrunk to the range's aspect ratio
        /// when required, and the scale factors that OutputRange uses to map sheet points onto the
        /// table are derived from it.
        /// </summary>
        private void CreateSlide(PowerPointSlide slide, PresentationDocument presentation, bool hasTemplate, WebBook book)
        {
            var range = slide.SourceRange;
            var webSheet = range.Worksheet as WebSheet;
            // Runs the cell merger over exactly the source range, with empty grid and table lists,
            // and disposes it before any cell is read.
            using (var _ = new CellMerger(webSheet.Workbook, webSheet, webSheet.Worksheet.Cells[range.Row, range.Column, range.LastCell.Row, range.LastCell.Column], new List<TalmeVio.Model.Grid>(), new List<TalmeVio.Model.Table>()))
            {
                _.MergeWorkSheet();
            }

            // This serialiser supplies conditional formats to UpdateFormat. With data URLs
            // enabled, background images can arrive inline, and GetImageStream decodes them.
            var htmlSerialiser = new HtmlTableSerialiser();
            htmlSerialiser.Book = webSheet.Workbook;
            htmlSerialiser.SupportDataUrls = true;

            // The defaults describe a full 13.33 by 7.5 inch widescreen slide from the top-left
            // corner. A template's object placeholder replaces all four values.
            double templateLeft = 0;
            double templateTop = 0;
            double templateWidth = 33.867; // In cm, [13.33 inch], [960pt]
            double templateHeight = 19.05; // In cm, [7.5 inch], [540pt]

            Slide newSlide;
            if (hasTemplate)
            {
                if (slide.UseTitle)
                {
                    // The layout name is compared in lower case. If no layout has that name, the
                    // built-in object layout is used instead.
                    var layoutSlide = presentation.MasterSlides.First().LayoutSlides.FirstOrDefault(s => s.Name.ToLower() == "talmeviowithtitle");
                    if (layoutSlide != null)
                        newSlide = presentation.Slides.AddNew(layoutSlide);
                    else
                        newSlide = presentation.Slides.AddNew(SlideLayoutType.Object);

                    // The title text is appended as a run to the first paragraph of the title
                    // placeholder. A layout without a title placeholder gets no title.
                    var titleShape = newSlide.Content.Drawings.OfType<Shape>().Where(s => s.Placeholder?.PlaceholderType == PlaceholderType.Title).FirstOrDefault();
                    // Add text to title.
                    if (titleShape != null)
                        titleShape.Text.Paragraphs[0].AddRun(slide.Title.Value);
                }
                else
                {
                    var layoutSlide = presentation.MasterSlides.First().LayoutSlides.FirstOrDefault(s => s.Name.ToLower() == "talmevionotitle");
                    if (layoutSlide != null)
                        newSlide = presentation.Slides.AddNew(layoutSlide);
                    else
                        newSlide = presentation.Slides.AddNew(SlideLayoutType.ObjectOnly);
                }

                // The object placeholder only supplies the position and size for the table. It is
                // hidden rather than removed, so it stays on the slide but does not show.
                var templateShape = newSlide.Content.Drawings.OfType<Shape>().Where(s => s.Placeholder?.PlaceholderType == PlaceholderType.Object).FirstOrDefault();
                if (templateShape != null)
                {
                    templateLeft = templateShape.Layout.Left.To(LengthUnit.Centimeter);
                    templateTop = templateShape.Layout.Top.To(LengthUnit.Centimeter);
                    templateWidth = templateShape.Layout.Width.To(LengthUnit.Centimeter);
                    templateHeight = templateShape.Layout.Height.To(LengthUnit.Centimeter);
                    templateShape.Hidden = true;
                }
            }
            else
            {
                // Without a template, the blank layout is used and the table covers the default
                // full-slide area.
                newSlide = presentation.Slides.AddNew(SlideLayoutType.Blank);
            }

            // Fits the range inside the area without distortion by using the smaller scale for
            // both sides. Example: area 33.867 by 19.05 cm and range 400 by 300 gives scales
            // 0.0847 and 0.0635. Using 0.0635 gives 25.4 by 19.05 cm.
            if (slide.ResizeToFit && slide.KeepAspectRatio)
            {
                var xscale = templateWidth / range.Width;
                var yscale = templateHeight / range.Height;

                var d = Math.Min(xscale, yscale);
                templateHeight = range.Height * d;
                templateWidth = range.Width * d;
            }

            // Without ResizeToFit the table starts from a nominal 1 by 1 cm frame, and the scales
            // below stay at 1. Cell sizes then come straight from the sheet's point sizes.
            var width = slide.ResizeToFit ? templateWidth : 1;
            var height = slide.ResizeToFit ? templateHeight : 1;
            var table = newSlide.Content.AddTable(templateLeft, templateTop, width, height, LengthUnit.Centimeter);

            // Each scale is the frame size in points divided by the range size. A 25.4 cm (720 pt)
            // frame over a 400-point-wide range gives xscale 1.8. The font scale uses height only
            // and is capped at 1, so text can shrink but never grows. A 540 pt frame over a
            // 1080-point-high range gives 0.5.
            var scaleX = slide.ResizeToFit ? (table.Frame.Layout.Width.To(LengthUnit.Point) / range.Width) : 1;
            var scaleY = slide.ResizeToFit ? (table.Frame.Layout.Height.To(LengthUnit.Point) / range.Height) : 1;
            var fontScale = slide.ResizeToFit ? Math.Min(1, table.Frame.Layout.Height.To(LengthUnit.Point) / range.Height) : 1;

            OutputRange(range, webSheet, htmlSerialiser, newSlide, table, scaleX, scaleY, fontScale, book, slide);
        }

        /// <summary>
        /// Also called from AddViewportToSlide for a viewport's own range, so nested viewports are
        /// handled recursively. It first adds columns, then rows and cells, and finally the shapes
        /// inside the range.
        /// </summary>
        private void OutputRange(Range sourceRange, WebSheet ws, HtmlSerialiser htmlSerialiser, Slide targetSlide, Table table, double xscale, double yscale, double fontScale, WebBook book, PowerPointSlide slide)
        {
            // Loaded lazily by the first native chart and passed back from HandleChart. Every
            // chart in this call then shares one copy of the workbook.
            GBWorkbook gbFile = null;
            for (var i = 0; i < sourceRange.ColumnCount; i++)
            {
                // Zero-width (hidden) columns get no table column, so the table can have fewer
                // columns than the source range.
                var c = GemBox.Presentation.Length.From(sourceRange[0, i].Width * xscale, LengthUnit.Point);
                if (c > 0.0)
                {
                    table.Columns.AddNew(c);
                }
            }

            // Holds the target grid positions (visible column index, table row) already covered by
            // an earlier cell's row or column span. Cells at those positions are not emitted.
            var mergedCells = new List<System.Drawing.Point>();

            // Counts table rows, not source rows, because hidden rows add no table row.
            var iRow = -1;
            for (var j = 0; j < sourceRange.RowCount; j++)
            {
                TableRow row = null;

                var col = 0;
                var iColTarget = 0;
                for (int i = 0; i < sourceRange.ColumnCount; i++)
                {
                    var sourceCell = sourceRange[j, i];
                    // The row is created when its first cell is reached. A zero-height (hidden)
                    // source row breaks out before a row is added, so nothing from it is emitted
                    // and iRow does not move.
                    if (row == null)
                    {
                        var h = Length.From(sourceCell.Height * yscale, LengthUnit.Point);
                        if (h <= 0.0)
                        {
                            break;
                        }
                        row = table.Rows.AddNew(h);
                        iRow++;
                    }

                    // Hidden columns are skipped before col is incremented, so col counts visible
                    // columns only and matches the table's column positions.
                    if (sourceCell.ColumnWidth <= 0)
                        continue;

                    // col is post-incremented, so after this line it points one past the current
                    // cell. The span marking below relies on this.
                    var loc = new System.Drawing.Point(col++, iRow);
                    if (mergedCells.Contains(loc))
                        continue;

                    // Removes vertical padding and keeps 1.5 pt on each side, so text fits the
                    // scaled row heights.
                    var targetCell = row.Cells.AddNew();
                    targetCell.Text.Format.InternalMarginTop = Length.From(0, LengthUnit.Point);
                    targetCell.Text.Format.InternalMarginBottom = Length.From(0, LengthUnit.Point);
                    targetCell.Text.Format.InternalMarginLeft = Length.From(3, LengthUnit.Point) / 2;
                    targetCell.Text.Format.InternalMarginRight = Length.From(3, LengthUnit.Point) / 2;

                    // The model format is loaded first, then adjusted by UpdateFormat from
                    // conditional formatting. Text and cell styling run after that, so the
                    // adjusted values are the ones applied.
                    var format = TalmeVio.Model.CellFormat.Get(sourceCell);

                    UpdateFormat(ws, sourceCell, format, htmlSerialiser, targetCell, targetSlide, xscale, yscale, sourceRange);
                    // webInfo stays null for cells not in the grid. SetCellText and FormatCell
                    // then fall back to plain text and native merge areas.
                    ws.CellGrid.TryGetValue(sourceCell.Location, out WebCellInfo webInfo);

                    SetCellText(sourceCell, targetCell, ws, format, webInfo, fontScale);

                    FormatCell(j, i, sourceCell, targetCell, format, webInfo);

                    // Clamps a span that would run past the table's last column. Example: 5
                    // columns, iColTarget 3, span 4 becomes span 2.
                    if (iColTarget + targetCell.ColumnSpan > table.Columns.Count)
                        targetCell.ColumnSpan = table.Columns.Count - iColTarget;

                    iColTarget += targetCell.ColumnSpan;

                    // Marks every position this cell covers. col is already one past the cell, so
                    // the range col-1 to col+x-1 starts at the cell itself. Example: a cell at
                    // position 2 in row r with span 2 by 2 marks (2,r), (3,r), (2,r+1) and
                    // (3,r+1). The source cell that falls on (3,r) is then skipped.
                    var x = targetCell.ColumnSpan - 1;
                    var y = targetCell.RowSpan - 1;
                    for (int iiRow = iRow; iiRow <= iRow + y; iiRow++)
                    {
                        for (int ii = col; ii <= col + x; ii++)
                        {
                            mergedCells.Add(new System.Drawing.Point(ii - 1, iiRow));
                        }
                    }
                }
            }

            // Shapes are measured and rendered while the sheet zoom is 300. The original zoom is
            // restored in the finally block even if a shape throws.
            var origZoom = ws.Worksheet.WindowInfo.Zoom;

            ws.Worksheet.WindowInfo.Zoom = 300;
            try
            {
                foreach (SpreadsheetGear.Shapes.IShape s in ws.Worksheet.Shapes)
                {
                    // Only shapes whose top-left and bottom-right anchor cells both lie inside the
                    // range are placed. A shape that crosses the range edge is left out.
                    if (sourceRange.ContainsPoint(new System.Drawing.Point(s.TopLeftCell.Column, s.TopLeftCell.Row)) &&
                        sourceRange.ContainsPoint(new System.Drawing.Point(s.BottomRightCell.Column, s.BottomRightCell.Row)))
                    {
                        if (!s.Visible)
                            continue;

                        // Any exception for one shape drops only that shape, and the loop moves on
                        // to the next one.
                        try
                        {
                            // A shape belongs to a viewport when its name equals the viewport's
                            // Guid string.
                            var viewport = ws.Viewports.FirstOrDefault(v => v.Guid.ToString() == s.Name);

                            var rect = GetShapeLocation(ws, s);
                            // Offsets the shape from the range's origin, scales it, and adds the
                            // table frame's origin. Example: frame left 36 pt, shape left 150,
                            // range left 100, xscale 1.8 gives 36 + 90 = 126 pt.
                            var slideLocation = new RectangleF((float)(table.Frame.Layout.Left.To(LengthUnit.Point) + (rect.Left - sourceRange.Left) * xscale), (float)(table.Frame.Layout.Top.To(LengthUnit.Point) + (rect.Top - sourceRange.Top) * yscale), (float)(rect.Width * xscale), (float)(rect.Height * yscale));

                            // Chooses in priority order: a nested viewport table (only with inline
                            // microcharts), then a native chart (only when the slide asks for
                            // one), then a picture of the shape.
                            if (AppSettings.InlineMicrocharts && viewport != null)
                            {
                                AddViewportToSlide(targetSlide, viewport, ws, htmlSerialiser, slideLocation, book, slide);
                            }
                            else if (s.HasChart && slide.CreatePowerpointCharts)
                            {
                                // The returned workbook is kept in gbFile so that later charts in
                                // this range reuse it.
                                gbFile = HandleChart(targetSlide, s, slideLocation, gbFile, book);
                            }
                            else
                            {
                                // The shape is rendered with a transparent background brush before
                                // its bitmap is taken.
                                var image = new SpreadsheetGear.Drawing.Image(s);
                                // workaround for blacked out background with -0,-0,-0 color
                                // the attempt on the Drawing.Image seems to get lost on the smash down
                                image.BackgroundBrush = Brushes.Transparent;

                                using (var source = image.GetBitmap())
                                {
                                    // The bitmap is sized at three times the pixel size of the
                                    // slide area, then placed into the area's point size.
                                    int newW = (int)book.WindowInfo.PointToPixel(slideLocation.Width) * 3;
                                    int newH = (int)book.WindowInfo.PointToPixel(slideLocation.Height) * 3;
                                    using (var destinationImage = new Bitmap(newW, newH))
                                    using (Graphics grp = Graphics.FromImage(destinationImage))
                                    {
                                        grp.Clear(System.Drawing.Color.Transparent);
                                        grp.DrawImage(source, new RectangleF(0, 0, newW, newW * ((float)source.Height / (float)source.Width)));

                                        using (var stream = new MemoryStream())
                                        {
                                            destinationImage.Save(stream, ImageFormat.Png);
                                            targetSlide.Content.AddPicture(PictureContentType.Png, stream, slideLocation.Left, slideLocation.Top, slideLocation.Width, slideLocation.Height, LengthUnit.Point);
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                ws.Worksheet.WindowInfo.Zoom = origZoom;
            }
        }

        /// <summary>
        /// Rebuilds a sheet chart as a native PowerPoint chart using three sources. gbChartData is
        /// a load of the live workbook and supplies values and evaluated titles. gbChartFormatting,
        /// from the web book's own copy, supplies styles. The SpreadsheetGear chart supplies
        /// category fallbacks and axis rotation. The loaded workbook is returned so the caller can
        /// reuse it.
        /// </summary>
        private GBWorkbook HandleChart(Slide targetSlide, SpreadsheetGear.Shapes.IShape chart, RectangleF dest, GBWorkbook gbFile, WebBook webbook)
        {
            if (gbFile == null)
            {
                // The live workbook is saved to Open XML in memory and loaded back, so the chart
                // data reflects values after calculation.
                using (var stream = new MemoryStream(chart.Sheet.Workbook.SaveToMemory(SpreadsheetGear.FileFormat.OpenXMLWorkbook)))
                {
                    gbFile = GBWorkbook.Load(stream);
                }
            }

            // Worksheets are matched by index between the two workbooks.
            var ws = gbFile.Worksheets[chart.Sheet.Index];
            // The web sheet chart is found by original name equal to the shape name. The
            // formatting chart is then the one whose name ends its name, compared
            // case-insensitively.
            var xl3Chart = ((WebSheet)(object)webbook.Worksheets[ws.Name]).Charts.FirstOrDefault(c => c.OriginalName == chart.Name);
            var gbChartData = ws.Charts.FirstOrDefault(c => c.Metadata.Name.Equals(chart.Name, StringComparison.InvariantCultureIgnoreCase));

            var gbChartFormatting = webbook.GemboxWorkbook.Worksheets[chart.Sheet.Index].Charts.FirstOrDefault(c => xl3Chart.Name.EndsWith(c.Metadata.Name, StringComparison.InvariantCultureIgnoreCase));

            // The type comes from the formatting chart. Types with no mapping become column
            // charts.
            var pChart = targetSlide.Content.AddChart(GetChartType(gbChartFormatting), dest.Left, dest.Top, dest.Width, dest.Height, LengthUnit.Point);
            var excelChart = pChart.ExcelChart as ExcelChart;

            // Uses the data chart's category labels when it has any. Otherwise the labels are
            // computed from the SpreadsheetGear chart by ChartPolyfillRenderer.
            var cats = gbChartData.CategoryLabels;

            if (cats.Any())
                excelChart.SetCategoryLabels(cats);
            else
            {
                var categories = new List<ChartPolyfillRenderer.TableCategory>();
                ChartPolyfillRenderer.GetCategories(chart.Chart, webbook, categories, out _);

                excelChart.SetCategoryLabels(categories.Select(c => c.Value));
            }

            // The next column in the embedded chart sheet to receive series values. It runs on
            // across combo parts, so every series gets its own column.
            var seriesIndex = 0;
            var combo = excelChart as ComboChart;
            if (combo != null)
            {
                var sc = 0;
                // Combo parts are paired by position with the data chart's parts. A part reuses an
                // existing sub-chart of the same type or adds a new one, so two parts of one type
                // share a sub-chart.
                foreach (var combosrc in (ComboChart)gbChartFormatting)
                {
                    var src = ((ComboChart)gbChartData)[sc++];

                    var toadd = combo.FirstOrDefault(ct => ct.ChartType == combosrc.ChartType);
                    if (toadd == null)
                    {
                        toadd = combo.Add(combosrc.ChartType);
                    }
                    toadd.ShowEmptyCellsAs = gbChartFormatting.ShowEmptyCellsAs;

                    seriesIndex = HandleChartTypes(toadd, combosrc, seriesIndex, webbook, chart.Chart, src);
                }
            }
            else
            {
                seriesIndex = HandleChartTypes(excelChart, gbChartFormatting, seriesIndex, webbook, chart.Chart, gbChartData);
            }


            // Chart-level settings are copied after the series. The title text comes from the data
            // chart's display text, while its styling comes from the formatting chart.
            excelChart.ShowDataInHiddenCells = gbChartFormatting.ShowDataInHiddenCells;

            excelChart.PlotArea.Fill = gbChartFormatting.Fill;
            excelChart.PlotArea.Outline = gbChartFormatting.Outline;

            excelChart.TextFormat = gbChartFormatting.TextFormat;

            excelChart.Legend.AllowOverlap = gbChartFormatting.Legend.AllowOverlap;
            excelChart.Legend.Fill = gbChartFormatting.Legend.Fill;
            excelChart.Legend.IsVisible = gbChartFormatting.Legend.IsVisible;
            excelChart.Legend.Outline = gbChartFormatting.Legend.Outline;
            excelChart.Legend.Position = gbChartFormatting.Legend.Position;
            excelChart.Legend.TextFormat = gbChartFormatting.Legend.TextFormat;

            excelChart.Title.AllowOverlap = gbChartFormatting.Title.AllowOverlap;
            excelChart.Title.Direction = gbChartFormatting.Title.Direction;
            excelChart.Title.Fill = gbChartFormatting.Title.Fill;
            excelChart.Title.IsVisible = gbChartFormatting.Title.IsVisible;
            excelChart.Title.Outline = gbChartFormatting.Title.Outline;
            excelChart.Title.Text = gbChartData.Title.DisplayText;
            excelChart.Title.TextFormat = gbChartFormatting.Title.TextFormat;

            return gbFile;
        }

        /// <summary>
        /// Copies all six axis slots. SetupAxis ignores any slot that is null in the formatting
        /// chart.
        /// </summary>
        private void HandleAxes(ChartAxes dest, ChartAxes src, SpreadsheetGear.Charts.IChart ssgChart, ChartAxes srcData)
        {
            dest.IsVisible = src.IsVisible;

            SetupAxis(dest.Horizontal, src.Horizontal, ssgChart, srcData.Horizontal);
            SetupAxis(dest.Vertical, src.Vertical, ssgChart, srcData.Vertical);
            SetupAxis(dest.HorizontalCategory, src.HorizontalCategory, ssgChart, srcData.HorizontalCategory);
            SetupAxis(dest.VerticalCategory, src.VerticalCategory, ssgChart, srcData.VerticalCategory);
            SetupAxis(dest.HorizontalDate, src.HorizontalDate, ssgChart, srcData.HorizontalDate);
            SetupAxis(dest.VerticalDate, src.VerticalDate, ssgChart, srcData.VerticalDate);
        }

        private void SetupAxis(ChartAxis indest, ChartAxis src, SpreadsheetGear.Charts.IChart ssgChart, ChartAxis srcData)
        {
            if (src == null)
                return;

            // ChangeAxisType returns the axis in the source's type. Every setting below goes onto
            // that returned axis, not onto indest.
            ChartAxis dest = indest.ChangeAxisType(src.AxisType);

            dest.Fill = src.Fill;
            dest.IsVisible = src.IsVisible;

            dest.LabelsPosition = src.LabelsPosition;

            dest.MajorGridlines.Fill = src.MajorGridlines.Fill;
            dest.MajorGridlines.IsVisible = src.MajorGridlines.IsVisible;
            dest.MajorGridlines.Outline = src.MajorGridlines.Outline;

            dest.MinorGridlines.Fill = src.MinorGridlines.Fill;
            dest.MinorGridlines.IsVisible = src.MinorGridlines.IsVisible;
            dest.MinorGridlines.Outline = src.MinorGridlines.Outline;

            dest.MajorTickMarkType = src.MajorTickMarkType;
            dest.MinorTickMarkType = src.MinorTickMarkType;

            dest.NumberFormat = src.NumberFormat;

            dest.Outline = src.Outline;

            dest.ReverseOrder = src.ReverseOrder;

            dest.TextBoxFormat = src.TextBoxFormat;

            dest.TextFormat = src.TextFormat;

            dest.Title.AllowOverlap = src.Title.AllowOverlap;
            dest.Title.Direction = src.Title.Direction;
            dest.Title.Fill = src.Title.Fill;
            dest.Title.IsVisible = src.Title.IsVisible;
            dest.Title.Outline = src.Title.Outline;
            // The axis title text is taken from the data chart so it shows evaluated text. All
            // other title settings come from the formatting chart.
            dest.Title.Text = srcData.Title.DisplayText;
            dest.Title.TextFormat = src.Title.TextFormat;

            // For value axes, the scale settings (major and minor unit, maximum and minimum) are
            // copied as well.
            if (src is ValueAxis vs)
            {
                (dest as ValueAxis).MajorUnit = vs.MajorUnit;
                (dest as ValueAxis).Maximum = vs.Maximum;
                (dest as ValueAxis).Minimum = vs.Minimum;
                (dest as ValueAxis).MinorUnit = vs.MinorUnit;
            }

            if (src is CategoryAxis cs)
            {
                (dest as CategoryAxis).LabelsInterval = cs.LabelsInterval;
                dest.LabelsPosition = cs.LabelsPosition;
                (dest as CategoryAxis).MultiLevelLabels = cs.MultiLevelLabels;
                (dest as CategoryAxis).TickMarksInterval = cs.TickMarksInterval;

                // We cannot specify the Category Axis Rotation, so we change the settings for the left axis, which will rotate the category labels.
                // This may look a little odd if both axes are defined, but this situation really wouldn't arise with standard charts.
                dest.TextBoxFormat = cs.TextBoxFormat;
                var destca = dest as CategoryAxis;
                var ssgAxis = ssgChart.Axes[SpreadsheetGear.Charts.AxisType.Category];
                // The tick mark type is mapped by enum member name. Enum.Parse throws if the
                // SpreadsheetGear name has no matching member.
                destca.MajorTickMarkType = (TickMarkType)System.Enum.Parse(typeof(TickMarkType), ssgAxis.MajorTickMark.ToString());
                // The label rotation is the negated SpreadsheetGear tick label orientation, so 45
                // becomes -45.
                destca.TextBoxFormat.Rotation = ssgAxis.TickLabels.Orientation * -1;
            }
        }

        /// <summary>
        /// For each data series, decides whether it is hidden, writes its values into one column of
        /// the chart's embedded sheet, and adds a series that points at that column. It returns the
        /// next free column. colIndex advances even for hidden series, so the column positions stay
        /// aligned across combo parts.
        /// </summary>
        private int HandleChartTypes(ExcelChart dest, ExcelChart src, int colIndex, WebBook webbook, SpreadsheetGear.Charts.IChart ssgChart, ExcelChart datasrc)
        {
            var iSeriesDataIndex = 0;
            foreach (var series in datasrc.Series)
            {
                // Formatting is taken from the formatting chart's series at the same position.
                ChartSeries formats = iSeriesDataIndex < datasrc.Series.Count ? src.Series[iSeriesDataIndex++] : series;

                bool hidden = false;

                try
                {
                    // A series is left out when its values reference resolves to a zero-width or
                    // zero-height cell and the chart does not show hidden data. If resolving the
                    // reference fails, the series stays visible.
                    if (!string.IsNullOrEmpty(formats.ValuesReference))
                    {
                        var refrange = webbook.Worksheets[0].Cells[formats.ValuesReference];
                        if (refrange.ColumnWidth == 0 || refrange.RowHeight == 0)
                        {
                            if (src.ShowDataInHiddenCells == false)
                            {
                                hidden = true;
                            }
                        }
                    }
                }
                catch
                {
                }

                if (hidden == false)
                {
                    var nVal = 0;
                    var start = webbook.Worksheets[0].Cells[nVal, colIndex];

                    var column = dest.Worksheet.Columns[colIndex];
                    // Values are written from row 0 downward. A "#N/A" string leaves its cell
                    // empty.
                    foreach (object value in series.Values)
                    {
                        var cell = column.Cells[nVal, 0];
                        if (value is not string s || s != "#N/A")
                            cell.Value = value;

                        nVal++;
                    }

                    // The address is built in absolute form from cells at the same positions.
                    // Example: colIndex 2 with 5 values gives Sheet1!$C$1:$C$5. With no values, it
                    // falls back to A1.
                    var range = "A1";
                    if (nVal > 0)
                    {
                        var last = webbook.Worksheets[0].Cells[nVal - 1, colIndex];
                        range = start.GetAddress(true, true) + ":" + last.GetAddress(true, true);
                    }

                    // A name given as a formula is evaluated on the active worksheet. A null
                    // result becomes "Series " plus the column index.
                    var name = series.Name;
                    if (name.StartsWith("="))
                    {
                        name = webbook.ActiveWorksheet.EvaluateValue(name.TrimStart('='))?.ToString() ?? "Series " + colIndex.ToString();
                    }
                    ChartSeries gbSeries = dest.Series.Add(name, "Sheet1!" + range);

                    gbSeries.Fill = formats.Fill;
                    gbSeries.IsLegendEntryVisible = formats.IsLegendEntryVisible;
                    gbSeries.Outline = formats.Outline;

                    // Marker series also copy marker fill, type, outline and size.
                    if (gbSeries is MarkerChartSeries mc)
                    {
                        var formatsmarker = formats as MarkerChartSeries;
                        mc.Marker.Fill = formatsmarker.Marker.Fill;
                        mc.Marker.MarkerType = formatsmarker.Marker.MarkerType;
                        mc.Marker.Outline = formatsmarker.Marker.Outline;
                        mc.Marker.Size = formatsmarker.Marker.Size;
                    }
                }

                colIndex++;
            }

            // Grouping and axes are copied only for line, area, column and bar charts. Pie,
            // doughnut and scatter charts keep their defaults.
            if (dest is LineChart linechart)
            {
                var linesrc = src as LineChart;
                var linesrcdata = datasrc as LineChart;

                linechart.Grouping = (src as LineChart).Grouping;

                HandleAxes(linechart.Axes, linesrc.Axes, ssgChart, linesrcdata.Axes);
            }
            else if (dest is AreaChart ac)
            {
                var asrc = src as AreaChart;
                var asrcdata = datasrc as AreaChart;

                ac.Grouping = (src as AreaChart).Grouping;

                HandleAxes(ac.Axes, (src as AreaChart).Axes, ssgChart, asrcdata.Axes);
            }
            else if (dest is ColumnChart coc)
            {
                var csrc = src as ColumnChart;
                var csrcdata = datasrc as ColumnChart;

                coc.Grouping = (src as ColumnChart).Grouping;

                HandleAxes(coc.Axes, csrc.Axes, ssgChart, csrcdata.Axes);
            }
            else if (dest is BarChart bc)
            {
                var bsrc = src as BarChart;
                var bsrcdata = datasrc as BarChart;

                bc.Grouping = (src as BarChart).Grouping;

                HandleAxes(bc.Axes, bsrc.Axes, ssgChart, bsrcdata.Axes);
            }

            ((ExcelChart)dest).Worksheet.Calculate();

            return colIndex;
        }

        private void FormatSeries(ChartSeries dest, ChartSeries src)
        {
            for (int i = 0; i < src.DataPoints.Count(); i++)
            {
                var sourceDp = src.DataPoints[i];
                var destDp = dest.DataPoints[i];

                destDp.Fill = sourceDp.Fill;
                destDp.InvertIfNegative = sourceDp.InvertIfNegative;
                destDp.Outline = sourceDp.Outline;
            }

            dest.Fill = src.Fill;
            dest.IsLegendEntryVisible = src.IsLegendEntryVisible;
            dest.Outline = src.Outline;
        }

        /// <summary>
        /// Only area, bar, column, doughnut, line, pie and scatter are mapped. Every other type
        /// becomes a column chart.
        /// </summary>
        private static ChartType GetChartType(ExcelChart gbChart)
        {
            return gbChart.ChartType switch
            {
                GemBox.Spreadsheet.Charts.ChartType.Area => ChartType.Area,
                GemBox.Spreadsheet.Charts.ChartType.Bar => ChartType.Bar,
                GemBox.Spreadsheet.Charts.ChartType.Column => ChartType.Column,
                GemBox.Spreadsheet.Charts.ChartType.Doughnut => ChartType.Doughnut,
                GemBox.Spreadsheet.Charts.ChartType.Line => ChartType.Line,
                GemBox.Spreadsheet.Charts.ChartType.Pie => ChartType.Pie,
                GemBox.Spreadsheet.Charts.ChartType.Scatter => ChartType.Scatter,
                _ => ChartType.Column,
            };
        }

        /// <summary>
        /// Fits a viewport's range exactly into the shape's rectangle as a table. Its own scales
        /// are frame size over range size. It then calls OutputRange on the viewport's sheet, so
        /// shapes inside the viewport range are placed as well.
        /// </summary>
        private void AddViewportToSlide(Slide targetSlide, Viewport vp, WebSheet ws, HtmlSerialiser htmlSerialiser, RectangleF dest, WebBook book, PowerPointSlide slide)
        {
            var outputRange = vp.Range;

            var table = targetSlide.Content.AddTable(dest.Left, dest.Top, dest.Width, dest.Height, LengthUnit.Point);

            double scaleX = table.Frame.Layout.Width.To(LengthUnit.Point) / outputRange.Width;
            double scaleY = table.Frame.Layout.Height.To(LengthUnit.Point) / outputRange.Height;
            var fontScale = Math.Min(1, table.Frame.Layout.Height.To(LengthUnit.Point) / outputRange.Height);

            OutputRange(outputRange, (WebSheet)vp.Range.Worksheet, htmlSerialiser, targetSlide, table, scaleX, scaleY, fontScale, book, slide);
        }

        /// <summary>
        /// Applies a cell's conditional formatting and number alignment to the model format. The
        /// serialiser produces a CSS-style dictionary, and the recognised keys are then translated.
        /// A background image, if one is found, is added last.
        /// </summary>
        private void UpdateFormat(WebSheet ws, Range sourceCell, TalmeVio.Model.CellFormat fmt, HtmlSerialiser htmlSerialiser, TableCell targetCell, Slide targetSlide, double scaleX, double scaleY, Range sourceRange)
        {
            var ssgCell = ws.Worksheet.Cells[sourceCell.Row, sourceCell.Column];

            var format = new Dictionary<string, string>();

            var displayText = ssgCell.Text;
            if (ssgCell.FormatConditions.Count > 0)
            {
                htmlSerialiser.WriteConditionFormat(ws, ssgCell, format, ref displayText, out string customNumberFormat);
            }

            // General-aligned numbers are right-aligned, as in a spreadsheet.
            if (ssgCell.HorizontalAlignment == HAlign.General && ssgCell.ValueType == SpreadsheetGear.ValueType.Number)
                format["text-align"] = "right";

            bool isPercent = false;
            HtmlSerialiser.FixTextAlignForNumberFormat(format, ssgCell.ValueType, ssgCell.NumberFormatType, ssgCell.NumberFormat, ref displayText, ref isPercent);

            string backImage = "";
            foreach (var kvp in format)
            {
                string klower = kvp.Key.ToLower();

                // Keys and most values are compared in lower case. Only "right" changes the text
                // alignment, and other values leave the alignment as it is.
                switch (klower)
                {
                    case "background-image":
                        // Strips the url wrapper, so "url(x.png)" becomes "x.png".
                        backImage = kvp.Value.Replace("url(", "").TrimEnd(')');
                        break;
                    case "background-color":
                        fmt.BackColor = ColorTranslator.FromHtml(kvp.Value);
                        break;
                    case "text-align":
                        if (kvp.Value.ToLower() == "right")
                            fmt.TextAlignment = TalmeVio.Model.CellFormat.HorizontalAlignments.Right;
                        break;
                    case "font-weight":
                        if (kvp.Value.ToLower() == "bold")
                            fmt.Bold = TalmeVio.Model.CellFormat.DoFormatting.On;
                        break;
                    case "color":
                        fmt.ForeColor = ColorTranslator.FromHtml(kvp.Value);
                        break;
                    case "font-style":
                        if (kvp.Value.ToLower() == "italic")
                            fmt.Italic = TalmeVio.Model.CellFormat.DoFormatting.On;
                        break;
                    case "text-decoration":
                        if (kvp.Value.ToLower() == "underline")
                            fmt.Underline = TalmeVio.Model.CellFormat.DoFormatting.On;
                        break;
                    case "font-family":
                        fmt.FontFamily = kvp.Value;
                        break;
                    case "font-size":
                        // Expects values like "11pt;". A non-integer such as "10.5pt;" fails the
                        // parse and the size stays unchanged.
                        if (int.TryParse(kvp.Value.Replace("pt;", ""), out int size))
                        {
                            fmt.FontSize = size;
                        }
                        break;
                }
            }

            // This runs after the whole dictionary is read, so a data bar is painted over the
            // final background colour.
            if (!string.IsNullOrEmpty(backImage))
            {
                TrySetBackGroundImage(targetSlide, targetCell, backImage, sourceCell, scaleX, scaleY, sourceRange, fmt);
            }
        }

        /// <summary>
        /// Opens the image for a background value. A data URL is decoded from the base64 after its
        /// first comma and flagged as a data bar. Any other value is read from the file found by
        /// TryGetFilePath. The result is null when neither works, and the caller owns the stream.
        /// </summary>
        public static MemoryStream GetImageStream(string backImage, out bool isDataBar, IContext context)
        {
            MemoryStream imageStream = null;
            isDataBar = false;

            if (backImage.StartsWith("data"))
            {
                var splits = backImage.Split(',');
                if (splits.Length > 1)
                {
                    imageStream = new MemoryStream(Convert.FromBase64String(splits[1]));
                    isDataBar = true;
                }
            }
            else
            {
                if (TryGetFilePath(context, backImage, out string fullBackFile))
                    imageStream = new MemoryStream(File.ReadAllBytes(fullBackFile));
            }

            return imageStream;
        }

        /// <summary>
        /// A data bar becomes the cell's own picture fill, drawn on a cell-sized bitmap over the
        /// cell's background colour, and the method returns there. Any other image is added as a
        /// free picture on the slide, placed over the cell.
        /// </summary>
        private void TrySetBackGroundImage(Slide targetSlide, TableCell targetCell, string backImage, Range sourceCell, double scaleX, double scaleY, Range sourceRange, ICellFormat cellFmt)
        {
            var table = targetCell.Table;

            using (var imageStream = GetImageStream(backImage, out bool isDataBar, _context))
            {
                if (imageStream != null)
                {
                    int offset = 1;
                    if (isDataBar)
                    {
                        // The bitmap size is the cell's point size truncated to integers, and the
                        // image is drawn unscaled at the origin.
                        using (var image = System.Drawing.Image.FromStream(imageStream))
                        using (var newImage = new System.Drawing.Bitmap((int)sourceCell.Width, (int)sourceCell.Height))
                        {
                            using (var gfx = Graphics.FromImage(newImage))
                            {
                                gfx.Clear(cellFmt.BackColor);
                                gfx.DrawImage(image, new System.Drawing.PointF(0, 0));

                                using (var newImageStream = new MemoryStream(newImage.GetBytes(ImageFormat.Png)))
                                {
                                    targetCell.Format.Fill.SetPicture(PictureContentType.Png, newImageStream);
                                    return;
                                }
                            }
                        }
                    }

                    // The picture is placed at the cell's scaled offset from the range, added to
                    // the table frame's origin, and inset by 1 pt.
                    targetSlide.Content.AddPicture(PictureContentType.Png, imageStream, offset + table.Frame.Layout.Left.To(LengthUnit.Point) + (sourceCell.Left - sourceRange.Left) * scaleX, offset + table.Frame.Layout.Top.To(LengthUnit.Point) + (sourceCell.Top - sourceRange.Top) * scaleY, sourceCell.Height * scaleY - offset * 2, sourceCell.Height * scaleY - offset * 2, LengthUnit.Point);
                }
            }
        }

        /// <summary>
        /// Maps a shape's point position onto the model's cell coordinates. It takes the fraction
        /// of each anchor cell the shape's edge sits at and applies it to the model cell. Example:
        /// anchor cell at 100 pt, 50 pt wide, shape left 125 gives 0.5, so a model cell at 80 with
        /// width 60 gives 110. A zero-size anchor cell uses factor 1, the cell's far edge.
        /// </summary>
        public static RectangleF GetShapeLocation(WebSheet ws, SpreadsheetGear.Shapes.IShape s)
        {
            var topLeftCell = ws.Cells[s.TopLeftCell.Address];
            var bottomRightCell = ws.Cells[s.BottomRightCell.Address];
            var firstCellLeft = ws.Worksheet.WindowInfo.ColumnToPoints(topLeftCell.Column);
            var firstCellWidth = ws.Worksheet.WindowInfo.ColumnToPoints(topLeftCell.Column + 1) - firstCellLeft;
            var firstCellTop = ws.Worksheet.WindowInfo.RowToPoints(topLeftCell.Row);
            var firstCellHeight = ws.Worksheet.WindowInfo.RowToPoints(topLeftCell.Row + 1) - firstCellTop;
            var lastCellLeft = ws.Worksheet.WindowInfo.ColumnToPoints(bottomRightCell.Column);
            var lastCellWidth = ws.Worksheet.WindowInfo.ColumnToPoints(bottomRightCell.Column + 1) - lastCellLeft;
            var lastCellTop = ws.Worksheet.WindowInfo.RowToPoints(bottomRightCell.Row);
            var lastCellHeight = ws.Worksheet.WindowInfo.RowToPoints(bottomRightCell.Row + 1) - lastCellTop;

            double shapeLeftFactor = firstCellWidth == 0 ? 1 : (s.Left - firstCellLeft) / firstCellWidth;
            double shapeTopFactor = firstCellHeight == 0 ? 1 : (s.Top - firstCellTop) / firstCellHeight;
            double shapeRightFactor = lastCellWidth == 0 ? 1 : ((s.Left + s.Width) - lastCellLeft) / lastCellWidth;
            double shapeBottomFactor = lastCellHeight == 0 ? 1 : ((s.Top + s.Height) - lastCellTop) / lastCellHeight;

            double shapeLeft = topLeftCell.Left + (topLeftCell.Width * shapeLeftFactor);
            double shapeRight = bottomRightCell.Left + (bottomRightCell.Width * shapeRightFactor);
            double shapeTop = topLeftCell.Top + (topLeftCell.Height * shapeTopFactor);
            double shapeBottom = bottomRightCell.Top + (bottomRightCell.Height * shapeBottomFactor);
            var width = shapeRight - shapeLeft;
            var height = shapeBottom - shapeTop;

            return new RectangleF((float)shapeLeft, (float)shapeTop, (float)width, (float)height);
        }

        static void FormatCell(int iRow, int iColumn, Range sourceCell, TableCell targetCell, ICellFormat fmt, WebCellInfo cellInfo)
        {
            // A picture fill set earlier by TrySetBackGroundImage is kept. Only other cells get a
            // solid background.
            if (targetCell.Format.Fill.FillType != GemBox.Presentation.FillFormatType.Picture)
            {
                targetCell.Format.Fill.SetSolid(GetColor(fmt.BackColor));
            }

            if (fmt.TextAlignment == TalmeVio.Model.CellFormat.HorizontalAlignments.Center)
            {
                targetCell.Text.Format.Centered = true;
            }
            else if (fmt.TextAlignment == TalmeVio.Model.CellFormat.HorizontalAlignments.Right)
            {
                foreach (var paragraph in targetCell.Text.Paragraphs)
                    paragraph.Format.Alignment = HorizontalAlignment.Right;
            }

            if (sourceCell.IndentLevel > 0)
            {
                // Three units per indent level.
                targetCell.Text.Format.InternalMarginLeft = (Length)((double)(sourceCell.IndentLevel * 3)); // 3 is 1 spacechar
            }

            // Only top and bottom are mapped. Other values leave the table's default vertical
            // alignment.
            switch (fmt.VerticalAlignment)
            {
                case TalmeVio.Model.CellFormat.VerticalAlignments.Top:
                    targetCell.Text.Format.VerticalAlignment = VerticalAlignment.Top;
                    break;
                case TalmeVio.Model.CellFormat.VerticalAlignments.Bottom:
                    targetCell.Text.Format.VerticalAlignment = VerticalAlignment.Bottom;
                    break;
            }

            // Rotation / Text Direction
            if (sourceCell.Orientation != 0)
            {
                // Only -90 and 90 degrees are mapped. Other angles keep horizontal text.
                switch (sourceCell.Orientation)
                {
                    case -90:
                        targetCell.Text.Format.TextDirection = TextDirection.Rotate90;
                        break;
                    case 90:
                        targetCell.Text.Format.TextDirection = TextDirection.Rotate270;
                        break;
                }
            }

            // Merged Cells
            if (cellInfo != null && cellInfo.MergeInfo != null)
            {
                // A grid merge sets only a column span, and only on the cell the merge writes to.
                // HtmlColSpan 2 gives ColumnSpan 3.
                if (cellInfo.MergeInfo.CellToWrite.Row == sourceCell.Row && cellInfo.MergeInfo.CellToWrite.Column == sourceCell.Column && cellInfo.MergeInfo.HtmlColSpan > 0)
                {
                    targetCell.ColumnSpan = cellInfo.MergeInfo.HtmlColSpan + 1;
                }
            }
            else if (sourceCell.IsInMerge)
            {
                // Without grid info, a native merge area sets both spans, using the sizes that
                // GetMergeSize returns.
                WebSheet ws = (WebSheet)sourceCell.Worksheet;
                IRange mergeArea = ws.Worksheet.Cells[sourceCell.Row, sourceCell.Column].MergeArea;
                int colCount = mergeArea.ColumnCount;
                int rowCount = mergeArea.RowCount;
                HtmlTableSerialiser.GetMergeSize(mergeArea, ws, out colCount, out rowCount);

                targetCell.ColumnSpan = colCount;
                targetCell.RowSpan = rowCount;
            }

            // Borders run after the spans are set, because SetBorders reads them to find the right
            // and bottom neighbours.
            SetBorders(targetCell, sourceCell, iRow, iColumn);
        }

        /// <summary>
        /// Chooses one text source: a tiny placeholder for in-cell charts, runs of rich-text
        /// lengths from the grid, character-by-character runs for function cells, or plain text
        /// with the cell's format.
        /// </summary>
        static void SetCellText(Range sourceCell, TableCell targetCell, WebSheet ws, ICellFormat fmt, WebCellInfo cellInfo, double fontScale)
        {
            var ssgCell = ws.Worksheet.Cells[sourceCell.Row, sourceCell.Column];
            var paragraph = targetCell.Text.AddParagraph();

            // Slightly tightens character spacing in every cell paragraph.
            paragraph.Format.Character.Spacing = Length.From(-.38, LengthUnit.Point); // to reduce space between character from fixwidth font will affect if there is no custom font has been used.
            targetCell.Text.Format.WrapText = fmt.WrapText == TalmeVio.Model.CellFormat.DoFormatting.On;
            // An "InCell Chart" value gets a 1 pt space instead of its text.
            if (ssgCell?.Value?.ToString() == "InCell Chart")
            {
                var run = paragraph.AddRun(" ");
                run.Format.Size = 1.0;
            }
            else if (cellInfo != null && cellInfo.FormattedCharacters != null)
            {
                // Each length is one rich-text run taken in order. Lengths 3 and 4 format
                // characters 0 to 2, then 3 to 6.
                int iStart = 0;
                foreach (var len in cellInfo.FormattedCharacters)
                {
                    FormatFromChars(paragraph, ssgCell, iStart, len, fontScale);
                    iStart = iStart + len;
                }
            }
            else if (cellInfo?.FunctionInfo != null)
            {
                // Function cells are formatted one character at a time.
                for (int i = 0; i <= ssgCell.Text.Length; i++)
                {
                    FormatFromChars(paragraph, ssgCell, i, 1, fontScale);
                }
            }
            else
            {
                AddText(sourceCell, fmt, paragraph, fontScale);
            }
        }

        /// <summary>
        /// Left and top borders come from the cell itself. Right and bottom borders come from the
        /// left or top border of the cell offset by the span, so a two-column cell takes its right
        /// border from the cell two columns over.
        /// </summary>
        static void SetBorders(TableCell targetCell, Range sourceCell, int row, int col)
        {
            var rng = sourceCell;
            var rngAddress = sourceCell.AddressForFormula;

            SetBorder(targetCell.Format.LeftBorderLine, rng, TalmeVio.Model.Borders.BorderPositions.Left);
            SetBorder(targetCell.Format.TopBorderLine, rng, TalmeVio.Model.Borders.BorderPositions.Top);

            var mcolumns = targetCell.ColumnSpan;
            var mrows = targetCell.RowSpan;

            SetBorder(targetCell.Format.RightBorderLine, rng.Offset(mcolumns, TalmeVio.Model.Directions.Horizontal), TalmeVio.Model.Borders.BorderPositions.Left);
            SetBorder(targetCell.Format.BottomBorderLine, rng.Offset(mrows, TalmeVio.Model.Directions.Vertical), TalmeVio.Model.Borders.BorderPositions.Top);
        }

        /// <summary>
        /// None or Unset clears the line and returns. Double borders are drawn solid, and a weight
        /// with no mapping gives width 0.
        /// </summary>
        static void SetBorder(LineFormat dest, Range rng, TalmeVio.Model.Borders.BorderPositions pos)
        {
            var border = rng.Borders[pos];
            switch (border.Style)
            {
                case TalmeVio.Model.Borders.BorderStyles.None:
                case TalmeVio.Model.Borders.BorderStyles.Unset:
                    dest.Fill.SetNone();
                    return;
                case TalmeVio.Model.Borders.BorderStyles.Dashed:
                    dest.DashType = LineDashType.Dash;
                    break;
                case TalmeVio.Model.Borders.BorderStyles.Dotted:
                    dest.DashType = LineDashType.Dot;
                    break;
                case TalmeVio.Model.Borders.BorderStyles.Solid:
                case TalmeVio.Model.Borders.BorderStyles.Double:
                    dest.DashType = LineDashType.Solid;
                    break;
            }

            double val = 0;
            switch (border.Weight)
            {
                case TalmeVio.Model.Borders.BorderWeights.Hairline:
                    val = .25;
                    break;
                case TalmeVio.Model.Borders.BorderWeights.Thick:
                    val = 2;
                    break;
                case TalmeVio.Model.Borders.BorderWeights.Thin:
                    val = 1;
                    break;
                case TalmeVio.Model.Borders.BorderWeights.Medium:
                    val = .5;
                    break;
            }
            dest.Width = GemBox.Presentation.Length.From(val, LengthUnit.Point);

            dest.Fill.SetSolid(GetColor(border.Color));
        }

        /// <summary>
        /// Removes \v and \r, then adds one run per \n-separated piece with a line break between
        /// pieces. An empty piece gets a 1 pt space run. Size is scaled only when the format sets
        /// one, and text with no fore colour is black.
        /// </summary>
        static void AddText(Range sourceCell, ICellFormat fmt, TextParagraph paragragh, double fontscale)
        {
            string cellText = sourceCell.Text?.Replace("\v", "")?.Replace("\r", "") ?? "";

            var splits = cellText.Split("\n");
            foreach (var str in splits)
            {
                string text = str;

                GemBox.Presentation.TextRun run;

                if (string.IsNullOrEmpty(text))
                {
                    // This => deals with blank rows / prevents PresentationException being thrown.
                    run = paragragh.AddRun(" ");
                    run.Format.Size = 1d;
                }
                else
                {
                    run = paragragh.AddRun(text);
                    run.Format.Bold = fmt.Bold == TalmeVio.Model.CellFormat.DoFormatting.On;
                    if (!string.IsNullOrEmpty(fmt.FontFamily))
                        run.Format.Font = fmt.FontFamily;
                    if (fmt.FontSize > 0)
                        run.Format.Size = fmt.FontSize * fontscale;
                    run.Format.Italic = fmt.Italic == TalmeVio.Model.CellFormat.DoFormatting.On;
                    run.Format.UnderlineStyle = fmt.Underline == TalmeVio.Model.CellFormat.DoFormatting.On ? GemBox.Presentation.UnderlineStyle.Single : GemBox.Presentation.UnderlineStyle.None;
                }

                if (!fmt.ForeColor.IsEmpty)
                {
                    run.Format.Fill.SetSolid(GetColor(fmt.ForeColor));
                }
                else
                {
                    run.Format.Fill.SetSolid(GemBox.Presentation.Color.FromName(GemBox.Presentation.ColorName.Black));
                }

                if (str != splits.Last())
                {
                    paragragh.AddLineBreak();
                }
            }
        }

        /// <summary>
        /// Non-text cells add nothing, except that an empty cell adds a 1 pt space if the paragraph
        /// is still empty. For text, each font property is applied only when the character range
        /// defines it, and the size is scaled by fontscale.
        /// </summary>
        static void FormatFromChars(TextParagraph paragragh, IRange cell, int start, int len, double fontscale)
        {
            if (cell.ValueType != SpreadsheetGear.ValueType.Text)
            {
                if (cell.ValueType == SpreadsheetGear.ValueType.Empty && paragragh.Elements.Count == 0)
                {
                    var run = paragragh.AddRun(" ");
                    run.Format.Size = 1.0;
                }
                return;
            }

            var chars = cell.GetCharacters(start, len);
            string cellText = chars.Text?.Replace("\v", "")?.Replace("\r", "") ?? "";
            var splits = cellText.Split("\n");
            foreach (var str in splits)
            {
                if (!string.IsNullOrEmpty(str))
                {
                    var run = paragragh.AddRun(str);
                    if (chars.Font.BoldDefined)
                        run.Format.Bold = chars.Font.Bold;
                    if (chars.Font.NameDefined && !string.IsNullOrEmpty(chars.Font.Name))
                        run.Format.Font = chars.Font.Name;
                    if (chars.Font.ColorDefined)
                        run.Format.Fill.SetSolid(GetColor(chars.Font.Color));
                    if (chars.Font.ItalicDefined)
                        run.Format.Italic = chars.Font.Italic;

                    if (chars.Font.UnderlineDefined)
                    {
                        switch (chars.Font.Underline)
                        {
                            case SpreadsheetGear.UnderlineStyle.Double:
                            case SpreadsheetGear.UnderlineStyle.DoubleAccounting:
                                run.Format.UnderlineStyle = GemBox.Presentation.UnderlineStyle.DoubleLine;
                                break;
                            case SpreadsheetGear.UnderlineStyle.None:
                                run.Format.UnderlineStyle = GemBox.Presentation.UnderlineStyle.None;
                                break;
                            case SpreadsheetGear.UnderlineStyle.Single:
                            case SpreadsheetGear.UnderlineStyle.SingleAccounting:
                                run.Format.UnderlineStyle = GemBox.Presentation.UnderlineStyle.Single;
                                break;
                        }
                    }
                    if (chars.Font.SizeDefined)
                        run.Format.Size = chars.Font.Size * fontscale;
                    if (str != splits.Last())
                    {
                        paragragh.AddLineBreak();
                    }
                }
            }
        }

        /// <summary>
        /// Converts through ARGB, and the second overload keeps only red, green and blue.
        /// </summary>
        static GemBox.Presentation.Color GetColor(SpreadsheetGear.Color c)
        {
            return GetColor(System.Drawing.Color.FromArgb(c.ToArgb()));
        }

        static GemBox.Presentation.Color GetColor(System.Drawing.Color c)
        {
            // An empty colour becomes white, which is the default background for cells with no
            // fill colour.
            if (c.IsEmpty) { return GemBox.Presentation.Color.FromName(GemBox.Presentation.ColorName.White); }
            return GemBox.Presentation.Color.FromRgb(c.R, c.G, c.B);
        }

        private static void TidyPresentation(PresentationDocument presentation, int templateOriginalSlideCount)
        {
            for (int i = 0; i < templateOriginalSlideCount; i++)
            {
                presentation.Slides.RemoveAt(0);
            }
        }

        /// <summary>
        /// Renders one set of a multi-sheet run. When slicing to sheets is off, it renders every
        /// slide. Otherwise it keeps slides whose worksheet is in the set, plus end worksheets on
        /// the last set and start worksheets on the first. Because Presentation persists, each
        /// set's slides are appended.
        /// </summary>
        internal void RenderPowerPointMultisheet(DisposableObjectDictionary<MvcWorkbook> openWorkbooks, Guid reportId, PropagateController.MultiSheetSetEventArgs e, bool firstSet)
        {
            var mvcWorkbook = openWorkbooks[reportId];
            if (!mvcWorkbook.Book.PublicationOptions.UseMultiSheetSlicerToSheet)
            {
                RenderPowerPoint(openWorkbooks, reportId);
                return;
            }

            var filteredSlides = new PowerPointSlideCollection();
            var allowed = new List<string>();
            allowed.AddRange(e.Worksheets);

            if (e.IsLastSet)
            {
                allowed.AddRange(mvcWorkbook.Book.PublicationOptions.MultisheetPropagateEndWorksheets.Select(sh => sh.Name));
            }

            if (firstSet)
            {
                allowed.AddRange(mvcWorkbook.Book.PublicationOptions.MultisheetPropagateStartWorksheets.Select(sh => sh.Name));
            }

            foreach (var slide in mvcWorkbook.Book.PublicationOptions.PowerPointSlides)
            {
                if (IsValid(slide) && allowed.Contains(slide.SourceRange.Worksheet.Name))
                    filteredSlides.Add(slide);
            }

            // The filtered collection is passed even when empty, which replaces the configured
            // list and adds no slides for this set.
            RenderPowerPoint(openWorkbooks, reportId, null, null, out _, filteredSlides);
        }
    }
}
