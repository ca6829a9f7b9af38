/*
 * Renders a treemap as a holder div filled with one coloured div per drawn rectangle. Render
 * starts from the rectangles and per-level min/max ranges stored on the treemap. When a drill path
 * is active on a non-Range data source, it replaces them with a layout recomputed by
 * TreemapBuilder. Plot then walks the rectangle tree depth-first. It adds styled, positioned divs
 * to the shared holder div, and each div gets a path attribute built from child indexes. The
 * TreemapHelper created in the constructor supplies the title style, the rectangle text, the
 * tooltip and the selection state.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;

using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.Analytics;
using TalmeVio.View.Treemaps;
using TalmeVio.View;
using Treemap = TalmeVio.Web.Mvc.Model.Treemap;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// Serialises a Treemap  (Web area only at the moment)
    /// </summary>
    public class TreemapSerialiser : FloatingObjectSerialiser
    {
        private Treemap m_Treemap;
        private string m_SheetName;
        private int m_TreemapIndex;

        /// <summary>
        /// Creates a TreemapSerialiser for a Treemap
        /// </summary>
        /// <param name="Book"></param>
        /// <param name="Zoom"></param>
        /// <param name="tree"></param>
        /// <param name="SheetName"></param>
        /// <param name="TreemapIndex"></param>
        public TreemapSerialiser(WebBook Book, int Zoom, Treemap tree, string SheetName, int TreemapIndex) : base(Book, Zoom)
        {
            m_Treemap = tree;
            m_SheetName = SheetName;
            m_TreemapIndex = TreemapIndex;

            // The helper is built once per serialiser with the book's culture, so every
            // rectangle's text is formatted with that culture.
            _helper = new TreemapHelper(tree, Book.CurrentCulture);
        }

        /// <summary>
        /// Creates a TreemapSerialiser for a Treemap
        /// </summary>
        /// <param name="Book"></param>
        /// <param name="Zoom"></param>
        /// <param name="tree"></param>
        /// <param name="SheetName"></param>
        /// <param name="TreemapIndex"></param>
        public TreemapSerialiser(TalmeVio.Web.Mvc.Model.Analytics.Book Book, int Zoom, Treemap tree, string SheetName, int TreemapIndex) : this(Book.WebBook, Zoom, tree, SheetName, TreemapIndex)
        {
        }

        /// <summary>
        /// Gets the Treemap object
        /// </summary>
        protected override IFloatingWebObject FloatingObject { get { return m_Treemap; } }

        /// <summary>
        /// Render assigns this field and Plot fills it, so Plot must only run after Render has
        /// created the holder div.
        /// </summary>
        private HtmlGenericControl m_holderDiv;
        private TreemapHelper _helper;

        /// <summary>
        /// Controls the rendering process
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer)
        {
            m_holderDiv = new HtmlGenericControl("div");
            m_holderDiv.Attributes["class"] = "xl3-treemap";
            m_holderDiv.Attributes["guid"] = m_Treemap.Guid.ToString();

            if(!InteractionControlsVisible)
            {
                // The attribute is written only when the controls are hidden; otherwise it is left
                // off entirely.
                m_holderDiv.Attributes["xl3-ctrls"] = "false";
            }

            new CssWriter().WriteCss(m_Treemap.RenderFormat, m_holderDiv.Style);

            CellFormat titlestyle = _helper.GetTitleStyle();

            List<TreemapValue> values = m_Treemap.Rectangles;
            List<MinMax> minmaxs = m_Treemap.MinMaxs;

            //if the treemap is drilled then replot it
            if (m_Treemap.DataSourceType != DataSourceTypes.Range && m_Treemap.DrillPath.Count > 0)
            {
                // The relayout is used only for a non-Range source with a non-empty drill path. In
                // that case it replaces both the rectangles and the min/max list used for
                // colouring.
                TreemapBuilder builder = new TreemapBuilder(Book, m_Treemap);

                builder.CalculateLayoutForDrilledPath(m_Treemap.NumericColumns, m_Treemap.Rectangles, Book.WindowInfo.PointToPixelRatio);

                values = builder.Rectangles;
                minmaxs = builder.MinMaxs;
            }

            // The root call uses depth 0 and a null parentPath, so the top-level paths are just
            // the indexes "0", "1" and so on.
            Plot(values, minmaxs, Enumerable.Empty<string>(), 0, titlestyle, null);

            AddPositionAttributes(m_holderDiv);

            Controls.Add(m_holderDiv);

            base.Render(writer);
        }

        //special char as path separator - char 1 is a control char (not whitespace)
        static string areaSep = Convert.ToChar(1).ToString();

        //parentPath not to be confused with the id of the parent of null for root, it's the sequence of indexes in the current set of rects to get there. A bit like a folder path
        void Plot(List<TreemapValue> values, List<MinMax> minmaxs, IEnumerable<string> parents, int depth, CellFormat titlestyle, string parentPath)
        {
            // A null or empty child list ends this branch of the recursion.
            if (values == null || values.Count == 0)
                return;

            // There is one MinMax per depth, so minmaxs must hold an entry for every depth the
            // recursion reaches; colours are scaled within each level's range.
            MinMax limits = minmaxs[depth];

            bool LeafLevel = depth == (minmaxs.Count - 1); //reached the lowest level
            if (!LeafLevel)
            {
                switch (m_Treemap.DataSourceType)
                {
                    case DataSourceTypes.Cube:
                    case DataSourceTypes.TableQuery:
                        // Cube and TableQuery sources also stop at PlotMaxLevels; for example,
                        // with PlotMaxLevels 2 the rectangles at depth 1 are treated as leaves.
                        LeafLevel = depth >= m_Treemap.PlotMaxLevels - 1;
                        break;
                }
            }

            CssWriter writer = new CssWriter();

            // Leaves are always drawn. Parent rectangles are drawn only in OverPlot mode; in other
            // modes only their descendants are drawn.
            bool OverPlot = LeafLevel || m_Treemap.ParentPlottingMode == Treemap.ParentPlottingModes.OverPlot;

            for (int i = 0; i < values.Count; i++)
            {
                TreemapValue v = values[i];

                Rectangle location = v.Rect;

                // For example, the second child of the third root rectangle gets the path "2",
                // then the separator, then "1".
                string newpath = parentPath + i.ToString();

                if (OverPlot)
                {
                    // A rectangle with zero width or height gets no div, but its children are
                    // still visited further down.
                    if (location.Width != 0 && location.Height != 0)
                    {
                        Color c;
                        if (v.Color.HasValue)
                        {
                            c = ColorGenerator.InterpolateColor(limits.Min,
                                                                limits.Max,
                                                                v.Color.Value,
                                                                m_Treemap.ColorGradient
                                                                );
                        }
                        else
                        {
                            // A rectangle with no colour value is drawn silver instead of a colour
                            // from the gradient.
                            c = Color.Silver;
                        }

                        var div = new HtmlGenericControl("div");

                        // Parent rectangles carry the title style. Leaves only inherit the
                        // underline when the title style turns underline on.
                        if (!LeafLevel)
                            writer.WriteCss(titlestyle, div.Style);
                        else if (titlestyle.Underline == CellFormat.DoFormatting.On)
                            div.Style["text-decoration"] = "inherit";


                        div.Style["left"] = location.X.ToString() + "px";
                        div.Style["top"] = location.Y.ToString() + "px";
                        // Two pixels are taken off for the borders and the result is clamped at
                        // zero; for example, a 50x1 rectangle becomes 48px by 0px.
                        div.Style["width"] = Math.Max((location.Width - 2), 0).ToString() + "px";
                        div.Style["height"] = Math.Max((location.Height - 2), 0).ToString() + "px";

                        div.Style["background-color"] = ColorTranslator.ToHtml(c);
                        // A lighter top and left border and a darker bottom and right border give
                        // each rectangle a bevelled edge.
                        div.Style["border-left-color"] = div.Style["border-top-color"] = ColorTranslator.ToHtml(ColorGenerator.LightLight(c));
                        div.Style["border-bottom-color"] = div.Style["border-right-color"] = ColorTranslator.ToHtml(ColorGenerator.DarkDark(c));

                        string text;
                        string title;
                        _helper.GetRectText(v, m_Treemap.NumericColumns, LeafLevel, out text, out title);

                        div.InnerText = text;
                        div.Attributes["path"] = newpath;
                        div.Attributes["title"] = title;


                        // Rectangles that the helper reports as selected get the "selected" class;
                        // all others get no class attribute.
                        if (_helper.IsSelected(v))
                            div.Attributes["class"] = "selected";

                        m_holderDiv.Controls.Add(div);
                    }
                }

                if (!LeafLevel && v.Children != null)
                {
                    // The recursion goes one level deeper. It adds this rectangle's unique names
                    // to the parents and appends the separator to the path, so the child indexes
                    // stay distinct from the parent's.
                    Plot(v.Children, minmaxs, parents.Concat(v.UniqueNames), depth + 1, titlestyle, newpath + areaSep);
                }
            }
        }
    }
}
