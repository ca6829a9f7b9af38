/*
 * Renders a small multiple chart into a bitmap drawn at five times the chart's size. It paints the
 * background, then either the legacy chart control or a newer small-multiple image, then the axis
 * titles, a separate legend and an optional border. The newer image comes from one of two sources:
 * posting chart JSON to a configured rendering URL and rasterising the returned layout through a
 * presentation slide, or loading generated HTML into an embedded browser and capturing its image.
 * Render pushes the book's point-to-pixel ratio into the chart, narrows the chart's ChartWidth and
 * ChartHeight, and resets the ratio in a finally block. ChartHelper supplies page resources from
 * the site folders and injects culture number formatting for the browser path.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Charting.JSCharting;
using TalmeVio.View;
using TalmeVio.View.Charting;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;


namespace TalmeVio.Web.Mvc.View.SmallMultipleCharts
{
    using Path = System.IO.Path;
    /// <summary>
    /// All state comes from the three constructor arguments; the two legend fields fix the spacing
    /// used when legend entries are laid out.
    /// </summary>
    public class ImageRenderer
    {
        private readonly DataEngine DataEngine;
        private readonly WebBook Book;
        private readonly Model.SmallMultipleChart Chart;

        /// <summary>
        /// Vertical step in pixels between legend rows; each new row moves both the text and its
        /// colour swatch down by 16.
        /// </summary>
        private readonly int LegendItemHeight = 16;
        /// <summary>
        /// Swatch is 16 wide and 10 high, so legend text starts 16 + 5 = 21 pixels right of the
        /// swatch's left edge.
        /// </summary>
        private Size LegendColourSize = new Size(16, 10);

        public ImageRenderer(DataEngine de, WebBook book, Model.SmallMultipleChart chart)
        {
            DataEngine = de;
            Book = book;
            Chart = chart;
        }

        /// <summary>
        /// Returns a new Image that the caller owns. On any exception the partly drawn bitmap is
        /// disposed and the exception rethrown, so a caller never receives a half-rendered image.
        /// </summary>
        public Image Render()
        {
            Image image = null;

            // One centred format serves both the horizontal titles and the rotated vertical
            // titles.
            using (StringFormat centerAligned =
                new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // True whenever a dynamic renderer URL is configured; it suppresses the left and
                // right titles, and DrawNewSmallMultiple then takes the URL path.
                bool useNodeJS = !string.IsNullOrEmpty(AppSettings.DynamicChartRendererURL);

                try
                {

                {
                    // Everything is drawn at five times size under a scale transform, e.g. a
                    // 400x300 chart gives a 2000x1500 bitmap while drawing coordinates stay in
                    // chart units.
                    const int scalefactor = 5;
                    // The ratio is pushed into the chart so its sizes and paddings are computed in
                    // pixels until ResetPointToPixelRatio runs in the finally block.
                    float scale = (float) Book.WindowInfo.PointToPixelRatio;
                    Chart.UpdatePointToPixelRatio(scale);
                    // Read after the ratio update, so the bitmap takes whatever dimensions the
                    // chart reports under that ratio.
                    var imageRect = new Rectangle(0, 0, (int) Chart.Width, (int) Chart.Height);

                    image = new Bitmap(imageRect.Width * scalefactor, imageRect.Height * scalefactor);

                    var nonChartSpaceX = Chart.GetHorizontalNonChartSpace(scale);
                    var nonChartSpaceY = Chart.GetVerticalNonChartSpace(scale);
                    // Space for titles and labels is subtracted from the plot size, clamped to at
                    // least 1, e.g. 300 - 320 gives 1 rather than a negative size.
                    Chart.ChartWidth = Math.Max(1, Chart.ChartWidth - nonChartSpaceX);
                    Chart.ChartHeight = Math.Max(1, Chart.ChartHeight - nonChartSpaceY);

                    // Padding is held in points and rounded to pixels, e.g. a top of 10 points at
                    // ratio 1.333 gives 13; these values feed the Padding for titles and the title
                    // offsets below.
                    int topPanelHeightPx = (int) Math.Round(Chart.ChartPanelPadding.Top * scale);
                    int leftPanelWidthPx = (int) Math.Round(Chart.ChartPanelPadding.Left * scale);
                    int rightPanelWidthPx = (int) Math.Round(Chart.ChartPanelPadding.Right * scale);
                    int bottomPanelHeightPx = (int) Math.Round(Chart.ChartPanelPadding.Bottom * scale);

                    // Used only to generate the title and legend callbacks.
                    SmallMultipleChartRenderer renderer =
                        new SmallMultipleChartRenderer(DataEngine, Book, Chart);

                    bool useNewSmallMultiples = Chart.UseNewSmallMultiples;

                    using (Graphics g = Graphics.FromImage(image))
                    {
                        g.SetToHighQuality(); //Set graphics mode to high quality so we can scale it.
                        // After this, all coordinates are in unscaled chart units and are
                        // magnified five times onto the bitmap.
                        g.ScaleTransform(scalefactor, scalefactor);

                        // The fill uses the already scaled bitmap size under the 5x transform, so
                        // it reaches past the bitmap and covers all of it.
                        if (Chart.Template.BackColor.IsEmpty)
                            g.FillRectangle(Brushes.White, 0, 0, image.Width, image.Height);
                        else using (var brush = new SolidBrush(Chart.Template.BackColor))
                            g.FillRectangle(brush, 0, 0, image.Width, image.Height);

                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        {
                            // The control is cast even when the new mode skips painting it, so a
                            // control of another type throws here, and the outer catch disposes
                            // the image. The client rectangle starts at the left/top padding
                            // converted to pixels by truncation.
                            var chart =
                                (System.Web.UI.DataVisualization.Charting.Chart) Chart.Control;
                            var clientrect = new Rectangle((int)(Chart.ChartPanelPadding.Left * scale), (int)(Chart.ChartPanelPadding.Top * scale),
                                (int)chart.Width.Value, (int)chart.Height.Value);

                            if (!useNewSmallMultiples)
                                chart.Paint(g, clientrect);
                        }

                        // Full chart bounds, reused further down for the legend and the border.
                        Rectangle r = new Rectangle(0, 0, (int) Chart.Width, (int) Chart.Height);

                        // Plot size and pixel padding handed to CreateTitles; the Padding
                        // arguments are passed in top, right, bottom, left order.
                        Size sz = new Size((int) Chart.ChartWidth, (int) Chart.ChartHeight);
                        Padding pad = new Padding(topPanelHeightPx, rightPanelWidthPx, bottomPanelHeightPx, leftPanelWidthPx);

                        //draw new small multiples
                        if (useNewSmallMultiples)
                        {
                            // Keeps origin 0,0 and takes only the size of the plot area left after
                            // the legend's reserved space.
                            Rectangle chartSize = new Rectangle(0,0,(int)Chart.Width, (int)Chart.Height);
                            chartSize = new Rectangle(chartSize.Location,
                                LegendLayout.GetPlotArea(chartSize, Chart.Template.Legend, Chart.IsIntegratedLegendOn, scale)
                                    .Size);

                            //we need to bolt on the padding so the labels, due to scaling etc are inside the plot area after
                            //padding has been added in the drawNewSmallMultiple
                            Rectangle outputRect = new Rectangle(0,0,
                                (int) (Chart.Width - ((Chart.ChartPanelPadding.Left) + (Chart.ChartPanelPadding.Right))*scale), (int)Chart.Height);
                             // Width first loses left plus right padding times the ratio, e.g. 500
                             // - (10 + 10) * 1.5 = 470, then the legend's space is removed as
                             // well.
                             outputRect = LegendLayout.GetPlotArea(outputRect, Chart.Template.Legend, Chart.IsIntegratedLegendOn, scale);
                         
                            // The small-multiple image is stretched into outputRect; chartSize
                            // fixes the browser control's size on the non-URL path.
                            DrawNewSmallMultiple(g, chartSize, outputRect, scalefactor);

                        }

                        // Empty title colours fall back to black.
                        Color pageColor = Chart.PageTitles.Format.ForeColor;
                        Color sectionColor = Chart.SectionTitles.Format.ForeColor;

                        if (pageColor.IsEmpty) pageColor = Color.Black;
                        if (sectionColor.IsEmpty) sectionColor = Color.Black;

                        // Fonts and brushes live only for the CreateTitles call, and the title
                        // lambdas capture them.
                        using (Font pageFont = Chart.PageTitles.Format.GetFont())
                        using (Font sectionFont = Chart.SectionTitles.Format.GetFont())
                        using (Brush pageBrush = new SolidBrush(pageColor))
                        using (Brush sectionBrush = new SolidBrush(sectionColor))
                        {
                           
                            // Top and bottom titles both use the page title font and brush,
                            // centred in their rectangle.
                            Action<Rectangle, string> drawTitle = (rect, text) =>
                            {
                                g.DrawString(text, pageFont, pageBrush, rect, centerAligned);
                            };

                            // Text is drawn horizontally into a temporary bitmap with width and
                            // height swapped, at five times size, then rotated 270 degrees so it
                            // reads bottom to top. E.g. a 20x200 rect gives a 1000x100 bitmap,
                            // which becomes 100x1000 after rotation and is scaled back into
                            // 20x200, moved down by the top padding.
                            Action<Rectangle, string> drawVerticalTitle = (rect, text) =>
                            {
                                using (var img = new Bitmap(rect.Height * scalefactor, rect.Width * scalefactor))
                                {
                                    using (Graphics gg = Graphics.FromImage(img))
                                    {
                                        gg.SetToHighQuality(); //Set graphics mode to high quality so we can scale it.
                                        gg.ScaleTransform(scalefactor, scalefactor);
                                        Rectangle r2 = new Rectangle(0, 0, rect.Height, rect.Width);
                                        gg.DrawString(text, sectionFont, sectionBrush, r2,
                                            centerAligned);
                                    }
                                    img.RotateFlip(RotateFlipType.Rotate270FlipNone);
                                    // The rotation has to happen before drawing so the image's
                                    // orientation matches rect.
                                    g.DrawImage(img, new Rectangle(rect.X, rect.Y + topPanelHeightPx, rect.Width, rect.Height));
                                }
                            };

                            // CreateTitles calls back once per title position with location, size,
                            // index, text and a measure flag. Top and bottom titles are skipped in
                            // new small-multiple mode, and left and right titles are skipped when
                            // a renderer URL is set.
                            renderer.CreateTitles(sz, pad,
                                                  Chart.YAxisTitle, Chart.XAxisTitle, Chart.Y2AxisTitle,

                                //top
                                                  (loc, size, index, text, ismeasure) => {
                                                        if (useNewSmallMultiples) return;
                                                        var rect = new Rectangle(loc, size);
                                                        drawTitle(rect, text);
                                                  }
                                                  ,

                                //bottom
                                                  (loc, size, index, text, ismeasure) =>
                                                  {
                                                        if (useNewSmallMultiples) return;
                                                        // Bottom titles are placed relative to the plot,
                                                        // e.g. loc.Y 0, top 13, plot height 300, bottom 20
                                                        // gives y = 0 + 13 + 300 - 12 - 20 = 281.
                                                        var rect = new Rectangle(loc.X,
                                                                            loc.Y + topPanelHeightPx + sz.Height -12 - bottomPanelHeightPx,
                                                                            size.Width, size.Height);
                                                        drawTitle(rect, text);
                                                  }
                                                  ,

                                //left
                                                  (loc, size, index, text, ismeasure) =>
                                                  {
                                                      // The useNodeJS check also applies when the new mode
                                                      // is off.
                                                      if (useNodeJS)
                                                          return;
                                                      var rect = new Rectangle(loc, size);
                                                      drawVerticalTitle(rect, text);
                                                  }
                                                  ,

                                //right
                                                  (loc, size, index, text, ismeasure) =>
                                                  {
                                                      if (useNodeJS)
                                                          return;
                                                      // Right titles sit past the left padding plus the
                                                      // plot width; the vertical shift by the top padding
                                                      // is added inside drawVerticalTitle.
                                                      var rect = new Rectangle(loc.X + leftPanelWidthPx + sz.Width, loc.Y,
                                                                    size.Width, size.Height);
                                                      drawVerticalTitle(rect, text);
                                                  });
                        }

                        {
                            //Once the chart is drawn onto the image, 
                            //get the size of the rendered legend image according to where it will be placed on the chart 
                                Rectangle chartSize = new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1);
                            
                            // The bounds are one pixel smaller so the border's right and bottom
                            // edges stay inside the chart area. The legend is drawn after titles
                            // and before the border.
                            DrawLegend(renderer, chartSize, g);
                            

                            // A border is drawn only when a colour is set.
                            if (!Chart.Template.BorderColor.IsEmpty)
                            {
                                using (Pen borderPen = new Pen(Chart.Template.BorderColor))
                                    g.DrawRectangle(borderPen, 0, 0,
                                                    chartSize.Width,
                                                    chartSize.Height);
                            }
                        }
                    }
                }
                }
                catch
                {
                    // The image is null if the failure came before the bitmap was created.
                    image?.Dispose();
                    throw;
                }
                finally
                {
                    // Runs on success and failure, so the chart never keeps the book's ratio after
                    // Render.
                    Chart.ResetPointToPixelRatio();
                }
            }
            // The caller must dispose the returned image.
            return image;
        }
        
        /// <summary>
        /// Nothing is drawn when the legend is disabled or integrated into the plot. Entries come
        /// from renderer.CreateLegend through callbacks, and each callback draws a swatch plus text
        /// at the current position and then advances it.
        /// </summary>
        private void DrawLegend(SmallMultipleChartRenderer renderer, Rectangle chartSize, Graphics g)
        {
            if (!Chart.Template.Legend.Enabled || Chart.IsIntegratedLegendOn)
                return;

            Color fontColor = Chart.Template.Legend.Format.ForeColor;
            if (fontColor.IsEmpty) fontColor = Color.Black;

            switch (Chart.Template.Legend.Position)
            {
                case Positions.Top:
                case Positions.Bottom:
                {
                    // Top and bottom legends form one column starting 5 pixels down, with each
                    // swatch one pixel below its text.
                    int textTop = 5;
                    int colourTop = textTop + 1;
                        
                    // A top legend starts at x 27. A bottom legend starts its legend width in
                    // pixels from the right edge, e.g. 599 - (int)(100 * 1.333) = 466.
                    int colourLeft = Chart.Template.Legend.Position == Positions.Top ? 27 : chartSize.Width - (int)(Chart.Template.Legend.Width*Book.WindowInfo.PointToPixelRatio) ;
                    int textLeft = colourLeft + LegendColourSize.Width + 5;

                    using (Font legendFont = Chart.Template.Legend.Format.GetFont())
                    using (Brush legendBrush = new SolidBrush(fontColor))
                    {
                        // The lambda mutates the captured textTop and colourTop, so each call
                        // stacks the next entry 16 pixels lower.
                        Action<string, Color> drawItem = (text, color) =>
                        {
                            using (SolidBrush brush = new SolidBrush(color))
                                g.FillRectangle(brush, colourLeft, colourTop, LegendColourSize.Width,
                                                LegendColourSize.Height);
                            g.DrawString(text, legendFont, legendBrush, textLeft, textTop);

                            textTop += LegendItemHeight;
                            colourTop += LegendItemHeight;
                        };

                        // Series entries and trendline entries share one drawItem, so trendlines
                        // continue the same column.
                        renderer.CreateLegend((axis, index, text, c) =>
                                                  {
                                                      drawItem.Invoke(text, c);
                                                  }
                                              , trendline =>
                                                 {
                                                     drawItem.Invoke(trendline.Caption, trendline.Color);
                                                 }
                        );
                    }

                    break;
                }

                case Positions.Left:
                case Positions.Right:
                {
                    // For Right the rows start at the chart's rounded top padding. For Left they
                    // start the legend height in pixels above the bottom. Entries then run across
                    // and wrap into rows.
                    int textTop = Chart.Template.Legend.Position == Positions.Right ? (int)Math.Round(Chart.TopPaddingPx ) : chartSize.Height - (int)(Chart.Template.Legend.Height*Book.WindowInfo.PointToPixelRatio);
                    int colourTop = textTop + 1;
                    // Swatches start at x 32 and text at 32 + 16 + 5 = 53; both are restored to
                    // these values on each wrap.
                    int origColourLeft = 32;
                    int colourLeft = origColourLeft;
                    int origTextLeft;
                    int textLeft = origTextLeft = colourLeft + LegendColourSize.Width + 5;

                    using (Font legendFont = Chart.Template.Legend.Format.GetFont())
                    using (Brush legendBrush = new SolidBrush(fontColor))
                    {
                        // The widest category or series name, depending on colour-by-category,
                        // becomes a fixed column width so entries line up in a grid.
                        int MaxTextWidth = int.MinValue;

                        foreach (var textString in Chart.Template.ChartArea.AxisY.SeriesTemplate.UseColourByCategory
                                                    ? Chart.CategoryNames.ToArray()
                                                    : Chart.SeriesNames.ToArray())
                        {
                            MaxTextWidth = Math.Max(MaxTextWidth,
                                                    (int) g.MeasureString(textString, legendFont).Width);
                        }
                        int HorizSpace = 5;

                        // After each entry the next swatch moves to textLeft + MaxTextWidth + 5.
                        // E.g. with a width of 60, the next swatch is at 118 and its text at 139,
                        // and the row wraps when 139 + 60 exceeds the chart width.
                        Action<String, Color> drawItem =
                            (text, color) =>
                                {
                                    //draw colour block
                                    using (SolidBrush brush = new SolidBrush(color))
                                        g.FillRectangle(brush, colourLeft, colourTop, LegendColourSize.Width,
                                                        LegendColourSize.Height);
                                    //draw text
                                    g.DrawString(text, legendFont, legendBrush, textLeft, textTop);
                                    //update positions
                                    colourLeft = textLeft + MaxTextWidth + HorizSpace;
                                    textLeft = colourLeft + LegendColourSize.Width + 5;
                                    //Text left is out of bounds
                                    if (textLeft + MaxTextWidth > chartSize.Width)
                                    {
                                        // The wrap moves down one row and returns to the first
                                        // column.
                                        textTop += LegendItemHeight;
                                        colourTop += LegendItemHeight;
                                        colourLeft = origColourLeft;
                                        textLeft = origTextLeft;
                                    }
                                };

                        // Trendline captions flow through the same grid as series entries.
                        renderer.CreateLegend((axis, index, text, c) =>
                                                  {
                                                      drawItem.Invoke(text, c);
                                                  }
                                              ,trendline =>
                         {
                             drawItem.Invoke(trendline.Caption, trendline.Color);
                         }
                        );
                    }
                    break;
            }
            }
        }

        /// <summary>
        /// Sends the JSON as a synchronous POST and returns the response body as a string.
        /// Disposing the writer closes the request stream before GetResponse is called. An error
        /// status surfaces as a WebException, which propagates up to Render's catch.
        /// </summary>
        private string GetSmallMultipleRenderedJson(string smcjson)
        {
            var request = (HttpWebRequest) WebRequest.Create(AppSettings.DynamicChartRendererURL);
            request.ContentType = "application/json";
            request.Method = "POST";

            using (var writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(smcjson);
            }

            var response = (HttpWebResponse) request.GetResponse();
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Builds chart JSON at 96 DPI and sends it to the rendering service, which returns a
        /// layout. Each chart's PNG is painted into one bitmap, and the layout plus bitmap are
        /// inserted into a slide sized to the chart. The slide is exported as a BMP, which is
        /// stretched into outputRect.
        /// </summary>
        private void DrawNewSmallMultipleUsingUrl(Graphics g, Rectangle rect, Rectangle outputRect, int scaleFactor)
        {
            var renderer =
                SmallMultipleChartJsonRenderer.Create(DataEngine, Book, Chart);

            // At 96 DPI the point-to-pixel scale is 96/72 = 1.333, so a 450-point-wide chart gives
            // a 600-pixel bitmap.
            const int dots = 96;
            renderer.DpiX = renderer.DpiY = dots;

            float scale = dots/72f;

            var smcjson = renderer.GetJson();
            var scmjsonR = GetSmallMultipleRenderedJson(smcjson);

            var powerpointRenderer = new SmallMultiplePowerpointRenderer("");

            // The response is deserialised into a layout whose charts carry a data URL and
            // left/top offsets.
            var testobj =
                Newtonsoft.Json.JsonConvert
                    .DeserializeObject<TalmeVio.View.Charting.Json.RenderedObjects.SmallMultipleChart>(scmjsonR);

            //clear the document down
            var doc = new GemBox.Presentation.PresentationDocument();
            // create a slide
            doc.Slides.Clear();
            // The slide takes the chart's size directly through the Length cast.
            doc.SlideSize.Height = (GemBox.Presentation.Length)Chart.Height;
            doc.SlideSize.Width = (GemBox.Presentation.Length)Chart.Width;
            var slide = doc.Slides.AddNew();

            //have to portray the images before we call insert, as we don't have access to the chart image in the dll with the gembox stuff.
            byte[] imageData;
            using (var image = new Bitmap((int)(Chart.Width * scale), (int)(Chart.Height * scale)))
            {
                using (var g2 = Graphics.FromImage(image))
                {
                    // Drawing in points means the pixel offsets from the service are divided by
                    // the scale, e.g. left 120 px becomes 90 pt.
                    g2.PageUnit = GraphicsUnit.Point;

                    foreach (var chart in testobj.charts)
                    {
                        //deal with the image first
                        if (!string.IsNullOrEmpty(chart.dataUrl))
                        {
                            try
                            {
                                // Only the exact PNG data-URL prefix is stripped before base64
                                // decoding. Any decode or image error is written in red at the
                                // top-left and the loop continues with the next chart.
                                using (var byteStream =
                                    new MemoryStream(
                                        System.Convert.FromBase64String(chart.dataUrl.Replace("data:image/png;base64,",
                                            ""))))
                                {
                                    using (var image1 = Image.FromStream(byteStream))
                                    {
                                        //draw the image into
                                        g2.DrawImage(image1,
                                            new PointF((float) chart.left/(float) scale,
                                                (float) chart.top/(float) scale));
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                //draw the exception message onto the image where it fits as chart.image is null
                                g2.DrawString(e.Message, SystemFonts.CaptionFont, Brushes.Red, new PointF(0, 0));
                            }
                        }
                    }
                }

                //now insert the json and image
                powerpointRenderer.InsertSMC(slide.Content, testobj, image, Chart, -Chart.Left, -Chart.Top);
            }

            // The slide is saved as PPTX and loaded back before being exported as a single BMP
            // image.
            using (var ms = new MemoryStream())
            {
                doc.Save(ms, GemBox.Presentation.SaveOptions.Pptx);

                var document = GemBox.Presentation.PresentationDocument.Load(ms, GemBox.Presentation.LoadOptions.Pptx);

                using (var ms2 = new MemoryStream())
                {
                    var imageOptions = GemBox.Presentation.SaveOptions.Image;
                    imageOptions.Format = GemBox.Presentation.ImageSaveFormat.Bmp;
                    document.Save(ms2, imageOptions);
                    imageData = ms2.ToArray(); // output as bitmap
                }
            }


            // The BMP is drawn under Render's 5x transform into the plot rectangle.
            using (var ms = new MemoryStream(imageData))
            {
                using (var smimage = Image.FromStream(ms))
                {
                    g.DrawImage(smimage, outputRect);
                }
            }
        }
        
        /// <summary>
        /// With a renderer URL configured the service path is used; otherwise the chart is rendered
        /// by an embedded Chromium browser engine.
        /// </summary>
        private void DrawNewSmallMultiple(Graphics g, Rectangle rect, Rectangle outputRect, int scaleFactor)
        {
            if (!string.IsNullOrEmpty(AppSettings.DynamicChartRendererURL))
            {
                DrawNewSmallMultipleUsingUrl(g, rect, outputRect,  scaleFactor);
                return;
            }

            // This needs an active HTTP request, because log paths are mapped through
            // HttpContext.Current; the same applies to the directories below.
            if (AppSettings.EnableExtendedPDFLogging)
            {
                DotNetBrowser.LoggerProvider.Instance.LoggingEnabled = true;
                DotNetBrowser.LoggerProvider.Instance.FileLoggingEnabled = true;
                DotNetBrowser.LoggerProvider.Instance.OutputFile =
                    System.Web.HttpContext.Current.Server.MapPath("~/temp/DotNetBrowser.log");
                DotNetBrowser.LoggerProvider.Instance.FileLoggingEnabled = true;
                DotNetBrowser.LoggerProvider.Instance.ChromiumLogFile =
                    System.Web.HttpContext.Current.Server.MapPath("~/temp/chromium.log");
            }

            // Working, crash-dump and source Chromium directories for the browser engine, all
            // under the site root.
            string tempDir = System.Web.HttpContext.Current.Server.MapPath("~/temp/Chromium");
            string crashDumpDir = System.Web.HttpContext.Current.Server.MapPath("~/temp/ChromiumCrashDump");
            string sourceChromiumDir = System.Web.HttpContext.Current.Server.MapPath("~/bin/Chromium");

            using (var browser = DotNetBrowserExtensions.CreateBrowserEngine(tempDir, sourceChromiumDir, crashDumpDir))
            {
                // Signalled when a frame finishes loading, so the capture waits for the page.
                var wait = new ManualResetEvent(false);

                browser.FinishLoadingFrameEvent += (sender, e) => { wait.Set(); };

                // Receives Render's scale factor of 5, which is written into the page script as
                // the global scaleFactor.
                var helper = new ChartHelper(Book, scaleFactor);

                var renderer =
                    SmallMultipleChartJsonRenderer.Create(DataEngine, Book, Chart);

                // DPI comes from the book's window info rather than the fixed 96 used on the
                // service path.
                renderer.DpiX = renderer.DpiY = Book.WindowInfo.Dpi;

                // Produces a JavaScript assignment such as chart = { "guid":"…", "warning":null,
                // "data": {…}}; wrapping the renderer's JSON.
                var json = "chart = { \"guid\":\"" + Chart.Guid.ToString() + "\", \"warning\":null, \"data\": " +
                           renderer.GetJson() + "};";

                // The first control is pinned absolutely at the top-left and sized to the plot
                // area passed in as rect.
                var ctrl = renderer.GetControl(0);

                // Throws InvalidCastException if the control is not an HtmlControl.
                var hctrl = (System.Web.UI.HtmlControls.HtmlControl) ctrl;
                hctrl.Style["position"] = "absolute";
                hctrl.Style["top"] = "0px";
                hctrl.Style["left"] = "0px";
                hctrl.Style["width"] = rect.Width + "px";
                hctrl.Style["height"] = rect.Height + "px";

                var html = helper.GetHtml(ChartProviders.JSCharting, Chart.CustomChartType, "", ctrl, json);
                browser.LoadHTML(html);

                // Waits at most one second, then continues to the capture whether or not loading
                // finished.
                wait.WaitOne(1000);

                // A null or zero-sized capture is skipped, leaving only the background.
                using (var image = browser.GetImage(1))
                {
                    if (image != null && image.Width > 0 && image.Height > 0)
                    {
                        g.DrawImage(image, outputRect);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves page resources from the site's own folders and emits culture settings for the chart
    /// script.
    /// </summary>
    class ChartHelper : JSChartHelper
    {
        readonly WebBook _book;
        readonly int _scaleFactor;
        
        public ChartHelper(WebBook book, int scaleFactor)
        {
            _book = book;
            _scaleFactor = scaleFactor;
        }

        /// <summary>
        /// Resource names are normalised first. Prefix checks ignore case, a BusinessCharts path
        /// becomes Charting/ plus the bare file name, and excelnewsmallmultiple.js is swapped for
        /// the printing script. The folders are then searched in order.
        /// </summary>
        protected override string GetResourceString(string file)
        {
            if (file.ToLower().StartsWith("newsmallmultiples/"))
                file = file.Substring("newsmallmultiples/".Length);

            if (file.ToLower().StartsWith("businesscharts/"))
            {
                file = "Charting/" + Path.GetFileName(file);
            }

            if (file.ToLower() == "excelnewsmallmultiple.js") file = "ChartJS/PrintingNewSmallMultiple.js";

            // Order matters: the first folder holding the file wins, starting at the site root.
            string[] paths = new[]{ "", "html", "js", "js/JQuery", "js/SmallMultiples", "css", "css/redmond" };

            foreach (var path in paths)
            {
                var pathFile = System.Web.HttpContext.Current.Server.MapPath("~/" + path + "/" + file);
                if (File.Exists(pathFile))
                    return File.ReadAllText(pathFile);
            }

            // A missing file yields an empty string rather than an error.
            return "";
        }

        /// <summary>
        /// Binary resources are never supplied; callers always receive an empty array.
        /// </summary>
        protected override byte[] GetResourceData(string file)
        {
            return new byte[0];
        }

        /// <summary>
        /// No extra script is written beyond the base helper's output.
        /// </summary>
        protected override void WriteAdditionalScript(StringBuilder supportHtml)
        {
        }

        /// <summary>
        /// Emits globals from the book's culture; an en-GB culture, for example, gives
        /// CurrencySymbol "£", ThousandSeparator "," and DecimalPoint ".".
        /// </summary>
        public override void RegisterScriptLocalisables(StringBuilder sb)
        {
            var culture = _book.CurrentCulture;

            sb.AppendLine("<script type=\"text/javascript\">\n" +
                          "scaleFactor = " + _scaleFactor.ToString() + "\n" +
                          "CurrencySymbol = \"" + culture.NumberFormat.CurrencySymbol + "\"\n" +
                          "IsoCurrencySymbol = \"" + NumberFormatConvertor.GetISOCurrencySymbol(culture) + "\"\n" +
                          "ThousandSeparator = \"" + culture.NumberFormat.NumberGroupSeparator + "\"\n" +
                          "DecimalPoint = \"" + culture.NumberFormat.NumberDecimalSeparator + "\"\n" +
                          "</script>");
        }
    }
}
