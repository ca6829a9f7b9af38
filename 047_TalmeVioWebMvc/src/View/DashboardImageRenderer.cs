/*
 * Renders a worksheet's dashboard into one PNG image. GetImage picks a dashboard target, lays each
 * item out on a grid measured in points, and sends the item to a Draw method chosen by the type of
 * the object it contains. Most Draw methods wrap their work in a TempSizer, which resizes the
 * floating object to its grid slot, redraws it through the shared FloatingObjectRenderer, and
 * restores the old size on dispose. Each item renderer produces an image that DrawItem paints
 * inside the item's border. Labels are laid out as RTF or HTML documents in GemBox.Document; for
 * auto-sized text, HtmlFormatting measures the HTML first to find a scale factor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml;


using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View.DimensionSlicers;
using TalmeVio.Xml.Serialization;
using SpreadsheetGear.Shapes;
using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using Treemap = TalmeVio.Model.Treemap;

//VEACODE ANNOTATION for email attachment
//This method is used to render dashboard and return as an image.
//When we generate the dashboard on remote server and send the generated dashboard as an email
//attachment, this method gets called.
namespace TalmeVio.Web.Mvc.View
{
    
    /// <summary>
    /// Holds the inputs one dashboard render needs. The points-to-pixels factor is fixed at
    /// construction, so one instance serves a single DPI.
    /// </summary>
    public class DashboardImageRenderer
    {
        DataEngine _de;
        WebBook _book;
        Worksheet _sheet;
        /// <summary>
        /// Output resolution in dots per inch; it sets _ptToPx and is passed to the renderers that
        /// take a DPI.
        /// </summary>
        int _dpi;
        System.Globalization.CultureInfo _culture;
        /// <summary>
        /// Shapes handed to the viewport and paged viewport renderers.
        /// </summary>
        List<IShape> _shapes;
        float _ptToPx;

        bool _forprinting;

        /// <summary>
        /// Map path and key are passed unchanged to MapImageRenderer.
        /// </summary>
        string _mappath;
        string _mapkey;

        /// <summary>
        /// One renderer shared by every TempSizer, so resize and restore redraws go through the
        /// same instance.
        /// </summary>
        FloatingObjectRenderer _floatRenderer;

        public DashboardImageRenderer(DataEngine de, WebBook book, Worksheet sheet, List<IShape> shapes,
            System.Globalization.CultureInfo culture, int dpi, string mappath, string mapkey, bool forPrinting)
        {
            _de = de;
            _book = book;
            _sheet = sheet;
            _shapes = shapes;
            _culture = culture;
            _mapkey = mapkey;
            _mappath = mappath;
            _dpi = dpi;
            // Converts points (1/72 inch) to pixels at the given DPI; at 144 dpi each point
            // becomes 2 pixels.
            _ptToPx = dpi / 72F;
            _forprinting = forPrinting;
            _floatRenderer = new FloatingObjectRenderer(de, book);
        }

        /// <summary>
        /// w and h are the page size in points, and the bitmap is sized in pixels through _ptToPx.
        /// At 96 dpi a 600 by 400 point page gives an 800 by 533 pixel image, with the int cast
        /// truncating.
        /// </summary>
        public byte[] GetImage(double w, double h)
        {
            //Size of all rows and columns is calculated. Each dashboard item is drawn in correct place within this.
            using (var img = new Bitmap((int)(w * _ptToPx), (int)(h * _ptToPx)))
            {
                using (var g = Graphics.FromImage(img))
                {
                    // Fills the whole canvas with white first, since items only paint their own
                    // rectangles and gaps stay as background.
                    g.Clear(Color.White);
                    // Uses the first target flagged for printing; when there is none, GetTarget
                    // builds or looks up a fallback target.
                    DashboardTarget t = _sheet.Dashboard.Targets.FirstOrDefault(i => i.IsForPrinting);
                    if (t == null) t = _sheet.Dashboard.GetTarget(11.69, false); 

                    foreach (var di in _sheet.Dashboard.Items)
                    {
                        // Each item keeps a separate layout for each target, looked up by the
                        // chosen target's ID.
                        DashboardItemConfig cfg = di.GetConfig(t.TargetID);
                        // Grid positions become point offsets. The right and bottom edges are the
                        // offsets of the slot after the span, so width and height come out as
                        // differences.
                        double x = GetLocation(cfg.Column, t.FixedColumns, t.Columns, w);
                        double y = GetLocation(cfg.Row, t.FixedRows, t.Rows, h);
                        double iw = GetLocation(cfg.Column + cfg.ColumnSpan, t.FixedColumns, t.Columns, w) - x;
                        double ih = GetLocation(cfg.Row + cfg.RowSpan, t.FixedRows, t.Rows, h) - y;

                        // The title band is cut from the top of the slot: content starts lower and
                        // is shorter by TitleHeight. The title itself is drawn later at y minus
                        // TitleHeight.
                        if (cfg.ShowTitle)
                        {
                            y += di.Title.TitleHeight;
                            ih -= di.Title.TitleHeight;
                        }

                        // The footer only shortens the content. It is drawn below it at y plus ih.
                        if (cfg.ShowFooter)
                        {
                            ih -= di.Footer.TitleHeight;
                        }

                        // Items that are hidden or have no room left after title and footer are
                        // skipped whole, titles and footers included.
                        if ((!cfg.Hidden) && (iw > 0) && (ih > 0))
                        {
                            // The first type that matches wins; a contained object of any other
                            // type draws nothing, though its title and footer still draw.
                            if (di.ContainedObject is SmallMultipleChart) DrawSMC(g, di.ContainedObject as SmallMultipleChart, x, y, iw, ih, cfg);
                            else if (di.ContainedObject is WebViewport) DrawVP(g, di.ContainedObject as WebViewport, x, y, iw, ih, cfg);
                            else if (di.ContainedObject is WebPagedViewport) DrawPVP(g, di.ContainedObject as WebPagedViewport, x, y, iw, ih, cfg);
                            else if (di.ContainedObject is TalmeVio.Model.Map) DrawMap(g, di.ContainedObject as TalmeVio.Model.Map, x, y, iw, ih, cfg, TalmeVio.Web.Core.AppSettings.UseDefaultCredentialsForProxy);
                            else if (di.ContainedObject is TalmeVio.Model.DimensionSlicer) DrawSlicer(g, di.ContainedObject as TalmeVio.Model.DimensionSlicer, x, y, iw, ih, cfg);
                            else if (di.ContainedObject is TalmeVio.Model.DimensionSlicerList) DrawSlicerList(g, di.ContainedObject as TalmeVio.Model.DimensionSlicerList, x, y, iw, ih, cfg);
                            else if (di.ContainedObject is TalmeVio.Model.Treemap) DrawTreemap(g, di.ContainedObject as TalmeVio.Model.Treemap, x, y, iw, ih, cfg);
                            else if (di.ContainedObject is DashboardLabel) DrawLabel(g, di.ContainedObject as DashboardLabel, x, y, iw, ih, cfg);
                            else if (di.ContainedObject is TalmeVio.Model.Repeater) DrawRepeater(g, di.ContainedObject as TalmeVio.Model.Repeater, x, y, iw, ih, cfg);
                            

                            // Titles and footers draw after the content, so they paint over
                            // anything the content image spills into their bands.
                            if (cfg.ShowTitle)
                                DrawTitle(g, di.Title, x, y - di.Title.TitleHeight, iw, cfg);

                            if (cfg.ShowFooter)
                                DrawTitle(g, di.Footer, x, y + ih, iw, cfg);

                        }
                    }
                }

                // The Graphics is disposed before saving, so every drawing call has finished when
                // the bitmap is encoded as PNG.
                using (var stream = new MemoryStream())
                {
                    img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }


        /// <summary>
        /// Draws a title or footer band as a label. The band is one border thickness taller than
        /// TitleHeight, so the label's border inset leaves TitleHeight for the text.
        /// </summary>
        private void DrawTitle(Graphics g, DashboardTitle title, double x, double y, double iw, DashboardItemConfig cfg)
        {
            // A null config means no border, so the thickness is 0.
            double t = cfg == null ? 0 : cfg.BorderThickness;
            DrawLabel(g, title.Label, x, y, iw, title.TitleHeight + t, cfg);
            
            // When the title has no border of its own but the item does, a line in the border
            // colour separates the title from the content below.
            if ((!title.ShowBorder) && cfg != null && cfg.BorderThickness > 0)
            {
                using (var p = new Pen(cfg.BorderColour, (float)t * _ptToPx))
                {
                    // Centres the line in the strip below the title. With y 10, TitleHeight 20 and
                    // thickness 2, it runs at 31, from x+2 to x+iw-2.
                    double y1 = y + title.TitleHeight + (t / 2D);
                    g.DrawLine(p, (float)(x + t) * _ptToPx, (float)y1 * _ptToPx,
                        (float)(x + iw - t) * _ptToPx, (float)y1 * _ptToPx);
                }
            }
        }

        /// <summary>
        /// Renders the repeater at its slot size with the repeater image renderer, then places the
        /// result through DrawItem.
        /// </summary>
        private void DrawRepeater(Graphics g, Repeater repeater, double x, double y, double iw, double ih, DashboardItemConfig cfg)
        {
            // The repeater keeps its temporary size until the rendered image has been drawn; after
            // that its old size is restored.
            using (new TempSizer(repeater, iw, ih, _floatRenderer))
            {
                var rend = new TalmeVio.Web.Mvc.View.Repeaters.ImageRenderer(_de, _book, (WebRepeater)repeater);
                using (var img = rend.Render())
                {
                    DrawItem(g, img, cfg, x, y, iw, ih);
                }
            }
        }

        /// <summary>
        /// Given a tab index and a tab count, work out the location of that tab on an axis of a given size
        /// </summary>
        /// <param name="index">Index of this tab</param>
        /// <param name="fixedItems">Fixed sizes of tabs </param>
        /// <param name="totalitems">how many tabs in a column or row</param>
        /// <param name="totalsize">total size of the axis</param>
        /// <returns>x/y</returns>
        private double GetLocation(int index, SerialisableDictionary<int, int> fixedItems, int totalitems, double totalsize)
        {
            // Each flexible slot gets an equal share of the space left after fixed slots. With
            // totalsize 100, four slots and slot 1 fixed at 20, ts is 80/3, about 26.67, and index
            // 2 lands at 26.67 + 20 = 46.67.
            double x = 0;
            // Fixed sizes whose key lies outside the grid are left out of both the space sum and
            // the count of fixed slots.
            double ts = (totalsize - fixedItems.Sum(i => i.Key < totalitems ? i.Value : 0)) / (totalitems - fixedItems.Count(i => i.Key < totalitems));
            // Adds up every slot before index, using the fixed size where one is set and the
            // shared size otherwise. Index 0 gives 0, and index equal to totalitems gives the far
            // edge.
            for (int i = 0; i < index; i++)
            {
                if (fixedItems.ContainsKey(i))
                    x += fixedItems[i];
                else
                    x += ts;
            }
            return x;
        }
        /// <summary>
        /// Converts unicode charactres that aren't supported by .net frame work RTF code.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string GetRtfUnicodeEscapedString(string s)
        {
            // Null and empty input come back as they are.
            if (string.IsNullOrEmpty(s))
                return s;
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (c <= 0x7f)
                    sb.Append(c);
                else
                    sb.Append("\\u" + Convert.ToUInt32(c) + "?");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Create a formatted text box
        /// </summary>
        private void DrawLabel(Graphics g, DashboardLabel dashboardLabel, double x, double y, double iw, double ih, DashboardItemConfig cfg)
        {
            // Passes this instance's book, scale and DPI to the static overload, which takes them
            // as arguments.
            DrawLabel(_book, _ptToPx, _dpi, g, dashboardLabel, x, y, iw, ih, cfg);
        }

        /// <summary>
        /// Create a formatted text box
        /// </summary>
        public static void DrawLabel(TalmeVio.Model.Workbook book, float ptToPx, int dpi, Graphics g, DashboardLabel dashboardLabel, double x, double y, double iw, double ih, DashboardItemConfig cfg)
        {
            // The zero token runs the label rendering as the process's own Windows identity until
            // the returned context is disposed at the end of the block.
            using (WindowsIdentity.Impersonate(IntPtr.Zero))
            {
                // Placeholders in both the RTF and the HTML are resolved against the workbook
                // before use. Only the RTF is escaped, because it is loaded as bytes by the RTF
                // reader.
                var tr = new TextResolver(book.CurrentCulture, DataSourceTypes.TableQuery);

                string richtext = GetRtfUnicodeEscapedString(tr.ResolveExcelPlaceholders(book, dashboardLabel.RichText, "RTF"));
                string html = tr.ResolveExcelPlaceholders(book, dashboardLabel.Html, "HTML");

                GemBox.Document.DocumentModel doc;

                // RTF text becomes the document. When there is none, an empty document with one
                // section is made, so the page setup code below still finds a section.
                if (!string.IsNullOrWhiteSpace(richtext))
                {
                    using (var doctextms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(richtext)))
                    {
                        doc = GemBox.Document.DocumentModel.Load(doctextms, GemBox.Document.LoadOptions.RtfDefault);
                    }
                }
                else
                {
                    // The new document gets one empty section so later steps work on the same
                    // shape of document.
                    doc = new GemBox.Document.DocumentModel();
                    doc.Sections.Add(new GemBox.Document.Section(doc));
                }

                //The print quality of the image need to be matched with the DPI
                var options = new GemBox.Document.ImageSaveOptions(GemBox.Document.ImageSaveFormat.Png);

                //The following code sets page to have one page, which is same size as item rectangle.
                GemBox.Document.Section s = doc.Sections.FirstOrDefault();

                // The page is the item rectangle minus the border on both sides, and at least 1
                // point in each direction. With no config the full rectangle is used.
                s.PageSetup.PageWidth = (cfg == null ? iw : Math.Max(1, iw - cfg.BorderThickness * 2));
                s.PageSetup.PageHeight = (cfg == null ? ih : Math.Max(1, ih - cfg.BorderThickness * 2));
                s.PageSetup.PageMargins.Top = 0;
                s.PageSetup.PageMargins.Bottom = 0;
                s.PageSetup.PageMargins.Left = 0;
                s.PageSetup.PageMargins.Right = 0;
                //This line specifies the background colour for PAGE not the text box or whatever is created within the page.
                if (dashboardLabel.Backcolour.A > 0)
                {
                    s.PageSetup.PageColor = new GemBox.Document.Color(dashboardLabel.Backcolour.ToArgb());
                }

                // Stays 1 unless auto-sizing finds a better fit; it later multiplies the metafile
                // scale.
                float scaleFactor = 1F;

                // HtmlFormatting draws the HTML once at scale 1 onto a scratch bitmap the size of
                // the item, and LastPosition then tells how far the text reached.
                if (dashboardLabel.AutoSizeText)
                {
                    using (var bitmap = new Bitmap((int)(iw * ptToPx), (int)(ih * ptToPx)))
                    {
                        // Escapes the entity so that XmlReader reads it as text; an undeclared
                        // &nbsp; entity would otherwise stop the parse.
                        html = html.Replace("&nbsp;", "&amp;nbsp;");
                        using (var h = new HtmlFormatting(bitmap, html, ptToPx, (float)scaleFactor))
                        {
                            // Ratio of space available to space used along each axis. A zero
                            // extent is replaced by the bitmap size, giving a ratio of 1. When no
                            // text was drawn, the initial LastPosition of (1,1) gives a large
                            // ratio.
                            float xRatio = (float)bitmap.Width / ((float)h.LastPosition.X == 0 ? bitmap.Width : (float)h.LastPosition.X);
                            float yRatio = (float)bitmap.Height / ((float)h.LastPosition.Y == 0 ? bitmap.Height : (float)h.LastPosition.Y);
                            // The smaller axis ratio wins, so text fits both ways, and the growth
                            // is capped at 5 times. A 400 by 200 pixel bitmap with text ending at
                            // (200, 50) gives ratios 2 and 4, so the scale is 2.
                            scaleFactor = Math.Min(5, Math.Min(xRatio, yRatio));
                        }
                    }

                    //This stretches the image to fit resize the page so it can increased size without being clipped.
                    s.PageSetup.PageWidth = s.PageSetup.PageWidth * (1F / scaleFactor + 0.15D);
                    // The page shrinks to 1/scale plus 15% of its size. With scale 2 a 300 point
                    // page becomes 195 points, and the 2x metafile scale later draws it at about
                    // 1.3 times the slot, which DrawItem then fits to the slot.
                    s.PageSetup.PageHeight = s.PageSetup.PageHeight * (1F / scaleFactor + 0.15D);
                }

                // Automatic and Top keep the plain flow layout. Bottom maps to a bottom-aligned
                // cell, and any other value maps to a centred one.
                if (dashboardLabel.VerticalAlignment != CellFormat.VerticalAlignments.Automatic && dashboardLabel.VerticalAlignment != CellFormat.VerticalAlignments.Top)
                {
                    //If the vertical alignment is middle or bottom then the text box that is created does not allow for this option.
                    //This code puts the text box in a table and aligns the table as selected.

                    var textbox = s.Clone(true);
                    // The section is cloned before its blocks are cleared, so its content can be
                    // copied into the table cell afterwards.
                    s.Blocks.Clear();

                    // A borderless table with a fixed width fills the page exactly, so the cell's
                    // vertical alignment sets where the text sits on the page.
                    var table = new GemBox.Document.Tables.Table(doc);
                    table.TableFormat.AutomaticallyResizeToFitContents = false;
                    table.TableFormat.Borders.SetBorders(GemBox.Document.MultipleBorderTypes.All, GemBox.Document.BorderStyle.None, GemBox.Document.Color.Empty, 0);
                    table.TableFormat.PreferredWidth = new GemBox.Document.Tables.TableWidth(s.PageSetup.PageWidth, GemBox.Document.Tables.TableWidthUnit.Point);
                    table.TableFormat.Alignment = GemBox.Document.HorizontalAlignment.Center;

                    table.Columns.Add(new GemBox.Document.Tables.TableColumn(s.PageSetup.PageWidth));

                    var row1 = new GemBox.Document.Tables.TableRow(doc);
                    // The Exactly height rule keeps the row at full page height, so there is room
                    // for the text to move to the bottom or the middle.
                    row1.RowFormat.Height = new GemBox.Document.Tables.TableRowHeight(s.PageSetup.PageHeight, GemBox.Document.Tables.TableRowHeightRule.Exactly);
                    table.Rows.Add(row1);

                    var cell1 = new GemBox.Document.Tables.TableCell(doc);
                    // Clones the blocks so each one belongs to the new cell rather than to the
                    // cloned section.
                    foreach (var b in textbox.Blocks)
                    {
                        cell1.Blocks.Add(b.Clone(true));
                    }
                    cell1.CellFormat.VerticalAlignment = dashboardLabel.VerticalAlignment == CellFormat.VerticalAlignments.Bottom ? GemBox.Document.VerticalAlignment.Bottom : GemBox.Document.VerticalAlignment.Center;

                    row1.Cells.Add(cell1);

                    s.Blocks.Add(table); 
                }

                // GemBox treats 96 as its base resolution, so output matches the requested DPI and
                // is then enlarged by the auto-size factor. At 192 dpi with scale 2 the factor is
                // 4.
                options.MetafileScaleFactor = dpi / 96F * scaleFactor;

                // The document is saved as a PNG into memory and loaded back as an Image. DrawItem
                // then stretches it into the item rectangle.
                using (var docMS = new MemoryStream())
                {
                    doc.Save(docMS, options);
                    using (var img = Image.FromStream(docMS))
                    {
                        DrawItem(g, img, cfg, x, y, iw, ih, ptToPx);
                    }
                }
            }
        }

        /// <summary>
        /// Treemaps whose renderer reports nothing rendered leave the slot empty, apart from any
        /// border.
        /// </summary>
        private void DrawTreemap(Graphics g, Treemap treemap, double x, double y, double iw, double ih, DashboardItemConfig cfg)
        {
            using (new TempSizer(treemap, iw, ih, _floatRenderer))
            {
                var tmcrend = new TreemapImageWebRenderer(_book, treemap, _forprinting, true);
                // No image is requested when the renderer reports the treemap was not rendered.
                if (tmcrend.TreemapRendered)
                {
                    using (var img = tmcrend.Render())
                    {
                        DrawItem(g, img, cfg, x, y, iw, ih);
                    }
                }
            }
        }

        /// <summary>
        /// The model object is cast to the MVC list type that the image renderer takes; the slicer
        /// list is then rendered at the configured DPI.
        /// </summary>
        private void DrawSlicerList(Graphics g, TalmeVio.Model.DimensionSlicerList slicerList, double x, double y, double iw, double ih, DashboardItemConfig cfg)
        {
            using (new TempSizer(slicerList, iw, ih, _floatRenderer))
            {
                var c = new TalmeVio.Web.Mvc.View.DimensionSlicers.DimensionSlicerListImageRenderer(_book, (TalmeVio.Web.Mvc.Model.DimensionSlicerList)slicerList);
                using (var img = c.Render(_dpi))
                {
                    DrawItem(g, img, cfg, x, y, iw, ih);
                }
            }
        }

        /// <summary>
        /// Same flow as the slicer list, using the ImageRenderer for a single dimension slicer.
        /// </summary>
        private void DrawSlicer(Graphics g, TalmeVio.Model.DimensionSlicer dimensionSlicer, double x, double y, double iw, double ih, DashboardItemConfig cfg)
        {
            using (new TempSizer(dimensionSlicer, iw, ih, _floatRenderer))
            {
                var c = new ImageRenderer(_book, (TalmeVio.Web.Mvc.Model.DimensionSlicer)dimensionSlicer);
                using (var img = c.Render(_dpi))
                {
                    DrawItem(g, img, cfg, x, y, iw, ih);
                }
            }
        }

        /// <summary>
        /// Builds the map image at the dashboard's culture and DPI. The proxy-credentials setting
        /// comes from GetImage.
        /// </summary>
        private void DrawMap(Graphics g, TalmeVio.Model.Map map, double x, double y, double iw, double ih, DashboardItemConfig cfg, bool useDefaultCredentialsForProxy)
        {
            using (new TempSizer(map, iw, ih, _floatRenderer))
            {
                var mi = new TalmeVio.View.MapImageRenderer(map, _culture, _dpi, _mappath, _mapkey, useDefaultCredentialsForProxy);
                using (var img = mi.GetImage())
                {
                    DrawItem(g, img, cfg, x, y, iw, ih);
                }
            }
        }

        /// <summary>
        /// Resizes a floating object for the length of a using block. The constructor stores the
        /// old size, applies the new one and redraws; Dispose puts the old size back and redraws
        /// again.
        /// </summary>
        class TempSizer : IDisposable
        {
            IFloatingObject _obj;
            float oldWidth, oldHeight;
            FloatingObjectRenderer _floatRenderer;

            public TempSizer(IFloatingObject obj, double newWidth, double newHeight, FloatingObjectRenderer floatRenderer)
            {
                // The old size is saved before any change, so Dispose restores the exact earlier
                // values.
                oldHeight = obj.Height;
                oldWidth = obj.Width;
                obj.Height = (float)newHeight;
                obj.Width = (float)newWidth;
                _obj = obj;
                _floatRenderer = floatRenderer;
                // The redraw after resizing lets the renderer created inside the using block see
                // the object at its new size.
                _floatRenderer.Redraw(_obj);
            }

            /// <summary>
            /// Restores and redraws even if rendering inside the using block threw, because using
            /// calls Dispose on the way out.
            /// </summary>
            public void Dispose()
            {
                _obj.Height = oldHeight;
                _obj.Width = oldWidth;
                _floatRenderer.Redraw(_obj);
            }
        }

        /// <summary>
        /// Instance shortcut that uses this renderer's _ptToPx and never clips.
        /// </summary>
        void DrawItem(Graphics g, Image img, DashboardItemConfig i, double x, double y, double iw, double ih)
        {
            DrawItem(g, img, i, x, y, iw, ih, _ptToPx);
        }

        /// <summary>
        /// Converts the point rectangle to pixels, draws the border when a config with a visible
        /// colour is given, and fits the image inside the border. A null config means no border and
        /// no inset.
        /// </summary>
        static void DrawItem(Graphics g, Image img, DashboardItemConfig i, double x, double y, double iw, double ih, float ptToPx, bool clip = false)
        {
            // Border thickness in pixels, used to inset the image on every side.
            float t = i == null ? 0 : (float)(i.BorderThickness * ptToPx);
            var pgR = new RectangleF((float)(x * ptToPx), (float)(y * ptToPx), (float)(iw * ptToPx), (float)(ih * ptToPx));
            if (i != null)
            {
                // An empty or transparent border colour draws no border, but the image is still
                // inset by the thickness.
                if (!i.BorderColour.IsEmpty && i.BorderColour != Color.Transparent)
                {
                    using (var p = new Pen(i.BorderColour, (float)i.BorderThickness * ptToPx))
                    {
                        // Inset alignment keeps the whole stroke inside the rectangle. One pixel
                        // is taken off the width and height so the right and bottom edges land on
                        // the last pixel row and column of the item.
                        p.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset;
                        g.DrawRectangle(p, pgR.X, pgR.Y, pgR.Width - 1, pgR.Height - 1);
                    }
                }
            }

            // In clip mode the image keeps its own pixel size and is cut to the inner rectangle.
            // Otherwise it is stretched to fill that rectangle.
            if (clip)
                g.DrawImageUnscaledAndClipped(img, new Rectangle((int)(pgR.X + t), (int)(pgR.Y + t), (int)(pgR.Width - t * 2), (int)(pgR.Height - t * 2)));
            else
            {
                g.DrawImage(img, pgR.X + t, pgR.Y + t, pgR.Width - t * 2, pgR.Height - t * 2);
            }
        }

        /// <summary>
        /// Viewports are drawn in clip mode, so the bitmap is placed at its own size in the
        /// top-left of the slot rather than stretched.
        /// </summary>
        private void DrawVP(Graphics g, WebViewport vp, double x, double y, double iw, double ih, DashboardItemConfig i)
        {
            using (new TempSizer(vp, iw, ih, _floatRenderer))
            {
                // The zoom factor and OriginalSize are set before GetBitmap, which reads them. The
                // list passed in starts empty.
                var v = new ViewportImageRenderer(_de, _book) { ZoomFactor = 4 };
                var wvpc = new List<WebViewport>();
                v.OriginalSize = true;
                using (var img = v.GetBitmap(false, vp, wvpc, _shapes))
                {
                    // A null bitmap draws nothing, not even the border.
                    if (img != null)
                        DrawItem(g, img, i, x, y, iw, ih, _ptToPx, true);
                    return;
                }
            }
        }

        /// <summary>
        /// Resizes the paged viewport and, when one is active, its active viewport, then renders
        /// the whole paged viewport.
        /// </summary>
        private void DrawPVP(Graphics g, WebPagedViewport pvp, double x, double y, double iw, double ih, DashboardItemConfig i)
        {
            // The active viewport is sized to the slot minus its own Left and Top offsets, so it
            // ends at the slot's right and bottom edges. A using statement with a null resource
            // disposes nothing, so with no active viewport only the outer resize applies.
            var av = pvp.ActiveViewport;
            using (new TempSizer(pvp, iw, ih, _floatRenderer))
            using (av == null ? null : new TempSizer(pvp.ActiveViewport, iw - av.Left, ih - av.Top, _floatRenderer))
            {
                // The paged viewport renderer uses the same shared shapes list as the single
                // viewport path.
                var prend = new PagedViewportImageRenderer(_de, _book, _shapes);

                using (var img = prend.GetImage(pvp))
                {
                    DrawItem(g, img, i, x, y, iw, ih);
                }
            }
        }
        /// <summary>
        /// The chart is drawn only when the workbook reports that it does not need rendering;
        /// otherwise the slot stays empty apart from its title and footer.
        /// </summary>
        private void DrawSMC(Graphics g, SmallMultipleChart smc, double x, double y, double iw, double ih, DashboardItemConfig i)
        {
            //VEACODE ANNOTATION -Verified as per requirement.
            if (!_book.SmallMultipleChartRequiresRendering(smc))
            {
                // As with the other items, the chart is sized to its slot only while its image is
                // produced.
                using (new TempSizer(smc, iw, ih, _floatRenderer))
                {
                    var smcrend = new TalmeVio.Web.Mvc.View.SmallMultipleCharts.ImageRenderer(_de, _book, smc);
                    using (var img = smcrend.Render())
                    {
                        DrawItem(g, img, i, x, y, iw, ih);
                    }
                }
            }
        }

        /// <summary>
        /// Memory image of drawed marked up text according to a subset of html 
        /// </summary>
        private class HtmlFormatting : SerialisableObject, IDisposable
        {
            /// <summary>
            /// The bitmap belongs to the caller. This class draws on it and measures against its
            /// width.
            /// </summary>
            private System.Drawing.Bitmap _img;
            private float _pointToPixels;
            private float _scaleFactor;

            /// <summary>
            /// Bottom-right corner of the last text run drawn, in unscaled bitmap pixels. It starts
            /// at (1,1) so an empty text never gives a zero extent.
            /// </summary>
            public System.Drawing.PointF LastPosition { get; private set; }

            /// <summary>
            /// Parsing and drawing happen inside the constructor, so LastPosition is ready once
            /// construction returns. The HTML has to be well-formed XML.
            /// </summary>
            public HtmlFormatting(System.Drawing.Bitmap img, string html, float pointToPixels, float scaleFactor)
            {
                LastPosition = new PointF(1, 1);
                _scaleFactor = scaleFactor;
                _pointToPixels = pointToPixels;
                _img = img;
                using (StringReader r = new StringReader(html))
                {
                    // Starts from the shared read settings and skips DTD processing, so a DOCTYPE
                    // does not stop the parse.
                    XmlReaderSettings settings = SerialisableObject.GetDefaultReadSettings();
                    settings.DtdProcessing = DtdProcessing.Ignore;
                    using (XmlReader reader = XmlReader.Create(r, settings))
                    {
                        // Moves to the root element, so leading declarations and whitespace are
                        // skipped.
                        reader.MoveToContent();
                        ReadXml(reader);
                    }
                }
            }

            /// <summary>
            /// Walks the XML one node at a time with a Graphics scaled by _scaleFactor, drawing
            /// text nodes where the running location says. Only div, span, text and closing p nodes
            /// change anything; all other nodes are stepped over.
            /// </summary>
            public override void ReadXml(XmlReader reader)
            {
                using (Graphics g = Graphics.FromImage(_img))
                {
                    g.ScaleTransform(_scaleFactor, _scaleFactor);

                    // Div style is the base style and span style overrides it for the current
                    // text.
                    string divStyle = "";
                    string spanStyle = "";
                    string lastSpanStyle = "";
                    bool first = true;

                    // Pen position in unscaled pixels, carried from one text run to the next.
                    PointF location = new PointF(0, 0);
                    // Number of closing p tags seen since the last text run, each of which moves
                    // the next run down one line.
                    int newlinecount = 0;

                    while (!reader.EOF)
                    {
                        // Element names are lower-cased, so tag case does not matter. Attribute
                        // lookups are case-sensitive, so only an attribute named STYLE in upper
                        // case is read.
                        switch (reader.LocalName.ToLower())
                        {
                            case "div":
                                divStyle = reader.GetAttribute("STYLE");
                                // Only the first non-empty div is read. A second div, or a first
                                // div that is empty, ends the parse.
                                if (!first || reader.IsEmptyElement) return;
                                first = !first;
                                reader.Read();
                                break;
                            // Only one level of span style is remembered. A start tag saves the
                            // current style and applies its own if it has one; an end tag returns
                            // to the saved style.
                            case "span":
                                if (reader.IsStartElement())
                                {
                                    string style = reader.GetAttribute("STYLE");
                                    lastSpanStyle = spanStyle;
                                    if (!string.IsNullOrEmpty(style)) spanStyle = style;
                                }
                                else spanStyle = lastSpanStyle;

                                reader.Read();
                                break;

                            // Text and whitespace nodes have an empty LocalName, so they arrive
                            // here. Drawing one uses up the pending line breaks.
                            case "": //Text 
                                if (reader.HasValue)
                                {
                                    string text = reader.Value;
                                    location = DrawString(g, text, spanStyle, divStyle, location, newlinecount);
                                    newlinecount = 0;
                                }
                                reader.Read();
                                break;

                            case "p": //new paragraph - various implemenetations have different ways of specifying new paragraph
                                // Only closing p tags count as line breaks.
                                if (!reader.IsStartElement()) newlinecount++; //start of new p is end of current line
                                reader.Read();
                                break;

                            default:
                                reader.Read();
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Merges the div style and the span style into a font, brush and colour, then draws
            /// the text at location. Text that would pass the bitmap's right edge is wrapped at
            /// separator characters. Returns the pen position at the end of the text on its last
            /// line.
            /// </summary>
            private PointF DrawString(Graphics g, string text, string style, string defaultStyle, PointF location, int newlinecount)
            {
                // Defaults used when neither style sets a property: Arial, 10 points, black,
                // regular.
                FontStyle fs = FontStyle.Regular;
                Color c = Color.Black;
                string f = "Arial";
                float size = 10;

                // Span declarations come after the div's, so for the same property the span value
                // wins. Keys and values are matched as written, without trimming.
                foreach (string v in (defaultStyle + ";" + style).Split(';'))
                {
                    string[] s = v.Split(':');
                    if (s.Length > 1)
                    {
                        switch (s[0].ToLower())
                        {
                            case "font-family": f = s[1]; break;
                            // The pt suffix is stripped before parsing. A size that still fails to
                            // parse becomes 9, not the default 10.
                            case "font-size": if (!float.TryParse(s[1].Replace("pt", ""), out size)) size = 9; break;
                            case "color": c = ColorTranslator.FromHtml(s[1]); break;
                            case "font-style": switch (s[1]) { case "normal": fs &= ~FontStyle.Italic; break; case "italic": fs |= FontStyle.Italic; break; } break;
                            case "text-decoration": switch (s[1]) { case "normal": fs &= ~FontStyle.Underline; break; case "underline": fs |= FontStyle.Underline; break; } break;
                            case "font-weight": switch (s[1]) { case "normal": fs &= ~FontStyle.Bold; break; case "bold": fs |= FontStyle.Bold; break; } break;
                        }
                    }
                }

                // Typographic format with trailing spaces measured, so runs placed one after
                // another leave their spaces between them.
                StringFormat fmt = StringFormat.GenericTypographic;
                fmt.FormatFlags = fmt.FormatFlags | StringFormatFlags.MeasureTrailingSpaces;

                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // The font is sized in pixels, so point sizes follow the DPI: 10 points at a
                // factor of 2 is 20 pixels, before the graphics scale.
                using (Font fon = new Font(f, size * _pointToPixels, fs, GraphicsUnit.Pixel))
                {
                    SizeF tsize = g.MeasureString(text, fon, new PointF(0, 0), fmt);

                    // Pending line breaks reset X to the left edge and move Y down by this run's
                    // height once per break.
                    if (newlinecount > 0) //this adds a newline
                    {
                        location.X = 0;
                        location.Y += tsize.Height * newlinecount;
                    }

                    bool wrapPerformed = false;
                    using (SolidBrush b = new SolidBrush(c))
                    {
                        // Wrapping starts only when the whole run would pass the bitmap's right
                        // edge.
                        if (location.X + tsize.Width > _img.Width)
                        {
                            var remainingText = text;

                            // Each pass draws one line's worth of the remaining text and moves on
                            // to the next line.
                            while (remainingText != "")
                            {
                                bool eatSpaces = false;
                                string accum = "";
                                string good = "";

                                // Split the remaining text to the first space and  test if the combined string are too long. Collect enough space seperated bits as will fit in the allowable width
                                string[] parts = remainingText.Split(new char[] {' ', ',', ';', '.'});

                                // Adds pieces one at a time, joined by spaces, and keeps the
                                // longest prefix that still fits. When not even the first piece
                                // fits, it is taken anyway so each pass makes progress.
                                foreach (string w in parts)
                                {
                                    // Pieces are joined with a space whatever separator split
                                    // them, so only the length of the good prefix is used to cut
                                    // the real text.
                                    accum = accum + (accum == "" ? "" : " ") + w;

                                    SizeF nsize = g.MeasureString(accum, fon, new PointF(0, 0), fmt);

                                    // Uses the X left by the previous run, so the first wrapped
                                    // line fills only the rest of the current line.
                                    if (location.X + nsize.Width > _img.Width)
                                    {
                                        if (good == "")
                                        {
                                            // not even a word fits
                                            good = accum;

                                            // remove spaces on the next line
                                            eatSpaces = true;
                                        }
                                        break;
                                    }
                                    good = accum;
                                }

                                //draw the bit that fits
                                string toDraw = remainingText.Substring(0, good.Length);
                                // Measured with the default format this time, and this size sets
                                // the line advance and the end position.
                                tsize = g.MeasureString(toDraw, fon);
                                g.DrawString(toDraw, fon, b, location, fmt);

                                //Cut off the beginning of the remaining text and continue
                                if (remainingText.Length <= toDraw.Length)
                                    remainingText = "";
                                else
                                {
                                    // Skips the one separator character after the drawn part, then
                                    // moves to a new line.
                                    remainingText = remainingText.Substring(toDraw.Length + 1);
                                    eatSpaces = true;
                                }

                                // After a wrapped line the pen goes to the start of the next line.
                                // The zeroed width makes the returned X 0 when the text ended on a
                                // fresh line.
                                if (eatSpaces)
                                {
                                    location.Y += tsize.Height;
                                    location.X = 0;
                                    tsize.Width = 0;
                                }
                            }
                            // Marks the run as already drawn, so the single-draw path below is
                            // skipped.
                            wrapPerformed = true;
                        }
                        if (!wrapPerformed)
                            g.DrawString(text, fon, b, location, fmt);
                    }
                    // Records the bottom-right of this run; the auto-size code reads the value
                    // left by the last run.
                    LastPosition = new PointF(location.X + tsize.Width, location.Y + tsize.Height);
                    // The next run continues on the same line, right after this one.
                    return new PointF(location.X + tsize.Width, location.Y);
                }
            }

            /// <summary>
            /// Read-only use: the class only parses markup and has nothing to write.
            /// </summary>
            public override void WriteXml(XmlWriter writer)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Only drops the reference. The bitmap is disposed by the using block in DrawLabel
            /// that created it.
            /// </summary>
            public void Dispose()
            {
                _img = null;
            }
        }



    }
}
