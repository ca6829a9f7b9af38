/*
 * Renders one spreadsheet pane as HTML. The constructor picks one of three grid serialisers for
 * the cell range. Render adds it and then every floating object on the range's sheet that falls
 * inside the pane rectangle, each as a child control at its relative location. When row or column
 * groupings are set, grouping decorations go into the outer div and the grid and objects move into
 * an inner div offset by GroupingOffset. BaseUrl, WriteInteractiveElements and AllowHtmlColon are
 * forwarded to the grid serialiser, which the constructor always creates first. Any exception
 * during Render is logged with the user and report path and written out as an HTML error.
 */
namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    using TalmeVio.Collections;
    using TalmeVio.Web.Mvc.Model;
    using TalmeVio.Web.Mvc.Model.Widgets;
    using TalmeVio.Web.Core;
    using TalmeVio.Model;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using SpreadsheetGear;
    using TalmeVio.Web.Site.UserControl.PowerBI;
    using TalmeVio.View;
    using System.Security.Principal;

    using Ivc = TalmeVio.Model.PowerBI;
    using Iwc = TalmeVio.Web.Mvc.Model.PowerBI;
    using Color = System.Drawing.Color;
    using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
    using BusinessChart = TalmeVio.Web.Mvc.Model.BusinessChart;
    using Treemap = TalmeVio.Web.Mvc.Model.Treemap;
    using Map = TalmeVio.Web.Mvc.Model.Map;
    using Textbox = TalmeVio.Web.Mvc.Model.Textbox;
    using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
    using DimensionSlicerList = TalmeVio.Web.Mvc.Model.DimensionSlicerList;
    using Pager = TalmeVio.Web.Mvc.Model.Pager;
    using CommentFrame = TalmeVio.Web.Mvc.Model.CommentFrame;

    /// <summary>
    /// Class adds non-essential elements such as images to the rendering
    /// Overrides the base class adaptor so that elements may be added that are not part of the HtmlGenericControl
    /// </summary>
    public class ViewportPaneSerialiser : RangeSerialiserBase
    {
        /// <summary>
        /// Grid serialiser that writes the cells. It is chosen in the constructor, fed Book and
        /// Range during Render, and placed inside the viewport div.
        /// </summary>
        protected HtmlSerialiser m_Html;

        /// <summary>
        /// Created on first use by AddCustAttr. Its entries are written by AddPositionAttributes,
        /// and a repeated name keeps only the last value.
        /// </summary>
        private Dictionary<string, string> _customAttrs;

        /// <summary>
        /// Created on first use by AddCustStyle and applied the same way as the custom attributes,
        /// but to the style collection.
        /// </summary>
        private Dictionary<string, string> _customStyles;

        public ViewportPaneSerialiser(WebBook book, int zoom, SpreadsheetViewState ssvState, Padding cssCellPadding,
            WebViewport viewport, string viewportSheetName, string position)
            : base(book, zoom, ssvState, cssCellPadding, viewport, viewportSheetName)
        {
            const string table = "table";
            const string div = "div";
            const string @virtual = "virtual";
            // The string returned is lower-case; see GetSerialiserType for how permission and
            // configuration decide it.
            var serialiserType = GetSerialiserType();

            // Any value other than "div" or "virtual" lands on the table serialiser, including an
            // unrecognised configuration value such as "grid".
            switch (serialiserType)
            {
                case table:
                default:
                    m_Html = new HtmlTableSerialiser(_logger, m_ssvState, m_CssCellPadding);
                    break;
                case div:
                    m_Html = new HtmlDivSerialiser(_logger, m_ssvState, m_CssCellPadding);
                    break;
                case @virtual:
                    // Virtual mode registers a new grid state carrying the position and appends it
                    // to the passed view state's VirtualizedGrid.Grids, so each pane built in this
                    // mode adds one entry there.
                    var gvs = new VirtualizedGridViewState
                    {
                        position = position
                    };
                    ssvState.VirtualizedGrid.Grids.Add(gvs);
                    m_Html = new HtmlVirtualGridSerialiser(_logger, m_ssvState, m_CssCellPadding, gvs); 
                    break;
            }
        }

        /// <summary>
        /// Instance form that uses this pane's book; the static overload takes the book directly.
        /// </summary>
        internal string GetSerialiserType()
        {
            return GetSerialiserType(Book);
        }

        /// <remarks>static for Unit tests</remarks>
        internal static string GetSerialiserType(WebBook book)
        {
            const string table = "table";
            const string @virtual = "virtual";

            // The book's freehand permission overrides configuration: Denied forces "table" and
            // Allowed forces "virtual". Any other value falls through to the application setting.
            PermissionAllowed canFreeHand = book.Permissions.IsAllowed[BookPermissions.CanFreehand];
            switch (canFreeHand)
            {
                case PermissionAllowed.Denied:
                    return table;
                case PermissionAllowed.Allowed:
                    return @virtual;
            }

            // The setting is lower-cased so "DIV" and "div" both select the div serialiser; a null
            // or empty setting yields "table".
            var config = AppSettings.HtmlGridSerialiser?.ToLowerInvariant();
            return config.IsNullOrEmpty() ? table : config;
        }

        /// <summary>
        /// Gets the div style.
        /// </summary>
        /// <value>
        /// The div style.
        /// </value>
        public CssStyleCollection Style => m_Div.Style;

        /// <summary>
        /// Gets or sets a value indicating whether [position absolute].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [position absolute]; otherwise, <c>false</c>.
        /// </value>
        public bool PositionAbsolute
        {
            // Stored only on the grid serialiser, which reads it when writing cells.
            get => m_Html.PositionAbsolute;
            set => m_Html.PositionAbsolute = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [expand range for merge].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [expand range for merge]; otherwise, <c>false</c>.
        /// </value>
        public bool ExpandRangeForMerge
        {
            get => m_Html.ExpandRangeForMerge;
            set => m_Html.ExpandRangeForMerge = value;
        }

        /// <summary>
        /// Gets or sets the base URL.
        /// </summary>
        /// <value>
        /// The base URL.
        /// </value>
        public override string BaseUrl
        {
            get => base.BaseUrl;
            set
            {
                // The base keeps the value for the child serialisers built in Render, while the
                // grid serialiser needs its own copy for cell output.
                base.BaseUrl = value;
                m_Html.BaseUrl = value;
            }
        }

        /// <summary>
        /// Set to true if OK to insert form elements 
        /// </summary>
        public override bool WriteInteractiveElements
        {
            get => base.WriteInteractiveElements;
            set
            {
                // Render pushes this value to the grid and to most floating-object serialisers
                // again, but setting it here also keeps the grid in step before Render runs.
                base.WriteInteractiveElements = value;
                m_Html.WriteInteractiveElements = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether allow generating HTML for colon characters.
        /// </summary>
        public override bool AllowHtmlColon
        {
            get => base.AllowHtmlColon;
            set
            {
                // Mirrored into the grid serialiser, which writes the cell text where colons may
                // appear.
                base.AllowHtmlColon = value;
                m_Html.AllowHtmlColon = value;
            }
        }

        /// <summary>
        /// The pane's own viewport is the floating object whose geometry the base class uses when
        /// positioning this control.
        /// </summary>
        protected override IFloatingWebObject FloatingObject => m_Viewport;

        /// <summary>
        /// Values set here are not applied until AddPositionAttributes runs during Render.
        /// </summary>
        internal void AddCustAttr(string name, string value)
        {
            _customAttrs ??= new Dictionary<string, string>();
            _customAttrs[name] = value;
        }

        /// <summary>
        /// Style counterpart of AddCustAttr; the latest value for a property name wins.
        /// </summary>
        internal void AddCustStyle(string name, string value)
        {
            _customStyles ??= new Dictionary<string, string>();
            _customStyles[name] = value;
        }

        /// <summary>
        /// This override does not call the base version, so only the entries added through
        /// AddCustAttr and AddCustStyle are written; with neither, it writes nothing.
        /// </summary>
        protected override void AddPositionAttributes(AttributeCollection attrs, CssStyleCollection style)
        {
            if(_customAttrs!=null)
                foreach (var kvp in _customAttrs)
                {
                    attrs[kvp.Key] = kvp.Value;
                }

            if(_customStyles!=null)
                foreach (var kvp in _customStyles)
                {
                    style[kvp.Key] = kvp.Value;
                }
        }

        public override int LeftAdjustment => 0;

        public override int TopAdjustment => 0;

        /// <summary>
        /// Width and height are adjusted by 2 while left and top stay unshifted.
        /// </summary>
        public override int WidthAdjustment => 2;

        public override int HeightAdjustment => 2;

        private void AddStyleAttributes(HtmlGenericControl div)
        {
            // A pane without a viewport, or with Color.Empty, gets no background style. A colour
            // built from RGB 255,0,0 is written as "#FF0000".
            if (m_Viewport != null)
            {
                if (m_Viewport.BackgroundColour != Color.Empty)
                {
                    div.Style["background-color"] = ColorTranslator.ToHtml(m_Viewport.BackgroundColour);
                }
            }
        }

        /// <summary>
        /// Gets or sets the grouping offset.
        /// </summary>
        /// <value>
        /// The grouping offset.
        /// </value>
        internal Point GroupingOffset { get; set; }

        /// <summary>
        /// Gets or sets the column grouping layout.
        /// </summary>
        /// <value>
        /// The column grouping layout.
        /// </value>
        internal GroupingCalculator.GroupingImageType[,] ColumnGroupings { get; set; }

        /// <summary>
        /// Gets or sets the row grouping layout.
        /// </summary>
        /// <value>
        /// The row grouping layout.
        /// </value>
        internal GroupingCalculator.GroupingImageType[,] RowGroupings { get; set; }

        /// <summary>
        /// Gets or sets the column grouping layout range.
        /// </summary>
        /// <value>
        /// The column grouping layout range.
        /// </value>
        internal Tuple<int, int> ColumnGroupingsRange { get; set; }

        /// <summary>
        /// Gets or sets the row grouping layout range.
        /// </summary>
        /// <value>
        /// The row grouping layout range.
        /// </value>
        internal Tuple<int, int> RowGroupingsRange { get; set; }

        /// <summary>
        /// Gets or sets the range for frozen pane.
        /// </summary>
        /// <value>
        /// The range for frozen pane.
        /// </value>
        public IRange RangeForFrozenPane { get; internal set; }

        /// <summary>
        /// Renders the contents of the control to the specified writer. This method is used primarily by control developers.
        /// </summary>
        /// <param name="writer">A <see cref="T:System.Web.UI.HtmlTextWriter" /> that represents the output stream to render HTML content on the client.</param>
        protected override void Render(HtmlTextWriter writer)
        {
           
            try
            {
                // viewportDiv starts as the outer div and is swapped for an inner div only when
                // groupings are present.
                m_Div.Supress = SupressContainerDiv;
                var viewportDiv = m_Div;
                // With no range there is no grid to write. A chart sheet shows its first chart
                // instead of cells, and any other sheet gets an error label.
                if (Range == null)
                {
                    if (Book.Workbook.ActiveSheet.Type == SheetType.Chart)
                    {
                        var csh = new ChartSerialiser(Book, Zoom, Book.ActiveWebSheet.Charts[0], Book.ActiveWorksheet.Name, 0, m_ssvState);
                        csh.EnableViewState = false;
                        viewportDiv.Controls.Add(csh);
                    }
                    else
                    {
                        var error = new Label();
                        error.CssClass = "label";
                        if (m_Viewport == null)
                        {
                            error.Text = "Could not find the range for sheet " + Book.ActiveWorksheet.Name;
                        }
                        else
                        {
                            // The error names the full address of the viewport's range, or
                            // "{Unknown}" when the viewport has none.
                            error.Text = "Could not find the range " + (m_Viewport.Range != null ?  m_Viewport.Range.GetAddress(true, true, true): "{Unknown}");
                        }
                        viewportDiv.Controls.Add(error);
                    }
                }
                else
                {
                    // Decorations are children of the outer div, so they sit beside the inner div
                    // rather than inside it.
                    if (ColumnGroupings != null || RowGroupings != null)
                    {
                        if (ColumnGroupings != null)
                        {
                            var columnDecoration = new SheetDecorationSerialiser();
                            columnDecoration.Direction = Directions.Horizontal;
                            columnDecoration.Book = Book;
                            columnDecoration.Range = Range;
                            columnDecoration.Layout = ColumnGroupings;
                            columnDecoration.LayoutRange = ColumnGroupingsRange;
                            columnDecoration.CssCellPadding = m_CssCellPadding;
                            m_Div.Controls.Add(columnDecoration);
                        }

                        if (RowGroupings != null)
                        {
                            var rowDecoration = new SheetDecorationSerialiser();
                            rowDecoration.Direction = Directions.Vertical;
                            rowDecoration.Book = Book;
                            rowDecoration.Range = Range;
                            rowDecoration.Layout = RowGroupings;
                            rowDecoration.LayoutRange = RowGroupingsRange;
                            rowDecoration.CssCellPadding = m_CssCellPadding;
                            m_Div.Controls.Add(rowDecoration);
                        }

                        // The grid and all floating objects go into this inner div, which is
                        // shifted to leave room for the decorations. A GroupingOffset of (20, 15)
                        // gives left 20px and top 15px; InvariantCulture keeps the numbers free of
                        // culture-specific formatting.
                        viewportDiv = new SuppressibleDiv();
                        viewportDiv.Style["position"] = "absolute";
                        viewportDiv.Style["left"] = GroupingOffset.X.ToString(CultureInfo.InvariantCulture) + "px";
                        viewportDiv.Style["top"] = GroupingOffset.Y.ToString(CultureInfo.InvariantCulture) + "px";
                        m_Div.Controls.Add(viewportDiv);
                    }

                    m_Html.Book = Book;
                    m_Html.Range = Range;

                    // Only the table serialiser handles frozen panes. Its range is widened to
                    // include the frozen range, and that range is flagged as hidden.
                    if (RangeForFrozenPane != null && m_Html is HtmlTableSerialiser)
                    {
                        m_Html.Range = Range.Union(RangeForFrozenPane);
                        m_Html.HiddenRange = RangeForFrozenPane;
                    }

                    // None of the generated controls keep view state, so the output is rebuilt on
                    // every render.
                    m_Div.EnableViewState = false;
                    viewportDiv.EnableViewState = false;
                    m_Html.EnableViewState = false;
                    // These are copied just before the grid is added, so the grid follows the
                    // pane's current settings even if they changed after construction.
                    m_Html.WriteInteractiveElements = WriteInteractiveElements;
                    m_Html.RenderMode = RenderMode;
                    viewportDiv.Controls.Add(m_Html);

                    // Pane rectangle that RenderObject tests each floating object against, and
                    // from which it derives the object's relative location.
                    var rect = WebViewport.CalcDivSize(Book, Range, false);
                    // Objects come from the sheet that owns the range, which need not be the
                    // active sheet.
                    var sheet = Book.WebSheets[Range.Worksheet.Name];

                    {
                        // Each object type keeps its own counter, which advances for every object,
                        // rendered or not. The index passed to a serialiser is therefore the
                        // object's position in its sheet collection: the third chart gets 2 even
                        // if the first two are hidden.
                        var i = 0;
                        foreach (WebChart chart in sheet.Charts)
                        {

                            // Charts, small multiples, business charts, maps, images and comment
                            // frames get BaseUrl; treemaps and the form controls below do not.
                            if (RenderObject(rect, chart, out PointF ObjLocation))
                            {
                                var ch = new ChartSerialiser(Book, Zoom, chart, Range.Worksheet.Name, i, m_ssvState);
                                ch.EnableViewState = false;
                                ch.RelativePosition = ObjLocation;
                                ch.BaseUrl = BaseUrl;
                                viewportDiv.Controls.Add(ch);
                            }
                            i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (SmallMultipleChart chart in sheet.SmallMultipleCharts)
                        {
                            if (RenderObject(rect, chart, out PointF ObjLocation))
                            {
                                var smlt = new SmallMultipleSerialiser(Book, Zoom, chart, Range.Worksheet.Name, i, m_ssvState);
                                smlt.EnableViewState = false;
                                smlt.RelativePosition = ObjLocation;
                                smlt.BaseUrl = BaseUrl;
                                viewportDiv.Controls.Add(smlt);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (BusinessChart chart in sheet.BusinessCharts)
                        {
                            if (RenderObject(rect, chart, out PointF ObjLocation))
                            {
                                var bch = new BusinessChartSerialiser(Book, Zoom, chart, Range.Worksheet.Name, i, m_ssvState);
                                bch.EnableViewState = false;
                                bch.RelativePosition = ObjLocation;
                                bch.BaseUrl = BaseUrl;
                                viewportDiv.Controls.Add(bch);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (Treemap treemap in sheet.Treemaps)
                        {
                            if (RenderObject(rect, treemap, out PointF ObjLocation))
                            {
                                var tree = new TreemapSerialiser(Book, Zoom, treemap, Range.Worksheet.Name, i);
                                tree.EnableViewState = false;
                                tree.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(tree);
                            }
                            i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (Map map in sheet.Maps)
                        {
                            if (RenderObject(rect, map, out PointF ObjLocation))
                            {
                                MapSerialiser shps = new MapSerialiser(Book, Zoom, map, Range.Worksheet.Name, i);
                                shps.EnableViewState = false;
                                shps.RelativePosition = ObjLocation;
                                shps.BaseUrl = BaseUrl;
                                viewportDiv.Controls.Add(shps);
                            }
                            i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (WebImage image in sheet.Images)
                        {
                            if (RenderObject(rect, image, out PointF ObjLocation))
                            {
                                // Images also receive the sheet and the interactive-elements flag.
                                var iSerial = new ImageSerialiser(Book, Zoom, image, i, m_ssvState, sheet);
                                iSerial.WriteInteractiveElements = WriteInteractiveElements;
                                iSerial.EnableViewState = false;
                                iSerial.RelativePosition = ObjLocation;
                                iSerial.BaseUrl = BaseUrl;
                                viewportDiv.Controls.Add(iSerial);
                            }
                            i++;
                        }
                    }

                    {
                        // Combo boxes, buttons, check boxes, radio buttons, slicers, pagers and
                        // repeaters get WriteInteractiveElements so they can decide whether to
                        // write form elements.
                        var i = 0;
                        foreach (WebComboBox cmb in sheet.ComboBoxes)
                        {

                            if (RenderObject(rect, cmb, out PointF ObjLocation))
                            {
                                var cSerial = new ComboboxSerialiser(Book, Zoom, cmb, i);
                                cSerial.WriteInteractiveElements = WriteInteractiveElements;
                                cSerial.EnableViewState = false;
                                cSerial.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(cSerial);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (WebButton button in sheet.Buttons)
                        {
                            if (RenderObject(rect, button, out PointF ObjLocation))
                            {
                                var cSerial = new ButtonSerialiser(Book, sheet, Zoom, button, i);
                                cSerial.WriteInteractiveElements = WriteInteractiveElements;
                                cSerial.EnableViewState = false;
                                cSerial.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(cSerial);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (WebCheckBox box in sheet.CheckBoxes)
                        {

                            if (RenderObject(rect, box, out PointF ObjLocation))
                            {
                                var cSerial = new CheckboxSerialiser(Book, Zoom, box, i);
                                cSerial.WriteInteractiveElements = WriteInteractiveElements;
                                cSerial.EnableViewState = false;
                                cSerial.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(cSerial);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (WebRadioButton radio in sheet.RadioButtons)
                        {
                            if (RenderObject(rect, radio, out PointF ObjLocation))
                            {
                                var cSerial = new RadioButtonSerialiser(Book, Zoom, radio, i);
                                cSerial.WriteInteractiveElements = WriteInteractiveElements;
                                cSerial.EnableViewState = false;
                                cSerial.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(cSerial);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (Textbox tb in sheet.Textboxes)
                        {
                            if (RenderObject(rect, tb, out PointF ObjLocation))
                            {
                                // Text boxes take the sheet before the object and receive neither
                                // BaseUrl nor the interactive flag.
                                var cSerial = new TextboxSerialiser(Book, Zoom, sheet, tb, i);
                                cSerial.EnableViewState = false;
                                cSerial.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(cSerial);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (DimensionSlicer slicer in sheet.DimensionSlicers)
                        {
                            if (RenderObject(rect, slicer, out PointF ObjLocation))
                            {
                                var cSerial = new DimensionSlicerSerialiser(Book, sheet, Zoom, slicer, i);
                                cSerial.WriteInteractiveElements = WriteInteractiveElements;
                                cSerial.EnableViewState = false;
                                cSerial.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(cSerial);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (DimensionSlicerList slicer in sheet.DimensionSlicerLists)
                        {
                            if (RenderObject(rect, slicer, out PointF ObjLocation))
                            {
                                var cSerial = new DimensionSlicerListSerialiser(Book, sheet, Zoom, slicer, i);
                                cSerial.WriteInteractiveElements = WriteInteractiveElements;
                                cSerial.EnableViewState = false;
                                cSerial.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(cSerial);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (Pager pager in sheet.Pagers)
                        {
                            if (RenderObject(rect, pager, out PointF ObjLocation))
                            {
                                // The pager is the only form control here built with the shared
                                // view state.
                                var cSerial = new PagerSerialiser(m_ssvState, Book, Zoom, pager, i);
                                cSerial.WriteInteractiveElements = WriteInteractiveElements;
                                cSerial.EnableViewState = false;
                                cSerial.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(cSerial);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (WebRepeater repeater in sheet.Repeaters)
                        {
                            if (RenderObject(rect, repeater, out PointF ObjLocation))
                            {
                                // Repeaters are handed the view state and cell padding as well.
                                var cSerial = new RepeaterSerialiser(Book, Zoom, repeater, i, m_ssvState, m_CssCellPadding);
                                cSerial.WriteInteractiveElements = WriteInteractiveElements;
                                cSerial.EnableViewState = false;
                                cSerial.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(cSerial);
                            }
                           i++;
                        }
                    }

                    {
                        var i = 0;
                        foreach (CommentFrame frame in sheet.CommentFrames)
                        {
                            if (RenderObject(rect, frame, out PointF ObjLocation))
                            {
                                var cFrame = new CommentFrameSerialiser(Book, Zoom, frame, i);
                                cFrame.BaseUrl = BaseUrl;
                                cFrame.WriteInteractiveElements = WriteInteractiveElements;
                                cFrame.EnableViewState = false;
                                cFrame.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(cFrame);
                            }
                            i++;
                        }
                    }

                    // Nested viewports have no index counter. CreateViewportSerialiser returns
                    // null for a viewport already in the parent chain, and such viewports are
                    // skipped.
                    foreach (WebViewport viewport in sheet.Viewports)
                    {
                        if (RenderObject(rect, viewport, out PointF ObjLocation))
                        {
                            var inner = CreateViewportSerialiser(rect, viewport);
                            if (inner != null)
                            {
                                inner.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(inner);
                            }
                        }
                    }

                    {
                        foreach (WebPagedViewport pagedViewport in sheet.PagedViewports)
                        {
                            if (RenderObject(rect, pagedViewport, out PointF ObjLocation))
                            {
                                ViewportSerialiser vs = null;
                                // An inner serialiser is built only when the active page is a
                                // WebViewport; otherwise the paged serialiser receives null.
                                if (pagedViewport.ActiveViewport is WebViewport webViewport)
                                {
                                    vs = CreateViewportSerialiser(rect, webViewport);
                                }

                                var view = new PagedViewportSerialiser(Book, Zoom, pagedViewport);
                                view.EnableViewState = false;
                                view.RelativePosition = ObjLocation;
                                view.ViewportSerialiser = vs;
                                viewportDiv.Controls.Add(view);
                            }
                        }
                    }

                    {
                        // The Power BI loops below also have no index counter.
                        foreach (Ivc.Report powerReport in sheet.PowerBIReports)
                        {
                            // Each Power BI object is cast to the web model type that its
                            // serialiser needs; an object of another type throws
                            // InvalidCastException, which the outer catch handles.
                            var r = (Iwc.Report)powerReport;

                            if (RenderObject(rect, r, out PointF ObjLocation))
                            {
                                var reportSerialiser = new ReportSerialiser(Book, Zoom, r);
                                reportSerialiser.EnableViewState = false;
                                reportSerialiser.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(reportSerialiser);
                            }
                        }

                        foreach (Ivc.Dashboard powerDashboard in sheet.PowerBIDashboards)
                        {
                            var d = (Iwc.Dashboard)powerDashboard;

                            if (RenderObject(rect, d, out PointF ObjLocation))
                            {
                                var dashboardSerialiser = new DashboardSerialiser(Book, Zoom, d);
                                dashboardSerialiser.EnableViewState = false;
                                dashboardSerialiser.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(dashboardSerialiser);
                            }
                        }

                        foreach (Ivc.Tile tile in sheet.PowerBITiles)
                        {
                            var t = (Iwc.Tile)tile;

                            if (RenderObject(rect, t, out PointF ObjLocation))
                            {
                                var tileSerialiser = new TileSerialiser(Book, Zoom, t);
                                tileSerialiser.EnableViewState = false;
                                tileSerialiser.RelativePosition = ObjLocation;
                                viewportDiv.Controls.Add(tileSerialiser);
                            }
                        }
                    }

                    {
                        foreach (WidgetContainer container in sheet.WidgetContainers)
                        {
                            // Widget containers are serialised with the shared view state so
                            // widget output can use it.
                            if (RenderObject(rect, container, out PointF objLocation))
                            {
                                var replicaSerialiser = new WidgetSerialiser(Book, Zoom, container, m_ssvState);
                                replicaSerialiser.EnableViewState = false;
                                replicaSerialiser.RelativePosition = objLocation;
                                viewportDiv.Controls.Add(replicaSerialiser);
                            }
                        }
                    }

                    {
                        foreach (WebAnnotatedViewport avp in sheet.AnnotatedViewports)
                        {
                            if (RenderObject(rect, avp, out PointF objLocation))
                            {
                                // Annotated viewports render as a PNG image; see
                                // AnnotatedViewportSerialiser.
                                var avpSerialiser = new AnnotatedViewportSerialiser(Book, Zoom, avp, m_ssvState);
                                avpSerialiser.EnableViewState = false;
                                avpSerialiser.RelativePosition = objLocation;
                                viewportDiv.Controls.Add(avpSerialiser);
                            }
                        }
                    }

                    // Runs after all controls are built and changes only the model's slicer ZIndex
                    // values.
                    UpdateZIndices(sheet);
                }

                // Position and background go on viewportDiv, which is the inner div when groupings
                // exist and the outer div otherwise.
                AddPositionAttributes(viewportDiv);
                AddStyleAttributes(viewportDiv);
                // Only the outer div is added here; the inner div, if any, is already its child.
                Controls.Add(m_Div);

                base.Render(writer);
            }
            catch (Exception ex)
            {
                // User and path are gathered in their own try block, so a failure while reading
                // them still lets the error be logged, with nulls in their place.
                string user = null;
                string path = null;
                try
                {
                    user = Context?.User?.Identity?.Name;
                    path = ((Workbook)Book)?.ReportPath;
                }
                catch
                {
                }
                // The logged entry wraps the original exception with user and path. The writer
                // then gets an HTML error for the original exception, so the failure shows in
                // place of the pane.
                new LoggedException(new ApplicationException("User:\t" + user + Environment.NewLine + "Path:\t" + path, ex)).LogException();                
                ExceptionHandler.WriteHtmlError(new LoggedException(ex), writer);
            }
        }

        /// <summary>
        /// Creates the viewport.
        /// </summary>
        /// <param name="rect">The rect.</param>
        /// <param name="view">The view.</param>
        /// <returns></returns>
        private ViewportSerialiser CreateViewportSerialiser(RectangleF rect, WebViewport view)
        {
            // A viewport already in the ancestor chain is refused, which stops a camera that shows
            // itself or an ancestor from recursing without end; null is returned in that case.
            if (ParentViewPorts == null || !(ParentViewPorts.Contains(view)))
            {
                var vs = new ViewportSerialiser(Book, Zoom, m_ssvState, m_CssCellPadding, view,
                    Range.Worksheet.Name);

                // The pane's settings are copied first; the lines below then override the ones a
                // nested viewport must differ in.
                CopySettings(this, vs);

                vs.SupressContainerDiv = false;
                vs.IsCameraObject = true;
                vs.RenderAllFloatingObjects = false;
                // Only camera-type viewports may freeze panes when nested.
                vs.CanFreezePanes = (view.Type == Viewport.Types.Camera);
                vs.EnableViewState = false;

                // The child inherits this pane's ancestor list, which its own
                // CreateViewportSerialiser checks.
                if (ParentViewPorts != null)
                {
                    vs.ParentViewPorts.AddRange(ParentViewPorts);
                }
                return vs;
            }
            return null;
        }

        private static void UpdateZIndices(WebSheet ws)
        {
            // Only slicers still at ZIndex 0 are numbered. They are ordered by Top descending,
            // then Left ascending, and given 99, 100 and so on. A slicer at Top 50 gets 99 and one
            // at Top 10 gets 100, so the higher slicer stacks above. Once numbered, a slicer is
            // non-zero and later renders leave it alone.
            var objects = ws.DimensionSlicers.Cast<DimensionSlicer>()
                .Where(slicer => slicer.ZIndex == 0).OrderByDescending(slicer => slicer.Top)
                .ThenBy(slicer => slicer.Left);

            var zIndex = 99;
            foreach (var slicer in objects)
            {
                slicer.ZIndex = zIndex;
                zIndex++;
            }
        }

        /// <summary>
        /// Renders the object.
        /// </summary>
        protected bool RenderObject(RectangleF rect,IFloatingWebObject obj, out PointF ObjLocation)
        {
             // Hidden objects are never rendered. The out value is set to empty only because an
             // out parameter must be assigned.
             if (obj.Hidden)
             {
                 ObjLocation = Point.Empty;
                 return false;
             }
            // Containment and the relative location come from WebViewport.Contains, which also
            // receives RenderAllFloatingObjects.
            return WebViewport.Contains(rect, obj, RenderAllFloatingObjects, out ObjLocation);
        }
    }
}
