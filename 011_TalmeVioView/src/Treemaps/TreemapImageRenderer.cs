/*
 * Draws a laid-out treemap into a bitmap and, on request, a second image-map bitmap. In the image
 * map, each drawn rectangle is filled with a colour that encodes its position in the list of map
 * areas, so a pixel colour leads back to its node. Treemap, Helper, Size, MinMaxs, Lighten and
 * Darken must be set before rendering. Plot walks the node tree level by level and draws each
 * shown rectangle through DrawRect, which fills it, bevels its edges and writes its text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Data.Access;
using System.Drawing.Drawing2D;

namespace TalmeVio.View.Treemaps
{
    public class TreemapImageRenderer
    {
        public Treemap Treemap { get; set; }
        public TreemapHelper Helper { get; set; }
        public Size Size { get; set; }
        public int? Dpi { get; set; }
        public List<TreemapValue> Rectangles { get; set; }
        public List<RowsetColumn> NumericColumns { get; set; }
        /// <summary>
        /// Holds one colour range per depth; Plot reads the entry for each level it visits, and the
        /// last entry marks the lowest level.
        /// </summary>
        public List<MinMax> MinMaxs { get; set; }
        public Func<Color, Color> Lighten { get; set; }
        public Func<Color, Color> Darken { get; set; }

        public Bitmap Render()
        {
            return RenderImpl(null, null);
        }
        public Bitmap Render(out Bitmap imageMap, out List<TreemapImageMapArea> imageMapAreas)
        {
            imageMap = new Bitmap(Size.Width, Size.Height);
            imageMapAreas = new List<TreemapImageMapArea>();

            return RenderImpl(imageMap, imageMapAreas);
        }

        private Bitmap RenderImpl(Bitmap imageMap, List<TreemapImageMapArea> imageMapAreas)
        {
            Bitmap imageMain = new Bitmap(Size.Width, Size.Height);
            var titleStyle = Helper.GetTitleStyle();

            using (Graphics g = Graphics.FromImage(imageMain))
            using (Graphics gMap = imageMap == null ? null : Graphics.FromImage(imageMap))
            using (Font innerFont = Treemap.RenderFormat.GetFont())
            using (Font outerFont = titleStyle.GetFont())
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // Scaling is relative to 96 DPI, so 144 draws at 1.5 times; it is applied to the
                // main image only, not to the map.
                if (Dpi != null)
                    g.ScaleTransform((float)Dpi.Value / 96, (float)Dpi.Value / 96);

                // The map starts white, while area 0 is filled with FromOle(0), which is black, so
                // area indexes stay distinct from the background.
                if (gMap != null)
                    gMap.FillRectangle(Brushes.White, new Rectangle(0, 0, imageMap.Width, imageMap.Height));

                Plot(Rectangles, Enumerable.Empty<string>(), MinMaxs, 0, g, gMap, imageMapAreas, innerFont, outerFont);
            }

            return imageMain;
        }

        private void Plot(IEnumerable<TreemapValue> values, IEnumerable<string> parents, IList<MinMax> minmaxs, int depth, Graphics gImg, Graphics gImgMap, List<TreemapImageMapArea> imageMapAreas, Font innerFont, Font outerFont)
        {
            var minmax = minmaxs[depth];
            // The lowest level is the last MinMax entry; for TM1 report and table query sources it
            // is also capped by PlotMaxLevels, so with PlotMaxLevels 2, depth 1 is lowest and its
            // children are not drawn.
            bool isLowest = depth == minmaxs.Count - 1;

            if (!isLowest && (Treemap.DataSourceType == DataSourceTypes.Tm1Report || Treemap.DataSourceType == DataSourceTypes.TableQuery))
            {
                isLowest = depth >= Treemap.PlotMaxLevels - 1;
            }

            // In LowestOnly mode every level is drawn, with children painted over their parent
            // afterwards; otherwise only the lowest level is filled.
            bool drawValue = isLowest || Treemap.ParentPlottingMode == Treemap.ParentPlottingModes.LowestOnly;

            foreach (var v in values)
            {
                var rect = v.Rect;

                // Rectangles with zero width or height are skipped, both in the image and in the
                // map.
                if (drawValue && rect.Width != 0 && rect.Height != 0)
                {
                    // A node with no colour value is silver; others are placed on the gradient
                    // between this depth's minimum and maximum.
                    var color = !v.Color.HasValue ? Color.Silver :
                        ColorGenerator.InterpolateColor(minmax.Min, minmax.Max, v.Color.Value, Treemap.ColorGradient);

                    DrawRect(gImg, gImgMap, imageMapAreas, rect, parents, color, isLowest ? innerFont : outerFont, isLowest, v, depth);
                }

                if (!isLowest && v.Children != null)
                {
                    Plot(v.Children, parents.Concat(v.UniqueNames), minmaxs, depth + 1, gImg, gImgMap, imageMapAreas, innerFont, outerFont);
                }

                // In InnerTitle mode, undrawn parents get their caption after their children so it
                // sits on top: a 3-pixel white outline, then a black fill, centred and unwrapped.
                if (!drawValue && Treemap.ParentPlottingMode == Treemap.ParentPlottingModes.InnerTitle)
                {
                    using (Pen p = new Pen(Color.White, 3) { LineJoin = LineJoin.Round })
                    {
                        using (GraphicsPath gp = new GraphicsPath())
                        {
                            using (StringFormat sf = new StringFormat())
                            {
                                sf.Alignment = StringAlignment.Center;
                                sf.LineAlignment = StringAlignment.Center;
                                sf.FormatFlags = StringFormatFlags.NoWrap;

                                rect = new Rectangle(rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                                gp.AddString(string.Join(", ", v.Captions), outerFont.FontFamily, (int)outerFont.Style, outerFont.Size, rect, sf);

                                gImg.DrawPath(p, gp);
                                gImg.FillPath(Brushes.Black, gp);
                            }
                        }
                    }
                }

            }
        }

        private void DrawRect(Graphics gImg, Graphics gImgMap, List<TreemapImageMapArea> imageMapAreas, Rectangle rect, IEnumerable<string> parents, Color c, Font f, bool isLowest, TreemapValue val, int depth)
        {
            string text, tooltip;
            Helper.GetRectText(val, NumericColumns, isLowest, out text, out tooltip);

            // The fill colour is the current area count read as an OLE colour, and the area is
            // added right after, so each colour index equals that area's list position.
            if (imageMapAreas != null && gImgMap != null)
            {
                using (var brush = new SolidBrush(ColorTranslator.FromOle(imageMapAreas.Count)))
                {
                    gImgMap.FillRectangle(brush, rect);
                }

                imageMapAreas.Add(new TreemapImageMapArea(val, tooltip, depth));
            }

            using (SolidBrush b = new SolidBrush(c))
            {
                gImg.FillRectangle(b, rect);
            }

            // Top and left edges use the lightened colour and bottom and right the darkened one,
            // giving a raised look.
            using (Pen pLeft = new Pen(Lighten(c)))
            {
                gImg.DrawLines(pLeft, new Point[]
            {
                    new Point(rect.X, rect.Y + rect.Height - 1),
                    new Point(rect.X, rect.Y), 
                    new Point(rect.X + rect.Width - 1, rect.Y) 
            });
            }
            using (Pen pRight = new Pen(Darken(c)))
            {
                gImg.DrawLines(pRight, new Point[]
            {
                    new Point(rect.X, rect.Y + rect.Height - 1),
                    new Point(rect.X + rect.Width - 1, rect.Y + rect.Height - 1), 
                    new Point(rect.X + rect.Width - 1, rect.Y) 
            });
            }

            using (var sf = new StringFormat { FormatFlags = StringFormatFlags.NoWrap })
            using (var textBrush = Treemap.RenderFormat.ForeColor.IsEmpty ? null : new SolidBrush(Treemap.RenderFormat.ForeColor))
            {
                // Text uses the render format's fore colour when one is set, else black, and is
                // bold for a node on the selected path.
                var fgBrush = textBrush ?? Brushes.Black;
                if (Helper.IsSelected(val))
                {
                    using (var fBold = new Font(f, FontStyle.Bold))
                    {
                        gImg.DrawString(text, fBold, fgBrush, rect, sf);
                    }
                }
                else
                {
                    gImg.DrawString(text, f, fgBrush, rect, sf);
                }
            }
        }


    }

    /// <summary>
    /// Records one map area: the node, its tooltip text and the depth at which it was drawn.
    /// </summary>
    public struct TreemapImageMapArea
    {
        public TreemapValue _value;
        public string _tooltip;
        public int _depth;

        internal TreemapImageMapArea(TreemapValue value, string tooltip, int depth)
        {
            _value = value;
            _tooltip = tooltip;
            _depth = depth;
        }


		public TreemapValue Value { get { return _value;  } }
        public string Tooltip { get { return _tooltip; } }
        public int Depth { get { return _depth; } }

    }

}
