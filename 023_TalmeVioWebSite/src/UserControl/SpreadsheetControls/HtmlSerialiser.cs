/*
 * Renders a range of a spreadsheet book as HTML, one element per visible cell, while derived
 * classes supply the container, row and cell markup through the abstract members. Render resolves
 * the sheet, lets CellMerger find grid, table and trigger areas (optionally widening the range to
 * whole merges), then walks the range row by row, skipping hidden rows, hidden columns and covered
 * merge cells. For each written cell it fills a fresh CurrentCellState with text, spans, CSS
 * class, custom attributes and inline styles, and calls the private WriteCell, which adds
 * alignment, override and conditional formats before handing the cell to the derived WriteCell.
 * Editable formulas and comments are appended to the shared SpreadsheetViewState, whose list
 * counts become the FID and CID attributes, and links are stored there by cell point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SpreadsheetGear;
using IBorder = SpreadsheetGear.IBorder;
using IBorders = SpreadsheetGear.IBorders;
using IName = SpreadsheetGear.IName;
using ICharacters = SpreadsheetGear.ICharacters;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Model.DataModel;
using TalmeVio.View;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions;
using Color = System.Drawing.Color;
using ValueType = SpreadsheetGear.ValueType;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// Generates HTML rendition of a WebBook and its current state. Base code for HtmlTable and HtmlDiv.
    /// </summary>
    public abstract class HtmlSerialiser : System.Web.UI.Control
    {
        #region Fields

        /// <summary>
        /// Fallback class for a row when neither the row nor the sheet has a style, and for a
        /// non-blank cell with no class whose formatting an embedded object controls.
        /// </summary>
        protected const string DEFAULT_STYLE = "sDef";
        /// <summary>
        /// Fallback class for a non-blank cell that gets no class from a grid area, table area,
        /// cell info, row or column, and whose formatting no embedded object controls.
        /// </summary>
        protected const string DEFAULT_CELL_STYLE = "sC";
        protected ITalmeVioLogger _logger;
        /// <summary>
        /// Shared view state: Render reads its Grids and Tables to build the merge areas and
        /// appends to its Comments, Formulae and Links, so the CID and FID attributes written into
        /// the HTML are positions in these collections.
        /// </summary>
        private readonly SpreadsheetViewState m_ssvState;
        /// <summary>
        /// Padding that the CSS applies inside cells. Its top plus bottom is subtracted from every
        /// row's pixel height, and its left plus right becomes m_WidthDelta when cell widths don't
        /// already include padding.
        /// </summary>
        private readonly Model.Padding m_CssCellPadding;
        /// <summary>
        /// Turns a WebCellInfo override format into entries of the current cell's custom style
        /// dictionary; created once, through the virtual factory, in the constructor.
        /// </summary>
        private readonly CssWriter m_fmtWriter;
        private bool m_WriteInteractiveElements;
        private Browser.RenderModes m_RenderMode;
        private readonly System.Web.UI.AttributeCollection m_Attributes = new System.Web.UI.AttributeCollection(new StateBag());
        private WebBook m_Book;
        private SpreadsheetGear.IRange m_Range;

        /// <summary>
        /// Both prefixes are set at the start of Render from BaseUrl. Microchart URLs get BaseUrl
        /// plus "/Webform/", or no prefix at all (a relative URL) when BaseUrl is empty, while
        /// images such as the comment corner fall back to "..".
        /// </summary>
        private string MicrochartUrlPrefix;
        private string RootUrlPrefix;
        /// <summary>
        /// Top-left cells of merge areas that have already been emitted; any later cell of the same
        /// merge is skipped, so the merge is written once with its spans.
        /// </summary>
        private HashSet<SpreadsheetGear.IRange> m_WrittenMergeCellRoots = new HashSet<SpreadsheetGear.IRange>();
        /// <summary>
        /// Set per render: true means CSS widths already include the padding, so m_WidthDelta
        /// becomes zero.
        /// </summary>
        private bool m_TableCellWidthIncludesPadding;

        /// <summary>
        /// Shared link description for Excel hyperlinks that only have a sub-address, that is, a
        /// jump inside the book; AddLink reads its LinkType for the LT attribute and its hyperlink
        /// colouring.
        /// </summary>
        protected static Model.SpreadsheetFunctions.Link HyperlinkLinkInfo = new Model.SpreadsheetFunctions.Link(null, true, Model.SpreadsheetFunctions.LinkType.Hyperlink, new string[0], new object[0]);

        /// <summary>
        /// Style properties copied from the cell's custom styles onto a validation drop-down, so
        /// the list shows the cell's font and colours.
        /// </summary>
        private static string[] validationCssProps = new string[] { "color", "background-color", "font-family", "font-size", "font-style", "font-weight" };

        /// <summary>
        /// Per-render switches that Render sets from the render mode, the requesting browser, book
        /// permissions and AppSettings; derived renderers and the helpers below read them.
        /// </summary>
        protected bool m_WriteDivForLargeFonts;
        protected bool m_SupportsWhiteSpaceCss;
        /// <summary>
        /// Pixels taken off a column's width when sizing data bars: left plus right padding, or
        /// zero when widths include padding. Example: padding 2 on each side with the flag off
        /// gives 4.
        /// </summary>
        protected int m_WidthDelta;
        protected bool m_WriteNbspInBlankCells;
        protected bool m_AllowHtmlColon;
        protected bool m_WriteCustomStylesToCssClasses;
        protected bool m_InlineMicrocharts;

        /// <summary>
        /// The workbook's "Hyperlink" style, fetched on each render; AddLink underlines grid and
        /// table links when this style is missing or has a single or single-accounting underline.
        /// </summary>
        private SpreadsheetGear.IStyle m_HyperlinkStyle = null;

        /// <summary>
        /// State of the cell being written. Render assigns a new object for every cell it writes,
        /// so values from one cell can't carry into the next.
        /// </summary>
        protected CurrentCellState cellToWriteState;
        protected WebSheet ws;
        protected IWorksheet sheet;

        /// <summary>
        /// Stores state used when generating the export. Group to make resetting faster.
        /// </summary>
        protected class CurrentCellState
        {
            public SpreadsheetGear.IRange cell;                             //Cell being written
            /// <summary>
            /// pt is in sheet co-ordinates; layoutPt counts only rendered rows and columns, so
            /// hidden rows and columns don't leave gaps in it.
            /// </summary>
            public Point pt;                                     //x,y co-ords of current cell in the sheet.
            public Point layoutPt;                               //x,y co-ords of the cell within the rendered layout.
            /// <summary>
            /// Attributes and inline styles collected for the cell; Render creates both before
            /// calling WriteDefaultStyles, so derived defaults can be placed in them.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, string> customAttrs;
            public System.Collections.Generic.Dictionary<string, string> customStyles;
            public WebCellInfo info;

            public string CellText;
            public SpreadsheetGear.ValueType valType;
            public bool CellTextIsBlank;
            public bool CellTextIsHtml;
            public bool WrapText;

            public bool PointInGrid;
            public bool PointInTable;
            public bool PointInEmbeddedObject;
            public bool WriteCellCoOrdinates;
            public bool HasValidation;

            public bool HasCellInfo { get { return info != null; } }
            public IEmbeddedObject embedObj;
            public string[] ValidValues;
            public bool IsMicrochart;

            /// <summary>
            /// Shift of the cell's content in points. A negative width moves text left when a merge
            /// root lies left of the rendered range, so the text lines up with the root.
            /// </summary>
            public Size CellContentOffset;

            /// <summary>
            /// Stay zero unless the cell is a merge root or the start of a MergeInfo run; WriteCell
            /// writes colspan and rowspan attributes only for values above one.
            /// </summary>
            public int colspan;
            public int rowspan;

            /// <summary>
            /// Areas from CellMerger that contain the cell. area and tblarea don't both get set,
            /// because the table lookup is skipped once the point is found in a grid.
            /// </summary>
            public CellMerger.GridArea area;
            public CellMerger.TableArea tblarea;
            public CellMerger.TableColumn tblcol;
            public CellMerger.TriggerArea trgarea;
        }
        #endregion

        #region Abstract Members

        protected abstract void WriteDefaultStyles();
        protected abstract bool EncodeTextNotInHtml { get; }
        protected abstract string StandardContainerElementClass { get; }
        protected abstract void RenderBeginElement(HtmlTextWriter writer, WebSheet ws, Point rangeOrigin);
        protected abstract void RenderBeginContainerElementOpening(HtmlTextWriter writer);
        protected abstract void RenderContainerElementCustomElements(HtmlTextWriter writer, WebSheet ws);
        protected abstract void RenderContainerEndElement(HtmlTextWriter writer);
        protected abstract bool WriteEmptyCells { get; }
        protected abstract string CellElementName { get; }
        protected abstract string EmptyElementClosingHtml { get; }

        #endregion

        #region Properties Affecting HTML Output

        public bool PositionAbsolute { get; set; }

        #endregion

        /// <summary>
        /// Takes the logger from ServiceProvider, with no view state and zero CSS padding.
        /// </summary>
        public HtmlSerialiser()
            : this(ServiceProvider.Current.GetInstance<ITalmeVioLogger>(), null, new Model.Padding(0))
        {
        }
        /// <summary>
        /// PositionAbsolute and ExpandRangeForMerge start as true. CreateCellFormatWriter is
        /// virtual and is called here, so an override runs before the derived class's own
        /// constructor body.
        /// </summary>
        public HtmlSerialiser(ITalmeVioLogger logger, SpreadsheetViewState ssvState, Model.Padding CssCellPadding)
        {
            _logger = logger;
            m_ssvState = ssvState;
            m_CssCellPadding = CssCellPadding;
            this.PositionAbsolute = true;
            this.ExpandRangeForMerge = true;
            m_fmtWriter = CreateCellFormatWriter();
        }
        /// <summary>
        /// Override to supply a different CssWriter for override formats.
        /// </summary>
        protected virtual CssWriter CreateCellFormatWriter()
        {
            return new CssWriter();
        }

        public bool WriteInteractiveElements
        {
            get { return m_WriteInteractiveElements; }
            set { m_WriteInteractiveElements = value; }
        }

        public Browser.RenderModes RenderMode
        {
            get
            {
                return m_RenderMode;
            }

            set
            {
                m_RenderMode = value;
            }
        }

        /// <summary>
        /// Any attributes to write to the html control.
        /// </summary>
        public System.Web.UI.AttributeCollection Attributes
        {
            get { return m_Attributes; }
        }

        /// <summary>
        /// Book to format.
        /// </summary>
        public WebBook Book { get { return m_Book; } set { m_Book = value; } }

        /// <summary>
        /// Range to format.
        /// </summary>
        public IRange Range { get { return m_Range; } set { m_Range = value; } }

        /// <summary>
        /// True to expand the Range value to include merged cells.
        /// </summary>
        public bool ExpandRangeForMerge { get; set; }

        /// <summary>
        /// Base Url to use when referencing any files this control exports. When empty, ".." is used for
        /// resources of this web application.
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// True to allow images to be encoded into the HTML output. Setting this to true might enable users to
        /// generate very large requests.
        /// </summary>
        public bool SupportDataUrls { get; set; }

        /// <summary>
        /// Combined with AppSettings.AllowHtmlColon at the start of Render; when either is true,
        /// text starting with "HTML:" is written as raw markup by EncodeCellText.
        /// </summary>
        internal bool AllowHtmlColon { get; set; }
        public IRange HiddenRange { get; internal set; }

        #region Cell Attributes to Use When Rendering HTML

        /// <summary>
        /// Read-only views of cellToWriteState for derived WriteCell implementations; they only
        /// hold meaningful values inside Render's loop, after the state for the current cell has
        /// been assigned.
        /// </summary>
        protected IRange cellToWrite { get { return this.cellToWriteState.cell; } }
        protected Point p { get { return this.cellToWriteState.pt; } }
        protected Dictionary<string, string> customAttrs { get { return this.cellToWriteState.customAttrs; } }
        protected Dictionary<string, string> customStyles { get { return this.cellToWriteState.customStyles; } }
        protected WebCellInfo info { get { return this.cellToWriteState.info; } }
        protected bool HasCellInfo { get { return this.cellToWriteState.HasCellInfo; } }
        protected string CellText { get { return this.cellToWriteState.CellText; } }
        protected SpreadsheetGear.ValueType valType { get { return this.cellToWriteState.valType; } }
        protected bool CellTextIsBlank { get { return this.cellToWriteState.CellTextIsBlank; } }
        protected bool CellTextIsHtml { get { return this.cellToWriteState.CellTextIsHtml; } }
        protected bool WrapText { get { return this.cellToWriteState.WrapText; } }
        protected bool PointInGrid { get { return this.cellToWriteState.PointInGrid; } }
        protected bool PointInTable { get { return this.cellToWriteState.PointInTable; } }
        protected bool PointInEmbeddedObject { get { return this.cellToWriteState.PointInEmbeddedObject; } }
        protected bool WriteCellCoOrdinates { get { return this.cellToWriteState.WriteCellCoOrdinates; } }
        protected bool HasValidation { get { return this.cellToWriteState.HasValidation; } }
        protected IEmbeddedObject embedObj { get { return this.cellToWriteState.embedObj; } }
        protected string[] ValidValues { get { return this.cellToWriteState.ValidValues; } }
        protected bool IsMicrochart { get { return this.cellToWriteState.IsMicrochart; } }
        protected Size CellContentOffset { get { return this.cellToWriteState.CellContentOffset; } }
        protected int colspan { get { return this.cellToWriteState.colspan; } }
        protected int rowspan { get { return this.cellToWriteState.rowspan; } }
        protected CellMerger.GridArea area { get { return this.cellToWriteState.area; } }
        protected CellMerger.TableArea tblarea { get { return this.cellToWriteState.tblarea; } }
        protected CellMerger.TableColumn tblcol { get { return this.cellToWriteState.tblcol; } }
        protected CellMerger.TriggerArea trgarea { get { return this.cellToWriteState.trgarea; } }

        #endregion

        /// <summary>
        /// Order matters: the merger must run before the loop because it supplies the grid, table
        /// and trigger areas and may replace Range, and the browser-dependent flags and padding
        /// must be set before the first cell is written. The whole pass runs inside a debug timer
        /// that logs the sheet name and address.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            using (_logger.DebugTimer("Render for {worksheet}!{address}", Range.Worksheet.Name, Range.Address).WithCallerName())
            {
                this.MicrochartUrlPrefix = !string.IsNullOrEmpty(this.BaseUrl) ? this.BaseUrl + "/Webform/" : null;
                this.RootUrlPrefix = !string.IsNullOrEmpty(this.BaseUrl) ? this.BaseUrl : "..";

                // The WebSheet and IWorksheet are looked up by the range's sheet name and kept in
                // fields, so helpers such as AddLink, AddQueryTableAttributes and the border code
                // can reach them without parameters.
                WebSheet ws = Book.WebSheets[Range.Worksheet.Name];
                this.ws = ws;
                IWorksheet sheet = Book.Workbook.Worksheets[ws.Name];
                this.sheet = sheet;

                m_HyperlinkStyle = Book.Workbook.Styles["Hyperlink"];

                //Merge Area
                List<CellMerger.GridArea> GridAreas = null;
                List<CellMerger.TableArea> TableAreas = null;
                List<CellMerger.TableColumn> TableColumns = null;
                List<CellMerger.TriggerArea> TriggerAreas = null;

                using (_logger.DebugTimer("MergeWorkSheet for {worksheet}!{address}", Range.Worksheet.Name, Range.Address).WithCallerStep("MergeWorkSheet"))
                {
                    // The merger is disposed once its lists are copied out; the lists stay in use
                    // for the whole loop. PointToPixelRatio must be set before MergeWorkSheet
                    // runs.
                    using (CellMerger merger = new CellMerger(Book, ws, Range, m_ssvState.Grids, m_ssvState.Tables))
                    {
                        GridAreas = merger.GridAreas;
                        TableAreas = merger.TableAreas;
                        TableColumns = merger.TableColumns;
                        TriggerAreas = merger.TriggerAreas;

                        merger.PointToPixelRatio = Book.WindowInfo.PointToPixelRatio;
                        IRange mergedRange = merger.MergeWorkSheet();

                        // When expanding, Range becomes the merged range, so a merge that is only
                        // partly inside the requested range is written whole; otherwise merge
                        // roots above or left of the origin take the partial-merge path further
                        // down.
                        if (this.ExpandRangeForMerge)
                        {
                            this.Range = mergedRange;
                        }
                    }
                }
                this.m_AllowHtmlColon = this.AllowHtmlColon || AppSettings.AllowHtmlColon;

                this.m_WriteNbspInBlankCells = this.Book.Permissions.IsPermissionAllowed(BookPermissions.WriteNbspInBlankCells, false);
                this.m_WriteCustomStylesToCssClasses = AppSettings.WriteCustomStylesToCssClasses;
                this.m_InlineMicrocharts = AppSettings.InlineMicrocharts;

                // Printable output without canvas turns off data URLs, large-font divs and
                // white-space CSS and treats widths as including padding; otherwise these follow
                // the requesting browser, with IsRealIE7 turning off the width and white-space
                // handling.
                if (this.RenderMode == Browser.RenderModes.PrintableNoCanvas)
                {
                    this.m_TableCellWidthIncludesPadding = true;
                    this.SupportDataUrls = false;
                    this.m_WriteDivForLargeFonts = false;
                    this.m_SupportsWhiteSpaceCss = false;
                }
                else
                {
                    this.m_TableCellWidthIncludesPadding = !Browser.IsRealIE7(Context.Request.Browser);
                    this.SupportDataUrls = Browser.SupportsDataUrls(Context.Request.Browser);
                    this.m_WriteDivForLargeFonts = true;
                    this.m_SupportsWhiteSpaceCss = !Browser.IsRealIE7(Context.Request.Browser);
                }

                /******
                 * border: 1px solid <color> is either 1 or 2 px height. Thus, we need to allow for 
                 * 4px height in each cell 1px top + 1px bottom + 1px border top + 1px border bottom.
                 * In IE7 if you give a div height of 13px 
                 * containing a single empty div height 13px plus border top 1px plus border bottom 1px 
                 * then you get a total height of 16px.
                 */
                int cellPaddingY = (this.m_CssCellPadding.Top + this.m_CssCellPadding.Bottom);
                // Example: top and bottom padding of 1 give cellPaddingY 2, or 3 when IsRealIE7
                // matches; RenderRowStartElement subtracts this from each row's pixel height.
                if (Browser.IsRealIE7(Context.Request.Browser))
                {
                    cellPaddingY += 1;
                }
                this.m_WidthDelta = this.m_TableCellWidthIncludesPadding ? 0 : (this.m_CssCellPadding.Left + this.m_CssCellPadding.Right);
                // The target of the last action's link gets the id XL3ScrollTo, and an internet
                // link on this sheet that was activated on the server gets XL3Click. The point
                // (-1,-1) can't match a cell, so a missing target just means no id is written.
                Model.Range linkedTo = this.Book.LastActionInfo.LinkTo;
                Point ptLinkedTo = linkedTo != null ? linkedTo.Location : new Point(-1, -1);
                Point psClicked = new Point(-1, -1);
                if (this.Book.LastActionInfo?.XL3LinkClickInfo?.ActivatedOnServer == true && this.Book.LastActionInfo.XL3LinkClickInfo.LinkLocation != null &&
                    this.Book.LastActionInfo.XL3LinkClickInfo.LinkLocation.Worksheet.Name == ws.Name &&
                    this.Book.LastActionInfo.XL3LinkClickInfo.Link.LinkTo.IsInternetAddress())
                {
                    psClicked = this.Book.LastActionInfo.XL3LinkClickInfo.LinkLocation.Location;
                }
                Point origin = new Point(Range.Column, Range.Row);
                RenderBeginElement(writer, ws, origin);
                RenderContainerElementCustomElements(writer, ws);

                // Loop state. rowIsRendered is true while an opened row has had no cell written;
                // isInRowGroup is true while a row element is open; rowAlreadyWritten holds a
                // hidden row so its other cells are skipped; the last GID and TID per row let
                // those attributes be left out when unchanged.
                int HtmlRowHeight = -1;
                int prevRowIndex = -1;
                IRange cellForLastCellInRow = null;
                int maxFontSize = 10;
                bool rowIsRendered = false;
                bool isInRowGroup = false;
                int rowAlreadyWritten = -1;
                int lastGridIdWrittenInRow = -1;
                int lastTableIdWrittenInRow = -1;
                int layoutY = -1;
                int cellContentAreaX = -1;

                // The loop relies on cells arriving row by row: a change of row index is what
                // closes the previous row and opens the next.
                foreach (IRange cell in this.Range)
                {
                    int rowIndex = cell.Row;

                    if (rowIndex != prevRowIndex)
                    {
                        // True only when the previous row was opened but none of its cells was
                        // written, because rowIsRendered is cleared after every written cell; the
                        // blank cell element stops the row from being empty.
                        if (rowIsRendered)
                        {
                            //Write a blank cell to end the current row.
                            writer.Write("<" + this.CellElementName + " />");
                        }

                        if (isInRowGroup)
                        {
                            this.RenderRowEndElement(cellForLastCellInRow, writer);
                        }

                        // prevRowIndex is not updated for hidden rows, so every later cell of a
                        // hidden row comes back into this block; isInRowGroup is already false,
                        // and this check skips the cell without further work.
                        if (rowIndex == rowAlreadyWritten)
                        {
                            continue;
                        }

                        if (ws.RowHidden(cell))
                        {
                            //We are not going to write this row.
                            rowIsRendered = false;
                            isInRowGroup = false;
                            rowAlreadyWritten = rowIndex;
                            continue;
                        }

                        rowAlreadyWritten = -1;
                        lastGridIdWrittenInRow = lastTableIdWrittenInRow = -1;
                        //This is a new row that we will write.
                        layoutY += 1;
                        cellContentAreaX = -1;

                        RenderRowStartElement(writer, ws, cell, rowIndex, cellPaddingY, out HtmlRowHeight);
                        // The maximum font size is derived from the row height once per row and
                        // passed to every WriteCell call in the row.
                        maxFontSize = this.CalcMaxTextSize(ws, cell);
                        rowIsRendered = true;
                        isInRowGroup = true;
                    }

                    // Unlike hidden rows, hidden columns update prevRowIndex, so the row change
                    // logic above doesn't run again for the next cell in the same row.
                    if (ws.ColumnHidden(cell))
                    {
                        prevRowIndex = rowIndex;
                        continue;
                    }

                    cellContentAreaX += 1;

                    this.cellToWriteState = new CurrentCellState();
                    // A merged cell is written through its top-left root, once, with spans that
                    // leave out hidden rows and columns; every other cell of the same merge is
                    // skipped.
                    if (cell.MergeCells)
                    {
                        IRange merge = cell.MergeArea;
                        this.cellToWriteState.cell = merge[0, 0];

                        if (!m_WrittenMergeCellRoots.Contains(cellToWrite))
                        {
                            GetMergeSize(merge, ws, out cellToWriteState.colspan, out cellToWriteState.rowspan);
                            m_WrittenMergeCellRoots.Add(cellToWrite);
                        }
                        else
                        {
                            prevRowIndex = rowIndex; continue;
                        }
                    }
                    else
                    {
                        this.cellToWriteState.cell = cell;
                    }

                    this.cellToWriteState.customAttrs = new Dictionary<string, string>();
                    this.cellToWriteState.customStyles = new Dictionary<string, string>();
                    // Called after the dictionaries exist so derived classes can seed the cell's
                    // defaults in them.
                    WriteDefaultStyles();

                    // p is the sheet position of the written cell, which for a merge is the root,
                    // not the enumerated cell; cell info, grid, table and trigger lookups all use
                    // p.
                    this.cellToWriteState.pt = new Point(cellToWrite.Column, cellToWrite.Row);
                    this.cellToWriteState.layoutPt = new Point(cellContentAreaX, layoutY);

                    bool writeCellInfo = CellGrid.TryGetValue(ws.CellGrid, this.p, out cellToWriteState.info);
                    if (this.p == ptLinkedTo)
                    {
                        customAttrs.Add("id", "XL3ScrollTo");
                    }
                    else if (this.p == psClicked)
                    {
                        customAttrs.Add("id", "XL3Click");
                    }

                    // A MergeInfo describes a horizontal run that starts at the enumerated cell.
                    // At its start the run is written once with colspan HtmlColSpan + 1 and
                    // rowspan 1, for example HtmlColSpan 2 gives colspan 3; cells carrying a
                    // MergeInfo that starts elsewhere are skipped.
                    if (writeCellInfo && info.MergeInfo != null)
                    {
                        if (info.MergeInfo.Row == cell.Row && info.MergeInfo.Column == cell.Column)
                        {
                            this.cellToWriteState.colspan = info.MergeInfo.HtmlColSpan + 1;
                            this.cellToWriteState.rowspan = 1;
                            this.cellToWriteState.cell = info.MergeInfo.CellToWrite;
                            m_WrittenMergeCellRoots.Add(cellToWrite);

                            // The written cell can sit inside the run, so the left border is taken
                            // from the run's first column and the right border from column
                            // MergeInfo.Column + ColSpan when those differ from the written cell.
                            if (info.MergeInfo.Column < cellToWrite.Column)
                            {
                                customStyles["border-left"] = GetBorderStyleAttributes(sheet.Cells[rowIndex, info.MergeInfo.Column].Borders[BordersIndex.EdgeLeft]);
                            }

                            if (info.MergeInfo.Column + info.MergeInfo.ColSpan > cellToWrite.Column)
                            {
                                customStyles["border-right"] = GetBorderStyleAttributes(sheet.Cells[rowIndex, info.MergeInfo.Column + info.MergeInfo.ColSpan].Borders[BordersIndex.EdgeRight]);
                            }

                            // When the run writes a different cell from the enumerated one, p and
                            // the cell info are reloaded for that cell so later lookups use it.
                            if (cellToWrite.Column != p.X || cellToWrite.Row != p.Y)
                            {
                                this.cellToWriteState.pt = new Point(cellToWrite.Column, cellToWrite.Row);
                                writeCellInfo = CellGrid.TryGetValue(ws.CellGrid, this.p, out cellToWriteState.info);
                            }
                        }
                        else
                        {
                            prevRowIndex = rowIndex; continue;
                        }
                    }

                    // Only spans, text and the content offset survive on this path; validation,
                    // embedded object, grid and table membership, coordinates and wrapping are all
                    // cleared for the hanging merge cell.
                    if ((colspan > 1 || rowspan > 1) && (p.X < origin.X || p.Y < origin.Y))
                    {
                        #region Merge cell hangs up and/or left
                        /*
                         * We are here because we are writing a cell that extends up and/or left
                         * from that actually containing this cell. Those merge cells already written
                         * colspan or rows pan could overrun this cell. For example, take a merge
                         * A1:E5 and B3:C3. if we write C2 it has a colspan of two, however C1 has been
                         * written with A1:E1 it has colspan of 5. Therefore we simply reduce the 
                         * spans appropriately, see a 1:1 cell at C2.
                         */
                        SetupPartiallyMergedCellAttributes(origin, this.p, ref cellToWriteState.colspan, ref cellToWriteState.rowspan);
                        // Text is shown only when the root shares the enumerated cell's row.
                        // Example: root in column 3 and first rendered cell in column 5 give
                        // phantomColumns 2; the widths of columns 3 and 4 are summed and the text
                        // is shifted left by that total, so it starts where the root starts.
                        if (cellToWrite.Row == cell.Row)
                        {
                            //Only write text in first row of merged area
                            this.cellToWriteState.CellText = cellToWrite.Text;

                            int phantomColumns = (cell.Column - cellToWrite.Column);

                            double width = 0;
                            for (int i = -phantomColumns; i < 0; i++)
                            {
                                width += ws.ColumnWidth(cell.Offset(0, i));
                            }

                            //Negative offset
                            this.cellToWriteState.CellContentOffset = new Size((int)-width, 0);
                        }
                        else
                        {
                            this.cellToWriteState.CellText = null;
                        }
                        this.cellToWriteState.CellTextIsBlank = string.IsNullOrEmpty(CellText);

                        //Ignore these...
                        this.cellToWriteState.ValidValues = null;
                        this.cellToWriteState.embedObj = null;
                        this.cellToWriteState.valType = ValueType.Empty;
                        this.cellToWriteState.HasValidation = false;
                        this.cellToWriteState.WriteCellCoOrdinates = false;
                        this.cellToWriteState.PointInTable = false;
                        this.cellToWriteState.PointInGrid = false;
                        this.cellToWriteState.WrapText = false;
                        #endregion
                    }
                    else
                    {
                        #region CellSpanningToBottomRight
                        // Grid membership wins: the table lookup runs only when the point isn't in
                        // a grid, and the embedded object is taken from whichever area was found.
                        this.cellToWriteState.PointInGrid = CellMerger.TryGetArea(GridAreas, this.p, out this.cellToWriteState.area);
                        this.cellToWriteState.PointInTable = (cellToWriteState.PointInGrid) ? false : CellMerger.TryGetArea(TableAreas, this.p, out this.cellToWriteState.tblarea);
                        this.cellToWriteState.embedObj = (IEmbeddedObject)cellToWriteState.area?.EmbeddedObject ?? cellToWriteState.tblarea?.EmbeddedObject;

                        if (PointInTable)
                        {
                            CellMerger.TryGetColumn(TableColumns, this.p, out this.cellToWriteState.tblcol);
                        }

                        // A cell inside a trigger area carries the area's index in the VPT
                        // attribute.
                        if (CellMerger.TryGetArea(TriggerAreas, this.p, out this.cellToWriteState.trgarea))
                        {
                            customAttrs["VPT"] = trgarea.Index.ToString();
                        }

                        this.cellToWriteState.CellText = cellToWrite.Text;
                        this.cellToWriteState.WriteCellCoOrdinates = false;
                        this.cellToWriteState.valType = cellToWrite.ValueType;
                        // A microchart is recognised when the cell's text value equals the marker
                        // string here; GetImageTag then replaces the text with an image tag or
                        // inline HTML and decides whether the cell is treated as a microchart.
                        this.cellToWriteState.IsMicrochart = valType == SpreadsheetGear.ValueType.Text && (string)cellToWrite.Value == "ᝬ";

                        if (IsMicrochart)
                        {
                            this.cellToWriteState.IsMicrochart = GetImageTag(cellToWrite, writeCellInfo, info, out this.cellToWriteState.CellText);
                            // Inline microchart markup is allowed to spill out of the cell
                            // vertically instead of being clipped.
                            if (IsMicrochart && m_InlineMicrocharts)
                            {
                                customStyles["overflow-y"] = "visible";
                            }
                        }
                        this.cellToWriteState.CellTextIsBlank = string.IsNullOrEmpty(CellText);
                        this.cellToWriteState.WrapText = cellToWrite.WrapText;
                        // With wrapping off, line breaks in the text become spaces, so the content
                        // stays on one line.
                        if (!CellTextIsBlank && !WrapText)
                        {
                            this.cellToWriteState.CellText = CellText.Replace('\n', ' ');
                        }

                        if (PointInGrid || PointInTable)
                        {
                            //Make important cell content text:- microcharts dont need this.
                            if (!IsMicrochart && !CellTextIsBlank && valType == SpreadsheetGear.ValueType.Text)
                            {
                                // Inside grids and tables only text values go through
                                // EncodeCellText; numbers and other types keep their formatted
                                // text. GetAnchorText follows the same rule so link text isn't
                                // encoded twice.
                                this.cellToWriteState.CellText = EncodeCellText(CellText, false);
                            }

                            if (PointInGrid)
                            {
                                AddGridCellAttributes(area, ref this.cellToWriteState.WriteCellCoOrdinates, ref lastGridIdWrittenInRow);
                                // UL=0 marks a locked cell in a grid that requires unlocked cells.
                                // Otherwise, for a writeback grid and a writeable cell, UL=1 is
                                // added only at rule level, and ULType=PL when the cell has level
                                // resolutions.
                                if (area.Grid.WritebackOptions.CellMustBeUnlocked && cellToWrite.Locked)
                                {
                                    customAttrs["UL"] = "0";
                                }
                                else if (area.Grid.WritebackOptions.AllowWriteback && CellHasContent(CellInfo.InfoFlags.IsWriteable))
                                {
                                    if (area.Grid.WritebackOptions.AtLevel == WritebackAtLevel.Rule)
                                    {
                                        customAttrs["UL"] = "1";
                                    }

                                    if (CellHasContent(CellInfo.InfoFlags.LevelResolutions))
                                    {
                                        customAttrs["ULType"] = "PL";
                                    }
                                }
                                // When data entry is on, cells the grid has written get the
                                // UpdatedSelf format applied to their override format, which
                                // WriteCell later turns into CSS.
                                if (this.Book.DataEntryOptions.EnableDataEntry && !area.Grid.LeaveUserFormatting && area.Grid.WrittenCells.Contains(this.p))
                                {
                                    Model.CellFormat.Apply(this.Book.GridFormats.GetCellFormatRange(GridFormatType.UpdatedSelf), info.OverrideFormat);
                                }
                            }
                            else if (PointInTable)
                            {
                                AddTableCellAttributes(ref this.cellToWriteState.WriteCellCoOrdinates, ref lastTableIdWrittenInRow);
                                // Cells of editable tables always carry coordinates. If
                                // UpdateEditableTableCell appended button markup, the blank flag
                                // is recomputed, because a blank cell may now have content.
                                if (tblarea.Table.EnableDataEntry)
                                {
                                    cellToWriteState.WriteCellCoOrdinates = true;
                                    if (UpdateEditableTableCell(ref this.cellToWriteState.CellText))
                                    {
                                        this.cellToWriteState.CellTextIsBlank = string.IsNullOrEmpty(CellText);
                                    }
                                }
                            }

                            // Inside grids and tables only extended formulas count as editable
                            // here; the sheet branch below allows the full set of formula kinds.
                            if (WriteInteractiveElements)
                            {
                                AddFormulaAttributes(WebCellInfo.CellContentTypes.ExtendedFormula, ref this.cellToWriteState.WriteCellCoOrdinates);
                            }
                        }
                        else
                        {
                            //Make important cell content text:- microcharts dont need this.
                            if (!CellTextIsBlank && !IsMicrochart)
                            {
                                this.cellToWriteState.CellText = EncodeCellText(CellText, false);
                            }

                            if (WriteInteractiveElements)
                            {
                                AddFormulaAttributes(WebCellInfo.CellContentTypes.GridFormula | WebCellInfo.CellContentTypes.TableFormula | 
                                    WebCellInfo.CellContentTypes.ExtendedFormula | WebCellInfo.CellContentTypes.ExtendedEditable |
                                    WebCellInfo.CellContentTypes.RenderedFormatting | WebCellInfo.CellContentTypes.SheetHeaderFormula |
                                    WebCellInfo.CellContentTypes.EditableTable | WebCellInfo.CellContentTypes.ScriptFormula |
                                    WebCellInfo.CellContentTypes.CalcEngineFormula, ref this.cellToWriteState.WriteCellCoOrdinates);
                            }

                            // Server event flags are written as their integer value in EID, and
                            // the coordinates let the client report which cell raised them.
                            if (writeCellInfo && info.ServerEvents != WebCellInfo.EventTypes.None)
                            {
                                this.customAttrs["EID"] = ((int)this.info.ServerEvents).ToString();
                                this.cellToWriteState.WriteCellCoOrdinates = true;
                            }
                            // Every query table of the sheet is checked, so the cost grows with
                            // the number of query tables times the number of written cells.
                            if (ws.QueryTables.Count > 0)
                            {
                                AddQueryTableAttributes(ws);
                            }
                        }

                        // CID is the comment's position in m_ssvState.Comments, read before it is
                        // added, so the first comment gets 0. The corner image marks the cell as
                        // having a comment.
                        if (WriteInteractiveElements && Book.WindowInfo.DisplayCommentIndicator != WindowInfo.CommentDisplayMode.NoIndicator && cellToWrite.Comment != null)
                        {
                            this.cellToWriteState.WriteCellCoOrdinates = true;
                            Comment comment = new Comment(cellToWrite, ws, this.p);
                            customAttrs["CID"] = m_ssvState.Comments.Count.ToString();
                            customStyles["background-image"] = "url(" + RootUrlPrefix + "/Images/CommentCorner.gif)";
                            customStyles["background-repeat"] = "no-repeat";
                            customStyles["background-position"] = "top right";
                            m_ssvState.Comments.Add(comment);
                        }

                        // && binds tighter than ||, so this runs for a non-blank cell with a shell
                        // formula or for any cell with at least one Excel hyperlink.
                        if (!CellTextIsBlank && CellHasContent(WebCellInfo.CellContentTypes.ShellFormula) || cellToWrite.Hyperlinks.Count > 0)
                        {
                            AddHyperlinkAttributes(ref this.cellToWriteState.CellText, ref this.cellToWriteState.WriteCellCoOrdinates, ref this.cellToWriteState.CellTextIsHtml);
                        }

                        // Validation handling for drop downs in cells.
                        this.cellToWriteState.HasValidation = this.TryGetValidation(cellToWrite, out this.cellToWriteState.ValidValues);
                        if (this.HasValidation)
                        {
                            // Mark the drop down list as a position that it will sit at the top of the cell.
                            customStyles["position"] = "relative";
                            this.cellToWriteState.WriteCellCoOrdinates = true;
                        }

                        // Comment frames whose source area contains the cell add their GUIDs in
                        // the cf attribute.
                        AddCommentFrameAttrs(ws, ref this.cellToWriteState.WriteCellCoOrdinates);
                        #endregion
                    }

                    // Class precedence: grid area class, then table area class, then the cell info
                    // style, then, unless an embedded object controls formatting, the row style
                    // and finally the column style.
                    string CssClass = null;
                    bool formattedByEmbeddedObject = embedObj != null && !embedObj.LeaveUserFormatting;
                    if (PointInGrid && area.CssClass != null)
                    {
                        CssClass = area.GetCssClass(this.p);
                    }
                    else if (PointInTable && tblarea.CssClass != null)
                    {
                        CssClass = tblarea.GetCssClass(this.p);
                    }
                    else if (writeCellInfo && !string.IsNullOrEmpty(info.Style))
                    {
                        CssClass = info.Style;
                    }
                    else if (!formattedByEmbeddedObject)
                    {
                        RowColumnInfo rowColInfo;
                        //use row style if not null
                        if (ws.RowInfo.TryGetValue(this.p.Y, out rowColInfo) && rowColInfo.Style != null)
                        {
                            CssClass = rowColInfo.Style;
                        }
                        //otherwise use column style if not null
                        else if (ws.ColumnInfo.TryGetValue(this.p.X, out rowColInfo) && rowColInfo.Style != null)
                        {
                            CssClass = rowColInfo.Style;
                        }
                    }
                    // A blank cell with no class gets no class attribute; a non-blank one falls
                    // back to one of the two defaults.
                    if (CssClass != null || !CellTextIsBlank)
                    {
                        if (CssClass == null)
                        {
                            CssClass = formattedByEmbeddedObject ? DEFAULT_STYLE : DEFAULT_CELL_STYLE;
                        }
                        AddClass(CssClass);
                    }
                    // Cleared after every written cell, so the blank end-of-row cell is only added
                    // for rows in which nothing was written.
                    rowIsRendered = false;
                    this.WriteCell(writer, HtmlRowHeight, maxFontSize);
                    // The last enumerated cell, not the written cell, is what RenderRowEndElement
                    // receives.
                    cellForLastCellInRow = cell;
                    prevRowIndex = rowIndex;

                }

                // Closes the last row, which the row change logic never reaches because no further
                // row follows.
                if (isInRowGroup)
                {
                    RenderRowEndElement(cellForLastCellInRow, writer);

                    // Keep watching for browsers other than IE for redraw issues.
                    if (Browser.IsWebKit(Context.Request.Browser))
                    {
                        //This is required to achieve the tight packing of cells as with the table renderer,
                        //refer to bug 10453 for test scenarios.
                        this.RenderBottomBorders(writer);
                    }
                }

                // Closes the container opened by RenderBeginElement.
                RenderContainerEndElement(writer);
            }
        }

        /// <summary>
        /// Collects the GUIDs of all comment frames whose source area contains the current cell
        /// into one comma-separated cf attribute. Example: two frames give "guidA,guidB". Any match
        /// also turns on coordinates.
        /// </summary>
        private void AddCommentFrameAttrs(WebSheet ws, ref bool WriteCellCoords)
        {
            var frameGuids = ws.CommentFrames.Where(cf => cf.SourceRange != null && cf.SourceRange.Area.Contains(this.p)).Select(cf => cf.Guid.ToString());

            if (frameGuids.Any())
            {
                WriteCellCoords = true;

                string sep = "";
                foreach (var frame in frameGuids)
                {
                    string existing;
                    customAttrs.TryGetValue("cf", out existing);
                    customAttrs["cf"] = existing + sep + frame;
                    sep = ",";
                }
            }
        }

        /// <summary>
        /// Appends to the class attribute instead of replacing it. Example: AddClass("a") then
        /// AddClass("b") gives "a b".
        /// </summary>
        private void AddClass(string className)
        {
            string cls;
            if (!customAttrs.TryGetValue("class", out cls))
            {
                customAttrs["class"] = className;
            }
            else
            {
                customAttrs["class"] = cls + " " + className;
            }
        }

        /// <summary>
        /// Handles two kinds of link. A shell formula link from the function runtime sets link
        /// attributes and may turn the text into an anchor; otherwise the cell's first Excel
        /// hyperlink becomes an anchor for web, mail or phone addresses, or link attributes for a
        /// sub-address jump.
        /// </summary>
        private void AddHyperlinkAttributes(ref string CellText, ref bool WriteCellCoOrdinates, ref bool CellTextIsHtml)
        {
            //HYPERLINKS
            if (CellTextIsBlank == false && CellHasContent(WebCellInfo.CellContentTypes.ShellFormula))	//HLINK worksheet function
            {
                Model.SpreadsheetFunctions.Link link;
                if (Book.FuncRuntime.TryGetLink(ws.Name, this.p.X, this.p.Y, out link))
                {
                    AddLink(link);

                    // Recorded by cell point in the shared view state, replacing any earlier entry
                    // for the same point.
                    m_ssvState.Links[this.p] = link;

                    WriteCellCoOrdinates = true;
                    if (string.IsNullOrEmpty(link.LinkTo) == false)
                    {
                        // Save-and-restore links carry their target, upper-cased, in the LB
                        // attribute instead of an anchor.
                        if (link.LinkType == Model.SpreadsheetFunctions.LinkType.SaveAndRestore)
                        {
                            //Mark up link for Save & Restore
                            customAttrs["LB"] = link.LinkTo.ToUpperInvariant();
                        }
                        else if (link.LinkTo.IsInternetAddress() || link.LinkTo.IsRelativeInternetAddress() ||
                                    link.LinkTo.IsMailToAddress() || link.LinkTo.IsPhoneAddress())
                        {
                            bool hasCellStyle = HasCellInfo && !string.IsNullOrEmpty(info.Style);
                            // With SaveHtmlOnWeb allowed, a plain hyperlink's anchor points to "#"
                            // and the real address goes into the WRL attribute; otherwise the
                            // address is the href.
                            if (link.LinkType == Model.SpreadsheetFunctions.LinkType.Hyperlink && Book.Permissions.IsPermissionAllowed(BookPermissions.SaveHtmlOnWeb, false))
                            {
                                CellText = GenerateAnchor("#", GetAnchorText(CellText), cellToWrite, hasCellStyle, link.Target, link.TargetFrame);
                                CellTextIsHtml = true;
                                customAttrs["WRL"] = link.LinkTo;
                            }
                            else
                            {
                                CellText = GenerateAnchor(link.LinkTo, GetAnchorText(CellText), cellToWrite, hasCellStyle, link.Target, link.TargetFrame);
                                CellTextIsHtml = true;
                            }
                        }
                    }
                }
            }
            else if (cellToWrite.Hyperlinks.Count > 0)
            {
                // Only the first Excel hyperlink is used. Address plus "#" plus SubAddress forms
                // the target, for example "page.htm" and "top" give "page.htm#top"; with no
                // address the email subject is used.
                IHyperlink hl = cellToWrite.Hyperlinks[0];
                if (hl.Address != null || hl.EmailSubject != null)
                {
                    string address;
                    if (hl.Address != null)
                    {
                        address = hl.Address;
                        if (hl.SubAddress != null)
                        {
                            address += "#" + hl.SubAddress;
                        }
                    }
                    else
                    {
                        address = hl.EmailSubject;
                    }
                    if (address.IsInternetAddress() || address.IsRelativeInternetAddress() ||
                        address.IsMailToAddress() || address.IsPhoneAddress())
                    {
                        CellText = GenerateAnchor(address, GetAnchorText(CellText), cellToWrite, false, Model.SpreadsheetFunctions.Link.Targets.Default);
                        CellTextIsHtml = true;
                    }
                }
                else if (hl.SubAddress != null)
                {
                    // A hyperlink with only a sub-address points inside the book, so it gets the
                    // shared link attributes and coordinates rather than an anchor.
                    AddLink(HyperlinkLinkInfo);
                    WriteCellCoOrdinates = true;
                }
            }
        }
        /// <summary>
        /// Anchor text must be HTML-encoded exactly once. Text that is already HTML, or that Render
        /// already passed through EncodeCellText (the same grid, table, microchart and value type
        /// conditions), is returned as is; anything else is encoded here.
        /// </summary>
        private string GetAnchorText(string text)
        {
            if (CellTextIsHtml || string.IsNullOrEmpty(text))
            {
                return text;
            }
            bool encoded = this.EncodeTextNotInHtml && !IsMicrochart && (!(PointInGrid || PointInTable) || valType == ValueType.Text);
            return encoded ? text : HttpUtility.HtmlEncode(text);
        }
        /// <summary>
        /// Decides which formula cells become editable. The first matching content type sets FID
        /// and the cursor, and for unlocked cells UL=1; allowableTypes limits which types may match
        /// at all.
        /// </summary>
        private void AddFormulaAttributes(WebCellInfo.CellContentTypes allowableTypes, ref bool WriteCellCoOrdinates)
        {
            bool foundFormulaType = false;
            if (cellToWrite.HasFormula)
            {
                // Each check masks the content type with allowableTypes first. Example: with only
                // ExtendedFormula allowed, GridFormula masks to None and the check returns false.
                if (CellHasContent(WebCellInfo.CellContentTypes.GridFormula, allowableTypes) || CellHasContent(WebCellInfo.CellContentTypes.ExtendedEditable, allowableTypes) || CellHasContent(WebCellInfo.CellContentTypes.RenderedFormatting, allowableTypes))
                {
                    foundFormulaType = true;
                    AddFormulaCell(ref WriteCellCoOrdinates);

                    //allow editing of cells that are unlocked
                    if (!cellToWrite.Locked)
                    {
                        customStyles["cursor"] = "pointer";
                        customAttrs["UL"] = "1";
                    }
                    //don't heirarchy editable cells if unprotected
                    else if (Book.Permissions.IsPermissionAllowed(BookPermissions.EditMemberFormulae, false) || CellHasContent(WebCellInfo.CellContentTypes.ExtendedEditable, allowableTypes))
                    {
                        customStyles["cursor"] = "pointer";
                    }
                }
                else if (CellHasContent(WebCellInfo.CellContentTypes.TableFormula, allowableTypes))
                {
                    foundFormulaType = true;
                    AddFormulaCell(ref WriteCellCoOrdinates);
                    if (this.CellHasContent(WebCellInfo.CellContentTypes.EditableTable, allowableTypes) && (this.Book.Permissions.IsPermissionAllowed(BookPermissions.EditLockedXL3LookupRW, false) || !cellToWrite.Locked))
                    {
                        customStyles["cursor"] = "pointer";
                        customAttrs["UL"] = "1";
                    }
                }
                else if (CellHasContent(WebCellInfo.CellContentTypes.ExtendedFormula, allowableTypes))
                {
                    // This branch and the script branch leave foundFormulaType false, so the
                    // unlocked-cell fallback below can still add UL and coordinates.
                    AddFormulaCell(ref WriteCellCoOrdinates);
                    customStyles["cursor"] = "pointer";
                }
                else if (CellHasContent(WebCellInfo.CellContentTypes.SheetHeaderFormula, allowableTypes))
                {
                    foundFormulaType = true;
                    if (Book.Permissions.IsPermissionAllowed(BookPermissions.EditLockedXL3LookupRW, false) || !cellToWrite.Locked)
                    {
                        customStyles["cursor"] = "pointer";
                        customAttrs["UL"] = "1";
                        WriteCellCoOrdinates = true;
                    }
                }
                else if (CellHasContent(WebCellInfo.CellContentTypes.ScriptFormula, allowableTypes) || CellHasContent(WebCellInfo.CellContentTypes.CalcEngineFormula, allowableTypes))
                {
                    //Needs to have editable formula id's
                    AddFormulaCell(ref WriteCellCoOrdinates);
                }
            }

            // No recognised formula type was found, including cells without a formula; an unlocked
            // cell is still made active with UL=1 and coordinates.
            if (false == foundFormulaType)
            {
                //Enable unlocked cells for all HTML controls to define active cells
                if (false == cellToWrite.Locked)
                {
                    customStyles["cursor"] = "pointer";
                    customAttrs["UL"] = "1";
                    WriteCellCoOrdinates = true;
                }
            }
        }
        /// <summary>
        /// FID is the formula's position in m_ssvState.Formulae, read before adding; with three
        /// entries present the cell gets FID 3 and coordinates.
        /// </summary>
        private void AddFormulaCell(ref bool WriteCellCoOrdinates)
        {
            int FID = m_ssvState.Formulae.Count;
            customAttrs["FID"] = FID.ToString();
            WriteCellCoOrdinates = true;
            m_ssvState.Formulae.Add(new EditableFormula(FID, this.p, cellToWrite.Formula));
        }
        /// <summary>
        /// Marks the current cell with the name of a query table whose named range intersects it;
        /// when several do, the last one in the list sets QT.
        /// </summary>
        private void AddQueryTableAttributes(WebSheet ws)
        {
            foreach (Web.Mvc.Model.QueryTable qt in ws.QueryTables)
            {
                try
                {
                    IName namedRange = qt.GetNamedRange(this.Book.Workbook.Worksheets[ws.Name]);
                    if (namedRange != null)
                    {
                        SpreadsheetGear.IRange range = namedRange.RefersToRange;
                        if (range != null)
                        {
                            if (range.Intersect(this.cellToWrite) != null)
                            {
                                IName qtname = qt.GetNamedRange(this.Book.Workbook.Worksheets[ws.Name]); //gets the synchronous name if refreshing
                                customAttrs["QT"] = qtname?.Name;
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// When allowed, an "HTML:" prefix is stripped and the rest is written as markup by setting
        /// CellTextIsHtml on the current state; for example "HTML:&lt;b&gt;x&lt;/b&gt;" gives
        /// "&lt;b&gt;x&lt;/b&gt;". Otherwise the text is HTML-encoded when ForHtml is true or the
        /// renderer requires it, and left as is in all other cases.
        /// </summary>
        private string EncodeCellText(string cellText, bool ForHtml)
        {
            if (m_AllowHtmlColon && cellText.StartsWith("HTML:"))
            {
                this.cellToWriteState.CellTextIsHtml = true;
                return cellText.Substring("HTML:".Length);
            }
            else if (ForHtml || this.EncodeTextNotInHtml)
            {
                return HttpUtility.HtmlEncode(cellText);
            }
            else
            {
                return cellText;
            }
        }

        /// <summary>
        /// Adds spans, coordinates, alignment, override and conditional formats and number format
        /// colour to the collected attributes and styles, then either drops a cell that needs no
        /// output or hands it to the derived WriteCell with the text orientation.
        /// </summary>
        private void WriteCell(HtmlTextWriter writer, int RowHeightPx, int RowMaxFontSize)
        {
            //If the cell has span then the chrome and possibly IE7 treats the height as a minimum height, e.g. cell heights can grow.
            if (this.colspan > 1)
            {
                customAttrs["colspan"] = this.colspan.ToString();
            }

            if (this.rowspan > 1)
            {
                customAttrs["rowspan"] = this.rowspan.ToString();
            }

            // Coordinates are written as "x,y" in sheet co-ordinates of the written cell, e.g.
            // "4,7".
            if (this.WriteCellCoOrdinates)    //xlpointer
            {
                customAttrs["p"] = p.X + "," + p.Y;
            }

            NumberFormatType cellNumberFormatType = NumberFormatType.None;
            String cellNumberFormat = null;

            int cssorient = 0;
            if (!CellTextIsBlank)
            {
                cellNumberFormatType = cellToWrite.NumberFormatType;
                cellNumberFormat = cellToWrite.NumberFormat;

                //If a cell has automatic horizontal alignment then set the text alignment explicitly.
                if (cellToWrite.HorizontalAlignment == HAlign.General && cellToWrite.Orientation != SpreadsheetGearConstants.CellOrientationVertical)
                {
                    // General alignment in a cell that isn't vertical is made explicit: a Text
                    // number format or a text value aligns left, logicals and errors centre, and
                    // numbers get no rule here.
                    if (cellNumberFormatType == NumberFormatType.Text)
                    {
                        customStyles["text-align"] = "left";
                    }
                    else
                    {
                        switch (valType)
                        {
                            case ValueType.Text:
                                customStyles["text-align"] = "left";
                                break;
                            case ValueType.Logical:
                            case ValueType.Error:
                                customStyles["text-align"] = "center";
                                break;
                        }
                    }
                }
                // The orientation is negated for CSS, taken from the override format when there is
                // one, otherwise from the cell; it stays 0 for blank cells.
                if (this.HasCellInfo && info.OverrideFormat != null)
                {
                    cssorient = -info.OverrideFormat.Orientation;
                }
                else
                {
                    cssorient = -cellToWrite.Orientation;
                }
            }

            if (this.HasCellInfo && info.OverrideFormat != null)
            {
                m_fmtWriter.WriteCss(info.OverrideFormat, customStyles);
            }

            // Conditional formats affect the cell color and cell text.
            String CondFmtNumFmt = null;
            // Conditional formats can change the text, for example icon-only or hidden data bar
            // values clear it, so the blank flag is recomputed afterwards.
            if (cellToWrite.FormatConditions.Count > 0)
            {
                WriteConditionFormat(ws, cellToWrite, customStyles, ref this.cellToWriteState.CellText, out CondFmtNumFmt);
                this.cellToWriteState.CellTextIsBlank = string.IsNullOrEmpty(CellText);
            }

            // numberformat == base format extended with format conditions.
            String numfmt = CondFmtNumFmt ?? cellNumberFormat;
          
            // The colour comes from the effective number format, the conditional one when present,
            // and when not empty it overrides the text colour.
            Color color = m_Book.FuncRuntime.GetNumberFormatColour(cellToWrite, numfmt);
            if (color != Color.Empty)
            {
                customStyles["color"] = ColorTranslator.ToHtml(color);
            }

            if (!CellTextIsBlank)
            {
                // Accounting formats may wrap the currency symbol in a span here, which also marks
                // the text as HTML.
                FixTextAlignForNumberFormat(customStyles, valType, cellNumberFormatType, numfmt, ref this.cellToWriteState.CellText, ref this.cellToWriteState.CellTextIsHtml);
            }

            // A blank cell is dropped only when nothing else needs it: no validation, no nbsp
            // permission, no attributes or styles, no client events, and the renderer doesn't ask
            // for empty cells. This runs after conditional formats, so a background they add keeps
            // the cell.
            if (CellTextIsBlank && !HasValidation && !m_WriteNbspInBlankCells && customAttrs.Count == 0 && customStyles.Count == 0 && !(HasCellInfo && info.HasClientEvents) && !this.WriteEmptyCells)
            {
                return;
            }

            WriteCell(writer, RowHeightPx, RowMaxFontSize, cssorient);
        }

        /// <summary>
        /// Styles go either into shared CSS classes or into an inline style attribute, depending on
        /// the WriteCustomStylesToCssClasses setting read in Render.
        /// </summary>
        protected void WriteCustomStyles(HtmlTextWriter writer)
        {
            if (m_WriteCustomStylesToCssClasses)
            {
                WriteCustomStylesToCssClasses(writer);
            }
            else
            {
                WriteCustomStylesInline(writer);
            }
        }
        private void WriteCustomStylesInline(HtmlTextWriter writer)
        {
            if (customStyles.Count > 0)
            {
                writer.Write(" style=\"");
                foreach (KeyValuePair<string, string> keyval in customStyles)
                {
                    // Keys and values are attribute-encoded and written as "key:value;" pairs
                    // inside one style attribute.
                    writer.Write(HtmlAttributeEncode(keyval.Key) + ":" + HtmlAttributeEncode(keyval.Value) + ";");
                }
                writer.Write("\"");
            }
        }

        /// <summary>
        /// Identical style sets share one class. A set not yet in Book.WebStyles is added and named
        /// from the count after adding, so the first new set becomes "xl3-cell-1". The class is
        /// added through AddClass, so it only reaches the output if called before the class
        /// attribute is written.
        /// </summary>
        private void WriteCustomStylesToCssClasses(HtmlTextWriter writer)
        {
            if (customStyles.Count > 0)
            {
                WebBook.WebStyle css = new WebBook.WebStyle(customStyles);
                WebBook.WebStyle style;
                if (!this.Book.WebStyles.TryGetValue(css, out style))
                {
                    this.Book.WebStyles.Add(css, css);
                    css.CssClassName = "xl3-cell-" + this.Book.WebStyles.Count;
                    style = css;
                }
                AddClass(style.CssClassName);
            }
        }

        /// <summary>
        /// Spans were measured from the merge root; the part of the merge before the range origin
        /// isn't rendered, so it is taken off. Example: root in column 2, origin column 4 and
        /// colspan 5 give colspan 3.
        /// </summary>
        private void SetupPartiallyMergedCellAttributes(Point rangeOrigin, Point p, ref int colspan, ref int rowspan)
        {
            /*
             * Colspan & rowspan have been calculated relative to the start of the merge area. Since Merge areas
             * can overlap we need to adjust for the start of the current row from the origin of the write range.
             */
            if (p.X < rangeOrigin.X)
            {
                colspan -= (rangeOrigin.X - p.X);
            }

            if (p.Y < rangeOrigin.Y)
            {
                rowspan -= (rangeOrigin.Y - p.Y);
            }
        }

        /// <summary>
        /// Opens a relatively positioned div whose left and top are the offset converted from
        /// points to pixels. Example: width -48 at a ratio of 1.3333 writes "left:-64px;".
        /// </summary>
        protected void WriteOffsetDiv(HtmlTextWriter writer, Size CellContentOffset)
        {
            writer.Write("<div style=\"position:relative;");
            if (CellContentOffset.Width != 0)
            {
                writer.Write("left:" + (CellContentOffset.Width * Book.WindowInfo.PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px;");
            }
            if (CellContentOffset.Height != 0)
            {
                writer.Write("top:" + (CellContentOffset.Height * Book.WindowInfo.PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px;");
            }
            writer.Write("\">");
        }

        /// <summary>
        /// Builds a rotated div sized to the cell or its merge area. Width and height are summed in
        /// points, converted to pixels less 4, and then swapped on the div because the content is
        /// turned.
        /// </summary>
        protected void WriteRotateDiv(HtmlTextWriter writer, WebSheet ws, IRange cellToWrite, int cssorient)
        {
            IRange mergearea = cellToWrite.MergeCells ? cellToWrite.MergeArea : cellToWrite;
            float width = 0;

            for (int j = 0; j < mergearea.ColumnCount; j++)
            {
                IRange a = mergearea[0, j];
                width += ws.ColumnWidth(a);
            }

            float height = 0;
            for (int j = 0; j < mergearea.RowCount; j++)
            {
                IRange a = mergearea[j, 0];
                height += ws.RowHeight(a);
            }

            width = width * Book.WindowInfo.PointToPixelRatio - 4f;
            height = height * Book.WindowInfo.PointToPixelRatio - 4f;

            // The translate moves the rotated box back over the cell. Example: 96px wide, 16px
            // high and cssorient -90 give "rotate(-90deg) translate(-40px, 40px)".
            string newangle = "rotate(" + cssorient.ToString(CultureInfo.InvariantCulture) + "deg) translate(" + (((width - height) / 2) * Math.Sign(cssorient)).ToString("0") + "px, " + (((height - width) / 2) * Math.Sign(cssorient)).ToString("0") + "px)";

            // After rotation the cell's horizontal alignment becomes the vertical one and the
            // vertical alignment becomes the horizontal one.
            string verticalAlign = SSGHorizAlignToCssVertAlign(cellToWrite, cssorient),
                   horizontalAlign = SSGVertAlignToCssVertAlign(cellToWrite, cssorient), cssLineHeight = null;

            // Centred text is given a line height equal to the pre-rotation width, which becomes
            // the box's height.
            if (verticalAlign == "middle")
            {
                cssLineHeight = "line-height:" + width.ToString("0") + "px";
            }

            string style = "transform:" + newangle + ";";
            if (cssLineHeight != null)
            {
                style += cssLineHeight;
            }
            writer.Write("<div class=\"xl3-cell-rotate\" style=\"width:" + height.ToString("0") + "px;" +
                            "min-width:" + height.ToString("0") + "px;height:" + width.ToString("0") + "px;" +
                             "text-align:" + horizontalAlign + ";" +
                             "vertical-align:" + verticalAlign + ";" +
                            "display:table-cell;" + style + "\">"
                        );
        }

        #region Number Formatting and Alignment Help

        /// <summary>
        /// Align text according to the rules for accounting style number formats.
        /// </summary>
        public static void FixTextAlignForNumberFormat(Dictionary<string, string> customStyles, SpreadsheetGear.ValueType valType, NumberFormatType numfmtType, string numfmtString, ref string CellText, ref bool textIsHtml)
        {
            // Only numeric values with Currency or Number format types are handled. A format
            // starting with "_-" or "_(" aligns right and wraps the leading symbol in a span; a
            // format with a "* " fill aligns right only.
            if (valType == SpreadsheetGear.ValueType.Number &&
                (numfmtType == NumberFormatType.Currency || numfmtType == NumberFormatType.Number))
            {
                // accounting style formats align the number to the right, with the symbol kept at the front.
                if (numfmtString.StartsWith("_-") || numfmtString.StartsWith("_("))
                {
                    customStyles["text-align"] = "right";
                    CellText = GetAccountingCellHtml(CellText, ref textIsHtml);
                }
                else if (numfmtString.Contains("* "))
                {
                    customStyles["text-align"] = "right";
                }
                return;
            }
        }

        /// <summary>
        /// Sums the pixel heights of the visible rows of the cell's merge area. Example: rows of
        /// 15, 15 and a hidden row at a ratio of 1.3333 give 40.
        /// </summary>
        protected float GetCellMergeHeight(WebSheet ws, IRange cellToWrite)
        {
            float height = 0f;
            IRange mergearea = cellToWrite.MergeArea;
            for (int j = 0; j < mergearea.RowCount; j++)
            {
                IRange a = mergearea[j, 0];
                if (!ws.RowHidden(a))
                {
                    float ht = ws.RowHeight(a);
                    height += ht * Book.WindowInfo.PointToPixelRatio;
                }
            }
            return height;
        }

        /// <summary>
        /// This is the main cell rendering method which needs to be implemented by specialised html renderers.
        /// </summary>
        protected abstract void WriteCell(HtmlTextWriter writer, int RowHeightPx, int RowMaxFontSize, int cssorient);
        /// <summary>
        /// Called after the last row, and only for WebKit browsers.
        /// </summary>
        protected abstract void RenderBottomBorders(HtmlTextWriter writer);

        /// <summary>
        /// Builds an anchor whose underline follows the cell font's single underline. A cell with
        /// its own style inherits colour, others get the font colour. Targets map to _blank, _self,
        /// _parent or _top; Custom needs a frame name and Default writes no target.
        /// </summary>
        private static string GenerateAnchor(string HRef, string Text, IRange cell, bool HasStyle, Model.SpreadsheetFunctions.Link.Targets target, string targetFrame = null)
        {
            IFont font = cell.Font;
            SpreadsheetGear.UnderlineStyle underline = font.Underline;

            string style = "text-decoration:" + (underline == SpreadsheetGear.UnderlineStyle.Single ? "underline" : "none") + ";";

            if (HasStyle)
            {
                style += "color:inherit;";
            }
            else
            {
                Color cellColor = font.Color.ToNetColor();
                style += "color:" + ColorTranslator.ToHtml(cellColor) + ";";
            }

            string targetAttrib = null;

            switch (target)
            {
                case Model.SpreadsheetFunctions.Link.Targets.Blank:
                    targetAttrib = " target=\"_blank\"";
                    break;
                case Model.SpreadsheetFunctions.Link.Targets.Self:
                    targetAttrib = " target=\"_self\"";
                    break;
                case Model.SpreadsheetFunctions.Link.Targets.Parent:
                    targetAttrib = " target=\"_parent\"";
                    break;
                case Model.SpreadsheetFunctions.Link.Targets.Top:
                    targetAttrib = " target=\"_top\"";
                    break;
                case Model.SpreadsheetFunctions.Link.Targets.Custom:
                    if (!string.IsNullOrEmpty(targetFrame))
                    {
                        targetAttrib = " target=\"" + HtmlAttributeEncode(targetFrame) + "\"";
                    }
                    break;
            }

            // The href is attribute-encoded but Text is inserted as given, so callers pass text
            // through GetAnchorText first.
            return "<a href=\"" + HtmlAttributeEncode(HRef) + "\" style=\"" + style + "\"" + targetAttrib + ">" + Text + "</a>";
        }
        /// <summary>
        /// Converts the row height to pixels less the vertical padding. Example: 15 points at a
        /// ratio of 1.3333 with a delta of 2 gives 18. The class comes from the row style, then the
        /// sheet style, then DEFAULT_STYLE.
        /// </summary>
        private void RenderRowStartElement(HtmlTextWriter writer, WebSheet ws, IRange cell, int row, int HeightDelta, out int Height)
        {
            float RowHeight = ws.RowHeight(cell);
            Height = (int)Math.Round(RowHeight * Book.WindowInfo.PointToPixelRatio - HeightDelta);
            RowColumnInfo info;
            string cssClass;
            if (ws.RowInfo.TryGetValue(row, out info) && !string.IsNullOrEmpty(info.Style))
            {
                cssClass = info.Style;
            }
            else if (!string.IsNullOrEmpty(ws.SheetInfo.Style))
            {
                cssClass = ws.SheetInfo.Style;
            }
            else
            {
                cssClass = DEFAULT_STYLE;
            }
            RenderRowStartElement(writer, row, Height, cssClass);
        }
        protected abstract void RenderRowStartElement(HtmlTextWriter writer, int row, int Height, string cssClass);
        protected abstract void RenderRowEndElement(IRange lastCell, HtmlTextWriter writer);
        /// <summary>
        /// Estimates the largest font size for the row from its height in points. Example: height
        /// 15 gives 15 × 0.913 − 1.8893 ≈ 11.81, rounded to 12.
        /// </summary>
        private int CalcMaxTextSize(WebSheet ws, IRange cell)
        {
            float RowHeight = ws.RowHeight(cell);
            return (int)Math.Round(RowHeight * 0.913 - 1.8893);
        }

        /// <summary>
        /// A cell whose info carries the microchart formula flag yields its tag directly; any other
        /// cell is followed through its formula. Even a null tag reports true here, which leaves
        /// the cell's text empty.
        /// </summary>
        private bool GetImageTag(IRange Cell, bool HasCellInfo, WebCellInfo info, out string CellText)
        {
            // A microchart
            if (HasCellInfo && (info.CellContentType & WebCellInfo.CellContentTypes.MicrochartFormula) == WebCellInfo.CellContentTypes.MicrochartFormula)
            {
                CellText = GetImageTag(Cell, info.FunctionInfo);
                return true;
            }

            return GetImageTageRecursive(Cell, out CellText);
        }

        /// <summary>
        /// A formula that names another cell is evaluated after dropping its leading "=", and that
        /// cell's own info is looked up in its sheet before checking again. A cell without a
        /// formula, or one whose formula doesn't resolve to a range, gives false and null text.
        /// </summary>
        private bool GetImageTageRecursive(IRange Cell, out string CellText)
        {
            // The formula may refer to another cell holding the microchart.
            if (Cell.HasFormula)
            {
                IRange evaluated = Cell.Worksheet.EvaluateRange(Cell.Formula.Substring(1));
                if (evaluated != null)
                {
                    Point p = new Point(evaluated.Column, evaluated.Row);
                    WebCellInfo newInfo;
                    bool HasCellInfoNew = CellGrid.TryGetValue(Book.WebSheets[evaluated.Worksheet.Name].CellGrid, p, out newInfo);
                    return GetImageTag(evaluated, HasCellInfoNew, newInfo, out CellText);
                }
            }
            CellText = null;
            return false;
        }

        private string GetImageTag(IRange Cell, MicroChartsFunctionInfo mcinfo)
        {
            return GetImageTag(Cell.Worksheet.Name, Cell.Column, Cell.Row, mcinfo, SSGVertAlignToCssVertAlign(Cell));
        }

        /// <summary>
        /// Inline rendering returns runtime HTML, with vertical-align top for line, shell and Code
        /// 128 charts; otherwise an img tag uses the source from TryGetImageSrc and is sized from
        /// the chart's point size. Both set CellTextIsHtml; no source returns null.
        /// </summary>
        private string GetImageTag(String SheetName, int Column, int Row, MicroChartsFunctionInfo mcinfo, string VAlign)
        {
            string url;
            if (m_InlineMicrocharts)
            {
                Dictionary<string, string> customStyles = null;
                if (mcinfo.FunctionType == MicroChartsFunctionType.Line
                    || mcinfo.FunctionType == MicroChartsFunctionType.ShellMicroChart
                    || mcinfo.FunctionType == MicroChartsFunctionType.BarCode128)
                {
                    customStyles = new Dictionary<string, string>() { { "vertical-align", "top" } };
                }

                cellToWriteState.CellTextIsHtml = true;
                return m_Book.FuncRuntime.RenderImageInline(SheetName, Column, Row, customStyles);
            }
            else if (TryGetImageSrc(SheetName, Column, Row, out url))
            {
                cellToWriteState.CellTextIsHtml = true;
                return "<img class=\"xl3-sparkchart\"" +
                    (mcinfo.Size != SizeF.Empty ? " style=\"width:" + (mcinfo.Size.Width * Book.WindowInfo.PointToPixelRatio).ToString("0") + "px;height:" + (mcinfo.Size.Height * Book.WindowInfo.PointToPixelRatio).ToString("0") + "px;vertical-align:" + VAlign + "\"" :
                    "") +
                    " src=\"" + url + "\"/>";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the first character that can start the number (a digit, '.', '-', ',' or '('),
        /// ignoring digits between '&amp;' and ';' so entities aren't split. A non-blank prefix
        /// goes in a span: "$ 1,234.00" gives the span around "$ " followed by "1,234.00". Text
        /// starting with the number, such as "(12)", is returned unchanged.
        /// </summary>
        private static string GetAccountingCellHtml(string CellText, ref bool textIsHtml)
        {
            const string prefix = "<span class=\"xl3-accsymbl\">", suffix = "</span>";
            int index = -1;
            bool ignoreNumbers = false;
            for (int i = 0; i < CellText.Length && index == -1; i++)
            {
                switch (CellText[i])
                {
                    // Digits inside an HTML entity such as "&#36;" must not be taken as the start
                    // of the number. A '&' suspends matching until the closing ';'.
                    case '&':
                        if (!ignoreNumbers)
                        {
                            ignoreNumbers = true;
                        }
                        break;
                    case ';':
                        if (ignoreNumbers)
                        {
                            ignoreNumbers = false;
                        }
                        break;
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                    case '.':
                    case '-':
                    case ',':
                    case '(':
                        //Exclude numbers inside entities.
                        if (false == ignoreNumbers)
                        {
                            index = i;
                        }
                        break;
                }
            }
            if (index > 0 && string.IsNullOrEmpty(CellText.Substring(0, index).Trim()) == false)
            {
                textIsHtml = true;
                string begin = prefix + CellText.Substring(0, index) + suffix, end = CellText.Substring(index);
                return begin + end;
            }
            return CellText;
        }

        /// <summary>
        /// Top maps to top, centre, justify and distributed to middle, and anything else to bottom.
        /// </summary>
        protected static string SSGVertAlignToCssVertAlign(IRange Cell)
        {
            switch (Cell.VerticalAlignment)
            {
                case SpreadsheetGear.VAlign.Top:
                    return "top";
                case SpreadsheetGear.VAlign.Center:
                case SpreadsheetGear.VAlign.Justify:
                case SpreadsheetGear.VAlign.Distributed:
                    return "middle";
            }
            return "bottom";
        }

        /// <summary>
        /// Centre-like alignments map to center, Right to right, and the rest to left.
        /// </summary>
        private static string SSGHorizAlignToCssHorizAlign(IRange Cell)
        {
            switch (Cell.HorizontalAlignment)
            {
                case SpreadsheetGear.HAlign.Center:
                case SpreadsheetGear.HAlign.Fill:
                case SpreadsheetGear.HAlign.Justify:
                case SpreadsheetGear.HAlign.CenterAcrossSelection:
                case SpreadsheetGear.HAlign.Distributed:
                    return "center";
                case SpreadsheetGear.HAlign.Right:
                    return "right";
            }
            return "left";
        }

        /// <summary>
        /// For rotated text the cell's horizontal alignment becomes the vertical one; Right and
        /// Left/General swap between top and bottom depending on whether cssorient is 90.
        /// </summary>
        protected static String SSGHorizAlignToCssVertAlign(IRange Cell, int cssorient)
        {
            switch (Cell.HorizontalAlignment)
            {
                case SpreadsheetGear.HAlign.Center:
                case SpreadsheetGear.HAlign.Fill:
                case SpreadsheetGear.HAlign.Justify:
                case SpreadsheetGear.HAlign.CenterAcrossSelection:
                case SpreadsheetGear.HAlign.Distributed:
                    return "middle";
                case SpreadsheetGear.HAlign.Right:
                    return cssorient == 90 ? "top" : "bottom";
                case SpreadsheetGear.HAlign.General:
                case SpreadsheetGear.HAlign.Left:
                default:
                    return cssorient == 90 ? "bottom" : "top";
            }
        }

        /// <summary>
        /// For rotated text the cell's vertical alignment becomes the horizontal one; the result is
        /// used as text-align, and Top and Bottom swap between left and right depending on whether
        /// cssorient is 90.
        /// </summary>
        private static string SSGVertAlignToCssVertAlign(IRange Cell, int cssorient)
        {
            switch (Cell.VerticalAlignment)
            {
                case VAlign.Center:
                case VAlign.Justify:
                case VAlign.Distributed:
                    return "center";
                case VAlign.Bottom:
                default:
                    return cssorient == 90 ? "right" : "left";
                case VAlign.Top:
                    return cssorient == 90 ? "left" : "right";
            }
        }
        #endregion
        /// <summary>
        /// If SupportDataURIs is true, the image data is encoded directly into the URL passed to the image tag, otherwise it is a seperate request
        /// to MicrochartRenderer.aspx, which will generate the microcharts.
        /// 
        /// Checking for SupportDataURIs is a bit on the expensive side, so should be done once per request, not within the loops to write html for
        /// each cell.
        /// </summary>
        private bool TryGetImageSrc(String SheetName, int Column, int Row, out string url)
        {
            // With data URLs the PNG is rendered now and embedded as base64; no image gives false.
            // Otherwise a renderer URL is built from the book GUID, encoded sheet name, column,
            // row and ticks, for example
            // "MicrochartRenderer.aspx?guid=...&s=Sheet1&c=2&r=5&t=...", which always succeeds.
            if (SupportDataUrls)
            {
                string encodedpng = m_Book.FuncRuntime.RenderImage(SheetName, Column, Row, ImageFormat.Png);
                if (encodedpng == null)
                {
                    url = null;
                    return false;
                }
                url = "data:image/png;base64," + encodedpng;
                return true;
            }
            else
            {
                // The ticks make the address unique to avoid the browser showing an out-of-date picture.
                url = MicrochartUrlPrefix + "MicrochartRenderer.aspx?guid=" +
                    Book.Guid.ToString() + "&s=" + HttpUtility.UrlEncode(SheetName) + "&c=" + Column + "&r=" + Row + "&t=" + DateTime.Now.Ticks;
                return true;
            }
        }

        /// <summary>
        /// Writes the link type as an integer in LT, the screen tip as title, and a pointer cursor.
        /// Hyperlink types in grids or tables that don't leave formatting to the user get the
        /// book's link or followed-link colour.
        /// </summary>
        private void AddLink(Model.SpreadsheetFunctions.Link link)
        {
            customAttrs["LT"] = ((int) link.LinkType).ToString();
            if (string.IsNullOrEmpty(link.ScreenTip) == false)
            {
                customAttrs["title"] = link.ScreenTip;
            }
            customStyles["cursor"] = "pointer";

            if (LinkController.IsLinkTypeHyperLink(link.LinkType) && link.LinkType != Model.SpreadsheetFunctions.LinkType.noLink)
            {
                // Followed links are looked up by cell point; underline is added when the workbook
                // has no Hyperlink style or that style is underlined.
                if ((PointInGrid && false == area.Grid.LeaveUserFormatting) || (PointInTable && false == tblarea.Table.LeaveUserFormatting))
                {
                    customStyles["color"] = ws.FollowedLinks.Contains(p) ? this.Book.FollowedLinkColor : this.Book.LinkColor;

                    if (m_HyperlinkStyle == null || m_HyperlinkStyle.Font.Underline == SpreadsheetGear.UnderlineStyle.Single || m_HyperlinkStyle.Font.Underline == SpreadsheetGear.UnderlineStyle.SingleAccounting)
                    {
                        customStyles["text-decoration"] = "underline";
                    }
                }
                else if (ws.FollowedLinks.Contains(p) && info.Style == this.Book.HyperLinkStyle)
                {
                    //Leave general formatting applied, but apply followed link format.
                    customStyles["color"] = this.Book.FollowedLinkColor;
                }
            }

            //Include Script controls with class (XL3#TST1 doesnt write the title anymore - issue 13303)
            if (link.LinkType == Model.SpreadsheetFunctions.LinkType.InvalidAddress && link.ExecutionInfo != null)
            {
                string message;
                // Script links with execution info get a status class, and a faulted run puts the
                // exception message in the title.
                string cssclass = GetExecutionStatusCssClassName(link.ExecutionInfo, out message);
                if(message != null)
                {
                    customAttrs["title"] = message;
                }
                AddClass(cssclass);
            }
        }

        /// <summary>
        /// Maps the task status to a class: Created gives none, Running and any unlisted status
        /// give running, RanToCompletion gives completed, and Faulted gives faulted plus the
        /// exception message.
        /// </summary>
        internal static string GetExecutionStatusCssClassName(ExecutionInformation execInfo, out string message)
        {
            string cssClassName = null;
            message = null;
            switch (execInfo.Status)
            {
                case TaskStatus.Created:
                    cssClassName = null;
                    break;
                case TaskStatus.Running:
                    cssClassName = "xl3-script-running";
                    break;
                case TaskStatus.RanToCompletion:
                    cssClassName = "xl3-script-completed";
                    break;
                case TaskStatus.Faulted:
                    message = execInfo.Exception.Message;
                    cssClassName = "xl3-script-faulted";
                    break;
                default:
                    cssClassName = "xl3-script-running";
                    break;
            }

            return cssClassName;
        }

        /// <summary>
        /// Every requested bit must be set in the cell info, and a cell without info never matches.
        /// </summary>
        private bool CellHasContent(WebCellInfo.CellContentTypes ContentType)
        {
            return HasCellInfo && ((info.CellContentType & ContentType) == ContentType);
        }
        private bool CellHasContent(WebCellInfo.CellContentTypes ContentType, WebCellInfo.CellContentTypes allowableTypes)
        {
            ContentType &= allowableTypes;
            return (ContentType != WebCellInfo.CellContentTypes.None) && CellHasContent(ContentType);
        }

        private bool CellHasContent(CellInfo.InfoFlags ContentType)
        {
            return HasCellInfo && ((info.Flags & ContentType) == ContentType);
        }
        private bool CellHasContent(CellInfo.InfoFlags ContentType, CellInfo.InfoFlags allowableTypes)
        {
            ContentType &= allowableTypes;
            return (ContentType != CellInfo.InfoFlags.None) && CellHasContent(ContentType);
        }

        /// <summary>
        /// Falls back to DEFAULT_STYLE when the sheet has no style.
        /// </summary>
        protected string SheetCssClass => string.IsNullOrEmpty(ws.SheetInfo.Style) ? DEFAULT_STYLE : ws.SheetInfo.Style;

        /// <summary>
        /// Counts the merge's columns and rows, then subtracts hidden ones. Example: a 3 × 2 merge
        /// with one hidden column gives ColSpan 2 and RowSpan 2.
        /// </summary>
        public static void GetMergeSize(IRange merge, WebSheet ws, out int ColSpan, out int RowSpan)
        {
            int cols = ColSpan = merge.ColumnCount;
            int rows = RowSpan = merge.RowCount;
            for (int i = 0; i < cols; i++)
                if (ws.ColumnHidden(merge[0, i]))
                    ColSpan--;
            for (int j = 0; j < rows; j++)
                if (ws.RowHidden(merge[j, 0]))
                    RowSpan--;
        }
        private void AddGridCellAttributes(CellMerger.GridArea area, ref bool WriteCellCoOrdinates, ref int LastGIDWrittenInRow)
        {
            GridPermissions? permissions = null;
            //xy is the relative co-ordinates of this cell on the grid, e.g. all header cels => xy < 0, or cell in grid are xy >= 0, typically 0.
            customAttrs["xy"] = ((this.p.X - area.Area.X) + "," + (this.p.Y - area.Area.Y)).ToString(CultureInfo.InvariantCulture);
            // xy is the cell's offset from the grid area's origin, for example area at (2,5) and
            // cell (4,7) give "2,2". ct names the area type and GID the grid; filter and column or
            // row member cells also get coordinates.
            switch (area.Type)
            {
                case CellMerger.GridAreaTypes.FiltMemLabel:
                    permissions = GridPermissions.CanEditGridForm;
                    customAttrs["ct"] = "fl";
                    customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    WriteCellCoOrdinates = true; break;
                case CellMerger.GridAreaTypes.FiltMem:
                    permissions = GridPermissions.CanEditGridForm;
                    customAttrs["ct"] = "f";
                    customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    WriteCellCoOrdinates = true;
                    break;
                case CellMerger.GridAreaTypes.ColMemLabel:
                    permissions = GridPermissions.CanEditGridHeader;
                    customAttrs["ct"] = "cl";
                    customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    break;
                case CellMerger.GridAreaTypes.ColMem:
                    permissions = GridPermissions.CanEditGridFunctions;
                    customAttrs["ct"] = "c";
                    customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    WriteCellCoOrdinates = true; break;
                case CellMerger.GridAreaTypes.ColPropLabel:
                    permissions = GridPermissions.CanEditGridHeader;
                    customAttrs["ct"] = "cpl";
                    customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    break;
                case CellMerger.GridAreaTypes.ColProp:
                    customAttrs["ct"] = "cp";
                    customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    break;
                case CellMerger.GridAreaTypes.RowMemLabel:
                    permissions = GridPermissions.CanEditGridRows;
                    customAttrs["ct"] = "rl";
                    customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    break;
                case CellMerger.GridAreaTypes.RowMem:
                    permissions = GridPermissions.CanEditGridRowFunctions;
                    customAttrs["ct"] = "r";
                    customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    WriteCellCoOrdinates = true; break;
                case CellMerger.GridAreaTypes.RowPropLabel:
                    permissions = GridPermissions.CanEditGridRows;
                    customAttrs["ct"] = "rpl";
                    customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    break;
                case CellMerger.GridAreaTypes.RowProp:
                    customAttrs["ct"] = "rp";
                    customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    break;
                case CellMerger.GridAreaTypes.Data:
                    // Data cells repeat GID only when the grid changes within the row or writeback
                    // is allowed; active cell tracking adds a pointer cursor.
                    customAttrs["ct"] = "d";
                    //Issue 15060 - Write-Back data cells aren't written.
                    if (LastGIDWrittenInRow != area.Index || area.Grid.WritebackOptions.AllowWriteback)
                    {
                        //Its quicker not to write this for each data set in a row since the client maintains a reference to the last written GID.
                        customAttrs["GID"] = area.Index.ToString(CultureInfo.InvariantCulture);
                    }
                    if (area.Grid.ActiveCellTracking)
                    {
                        customStyles["cursor"] = "pointer";
                    }
                    break;
            }

            // Header areas that name a permission get a pointer cursor when the grid allows it.
            if (permissions != null && area.Grid.Permissions.IsPermissionAllowed(permissions.GetValueOrDefault(), true))
            {
                customStyles["cursor"] = "pointer";
            }
            // Updated for every area type, so a following data cell of the same grid can leave out
            // GID.
            LastGIDWrittenInRow = area.Index;
        }

        /// <summary>
        /// Where rows carry their row offset in c; headers carry the table column index; drillable
        /// data cells carry column and row indexes and a pointer. TID is left out of data cells
        /// while it doesn't change within the row.
        /// </summary>
        private void AddTableCellAttributes(ref bool WriteCellCoOrdinates, ref int LastTIDWrittenInRow)
        {
            switch (tblarea.Type)
            {
                case CellMerger.TableAreaTypes.WhereLabel:
                case CellMerger.TableAreaTypes.WhereMem:
                    customAttrs["tt"] = "w";
                    customAttrs["c"] = (this.p.Y - tblarea.Area.Top).ToString(CultureInfo.InvariantCulture);
                    customAttrs["TID"] = tblarea.Index.ToString(CultureInfo.InvariantCulture);
                    WriteCellCoOrdinates = true;
                    break;
                case CellMerger.TableAreaTypes.Header:
                    customAttrs["tt"] = "h";
                    customAttrs["c"] = tblarea.Table.GetColumnIndex(this.p).ToString(CultureInfo.InvariantCulture);
                    customAttrs["TID"] = tblarea.Index.ToString(CultureInfo.InvariantCulture);
                    if (tblcol != null && tblcol.Drillable)
                    {
                        customStyles["cursor"] = "pointer";
                    }
                    WriteCellCoOrdinates = true;
                    break;
                case CellMerger.TableAreaTypes.Data:
                    customAttrs["tt"] = "d";
                    if (tblcol != null && tblcol.Drillable)
                    {
                        customStyles["cursor"] = "pointer";
                        customAttrs["c"] = tblarea.Table.GetColumnIndex(this.p).ToString(CultureInfo.InvariantCulture);
                        customAttrs["r"] = tblarea.Table.GetRowIndex(this.p).ToString(CultureInfo.InvariantCulture);
                    }
                    if (LastTIDWrittenInRow != tblarea.Index)
                    {
                        //Its quicker not to write this for each data set in a row since the client maintains a reference to the last written TID.
                        customAttrs["TID"] = tblarea.Index.ToString(CultureInfo.InvariantCulture);
                    }
                    break;
            }
            LastTIDWrittenInRow = tblarea.Index;
        }
        /// <summary>
        /// Adds data entry controls to a table cell: slicer or date columns get a picker button,
        /// unrestricted non-readonly columns become editable with UL=1, and the first data column
        /// gets a delete-row button while the first header column gets an add-row button. Returns
        /// true when markup was appended to the text.
        /// </summary>
        private bool UpdateEditableTableCell(ref string cellText)
        {
            bool addedCss = false;
            Model.Table table = tblarea.Table;
            if (tblarea.Type == CellMerger.TableAreaTypes.Data)
            {
                int colIndex = tblarea.Table.GetColumnIndex(this.p);
                RowsetColumn column = table.SpreadsheetColumns[colIndex];
                // Column settings are matched by field name; a column without settings gets no
                // picker and isn't marked editable, but can still get the delete-row button.
                TableDataEntryColumnOptions columnSettings = table.DataEntryOptions.ColumnSettings
                    .FirstOrDefault(cs => cs.Name == column.FieldName);
                if (columnSettings != null)
                {
                    if (columnSettings.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer ||
                        columnSettings.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Date)
                    {
                        customStyles["position"] = "relative";
                        string img = columnSettings.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer ? "ellipsisbutton" : "calendarbutton";
                        string cls = columnSettings.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer ? "xl3-slicerbutton" : "xl3-calendarbutton";
                        cellText += "<img src=\"" + BaseUrl + "/Images/" + img + ".png\" class=\"xl3-tblcell-hiddenbtn xl3-tblcell-hiddenbtn-right " + cls + "\">";
                        addedCss = true;
                    }
                    else if (columnSettings.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.None && !table.DataEntryOptions.ReadonlyColumns.Contains(column.FieldName))
                    {
                        customStyles["cursor"] = "pointer";
                        customAttrs["UL"] = "1";
                    }
                }
                //Add "Delete Row" [-] button to the first column of the data range
                if (this.p.X == tblarea.Area.Left)
                {
                    customStyles["position"] = "relative";
                    cellText += "<img src=\"" + BaseUrl + "/Images/minus.png\" class=\"xl3-tblcell-hiddenbtn xl3-tblcell-hiddenbtn-left xl3-tbl-deleterow \">";
                    addedCss = true;
                }
            }
            // Add "Add Row" [+] button to the first column of the header range
            else if (tblarea.Type == CellMerger.TableAreaTypes.Header)
            {
                if (this.p.X == tblarea.Area.Left)
                {
                    customStyles["position"] = "relative";
                    cellText += "<img src=\"" + BaseUrl + "/Images/plus.png\" class=\"xl3-tblcell-hiddenbtn xl3-tblcell-hiddenbtn-left xl3-tbl-addrow \">";
                    addedCss = true;
                }
            }
            return addedCss;
        }

        /// <summary>
        /// Only list validations with an in-cell drop-down, and only when interactive elements are
        /// written, go to WebValidationCell for their values.
        /// </summary>
        private bool TryGetValidation(IRange cell, out string[] values)
        {
            if (WriteInteractiveElements && cell.HasValidation && cell.Validation.Type == ValidationType.List && cell.Validation.InCellDropdown)
            {
                // Do the heavy work to do with retrieving validation lists via the webbook.
                return WebValidationCell.HasValidation(cell, Book, out values);
            }
            values = null;
            return false;
        }

        /// <summary>
        /// Renders the cell as a drop-down whose items have the valid values as text and their
        /// indexes as values, with x and y attributes holding the cell's column and row. A style
        /// from cell info is added along with the copied font and colour properties.
        /// </summary>
        protected void WriteValidatedCell(HtmlTextWriter writer, IRange cell, string[] ValidValues, bool UseStyleInfo, WebCellInfo info, int RowHeightPx, Dictionary<string, string> customStyles)
        {
            DropDownList list = new DropDownList();

            if (Browser.IsMobileDevice(Context.Request.Browser))
            {
                list.CssClass = "xl3-validationlist-mobile";
            }
            else
            {
                list.CssClass = "xl3-validationlist";
            }

            if (UseStyleInfo && !string.IsNullOrEmpty(info.Style))
            {
                list.CssClass += " " + info.Style;
                list.Style["border"] = "0px";
                list.Style["height"] = (RowHeightPx - 1).ToString() + "px";
            }

            foreach (string prop in validationCssProps)
            {
                string val;
                if (customStyles.TryGetValue(prop, out val))
                {
                    list.Style[prop] = HtmlAttributeEncode(val);
                }
            }

            list.Attributes["x"] = cell.Column.ToString();
            list.Attributes["y"] = cell.Row.ToString();
            string cellText = cell.Text;
            bool foundSelectedItem = false;
            for (int i = 0; i < ValidValues.Length; i++)
            {
                ListItem item = new ListItem(ValidValues[i], i.ToString());
                list.Items.Add(item);
                // The first item whose text equals the cell's text is selected; later duplicates
                // stay unselected.
                if (!foundSelectedItem && item.Text == cellText)
                {
                    item.Selected = true;
                    foundSelectedItem = true;
                }
            }

            // When the cell's text matches no item, a hidden, disabled, selected empty item goes
            // first, so the list shows blank instead of the first valid value.
            if (!foundSelectedItem)
            {
                ListItem hiddenSelected = new ListItem();
                hiddenSelected.Attributes["hidden"] = "true";
                hiddenSelected.Attributes["disabled"] = "true";
                hiddenSelected.Attributes["selected"] = "true";
                list.Items.Insert(0, hiddenSelected);
            }

            list.RenderControl(writer);
        }

        /// <summary>
        /// CharRanges holds consecutive run lengths; each run gets a span styled from its own font.
        /// Example: lengths 3 and 4 write characters 0–2 and then 3–6.
        /// </summary>
        protected void WriteFormattedCharacters(HtmlTextWriter writer, IRange cell, int[] CharRanges)
        {
            int index = 0;
            foreach (int len in CharRanges)
            {
                ICharacters chars = cell.GetCharacters(index, len);
                Dictionary<string, string> customStyles = new Dictionary<string, string>();
                WriteFontStyleAttributes(customStyles, chars.Font, false);

                writer.Write("<span style=\"");
                foreach (KeyValuePair<string, string> pair in customStyles)
                {
                    writer.Write(pair.Key + ":" + pair.Value + ";");
                }
                writer.Write("\">");
                writer.Write(this.EncodeCellText(chars.Text, true));	//Encode HtmlText for all HTML renderers.
                writer.Write("</span>");

                index += len;
            }
        }

        /// <summary>
        /// Wraps the AntiXss CSS encoder.
        /// </summary>
        protected static string CssEncode(string css)
        {
            //VSTS 801536, Using Ajax AntiXssEncoder, otherwise UnvalidatedRequest page will throw c# error about HttpUtility.
            return System.Web.Security.AntiXss.AntiXssEncoder.CssEncode(css);
        }
        /// <summary>
        /// Wraps the AntiXss XML attribute encoder.
        /// </summary>
        protected static string HtmlAttributeEncode(string attribute)
        {
            //VSTS 801536, Using Ajax AntiXssEncoder, otherwise UnvalidatedRequest page will throw c# error about HttpUtility.
            return System.Web.Security.AntiXss.AntiXssEncoder.XmlAttributeEncode(attribute);
        }

        #region Conditional Styles

        /// <summary>
        /// Conditions are applied in reverse of the runtime's order, so each later one overwrites
        /// earlier styles and the condition listed first wins. The number format returned is the
        /// last non-null one applied.
        /// </summary>
        public void WriteConditionFormat(WebSheet ws, IRange cell, Dictionary<string, string> customStyles, ref string cellText, out String numberFormat)
        {
            numberFormat = null;
            foreach (IFormatCondition condition in Book.FuncRuntime.GetFormatConditions(cell).Reverse())
            {
                WriteConditionFormat(ws, cell, condition, customStyles, ref cellText);
                if (condition.NumberFormat != null)
                {
                    numberFormat = condition.NumberFormat;
                }
            }

        }

        /// <summary>
        /// Colour scales set the background, icon sets a background icon, and data bars are
        /// rendered by DatabarSerialiser; other condition types write their font, fill and borders.
        /// </summary>
        private void WriteConditionFormat(WebSheet ws, IRange cell, IFormatCondition condition, Dictionary<string, string> customStyles, ref string cellText)
        {
            FormatConditionType type = condition.Type;
            switch (type)
            {
                case FormatConditionType.ColorScale:
                    Color color = GetColour(condition, condition.ColorScale, cell.Value);
                    if (color != Color.Empty)
                    {
                        customStyles["background-color"] = ColorTranslator.ToHtml(color);
                    }
                    break;
                case FormatConditionType.IconSet:
                    SpreadsheetGear.Icon icon = GetIcon(condition, condition.IconSetCondition, cell.Value);
                    // A cast of -1 is the "no icon" value returned by GetIcon.
                    if (icon != (SpreadsheetGear.Icon)(-1))
                    {
                        customStyles["background-image"] = "url(" + BaseUrl + "/Images/CondFmtIcons/" + icon.ToString() + ".png)";
                        customStyles["background-repeat"] = "no-repeat";
                        String HAlign = "left 2px";
                        String VAlign;

                        switch (cell.VerticalAlignment)
                        {
                            case SpreadsheetGear.VAlign.Top: VAlign = "top 1px"; break;
                            case SpreadsheetGear.VAlign.Center: VAlign = "center"; break;
                            default:
                                VAlign = "bottom 1px"; break;
                        }
                        // Icon-only display clears the text and lets the icon follow the cell's
                        // horizontal alignment; otherwise it sits 2px from the left.
                        if (condition.IconSetCondition.ShowIconOnly)
                        {
                            cellText = "";
                            switch (cell.HorizontalAlignment)
                            {
                                case SpreadsheetGear.HAlign.Center:
                                case SpreadsheetGear.HAlign.CenterAcrossSelection: HAlign = "center"; break;
                                case SpreadsheetGear.HAlign.Right: HAlign = "right 2px"; break;
                            }
                        }
                        customStyles["background-position"] = HAlign + " " + VAlign;
                    }
                    break;
                case FormatConditionType.DataBar:
                    // The bar is sized to the cell in pixels, with the width reduced by
                    // m_WidthDelta; a bar that hides its value clears the text.
                    int HtmlRowHeight = (int)Math.Round(ws.RowHeight(cell) * Book.WindowInfo.PointToPixelRatio);
                    int widthDelta = (int)Math.Round(ws.ColumnWidth(cell) * Book.WindowInfo.PointToPixelRatio - this.m_WidthDelta);
                    DatabarSerialiser.Render(Book.FuncRuntime, condition, condition.Databar, cell.Value, widthDelta, HtmlRowHeight, customStyles, SupportDataUrls);
                    if (!condition.Databar.ShowValue)
                    {
                        cellText = "";
                    }
                    break;
                default:
                    WriteFontStyleAttributes(customStyles, condition.Font, true);
                    WriteFillStyleAttributes(customStyles, condition.Interior);
                    WriteBordersStyleAttributes(customStyles, condition.Borders);
                    break;
            }
        }

        /// <summary>
        /// Non-numeric values get no colour. Below the first criterion's value the first colour is
        /// used and above the last the last; when both are equal and the value matches, the last
        /// colour is used. Example: criteria 0, 50, 100 and value 75 interpolate between the second
        /// and third colours over 50 to 100. No matching segment gives Empty.
        /// </summary>
        public Color GetColour(IFormatCondition condition, IColorScale scale, Object value)
        {
            Color color = Color.Empty;
            if (!(value is double))
            {
                return color;
            }
            double cellValue = (double)value;
            IColorScaleCriterion ParticularCriteria = scale.ColorScaleCriteria[0];
            double minVal = this.Book.FuncRuntime.GetConditionValue(condition.AppliesTo, ParticularCriteria.Type, ParticularCriteria.Value);
            //If the value is less than the smallest criteria, return its color :
            if (cellValue < minVal)
            {
                return ParticularCriteria.FormatColor.Color.ToNetColor();
            }

            IColorScaleCriterion lastCriteria = scale.ColorScaleCriteria[scale.ColorScaleCriteria.Count - 1];
            double maxVal = this.Book.FuncRuntime.GetConditionValue(condition.AppliesTo, lastCriteria.Type, lastCriteria.Value);
            //If the value is greater than the largest criteria, return its color :
            if (cellValue > maxVal)
            {
                return lastCriteria.FormatColor.Color.ToNetColor();
            }

            if (minVal == maxVal && cellValue == minVal)
            {
                return scale.ColorScaleCriteria[scale.ColorScaleCriteria.Count - 1].FormatColor.Color.ToNetColor();
            }
            else
            {
                //loop through the criteria and check if the value is between its criteria and the next one.
                IColorScaleCriterion previous_criteria = ParticularCriteria;
                double previous_val = minVal;
                for (int i = 1; i < scale.ColorScaleCriteria.Count; i++)   //skip the first one because we're checking between ith and (i-1)th criteria:
                {
                    IColorScaleCriterion ithCriteria = scale.ColorScaleCriteria[i];
                    double ithVal = this.Book.FuncRuntime.GetConditionValue(condition.AppliesTo, ithCriteria.Type, ithCriteria.Value);

                    double left_margin = Math.Max(minVal, previous_val);
                    double right_margin = Math.Min(maxVal, ithVal);
                    if (cellValue.Between(left_margin, right_margin))
                    {
                        Model.ColorGradient gradient = new Model.ColorGradient() { ColorSystem = ColorSystem.RGB, GradientType = Model.ColorGradient.GradientTypes.Smooth, StartColor = previous_criteria.FormatColor.Color.ToNetColor(), EndColor = ithCriteria.FormatColor.Color.ToNetColor() };
                        color = TalmeVio.View.ColorGenerator.InterpolateColor(left_margin, right_margin, cellValue, gradient);
                        return color;
                    }
                    else
                    {
                        previous_criteria = ithCriteria;
                        previous_val = ithVal;
                    }
                }
            }
            return Color.Empty;
        }

        /// <summary>
        /// Criteria are tested from the last to the first and the first match wins. Example: with
        /// criteria &gt;= 0, 33 and 67, the value 50 gets the second icon. Non-numeric values and
        /// no match give -1.
        /// </summary>
        public SpreadsheetGear.Icon GetIcon(IFormatCondition condition, IIconSetCondition icons, Object value)
        {
            if (!(value is double))
            {
                return (SpreadsheetGear.Icon)(-1);
            }
            double cellValue = (double)value;
            for (int i = icons.IconCriteria.Count - 1; i >= 0; i--)
            {
                IIconCriterion ithCriteria = icons.IconCriteria[i];
                double ithValue = this.Book.FuncRuntime.GetConditionValue(condition.AppliesTo, ithCriteria.Type, ithCriteria.Value);
                if (EnumConvertor.Convert(ithCriteria.Operator).Compare(cellValue, ithValue))
                {
                    return ithCriteria.Icon;
                }
            }
            return (SpreadsheetGear.Icon)(-1);
        }

        /// <summary>
        /// Only properties marked as defined are written. Conditional formats skip font name, size
        /// and sub- or superscript. An underline returns early, so strikethrough is written only
        /// without an underline.
        /// </summary>
        private void WriteFontStyleAttributes(Dictionary<string, string> customStyles, IFont font, bool FromConditionalFormat)
        {
            if (font.BoldDefined && font.Bold)
            {
                customStyles["font-weight"] = "bold";
            }

            if (font.ColorDefined && false == Mvc.Model.Range.IsForeAutomatic(font.Color))
            {
                string color = ColorTranslator.ToHtml(font.Color.ToNetColor());
                // If the color translates to a named color, just put the RGB values in the CSS
                if (color[0] != '#')
                {
                    // A known colour would come out as a name, so it is rebuilt from its RGB parts
                    // to get a "#" value.
                    color = ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(font.Color.R, font.Color.G, font.Color.B));
                }
                customStyles["color"] = color;
            }

            if (font.ItalicDefined && font.Italic)
            {
                customStyles["font-style"] = "italic";
            }
            if (!FromConditionalFormat)
            {
                if (font.NameDefined)
                {
                    customStyles["font-family"] = CssWriter.QuoteFontName(font.Name);
                }

                if (font.SizeDefined)
                {
                    customStyles["font-size"] = font.Size + "pt;";
                }

                if (font.SubscriptDefined && font.Subscript)
                {
                    customStyles["vertical-align"] = "sub";
                }
                else if (font.SuperscriptDefined && font.Superscript)
                {
                    customStyles["vertical-align"] = "super";
                }
            }

            if (font.UnderlineDefined)
            {
                if (font.Underline == SpreadsheetGear.UnderlineStyle.Single || font.Underline == SpreadsheetGear.UnderlineStyle.SingleAccounting)
                {
                    customStyles["text-decoration"] = "underline";
                    return;
                }
            }

            if (font.StrikethroughDefined && font.Strikethrough)
            {
                customStyles["text-decoration"] = "line-through";
            }
        }

        /// <summary>
        /// With the setting on, an opaque black condition interior is treated as automatic and not
        /// drawn.
        /// </summary>
        private bool IsBlackAutoFormatConditionInterior(SpreadsheetGear.Color c)
        {
            return AppSettings.BlackFormatConditionInteriorIsAuto && c.Equals(SpreadsheetGear.Color.FromArgb(255, 0, 0, 0));
        }
        /// <summary>
        /// Automatic colours are skipped. Colours that translate to a name rather than "#" aren't
        /// written as background; a defined pattern and pattern colour add a registered data URL
        /// image.
        /// </summary>
        protected void WriteFillStyleAttributes(Dictionary<string, string> customStyles, IInterior interior)
        {
            if (interior.ColorDefined && !Mvc.Model.Range.IsBackAutomatic(interior.Color) && !Mvc.Model.Range.IsForeAutomatic(interior.Color) && false == this.IsBlackAutoFormatConditionInterior(interior.Color))
            {
                string bgColor = ColorTranslator.ToHtml(interior.Color.ToNetColor());
                if (bgColor[0] == '#')
                {
                    customStyles["background-color"] = bgColor;
                }

                if (interior.PatternDefined && interior.PatternColorDefined)
                {
                    string dataurl = Mvc.View.ExcelCompatibility.RangeCompatibility.RegisterPattern(interior.Pattern, interior.PatternColor);
                    if (!string.IsNullOrEmpty(dataurl))
                    {
                        customStyles["background-image"] = "url('" + dataurl + "')";
                    }
                }
            }
        }

        protected void WriteBordersStyleAttributes(Dictionary<string, string> customStyles, IBorders borders)
        {
            // Four identical edges are written as one "border" shorthand taken from the top edge;
            // otherwise each side is written separately.
            if (BordersAreIdentical(borders))
            {
                WriteBorderStyleAttributes(customStyles, borders[BordersIndex.EdgeTop], "border");
                return;
            }

            WriteBorderStyleAttributes(customStyles, borders[BordersIndex.EdgeTop], "border-top");
            WriteBorderStyleAttributes(customStyles, borders[BordersIndex.EdgeBottom], "border-bottom");
            WriteBorderStyleAttributes(customStyles, borders[BordersIndex.EdgeLeft], "border-left");
            WriteBorderStyleAttributes(customStyles, borders[BordersIndex.EdgeRight], "border-right");
        }

        protected void WriteBorderStyleAttributes(Dictionary<string, string> customStyles, IBorder border, string CssName)
        {
            string style = GetOverrideBorderStyleAttributes(border);
            if (!string.IsNullOrEmpty(style))
            {
                // Existing keys starting with the name, such as "border-top-width", are removed
                // first, so the new value isn't mixed with older ones. A null style leaves
                // existing entries as they are.
                customStyles.RemoveAllByKey(k=> k.StartsWith(CssName, StringComparison.Ordinal));
                customStyles[CssName] = style;
            }
        }
        protected string GetOverrideBorderStyleAttributes(IBorder border)
        {
            if (border.LineStyle == SpreadsheetGear.LineStyle.Continuous && border.Weight == SpreadsheetGear.BorderWeight.Thin)
            {
                return GetBorderStyleAttributes(SpreadsheetGear.LineStyle.Double, border.Weight, border.Color);
            }
            return GetBorderStyleAttributes(border);
        }
        /// <summary>
        /// Gets the css border style for a border.
        /// </summary>
        /// <param name="border"></param>
        /// <returns></returns>
        protected string GetBorderStyleAttributes(IBorder border)
        {
            return GetBorderStyleAttributes(border.LineStyle, border.Weight, border.Color);
        }
        /// <summary>
        /// Produces "width style colour", for example a thin continuous red edge gives "1px solid
        /// #FF0000". No line style gives null.
        /// </summary>
        protected string GetBorderStyleAttributes(LineStyle linestyle, BorderWeight weight, SpreadsheetGear.Color color)
        {
            if (linestyle == LineStyle.None)
            {
                return null;
            }
            return TranslateLineWeight(weight) + " " + TranslateLineStyle(linestyle, weight) + " " + ColorTranslator.ToHtml(color.ToNetColor());
        }

        /// <summary>
        /// Compares the top edge with each other edge by colour, line style and weight.
        /// </summary>
        protected bool BordersAreIdentical(IBorders borders)
        {
            return BordersAreIdentical(borders[BordersIndex.EdgeTop], borders[BordersIndex.EdgeBottom]) &&
                BordersAreIdentical(borders[BordersIndex.EdgeTop], borders[BordersIndex.EdgeLeft]) &&
                BordersAreIdentical(borders[BordersIndex.EdgeTop], borders[BordersIndex.EdgeRight]);
        }

        protected bool BordersAreIdentical(IBorder border1, IBorder border2)
        {
            return border1.Color == border2.Color && border1.LineStyle == border2.LineStyle && border1.Weight == border2.Weight;
        }

        /// <summary>
        /// Hairline weight is dotted whatever the style; other weights map the line style, and an
        /// unlisted style throws.
        /// </summary>
        protected string TranslateLineStyle(LineStyle style, BorderWeight weight)
        {
            if (weight == BorderWeight.Hairline)
            {
                return "dotted";
            }
            else
            {
                switch (style)
                {
                    case LineStyle.Dot:
                    case LineStyle.DashDotDot:
                    case LineStyle.SlantDashDot:
                        return "dotted";
                    case LineStyle.DashDot:
                    case LineStyle.Dash:
                        return "dashed";
                    case LineStyle.Double:
                        return "double";
                    case LineStyle.Continuous:
                        return "solid";
                    case SpreadsheetGear.LineStyle.None:
                        return "none";
                }
            }
            throw new NotImplementedException("SpreadsheetGear.LineStyle not known.");
        }

        /// <summary>
        /// Hairline and thin map to 1px, medium to 2px and thick to 3px; an unlisted weight throws.
        /// </summary>
        protected string TranslateLineWeight(BorderWeight weight)
        {
            switch (weight)
            {
                case BorderWeight.Hairline:
                case BorderWeight.Thin: return "1px";
                case BorderWeight.Medium: return "2px";
                case BorderWeight.Thick: return "3px";
            }
            throw new NotImplementedException("SpreadsheetGear.BorderWeight not known.");
        }
        #endregion
    }
}
