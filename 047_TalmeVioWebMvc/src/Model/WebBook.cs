/*
 * Bridges the report model and a SpreadsheetGear workbook for web rendering. SetupWorkbook builds
 * a workbook set in manual calculation mode, creates the FunctionRuntime and hooks its events,
 * then opens the spreadsheet. It also remembers the file source so that a GemBox copy can be
 * loaded later, only to derive CSS cell styles. Function-runtime events flow back into the book to
 * tag cells with content types, mark query tables and tables dirty, swap dynamic pictures and
 * change row, column or sheet visibility. Each kind of embedded object has a ChangedObjectTracker
 * of objects already rendered; the Changed, DirtyAll and TryAdd…ToRefresh paths drop objects from
 * it so renderers draw them again, and the …Rendered calls put them back. The XML overrides
 * persist the render area, settings, hyperlink styles and add-ins next to the base serialisation,
 * and AttachSpreadsheetObjects binds sheets and picks the active one once loading is done.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using GemBox.Spreadsheet;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using IWorkbookExtension = TalmeVio.Extensions.IWorkbookExtension;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.Shapes;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Extensions.Functions;
using TalmeVio.Web.Extensions.UI;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.View.ExcelCompatibility;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Pairs the model Workbook with the SpreadsheetGear workbook in m_Workbook. The constructor
    /// creates neither m_Workbook nor m_FuncRuntime, so members that read them (Name, FullName,
    /// ActiveWorksheet, QueryClient, Calculate) need one of the SetupWorkbook overloads to have run
    /// first.
    /// </summary>
    public class WebBook : Workbook, ISpreadsheetGearWorkbook, IMicrochartWorkbook, TalmeVio.Web.Extensions.IWorkbook, TalmeVio.Extensions.IWorkbook, TalmeVio.IGuidObject
    {
        int m_ZoomPct = 100;
        SpreadsheetGear.Calculation m_OriginalCalculationMode;
        PublishInfo m_PublicationInfo;
        /// <summary>
        /// AutoRefreshGrids and AutoRefreshQueryTables are written as attributes by
        /// WriteCustomAttributes and read back in ReadCustomAttribute; AutoShiftGrids is not
        /// persisted by this class and stays false after a load unless set in code.
        /// </summary>
        bool m_AutoShiftGrids = false;
        bool m_AutoRefreshGrids = false;
        bool m_AutoRefreshQueryTables = false;
        Dictionary<string, bool> m_Addins;
        /// <summary>
        /// Set only through SetFilePath. XlsFilePath, XlsxFilePath, XmlFilePath and CssFilePath are
        /// all derived from it by replacing its last three characters.
        /// </summary>
        string m_FilePath;
        string m_HyperLinkStyle;
        string m_LinkColor;
        string m_FollowedLinkColor;

        List<QueryTableConnection> m_QueryTableConnections;

        /// <summary>
        /// The live SpreadsheetGear workbook. It is assigned at the end of SetupWorkbookImpl and
        /// closed by Dispose and Close.
        /// </summary>
        SpreadsheetGear.IWorkbook m_Workbook;
        FunctionRuntime m_FuncRuntime;
        /// <summary>
        /// Set by DirtyFormulae (and so by DirtyAll). The next Calculate then does a full
        /// RecalculateAll and clears the flag; otherwise Calculate only runs the runtime's normal
        /// calculation.
        /// </summary>
        bool m_CellsAreDirty;
        /// <summary>
        /// Stays null until the first XL3RUNSQL table call, so readers check for null;
        /// GetTablesRefreshedByRunSql turns null into an empty array.
        /// </summary>
        HashSet<TalmeVio.Model.Table> _tablesRefreshedByRunSql;
        /// <summary>
        /// Not created by the constructor. ResetTwoPassCells must run before AddTwoPassCell or
        /// DirtyTwoPassCells, or those calls dereference null. The bag type allows cells to be
        /// added from several threads during calculation.
        /// </summary>
        ConcurrentBag<TalmeVio.Model.Range> m_TwoPassCells;

        /// <summary>
        /// Per-book caches keyed by object or variable. Each IVariable's value is kept in the
        /// dictionary that matches its value type, and the internal properties below hand out these
        /// same instances rather than copies.
        /// </summary>
        readonly Dictionary<IGuidObject, string> _customQueryStatements = new Dictionary<IGuidObject, string>();
        readonly Dictionary<CustomSelectionItem, IList<string>> _customSelectionItems = new Dictionary<CustomSelectionItem, IList<string>>();
        readonly Dictionary<IVariable, int> _intRangeVariables = new Dictionary<IVariable, int>();
        readonly Dictionary<IVariable, bool> _boolRangeVariables = new Dictionary<IVariable, bool>();
        readonly Dictionary<IVariable, double> _doubleRangeVariables = new Dictionary<IVariable, double>();
        readonly Dictionary<IVariable, string> _stringRangeVariables = new Dictionary<IVariable, string>();
        readonly Dictionary<IVariable, DateTime> _dateTimeRangeVariables = new Dictionary<IVariable, DateTime>();
        readonly Dictionary<IVariable, object> _objectRangeVariables = new Dictionary<IVariable, object>();
        readonly Dictionary<IVariable, string[]> _stringArrayRangeVariables = new Dictionary<IVariable, string[]>();
        readonly Dictionary<IVariable, int[]> _intArrayRangeVariables = new Dictionary<IVariable, int[]>();
        readonly Dictionary<IVariable, bool[]> _boolArrayRangeVariables = new Dictionary<IVariable, bool[]>();
        readonly Dictionary<IVariable, double[]> _doubleArrayRangeVariables = new Dictionary<IVariable, double[]>();
        readonly Dictionary<IVariable, DateTime[]> _dateTimeArrayRangeVariables = new Dictionary<IVariable, DateTime[]>();
        readonly Dictionary<IVariable, object[]> _objectArrayRangeVariables = new Dictionary<IVariable, object[]>();
        readonly Dictionary<IVariable, int?[]> _intnullArrayRangeVariables = new Dictionary<IVariable, int?[]>();
        readonly Dictionary<IVariable, bool?[]> _boolnullArrayRangeVariables = new Dictionary<IVariable, bool?[]>();
        readonly Dictionary<IVariable, double?[]> _doublenullArrayRangeVariables = new Dictionary<IVariable, double?[]>();
        readonly Dictionary<IVariable, DateTime?[]> _dateTimenullArrayRangeVariables = new Dictionary<IVariable, DateTime?[]>();
        /// <summary>
        /// Keyed by WebChart, so lookups rely on the chart's own equality; the dictionary is
        /// exposed unchanged through OriginalSeries.
        /// </summary>
        readonly Dictionary<WebChart, System.Web.UI.DataVisualization.Charting.Series[]> _originalSeries = new Dictionary<WebChart, System.Web.UI.DataVisualization.Charting.Series[]>();

        protected QueryEngine QueryEngine
        {
            get
            {
                // Comes from the function runtime, so it is null until CreateFunctionRuntime has
                // run inside SetupWorkbookImpl.
                return m_FuncRuntime.Queries;
            }
        }

        public override IQueryClient QueryClient
        {
            get
            {
                return this.QueryEngine;
            }
        }

        /// <summary>
        /// A value between 10 and 400 representing the Excel zoom percentage for the Excel workbook.
        /// </summary>
        public int ZoomPct
        {
            get
            {
                return m_ZoomPct;
            }
            set
            {
                m_ZoomPct = value;
            }
        }

        /// <summary>
        /// Reads the SpreadsheetGear workbook's name, not a model value, so it changes if that
        /// workbook is saved under another name.
        /// </summary>
        public override string Name
        {
            get
            {
                return m_Workbook.Name;
            }
        }

        /// <summary>
        /// Filled from the "originalmode" attribute in ReadSettings. WriteSettings does not write
        /// this field; it writes the workbook set's live calculation mode.
        /// </summary>
        internal SpreadsheetGear.Calculation OriginalCalculationMode
        {
            get
            {
                return m_OriginalCalculationMode;
            }
            set
            {
                m_OriginalCalculationMode = value;
            }
        }

        /// <summary>
        /// Holds callbacks returning bool to run after calculation. Add and Clear lock the inner
        /// list; Executing is a plain flag that callers set and read themselves.
        /// </summary>
        public class PostCalculateActionCollection : IEnumerable<Func<bool>>
        {
            List<Func<bool>> _funcs;

            internal PostCalculateActionCollection()
            {
                this._funcs = new List<Func<bool>>();
            }

            public void Add(Func<bool> value)
            {
                lock (this._funcs)
                {
                    this._funcs.Add(value);
                }
            }

            public void Clear()
            {
                lock (this._funcs)
                {
                    this._funcs.Clear();
                }
            }

            public int Count
            {
                get
                {
                    return this._funcs.Count;
                }
            }

            /// <summary>
            /// No logic is attached; the collection never sets or checks this flag on its own.
            /// </summary>
            public bool Executing { get; set; }
            public IEnumerator<Func<bool>> GetEnumerator()
            {
                return this._funcs.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return _funcs.GetEnumerator();
            }
        }

        /// <summary>
        /// Value-equal wrapper around a CSS property dictionary, used as both key and value in
        /// WebStyles so that equal style sets share one instance. CssClassName and WrittenToClient
        /// are ignored by equality and hashing.
        /// </summary>
        public class WebStyle : IEquatable<WebStyle>
        {
            Dictionary<string, string> _styles;

            public Dictionary<string, string> Styles
            {
                get
                {
                    return _styles;
                }
            }

            public WebStyle(Dictionary<string, string> styles)
            {
                _styles = styles;
            }

            public string CssClassName { get; set; }

            public bool WrittenToClient { get; set; }

            /// <summary>
            /// Two styles are equal when they hold the same number of entries and every key of this
            /// one maps to the same value in the other; key order does not matter for Equals.
            /// </summary>
            public bool Equals(WebStyle other)
            {
                if (other == null)
                    return false;

                if (other._styles.Count != _styles.Count)
                    return false;

                foreach (var pair in _styles)
                {
                    string otherValue;
                    if (!other._styles.TryGetValue(pair.Key, out otherValue) || otherValue != pair.Value)
                        return false;
                }

                return true;
            }

            public override bool Equals(object obj)
            {
                var other = obj as WebStyle;
                if (other == null)
                    return false;

                return Equals(other);
            }

            /// <summary>
            /// Folds each key and value into the hash in enumeration order. With one entry
            /// {"color","red"} the result is (17*23 + hash("color"))*23 + hash("red"). A null value
            /// adds 0. The Styles dictionary must not change while the WebStyle is a key in
            /// WebStyles, since its hash would then differ.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = 17;
                foreach (var pair in _styles)
                {
                    hash = hash * 23 + pair.Key.GetHashCode();
                    hash = hash * 23 + (pair.Value == null ? 0 : pair.Value.GetHashCode());
                }
                return hash;
            }
        }

        /// <summary>
        /// Book renders the whole active sheet's used area; Sheet makes RenderArea a sheet name;
        /// Range makes it a range address. Only Sheet and Range are written to XML, so a book with
        /// no "renderarea" element loads back as Book.
        /// </summary>
        public enum RenderAreaTypes
        {
            Book,
            Sheet,
            Range
        }

        private RenderAreaTypes m_RenderAreaType;
        private string m_RenderArea;

        public RenderAreaTypes RenderAreaType
        {
            get
            {
                return m_RenderAreaType;
            }
            set
            {
                m_RenderAreaType = value;
            }
        }

        /// <summary>
        /// The range (e.g. 'Sheet1!A1:D10') or sheet name to render.
        /// </summary>
        public string RenderArea
        {
            get
            {
                return m_RenderArea;
            }
            set
            {
                m_RenderArea = value;
            }
        }

        public bool ReadOnly { get; set; }

        public bool AllConnectionsOK { get; set; }

        public enum FormattingTypes
        {
            Html,
            Workbook,
        }

        public FormattingTypes FormattingType { get; set; }

        public PublishInfo PublicationInfo
        {
            get { return m_PublicationInfo; }
        }

        public override Worksheet ActiveWorksheet
        {
            get
            {
                // The active sheet lives in the SpreadsheetGear workbook: the getter looks up the
                // model sheet with the same name, and the setter selects the SpreadsheetGear sheet
                // by name rather than storing anything here.
                return Worksheets[m_Workbook.ActiveSheet.Name];
            }
            set
            {
                m_Workbook.Sheets[value.Name].Select();
            }
        }

        /// <summary>
        /// The currently active "objec" in the workbook. 
        /// This is either a WebSheet, a Grid, a CellRange or F1/Ctrl-F1 content.
        /// It is only used in the @Workbook.ActiveObject function
        /// </summary>
        public TalmeVio.IGuidObject ActiveObject { get; set; }

        /// <summary>
        /// A cell of one of the book's sheets, at a position (X column, Y row).
        /// </summary>
        public class CellInfo
        {
            private readonly TalmeVio.Model.Worksheet _sheet;
            private readonly Point _position;

            public CellInfo(WebBook book, TalmeVio.Model.Worksheet sheet, Point position)
            {
                _sheet = sheet;
                _position = position;
            }

            /// <summary>
            /// Point.X is the column and Point.Y the row, so a position of (3, 5) writes to
            /// Cells[5, 3].
            /// </summary>
            public void SetFormula(string formula)
            {
                _sheet.Cells[_position.Y, _position.X].Formula = formula;
            }
        }

        private CellFormulaReferences m_FormulaReferences;

        /// <summary>
        /// The formulae the book's controller registers for cells (flex expand and drill).
        /// </summary>
        public CellFormulaReferences FormulaReferences
        {
            // Created on first access and cached, so every caller shares one instance bound to
            // this book.
            get { return m_FormulaReferences ?? (m_FormulaReferences = new CellFormulaReferences(this)); }
        }

        public class CellFormulaReferences
        {
            private readonly WebBook _book;

            internal CellFormulaReferences(WebBook book)
            {
                _book = book;
            }

            /// <summary>
            /// Puts the formula (in the book's list separator) in the cell at the row and column of
            /// the named sheet.
            /// </summary>
            public void AddFormulaReference(string SheetName, int Row, int Column, string Formula)
            {
                // FormulaLocal means the formula text is read with the book culture's separators
                // (for example ';' between arguments in some cultures), not the invariant ','.
                _book.Worksheets[SheetName].Cells[Row, Column].FormulaLocal = Formula;
            }
        }

        public WebSheet ActiveWebSheet
        {
            get { return ActiveWorksheet as WebSheet; } ///Could be null, use with caution
        }

        public new WebSheetCollection WebSheets
        {
            get { return Worksheets as WebSheetCollection; }
        }

        /// <summary>
        /// Maps a SpreadsheetGear error value to the model's error code. Any value that is not a
        /// ValueError, or a ValueError not listed in the switch, yields None.
        /// </summary>
        public override SpreadsheetErrorCodes GetError(object value)
        {
            if (value is SpreadsheetGear.ValueError)
            {
                switch ((SpreadsheetGear.ValueError)value)
                {
                    case SpreadsheetGear.ValueError.GettingData:
                        return SpreadsheetErrorCodes.GettingData;
                    case SpreadsheetGear.ValueError.Div0:
                        return SpreadsheetErrorCodes.Div0;
                    case SpreadsheetGear.ValueError.NA:
                        return SpreadsheetErrorCodes.NA;
                    case SpreadsheetGear.ValueError.Name:
                        return SpreadsheetErrorCodes.Name;
                    case SpreadsheetGear.ValueError.Null:
                        return SpreadsheetErrorCodes.Null;
                    case SpreadsheetGear.ValueError.Ref:
                        return SpreadsheetErrorCodes.Reference;
                    case SpreadsheetGear.ValueError.Value:
                        return SpreadsheetErrorCodes.Value;
                }
            }

            return SpreadsheetErrorCodes.None;
        }

        public override string StandardFontName
        {
            get
            {
                return m_Workbook.WorkbookSet.DefaultFontName;
            }
        }

        public override int StandardFontSize
        {
            get
            {
                // The cast truncates, so a default font size of 10.5 is reported as 10.
                return (int)m_Workbook.WorkbookSet.DefaultFontSize;
            }
        }

        public bool AutoShiftGrids
        {
            get
            {
                return m_AutoShiftGrids;
            }
            set
            {
                m_AutoShiftGrids = value;
            }
        }

        public bool AutoRefreshGrids
        {
            get
            {
                return m_AutoRefreshGrids;
            }
            set
            {
                m_AutoRefreshGrids = value;
            }
        }

        public bool AutoRefreshQueryTables
        {
            get
            {
                return m_AutoRefreshQueryTables;
            }
            set
            {
                m_AutoRefreshQueryTables = value;
            }
        }

        public Dictionary<string, bool> Addins
        {
            get
            {
                return m_Addins;
            }
        }

        public ActionInfo LastActionInfo { get; private set; }

        public FormulaOptions OriginalFormulaOptions { get; set; }

        public PostCalculateActionCollection PostCalculateActions { get; private set; }

        public override bool MustUnmergePartialMergesCellByCell
        {
            get
            {
                return true;
            }
        }

        internal Dictionary<IGuidObject, string> CustomQueryStatements
        {
            get
            {
                return _customQueryStatements;
            }
        }

        internal Dictionary<CustomSelectionItem, IList<string>> CustomSelectionItems { get { return _customSelectionItems; } }

        internal Dictionary<IVariable, int> IntRangeVariables { get { return _intRangeVariables; } }
        internal Dictionary<IVariable, bool> BoolRangeVariables { get { return _boolRangeVariables; } }
        internal Dictionary<IVariable, double> DoubleRangeVariables { get { return _doubleRangeVariables; } }
        internal Dictionary<IVariable, string> StringRangeVariables { get { return _stringRangeVariables; } }
        internal Dictionary<IVariable, DateTime> DateTimeRangeVariables { get { return _dateTimeRangeVariables; } }
        internal Dictionary<IVariable, object> ObjectRangeVariables { get { return _objectRangeVariables; } }
        internal Dictionary<IVariable, string[]> StringArrayRangeVariables { get { return _stringArrayRangeVariables; } }
        /// <summary>
        /// Unlike the other range-variable caches, this one is an auto-property initialised inline
        /// with a private setter, so it is still created once per book.
        /// </summary>
        internal Dictionary<IVariable, string[,]> StringArray2DRangeVariables { get; private set; } = new Dictionary<IVariable, string[,]>();
        internal Dictionary<IVariable, int[]> IntArrayRangeVariables { get { return _intArrayRangeVariables; } }
        internal Dictionary<IVariable, bool[]> BoolArrayRangeVariables { get { return _boolArrayRangeVariables; } }
        internal Dictionary<IVariable, double[]> DoubleArrayRangeVariables { get { return _doubleArrayRangeVariables; } }
        internal Dictionary<IVariable, DateTime[]> DateTimeArrayRangeVariables { get { return _dateTimeArrayRangeVariables; } }
        internal Dictionary<IVariable, object[]> ObjectArrayRangeVariables { get { return _objectArrayRangeVariables; } }
        internal Dictionary<IVariable, int?[]> IntNullArrayRangeVariables { get { return _intnullArrayRangeVariables; } }
        internal Dictionary<IVariable, bool?[]> BoolNullArrayRangeVariables { get { return _boolnullArrayRangeVariables; } }
        internal Dictionary<IVariable, double?[]> DoubleNullArrayRangeVariables { get { return _doublenullArrayRangeVariables; } }
        internal Dictionary<IVariable, DateTime?[]> DateTimeNullArrayRangeVariables { get { return _dateTimenullArrayRangeVariables; } }
        internal Dictionary<string, object[,]> RangeValues { get; private set; } = new Dictionary<string, object[,]>();
        internal Dictionary<string, int> RangeHashCodes { get; private set; } = new Dictionary<string, int>();
        internal Dictionary<WebChart, System.Web.UI.DataVisualization.Charting.Series[]> OriginalSeries { get { return _originalSeries; } }

        /// <summary>
        /// These public Fire… methods only raise the matching protected On… events of the base
        /// class, so code outside the class hierarchy can trigger the workbook extension events.
        /// </summary>
        public void FireIWorkbookOpen()
        {
            OnIWorkbookOpen();
        }

        public void FireIWorkbookBeforeCalculate()
        {
            OnIWorkbookBeforeCalculate();
        }

        public void FireIWorkbookAfterFirstCalculatePass()
        {
            OnIWorkbookAfterFirstCalculatePass();
        }

        public void FireIWorkbookAfterCalculate()
        {
            OnIWorkbookAfterCalculate();
        }

        public void FireIWorkbookClose()
        {
            OnIWorkbookClose();
        }

        /// <summary>
        /// Only the button name reaches OnIWorkbookToolbarButtonClick; the extension Guid is not
        /// forwarded.
        /// </summary>
        public void FireIWorkbookToolbarButtonClick(Guid extensionGuid, string buttonName)
        {
            OnIWorkbookToolbarButtonClick(buttonName);
        }

        public void FireIWorkbookDialogClose(string dialogName, string returnValue)
        {
            OnIWorkbookDialogClose(dialogName, returnValue);
        }

        public override string FilePath
        {
            get
            {
                return m_FilePath;
            }
        }

        public void SetFilePath(string path)
        {
            m_FilePath = path;
        }

        public string GetReportUrlPath()
        {
            // Encodes the whole file path as one value, so separators such as '\' and ':' become
            // %5C and %3A.
            return HttpUtility.UrlEncode(this.FilePath);
        }

        public string GetReportUrlPathWithParameters()
        {
            // Joins the encoded path and the parameter string with '&', for example
            // "C%3A%5Cr.xml&XL3ActiveWorksheetName=Sheet1".
            return this.GetReportUrlPath() + "&" + GetReportUrlParameters();
        }

        public string GetReportUrlParameters()
        {
            // Always starts with the active sheet's name, so the string is never empty; each
            // parameter then appends "&name=value" pairs.
            StringBuilder parms = new StringBuilder("XL3ActiveWorksheetName=" + HttpUtility.UrlEncode(this.ActiveWorksheet.Name));
            foreach (Parameter param in this.Parameters)
            {
                if (param is CellParameter)
                {
                    CellParameter cellParam = (CellParameter)param;
                    // Note, encode this value...
                    if (cellParam.Range != null && cellParam.Range.IsValid)
                    {
                        // A cell parameter with several values emits the same key once per value,
                        // e.g. "&Region=North&Region=South". Parameters with an invalid or null
                        // range, or no values, add nothing.
                        if (cellParam.Values != null && cellParam.Values.Length > 0)
                        {
                            foreach (object val in cellParam.Values)
                            {
                                // A null value becomes an empty string, giving "&Name=".
                                string valstring = (val == null ? "" : val.ToString());
                                parms.Append("&" + cellParam.Name + "=" + HttpUtility.UrlEncode(valstring));
                            }
                        }
                    }
                }
                else if (param is GridDimensionParameter)
                {
                    GridDimensionParameter gridParam = (GridDimensionParameter)param;
                    Grid grd = this.GetGrid(gridParam.Guid);
                    if (grd != null)
                    {
                        // Assumes the grid's report has the parameter's hierarchy and that the
                        // first member selection's Item is an OlapObject; only that first
                        // selection's unique name is sent, so the other selections are dropped
                        // from the URL.
                        var axis = grd.Report.FindDimension(gridParam.Hierarchy);
                        var selections = axis.MemberSelections;
                        if (selections.Count > 0)
                        {
                            parms.Append("&" + gridParam.Name + "=" + HttpUtility.UrlEncode(((OlapObject)(selections[0].Item)).UniqueName));
                        }
                    }
                }
            }
            return parms.ToString();
        }

        public override TalmeVio.Model.ReferenceStyles ReferenceStyle
        {
            get
            {
                // Any SpreadsheetGear reference style other than R1C1 is reported as A1.
                if (m_Workbook.WorkbookSet.ReferenceStyle != SpreadsheetGear.ReferenceStyle.R1C1)
                {
                    return TalmeVio.Model.ReferenceStyles.A1;
                }
                else
                {
                    return TalmeVio.Model.ReferenceStyles.R1C1;
                }
            }
            set
            {
                // Writes to the workbook set only when the style actually changes. The workbook
                // set is shared by every workbook in it, so the change affects them all.
                if (this.ReferenceStyle != value)
                {
                    m_Workbook.WorkbookSet.ReferenceStyle = value == TalmeVio.Model.ReferenceStyles.R1C1
                        ? SpreadsheetGear.ReferenceStyle.R1C1
                        : SpreadsheetGear.ReferenceStyle.A1;
                }
            }
        }

        public string HyperLinkStyle
        {
            get
            {
                return m_HyperLinkStyle;
            }
            set
            {
                m_HyperLinkStyle = value;
            }
        }

        public string LinkColor
        {
            get
            {
                return m_LinkColor;
            }
            set
            {
                m_LinkColor = value;
            }
        }

        public string FollowedLinkColor
        {
            get
            {
                return m_FollowedLinkColor;
            }
            set
            {
                m_FollowedLinkColor = value;
            }
        }

        public string XlsFilePath
        {
            get
            {
                // An explicit override wins. Otherwise the extension is swapped: a FilePath of
                // "Sales.abc" gives BaseFilePath "Sales." and this returns "Sales.xls". The same
                // pattern holds for the xlsx, xml and css paths below.
                return XlsFilePathOverride ?? (BaseFilePath == null ? null : BaseFilePath + "xls");
            }
        }

        public string XlsxFilePath
        {
            get
            {
                return XlsxFilePathOverride ?? (BaseFilePath == null ? null : BaseFilePath + "xlsx");
            }
        }

        public string XmlFilePath
        {
            get
            {
                return XmlFilePathOverride ?? (BaseFilePath == null ? null : BaseFilePath + "xml");
            }
        }

        public string CssFilePath
        {
            get
            {
                return CssFilePathOverride ?? (BaseFilePath == null ? null : BaseFilePath + "css");
            }
        }

        private string BaseFilePath
        {
            get
            {
                // Drops the last three characters and keeps the dot. FilePath must have at least
                // three characters, or Substring throws ArgumentOutOfRangeException.
                return FilePath == null ? null : FilePath.Substring(0, FilePath.Length - 3);
            }
        }

        public string XlsFilePathOverride { get; set; }

        public string XlsxFilePathOverride { get; set; }

        public string XmlFilePathOverride { get; set; }

        public string CssFilePathOverride { get; set; }

        public bool IsInMemoryReport
        {
            get
            {
                // A report counts as in-memory as soon as SupportFiles is assigned, even if the
                // dictionary is empty.
                return SupportFiles != null;
            }
        }

        public Dictionary<string, byte[]> SupportFiles { get; set; }

        public List<QueryTableConnection> QueryTableConnections
        {
            get
            {
                return m_QueryTableConnections;
            }
        }

        public SpreadsheetGear.IWorkbook Workbook
        {
            get
            {
                return m_Workbook;
            }
        }

        public void SetupWorkbook(IContext Context)
        {
            // Creates an empty SpreadsheetGear workbook and leaves no GemBox source, so
            // GemboxWorkbook later yields a new empty ExcelFile.
            SetupWorkbookImpl(Context, null, null);
        }

        public void SetupWorkbook(IContext Context, string path)
        {
            // The path is opened now by SpreadsheetGear and kept for GemBox, which loads the same
            // file lazily on first use of GemboxWorkbook.
            SetupWorkbookImpl(Context, wbs => wbs.Workbooks.Open(path), () => { _gemboxPath = path; });
        }

        public void SetupWorkbook(IContext Context, byte[] file)
        {
            // The same byte array is handed to SpreadsheetGear now and kept by reference for a
            // lazy GemBox load.
            SetupWorkbookImpl(Context, wbs => wbs.Workbooks.OpenFromMemory(file), () => { _gemboxBytes = file; });
        }

        private void SetupWorkbookImpl(IContext Context, Func<SpreadsheetGear.IWorkbookSet, SpreadsheetGear.IWorkbook> openBook, Action openGemBoxWB)
        {
            // The workbook set uses the book's culture, so formula separators and number parsing
            // follow it. Calculation is set to Manual, so nothing recalculates until Calculate or
            // UpdateFormats drives the function runtime.
            SpreadsheetGear.IWorkbookSet wbs = SpreadsheetGear.Factory.GetWorkbookSet(this.CurrentCulture);
            wbs.Calculation = SpreadsheetGear.Calculation.Manual;

            // When a file is opened, a blank placeholder workbook is added first and exists only
            // while the function runtime is created; it is closed once the real workbook is open.
            // With no opener, the added blank workbook itself becomes the book.
            SpreadsheetGear.IWorkbook placeholder = openBook != null ? wbs.Workbooks.Add() : null;
            // The function runtime is created before the report workbook is opened. A null
            // Context, as in CreateNewWorkbook, gives it a null application URL.
            CreateFunctionRuntime(Context == null ? null : Context.ApplicationUrl, wbs);
            SpreadsheetGear.IWorkbook book = openBook != null ? openBook(wbs) : wbs.Workbooks.Add();

            if (placeholder != null)
                placeholder.Close();

            m_Workbook = book;
            // Resets the deduplicated CSS style list that UpdateGemboxCellStyles fills and
            // GetGemboxStyleSheet emits; the indices in this list are the numbers in the "gbsN"
            // class names.
            Styles = new List<string>();

            if (openGemBoxWB != null)
                openGemBoxWB();
        }

        public FunctionRuntime FuncRuntime
        {
            get
            {
                return m_FuncRuntime;
            }
        }

        public ParameterCollection OriginalParameters { get; private set; }

        public Guid Guid { get; set; }

        public bool HasBeenPrepared { get; set; }

        public bool RowOrColumnVisibilityChanged { get; set; }

        public bool CellsChanged { get; set; }

        /// <summary>
        /// Maps each WebStyle to its canonical instance, relying on WebStyle's value equality, so
        /// equal style sets found later can reuse the first one's CssClassName.
        /// </summary>
        public Dictionary<WebStyle, WebStyle> WebStyles { get; set; } = new Dictionary<WebStyle, WebStyle>();

        public bool CanEvaluate { get; set; } = true;

        /// <summary>
        /// Every ChangedObjectTracker starts with an empty rendered set, so every object reports
        /// that it needs rendering until its …Rendered method is called. The new Guid identifies
        /// this book instance.
        /// </summary>
        internal WebBook(DataEngine DataEngine, CultureInfo CurrentCulture)
            : base(DataEngine, CurrentCulture)
        {
            FormattingType = FormattingTypes.Html;

            m_WindowInfo = new WindowInfo();
            m_QueryTableConnections = new List<QueryTableConnection>();
            m_PublicationInfo = new PublishInfo();
            m_Addins = new Dictionary<string, bool>();
            m_GridTracker = new ChangedObjectTracker<Grid>();
            m_SmallMultipleChartTracker = new ChangedObjectTracker<SmallMultipleChart>();
            m_BusinessChartTracker = new ChangedObjectTracker<BusinessChart>();
            m_TreemapTracker = new ChangedObjectTracker<Treemap>();
            m_DimensionSlicerTracker = new ChangedObjectTracker<DimensionSlicer>();
            m_InCellChartTracker = new ChangedObjectTracker<InCellChart>();
            m_TableTracker = new ChangedObjectTracker<Table>();
            m_RepeaterTracker = new ChangedObjectTracker<Repeater>();
            m_QueryGenTracker = new ChangedObjectTracker<QueryGenerator>();
            m_PowerBITracker = new ChangedObjectTracker<DisplayObject>();
            m_FreestyleReportTracker = new ChangedObjectTracker<FreestyleReport>();
            GridChartsToRender = new List<GridChart>();
            this.Parameters = new ParameterCollection();
            this.AppliedParameters = new ParameterCollection();
            this.OriginalParameters = new ParameterCollection();
            this.LastActionInfo = new ActionInfo();
            this.PostCalculateActions = new PostCalculateActionCollection();
            m_OriginalCalculationMode = SpreadsheetGear.Calculation.Automatic;
            this.GridFormats.GatherWebCustomAreas = true;
            this.DimensionSlicers = new WorkbookDimensionSlicerCollection();
            this.Guid = Guid.NewGuid();
        }

        protected override void CreateChildObjects(out WorksheetCollection worksheets, out ArgumentSnifferInfo argSnifferInfo)
        {
            // The WebSheets property casts Worksheets to WebSheetCollection, so it relies on this
            // override creating that type.
            worksheets = new WebSheetCollection(this);
            argSnifferInfo = new WebArgumentSnifferInfo(this);
        }

        public override IEnumerable<T> GetOleObjects<T>()
        {
            // Flattens the OLE objects of every sheet in sheet order; GetOleObject returns the
            // first object matching the predicate in that same order, or the type's default.
            return WebSheets.Cast<WebSheet>().SelectMany(sheet => sheet.GetOleObjects<T>());
        }

        public override T GetOleObject<T>(Predicate<T> predicate)
        {
            return GetOleObjects<T>().FirstOrDefault(o => predicate(o));
        }

        /// <summary>
        /// Floating objects are drawn by the web renderers, not through the workbook, so no object
        /// type can be imaged here.
        /// </summary>
        public override Image GetImage(FloatingObjectTypes floatingObjectType, string floatingObjectSheetName, string floatingObjectID, SizeF sizeF)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Hooks the base argument sniffer's pre-calculation step so that the query engine's
        /// BeforeCalculate runs first.
        /// </summary>
        private class WebArgumentSnifferInfo : ArgumentSnifferInfo
        {
            internal WebArgumentSnifferInfo(Workbook book)
                : base(book)
            {
            }

            protected override void BeforeCalculate()
            {
                ((WebBook)this.Book).FuncRuntime.Queries.BeforeCalculate();
            }
        }

        /// <summary>
        /// Scope helper for one calculation. The constructor gathers the current TaskThreadContext
        /// from the service provider and hands it to the query engine; Dispose clears it. Calculate
        /// and UpdateFormats wrap their work in a using block so the context is cleared even when
        /// calculation throws.
        /// </summary>
        private class CalcWrapper : IDisposable
        {
            readonly WebBook _book;

            internal CalcWrapper(WebBook book)
            {
                _book = book;
                TaskThreadContext context = (TaskThreadContext)ServiceProvider.Current.GetInstance<TalmeVio.TaskThreadContext>();
                context.GatherContext();
                _book.FuncRuntime.Queries.TaskThreadContext = context;
            }

            public void Dispose()
            {
                _book.FuncRuntime.Queries.TaskThreadContext = null;
            }
        }

        private void CreateFunctionRuntime(string ApplicationUrl, SpreadsheetGear.IWorkbookSet wbs)
        {
            // The property controller and the FormulaController set at the end both receive this
            // book, so functions evaluated by the runtime can read and change it.
            WebSetPropertyController PropertyController = new WebSetPropertyController(this.DataEngine, this);

            m_FuncRuntime = new FunctionRuntime(this, wbs, this.DataEngine, PropertyController, ApplicationUrl);
            // Asks the runtime to report calls to these functions. The handlers below compare the
            // names, after StripAddinPrefix, with upper-case strings, so a name added here has an
            // effect only if a matching case is added there too.
            m_FuncRuntime.SetFunctionListeners(true, new string[]
                { "XL3Link", "XL3WebReportLink", "XL3MemberLookup", "XL3Member", "XL3MemberAlias", "XL3FlexMember", 
                "XL3LookupRW", "XL3Lookup", "XL3QueryTableSetSql", "XL3QueryTableSetParam"
                , "XL3QueryTableSetConnectionString", "XL3QueryTableGetConnectionString", "XL3ExecSQL", "XL3RunSql"
                , "XL3CubeComment", "XL3PropertyLookup", "XL3MemberNavigate", "DBR", "DBRW", "SUBNM" });

            m_FuncRuntime.MicroChartAdded += new EventHandler<MicroChartAddedEventArgs>(FuncRuntime_MicroChartAdded);
            m_FuncRuntime.FunctionCalled += new EventHandler<FunctionFiredEventArgs>(FuncRuntime_FunctionCalled);
            m_FuncRuntime.ColumnHiddenChange += new EventHandler<RangeHiddenEventArgs>(FuncRuntime_ColumnHiddenChange);
            m_FuncRuntime.RowHiddenChange += new EventHandler<RangeHiddenEventArgs>(FuncRuntime_RowHiddenChange);
            m_FuncRuntime.SheetVisibleChange += FuncRuntime_SheetVisibleChange;
            m_FuncRuntime.QueryTableFunctionCalled += new EventHandler<QueryTableFunctionFiredEventArgs>(FuncRuntime_QueryTableFunctionCalled);
            m_FuncRuntime.TableFunctionCalled += FuncRuntime_TableFunctionCalled;
            m_FuncRuntime.DoWritebackCalled += new EventHandler<EventArgs>(FuncRuntime_DoWritebackCalled);
            m_FuncRuntime.DynamicPictureChange += new EventHandler<DynamicPictureChangeEventArgs>(FuncRuntime_DynamicPictureChange);
            m_FuncRuntime.FirstPassComplete += FuncRuntime_FirstPassComplete;
            m_FuncRuntime.ReportInfoCalled += FuncRuntime_ReportInfoCalled;
            m_FuncRuntime.DisplayLanguageCalled += FuncRuntime_DisplayLanguageCalled;

            m_FuncRuntime.Queries.FormulaController = new TalmeVio.Web.Mvc.Controller.FormulaController(DataEngine, this);
        }

        private void FuncRuntime_DisplayLanguageCalled(object sender, TalmeVio.EventArgsWithReturnValue<string> e)
        {
            // Matches the original (as-loaded) parameters by lower-cased name, so "LANG" and
            // "Lang" both count; the first match wins, and with none the value is null.
            var langParam = this.OriginalParameters.FirstOrDefault(p => p.Name.ToLower() == "lang");
            e.Value = langParam?.Value;
        }

        void FuncRuntime_ReportInfoCalled(object sender, TalmeVio.EventArgsWithReturnValue<string, object> e)
        {
            // Keys are lower-cased before the switch, and any key not listed leaves the result
            // null.
            e.Value = null;
            switch (e.Data.ToLower())
            {
                case "reportname":
                    e.Value = this.PublicationDetails.GetName(CurrentCulture, PublicationInfo.Name);
                    break;
                case "lastpublished":
                    e.Value = this.PublicationInfo.DatePublished;
                    break;
                case "description":
                    e.Value = this.PublicationDetails.GetDescription(CurrentCulture, PublicationInfo.Description);
                    break;
                case "publishedby":
                    e.Value = this.PublicationInfo.PublishedBy;
                    break;
                case "path":
                    // The report path wins over the file path; its directory is returned with
                    // forward slashes, so "reports\sales\q1.xml" gives "reports/sales".
                    e.Value = System.IO.Path.GetDirectoryName(this.ReportPath ?? this.FilePath).Replace(@"\", "/");
                    break;
                case "webserver":
                    // Needs a ContextRequired handler to supply an HttpContext; with no handler
                    // Value stays null and reading Request throws.
                    var applicationUrl = new TalmeVio.EventArgsWithReturnValue<HttpContext>();
                    this.OnContextRequired(applicationUrl);
                    e.Value = Path.GetApplicationUrl(applicationUrl.Value.Request);
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base objects are disposed first, then the SpreadsheetGear workbook is closed.
            base.Dispose(disposing);

            if (Workbook != null)
                Workbook.Close();
        }

        public override void RegisterPivotDatabases()
        {
            for (int i = 0; i < this.PivotDatabases.Count; i++)
            {
                // Gives each pivot database a cache key from the report path and its index, e.g.
                // "r\sales.xml - xl3pvtdb:0" and "…:1", before the base class registers them.
                this.PivotDatabases[i].CacheKey = String.Concat((this.ReportPath ?? this.FilePath), " - xl3pvtdb:", i.ToString());

            }
            base.RegisterPivotDatabases();
        }

        /// <summary>
        /// This method marks all grids and tables to be 'dirty' so that they refreshed when the workbook
        /// is next Calculated.
        /// </summary>
        public void DirtyAll()
        {
            DirtyAll(true);
        }

        /// <summary>
        /// This method marks all grids and tables to be 'dirty' so that they refreshed when the workbook
        /// is next Calculated.
        /// </summary>
        /// <param name="clearPaginCache">should we clear the paging cache?</param>
        public void DirtyAll(bool clearPaginCache)
        {
            foreach (WebSheet sheet in this.Worksheets)
            {
                foreach (Grid grd in sheet.Grids)
                    GridChanged(grd, clearPaginCache);
                foreach (SmallMultipleChart chart in sheet.SmallMultipleCharts)
                    SmallMultipleChartChanged(chart);
                foreach (Table table in sheet.Tables)
                    TableChanged(table, clearPaginCache);
                foreach (Treemap tree in sheet.Treemaps)
                    TreemapChanged(tree);
                foreach (DimensionSlicer slicer in sheet.AllDimensionSlicers)
                    DimensionSlicerChanged(slicer);
                foreach (CommentFrame rasterframe in sheet.CommentFrames)
                    RefreshCommentFrame(rasterframe);
                foreach (Repeater repeater in sheet.Repeaters)
                    RepeaterChanged(repeater, clearPaginCache);
                // The model query table is cast to this assembly's QueryTable type to reach
                // IsDirty, so sheets are expected to hold only that type.
                foreach (TalmeVio.Model.QueryTable querytable in sheet.QueryTables)
                    ((QueryTable)querytable).IsDirty = true;
            }
            // Run last so that the next Calculate does a full recalculation and not only the
            // runtime's normal pass.
            DirtyFormulae();
        }

        /// <summary>
        /// This method marks all formulae to be 'dirty' so that they recalculated when possible.
        /// </summary>
        public void DirtyFormulae()
        {
            // Only sets a flag; no cell is recalculated until Calculate runs.
            m_CellsAreDirty = true;
        }

        public override void UpdateFormats()
        {
            // Runs the base format update inside the calculation scope, because formats can depend
            // on formulas that the query engine evaluates.
            using (new CalcWrapper(this))
            {
                base.UpdateFormats();
            }
        }

        public override void Calculate()
        {
            using (new CalcWrapper(this))
            {
                // Example: after DirtyAll the flag is true, so RecalculateAll runs once and clears
                // it; a second Calculate with no new dirtying only calls FuncRuntime.Calculate.
                if (m_CellsAreDirty)
                {
                    FuncRuntime.RecalculateAll();
                    m_CellsAreDirty = false;
                }
                else
                    FuncRuntime.Calculate();
            }
        }

        /// <summary>
        /// Runs a slicer's output writes, points its Excel name at the selection, then
        /// recalculates the book.
        /// </summary>
        public void WebCalculate(DimensionSlicer slicer, System.Action writeOutputs)
        {
            writeOutputs();
            // The Excel name is rebuilt only for slicers that have one; writeOutputs always runs
            // first, and the slicer is always marked changed before the recalculation.
            if (slicer.ExcelName != null)
                new TalmeVio.Controller.DimensionSlicerController(null, this).CreateExcelName(slicer, slicer.MembersSelected.ToList<object>());
            DimensionSlicerChanged(slicer);
            Calculate();
        }

        void FuncRuntime_FunctionCalled(object sender, FunctionFiredEventArgs e)
        {
            // The function runtime manages its own hidden worksheet, just ignore
            if (e.SheetName == "@@TALMEVIODEFS@@" || e.SheetName == "@@XL3REPORTDEFS@@")
                return;

            // Handlers compare the name without its add-in prefix, so prefixed and plain calls map
            // to the same case.
            var function = FunctionRuntime.StripAddinPrefix(e.FunctionName);

            switch (function)
            {
                case "XL3LINK":
                case "XL3WEBREPORTLINK":
                    this.WebSheets[e.SheetName].SetCellContentType(new Point(e.Column, e.Row), WebCellInfo.CellContentTypes.XL3Link);
                    break;
                case "XL3MEMBERLOOKUP":
                case "XL3MEMBER":
                case "XL3MEMBERALIAS":
                case "XL3FLEXMEMBER":
                    // GetOrAdd creates the cell's info entry when the function result lands in a
                    // cell that has none yet.
                    var cell = this.WebSheets[e.SheetName].CellGrid.GetOrAdd<WebCellInfo>(e.Row, e.Column);
                    var cellType = function == "XL3FLEXMEMBER" ? WebCellInfo.CellContentTypes.XL3FlexMember : WebCellInfo.CellContentTypes.XL3MemberLookup;
                    WebSheet.SetCellContentType(cell, cellType);

                    if (HighlightLeafMembers)
                    {
                        if (cell.OverrideFormat == null)
                            cell.OverrideFormat = new TalmeVio.Model.CellFormat();

                        // The first event parameter must be a bool telling whether the member is a
                        // leaf; leaves get the writeback highlight colour and other members get
                        // Color.Empty, which clears any earlier highlight.
                        cell.OverrideFormat.BackColor = (bool)((object[])e.Parameters)[0] ? this.WritebackOptions.HighlightColour : Color.Empty;
                    }
                    break;
                case "XL3LOOKUPRW":
                    WebCellInfo leafCell = this.WebSheets[e.SheetName].CellGrid.GetOrAdd<WebCellInfo>(e.Row, e.Column);

                    // For XL3LookupRW the cell is always tagged as a value lookup, while the
                    // writeable tag is switched on or off by the leaf flag, so a cell that stops
                    // being a leaf loses write access on recalculation.
                    bool isLeaf = (bool)((object[])e.Parameters)[0];
                    WebSheet.SetCellContentType(leafCell, WebCellInfo.CellContentTypes.ValueLookupFormula);
                    WebSheet.SetCellContentType(leafCell, WebCellInfo.CellContentTypes.XL3LookupRWWriteable, isLeaf);

                    if (HighlightLeafData)
                    {
                        if (leafCell.OverrideFormat == null)
                            leafCell.OverrideFormat = new TalmeVio.Model.CellFormat();

                        leafCell.OverrideFormat.BackColor = isLeaf ? this.WritebackOptions.HighlightColour : Color.Empty;
                    }
                    break;
                case "XL3LOOKUP":
                    this.WebSheets[e.SheetName].SetCellContentType(new Point(e.Column, e.Row), WebCellInfo.CellContentTypes.ValueLookupFormula);
                    break;
                case "XL3CUBECOMMENT":
                    this.WebSheets[e.SheetName].SetCellContentType(new Point(e.Column, e.Row), WebCellInfo.CellContentTypes.XL3CubeComment);
                    break;
                case "DBR":
                case "DBRW":
                    this.WebSheets[e.SheetName].SetCellContentType(new Point(e.Column, e.Row), WebCellInfo.CellContentTypes.DBRW);
                    break;
                case "SUBNM":
                    this.WebSheets[e.SheetName].SetCellContentType(new Point(e.Column, e.Row), WebCellInfo.CellContentTypes.SUBNM);
                    break;
                case "XL3PROPERTYLOOKUP":
                    this.WebSheets[e.SheetName].SetCellContentType(new Point(e.Column, e.Row), WebCellInfo.CellContentTypes.XL3PropertyLookup);
                    break;
                case "XL3MEMBERNAVIGATE":
                    this.WebSheets[e.SheetName].SetCellContentType(new Point(e.Column, e.Row), WebCellInfo.CellContentTypes.XL3MemberNavigate);
                    break;
            }
        }

        void FuncRuntime_ColumnHiddenChange(object sender, RangeHiddenEventArgs e)
        {
            // Sheets are looked up by the SpreadsheetGear sheet's name, so model and
            // SpreadsheetGear sheet names must match.
            this.WebSheets[e.WorkSheet.Name].SetColumnVisibility(e);
        }

        void FuncRuntime_RowHiddenChange(object sender, RangeHiddenEventArgs e)
        {
            this.WebSheets[e.WorkSheet.Name].SetRowVisibility(e);
        }

        void FuncRuntime_SheetVisibleChange(object sender, SheetVisibleEventArgs e)
        {
            // Locks the SpreadsheetGear workbook so the read-change-restore of the active sheet is
            // not interleaved with another visibility change on the same book.
            lock (this.Workbook)
            {
                Worksheet previousSheet = this.ActiveWorksheet;
                this.WebSheets[e.SheetName].Visible = e.Visible ? Worksheet.Visibility.Visible : Worksheet.Visibility.Hidden;
                if (this.ActiveWorksheet.Name != previousSheet.Name)
                {
                    if (previousSheet.Visible == Worksheet.Visibility.Visible) // is only visible if changed inside event. Set back as changing the sheet inside event triggers additional events.
                        this.ActiveWorksheet = previousSheet;
                }
            }
        }

        void FuncRuntime_DoWritebackCalled(object sender, EventArgs e)
        {
            // A writeback can change any data the book shows, so every tracked object is marked
            // for re-rendering and formulas for a full recalculation.
            DirtyAll();
        }

        void FuncRuntime_DynamicPictureChange(object sender, DynamicPictureChangeEventArgs e)
        {
            string suffix = e.ImageAltText;
            TalmeVio.Web.Mvc.View.RepeaterSerialiser rs = new TalmeVio.Web.Mvc.View.RepeaterSerialiser(this.DataEngine, this, null);
            // When the picture's cell is an input of a repeater, the repeater item suffix is
            // appended to the alt text, so images are matched per repeated item; -1 means the cell
            // is not a repeater input.
            int inputNumber = rs.GetInputNumber(e.SheetName, e.Column, e.Row);
            if (inputNumber != -1)
                suffix += TalmeVio.View.RepeaterSerialiser.GetItemSuffix(inputNumber);

            foreach (WebSheet s in this.WebSheets)
            {
                foreach (WebImage wi in s.Images)
                {
                    // Every image on every sheet whose alt text matches, ignoring case, is
                    // updated, not only the first one found.
                    if (String.Equals(wi.AlternativeText, suffix, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Images are touched only when the URL differs, so IsUpdatedDynamicPicture
                        // marks real changes and an unchanged picture is not resent.
                        if (wi.FileName != e.Url)
                        {
                            wi.FileName = e.Url;
                            wi.AutoSize = e.Resize;
                            wi.IsUpdatedDynamicPicture = true;
                        }
                    }
                }
            }
        }


        public SpreadsheetGear.Shapes.IShape FindSsgChartShape(string worksheetname, string chartname, StringComparison strcomp)
        {
            // Resolves the chart's SpreadsheetGear shape name from its original name, first on the
            // given sheet and then on any sheet; the result can still be null.
            string originalChartName = GetChartName(worksheetname, chartname, strcomp);

            if (originalChartName == null)
                originalChartName = GetChartName(chartname, strcomp);

            SpreadsheetGear.IWorksheet sheet = this.Workbook.Worksheets[worksheetname];
            // Tries the given name first and then the resolved name, on the given sheet and then
            // on every sheet in workbook order; the first shape found wins.
            SpreadsheetGear.Shapes.IShape ssgchart = sheet.Shapes[chartname];

            if (ssgchart == null)
                ssgchart = sheet.Shapes[originalChartName];

            if (ssgchart == null)
            {
                foreach (SpreadsheetGear.IWorksheet wrksheet in this.Workbook.Worksheets)
                {
                    ssgchart = wrksheet.Shapes[chartname];
                    if (ssgchart == null)
                        ssgchart = wrksheet.Shapes[originalChartName];

                    if (ssgchart != null)
                        break;
                }
            }

            return ssgchart;
        }

        public SpreadsheetGear.Charts.IChart FindSsgChart(string worksheetname, string chartname, StringComparison strcomp)
        {
            var shape = FindSsgChartShape(worksheetname, chartname, strcomp);
            // Returns null when no shape is found, and otherwise the shape's Chart, which may
            // itself be null for non-chart shapes.
            return shape?.Chart;
        }

        private IEnumerable<WebSheet> GetSheets(string suggestedWorksheetName)
        {
            // Puts the suggested sheet in front of all sheets, so it is searched first. It also
            // appears again in its normal place, so a failed search visits it twice.
            var sheets = this.WebSheets.Cast<WebSheet>();
            if (suggestedWorksheetName != null)
                sheets = new[] { this.WebSheets[suggestedWorksheetName] }.Concat(sheets);
            return sheets;
        }

        public WebChart FindWebChart(string suggestedWorksheetName, string originalName, out WebSheet websheet)
        {
            // Look for a chart on the worksheet, otherwise look over all worksheets
            foreach (WebSheet wsheet in this.GetSheets(suggestedWorksheetName))
            {
                foreach (WebChart wrksheetChart in wsheet.Charts)
                {
                    if (wrksheetChart.OriginalName == originalName)
                    {
                        websheet = wsheet;
                        return wrksheetChart;
                    }
                }
            }

            websheet = null;
            return null;
        }

        public GroupedShape FindGroupedShape(string suggestedWorksheetName, string originalName, out WebSheet websheet)
        {
            // Look for a shape on the worksheet, otherwise look over all worksheets
            foreach (WebSheet wsheet in this.GetSheets(suggestedWorksheetName))
            {
                foreach (GroupedShape wrksheetShape in wsheet.GroupedShapes)
                {
                    if (wrksheetShape.Name == originalName)
                    {
                        websheet = wsheet;
                        return wrksheetShape;
                    }
                }
            }
            websheet = null;
            return null;
        }

        public WebImage FindImage(string suggestedWorksheetName, string originalName, out WebSheet websheet)
        {
            // Look for a image on the worksheet, otherwise look over all worksheets
            foreach (WebSheet wsheet in this.GetSheets(suggestedWorksheetName))
            {
                foreach (WebImage image in wsheet.Images)
                {
                    if (image.OriginalName == originalName)
                    {
                        websheet = wsheet;
                        return image;
                    }
                }
            }
            websheet = null;
            return null;
        }

        public Textbox FindTextbox(string suggestedWorksheetName, string originalName, out WebSheet websheet)
        {
            // Look for a textbox on the worksheet, otherwise look over all worksheets
            foreach (WebSheet wsheet in this.GetSheets(suggestedWorksheetName))
            {
                foreach (Textbox textbox in wsheet.Textboxes)
                {
                    if (textbox.Name == originalName)
                    {
                        websheet = wsheet;
                        return textbox;
                    }
                }
            }

            websheet = null;
            return null;
        }

        public IShape FindShape(string suggestedWorksheetName, string originalName, out WebSheet websheet)
        {
            // Search order is chart, grouped shape, image, textbox, so a chart wins over any other
            // shape with the same name. websheet ends as set by the last search tried and is null
            // when nothing matches.
            var chart = this.FindWebChart(suggestedWorksheetName, originalName, out websheet);
            if (chart != null)
                return chart;
            var group = this.FindGroupedShape(suggestedWorksheetName, originalName, out websheet);
            if (group != null)
                return group;
            var image = this.FindImage(suggestedWorksheetName, originalName, out websheet);
            if (image != null)
                return image;
            var textbox = this.FindTextbox(suggestedWorksheetName, originalName, out websheet);
            if (textbox != null)
                return textbox;
            return null;
        }

        string GetChartName(string worksheet, string originalName, StringComparison strcomp)
        {
            // The sheet must exist. The sheet-name prefix is removed from the chart's model name,
            // so "Sheet1 Chart 1" on Sheet1 gives "Chart 1", the name SpreadsheetGear uses.
            var wsheet = this.WebSheets[worksheet];
            foreach (WebChart wrksheetChart in wsheet.Charts)
                if (string.Equals(wrksheetChart.OriginalName, originalName, strcomp))
                    return wrksheetChart.Name.Replace(wsheet.Name + " ", "");

            return null;
        }

        string GetChartName(string originalName, StringComparison strcomp)
        {
            // Look over all worksheets
            foreach (WebSheet wsheet in this.WebSheets)
                foreach (WebChart wrksheetChart in wsheet.Charts)
                    if (string.Equals(wrksheetChart.OriginalName, originalName, strcomp))
                        return wrksheetChart.Name.Replace(wsheet.Name + " ", "");

            return null;
        }

        void FuncRuntime_QueryTableFunctionCalled(object sender, QueryTableFunctionFiredEventArgs e)
        {
            string function = FunctionRuntime.StripAddinPrefix(e.FunctionName);

            try
            {
                if (function == "XL3EXECSQL")
                {
                    // The event's Value carries the connection type as a number and ParamName
                    // carries the connection; the result reads e.g. "{XL3EXECSQL} 5 rows
                    // affected.".
                    SqlExecutor executor = new SqlExecutor(e.ParamName, e.Sql, (SqlExecutor.ConnectionType)Convert.ToInt32(e.Value));
                    e.ReturnValue = "{XL3EXECSQL} " + executor.ExecuteNonQuery() + " rows affected.";
                }
                else
                {
                    TalmeVio.Model.QueryTable qtb;
                    // The other functions act on an existing query table found by sheet and name;
                    // otherwise the function returns "QueryTable not found.".
                    if (this.TryGetQueryTable(e.QueryTableSheetName, e.QueryTableName, out qtb))
                    {
                        QueryTable qt = qtb as QueryTable;

                        switch (function)
                        {
                            case "XL3QUERYTABLESETCONNECTIONSTRING":
                                // The new connection is applied only when it passes
                                // CheckConnection and differs from the current one; a rejected
                                // connection leaves ReturnValue as it was.
                                if (TableReader.CheckConnection(e.ParamName))
                                {
                                    if (qt.Connection != e.ParamName)
                                    {
                                        qt.Connection = e.ParamName;
                                        qt.IsDirty = true;
                                        e.ReturnValue = null;
                                    }
                                }
                                break;
                            case "XL3QUERYTABLEGETCONNECTIONSTRING":
                                e.ReturnValue = qtb.Connection;
                                e.ReturnValue = null;
                                break;
                            case "XL3QUERYTABLESETSQL":
                                // The setters mark the query table dirty only when the value
                                // actually changes, so repeated recalculation with the same SQL
                                // does not requery.
                                if (qt.CommandText != e.Sql)
                                {
                                    qt.CommandText = e.Sql;
                                    qt.IsDirty = true;
                                    e.ReturnValue = null;
                                }
                                break;
                            case "XL3QUERYTABLESETPARAM":
                                // SetParameterValue reports whether the parameter changed; the
                                // table goes dirty only then, but ReturnValue is cleared either
                                // way.
                                if (qt.SetParameterValue(e.ParamName, e.Value))
                                {
                                    qt.IsDirty = true;
                                }
                                e.ReturnValue = null;
                                break;
                            case "XL3RUNSQL":
                                qt.IsDirty = true;
                                e.ReturnValue = null;
                                break;
                        }
                    }
                    else
                    {
                        e.ReturnValue = "QueryTable not found.";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes the function's return value, so the cell shows the message
                // instead of the calculation stopping.
                e.ReturnValue = ex.Message;
            }
        }

        private void FuncRuntime_TableFunctionCalled(object sender, TableFunctionFiredEventArgs e)
        {
            string function = FunctionRuntime.StripAddinPrefix(e.FunctionName);

            if (function == "XL3RUNSQL")
            {
                foreach (var tblname in e.TableNames)
                {
                    // Each name is matched case-insensitively against table titles across all
                    // sheets in order; the first match is recorded, and names with no match are
                    // skipped.
                    var tbl = this.Worksheets.SelectMany(ws => ws.Tables, (ws, t) => new { ws = ws, t = t }).Where(a => String.Equals(a.t.Title, tblname, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.t).FirstOrDefault();
                    if (tbl != null)
                    {
                        RefreshTableFromRunSql(tbl);
                    }
                }
            }
        }

        // record tables that are refreshed from SQL-run-call, so they will only need refreshing once.
        private void RefreshTableFromRunSql(Table tbl)
        {
            // The set is created on demand and, being a HashSet, records a table once however
            // often it is refreshed.
            if (_tablesRefreshedByRunSql == null)
                _tablesRefreshedByRunSql = new HashSet<Table>();
            _tablesRefreshedByRunSql.Add(tbl);
        }

        /// <summary>
        /// TableRendered calls this, so a table leaves the set once it has been drawn again.
        /// </summary>
        internal void ClearTableRefreshedByRunSql(Table tbl)
        {
            if (_tablesRefreshedByRunSql != null)
                _tablesRefreshedByRunSql.Remove(tbl);
        }
        internal void ClearTablesRefreshedByRunSql()
        {
            _tablesRefreshedByRunSql = null;
        }
        /// <summary>
        /// Returns a copy, so callers may render tables (which removes them from the set) while
        /// walking the result.
        /// </summary>
        internal Table[] GetTablesRefreshedByRunSql()
        {
            if (_tablesRefreshedByRunSql != null)
                return _tablesRefreshedByRunSql.ToArray();
            else
                return new Table[0];
        }


        private void FuncRuntime_MicroChartAdded(object sender, MicroChartAddedEventArgs e)
        {
            WebSheet Sheet = this.WebSheets[e.SheetName];
            if (Sheet != null)
            {
                // The cell is tagged as a microchart, its rich-text runs are cleared so the chart
                // is not drawn over old text, and the chart's width is recorded for layout.
                Sheet.SetCellContentType(new Point(e.Column, e.Row), WebCellInfo.CellContentTypes.MicrochartFormula);
                Sheet.SetCellFormattedCharacters(new Point(e.Column, e.Row), null);
                Sheet.SetCellMicrochart(new Point(e.Column, e.Row), e.FunctionInfo);
                Sheet.SetMicrochartWidth(e.Column, e.Row, e.FunctionInfo.Size.Width);
            }
        }

        void FuncRuntime_FirstPassComplete(object sender, EventArgs e)
        {
            FireIWorkbookAfterFirstCalculatePass();
        }

        private WindowInfo m_WindowInfo;
        public WindowInfo WindowInfo
        {
            get { return m_WindowInfo; }
        }

        public override int ClientDpi
        {
            get { return this.WindowInfo.Dpi; }
        }

        public override int MicrochartRenderDpi
        {
            // Uses the dedicated microchart DPI when the client supplied one, otherwise the client
            // DPI.
            get { return WindowInfo.MicrochartRenderDpi ?? WindowInfo.Dpi; }
        }

        public bool ChartIsGridChart(WebChart wc, out WebSheet sheet, out Grid grid, out GridChart gridchart)
        {
            sheet = null;
            grid = null;
            gridchart = null;
            // Returns the first sheet that claims the chart; all out values stay null when no
            // sheet does.
            foreach (WebSheet s in this.Worksheets)
            {
                if (s.ChartIsGridChart(wc, out grid, out gridchart))
                {
                    sheet = s;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the Grid within 'Workbook'.
        /// </summary>
        /// <param name="guid">The Guid of the Grid to retrieve.</param>
        /// <returns>A Grid from the Workbook.</returns>
        public Grid GetGrid(Guid guid)
        {
            WebSheet sheet;
            return GetGrid(guid, out sheet);
        }

        /// <summary>
        /// Gets the Grid within 'Workbook'.
        /// </summary>
        /// <param name="guid">The Guid of the Grid to retrieve.</param>
        /// <param name="Sheet">The Sheet that contains the Grid.</param>
        /// <returns>A Grid from the Workbook.</returns>
        public Grid GetGrid(Guid guid, out WebSheet Sheet)
        {
            // Searches the active sheet first and then every sheet, which visits the active sheet
            // again; GetMap, GetCombobox and GetTable follow the same order.
            Grid grd;
            if (this.ActiveWorksheet != null)
            {
                grd = this.ActiveWorksheet.Grids[guid];
                if (grd != null)
                {
                    Sheet = this.ActiveWebSheet;
                    return grd;
                }
            }

            foreach (WebSheet sheet in this.Worksheets)
            {
                grd = sheet.Grids[guid];
                if (grd != null)
                {
                    Sheet = sheet;
                    return grd;
                }
            }

            Sheet = null;
            return null;
        }

        /// <summary>
        /// Gets the Map within 'Workbook'.
        /// </summary>
        /// <param name="guid">The Guid of the Map to retrieve.</param>
        /// <returns>A Map from the Workbook.</returns>
        public Map GetMap(Guid guid)
        {
            WebSheet sheet;
            return GetMap(guid, out sheet);
        }

        /// <summary>
        /// Gets the Map within 'Workbook'.
        /// </summary>
        /// <param name="guid">The Guid of the Map to retrieve.</param>
        /// <param name="Sheet">The Sheet that contains the Map.</param>
        /// <returns>A Map from the Workbook.</returns>
        public Map GetMap(Guid guid, out WebSheet Sheet)
        {
            Map map;
            if (this.ActiveWorksheet != null)
            {
                map = (Map)this.ActiveWorksheet.Maps[guid];
                if (map != null)
                {
                    Sheet = this.ActiveWebSheet;
                    return map;
                }
            }

            foreach (WebSheet sheet in this.Worksheets)
            {
                map = (Map)sheet.Maps[guid];
                if (map != null)
                {
                    Sheet = sheet;
                    return map;
                }
            }

            Sheet = null;
            return null;
        }

        /// <summary>
        /// Gets the WebComboBox with in 'Workbook'
        /// </summary>
        /// <param name="guid">The Guid of the WebComboBox to retrieve.</param>
        /// <returns>A WebComboBox from the Workbook.</returns>
        public WebComboBox GetCombobox(Guid guid)
        {
            WebSheet sheet;
            return GetCombobox(guid, out sheet);
        }

        /// <summary>
        /// Gets the WebComboBox within 'Workbook'
        /// </summary>
        /// <param name="guid">The Guid of the WebComboBox to retrieve.</param>
        /// <param name="Sheet">The Sheet that contains the WebComboBox.</param>
        /// <returns>A WebComboBox from the Workbook.</returns>
        public WebComboBox GetCombobox(Guid guid, out WebSheet Sheet)
        {
            WebComboBox comboBox;
            if (this.ActiveWorksheet != null)
            {
                comboBox = this.ActiveWebSheet.ComboBoxes[guid];
                if (comboBox != null)
                {
                    Sheet = this.ActiveWebSheet;
                    return comboBox;
                }
            }

            foreach (WebSheet sheet in this.Worksheets)
            {
                comboBox = sheet.ComboBoxes[guid];
                if (comboBox != null)
                {
                    Sheet = sheet;
                    return comboBox;
                }
            }

            Sheet = null;
            return null;
        }

        /// <summary>
        /// Gets the Dimension Slicer with in 'Workbook'
        /// </summary>
        /// <param name="guid">The Guid of the Dimension Slicer to retrieve.</param>
        /// <returns>A Dimension Slicer from the Workbook.</returns>
        public DimensionSlicer GetDimensionSlicer(Guid guid)
        {
            WebSheet sheet;
            return GetDimensionSlicer(guid, out sheet);
        }

        /// <summary>
        /// Gets the Dimension Slicer with in 'Workbook'
        /// </summary>
        /// <param name="guid">The Guid of the Dimension Slicer to retrieve.</param>
        /// <param name="Sheet">The Sheet that contains the Dimension Slicer.</param>
        /// <returns>A Dimension Slicer from the Workbook.</returns>
        public DimensionSlicer GetDimensionSlicer(Guid guid, out WebSheet Sheet)
        {
            DimensionSlicer slicer;
            // Search order is the active sheet, then the book-level slicer collection, then every
            // sheet. A book-level hit returns a null Sheet even though a slicer was found.
            if (this.ActiveWorksheet != null)
            {
                slicer = (DimensionSlicer)this.ActiveWorksheet.AllDimensionSlicers.FirstOrDefault(s => s.Guid == guid);
                if (slicer != null)
                {
                    Sheet = this.ActiveWebSheet;
                    return slicer;
                }
            }

            var slicer2 = this.DimensionSlicers[guid];
            if (slicer2 != null)
            {
                Sheet = null;
                return (DimensionSlicer)slicer2.Slicer;
            }

            foreach (WebSheet sheet in this.Worksheets)
            {
                slicer = (DimensionSlicer)sheet.AllDimensionSlicers.FirstOrDefault(s => s.Guid == guid);
                if (slicer != null)
                {
                    Sheet = sheet;
                    return slicer;
                }
            }

            Sheet = null;
            return null;
        }

        /// <summary>
        /// Gets the Table within 'Workbook'.
        /// </summary>
        /// <param name="guid">The Guid of the Table to retrieve.</param>
        /// <returns>A Table from the Workbook.</returns>
        public Table GetTable(Guid guid)
        {
            WebSheet sheet;
            return GetTable(guid, out sheet);
        }

        /// <summary>
        /// Gets the Table within 'Workbook'.
        /// </summary>
        /// <param name="guid">The Guid of the Table to retrieve.</param>
        /// <param name="Sheet">The Sheet that contains the Table.</param>
        /// <returns>A Table from the Workbook.</returns>
        public Table GetTable(Guid guid, out WebSheet Sheet)
        {
            Table tb;
            if (this.ActiveWorksheet != null)
            {
                tb = this.ActiveWorksheet.Tables[guid];
                if (tb != null)
                {
                    Sheet = this.ActiveWebSheet;
                    return tb;
                }
            }

            foreach (WebSheet sheet in this.Worksheets)
            {
                tb = sheet.Tables[guid];
                if (tb != null)
                {
                    Sheet = sheet;
                    return tb;
                }
            }

            Sheet = null;
            return null;
        }

        public SpreadsheetGear.IWorkbook CloneWorkbook(IContext Context)
        {
            string tempnam = null;

            try
            {
                // Characters illegal in file names are removed from the report name, so "Q1/Q2
                // Sales" becomes "Q1Q2 Sales"; PublicationInfo.Name must not be null and Context
                // must supply a Server.
                char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
                string reportName = new string(this.PublicationInfo.Name.Where(x => !invalidChars.Contains(x)).ToArray());
                // A new Guid in the name keeps concurrent clones of the same report from sharing a
                // temporary file.
                tempnam = Context.Server.MapPath(Path.CombinePath("temp/" + reportName + "_" + Guid.NewGuid().ToString() + ".xls"));
                // Save Workbook to <path> and open a clone
                this.Workbook.SaveAs(tempnam, this.Workbook.FileFormat);
                // The saved copy is opened as a separate SpreadsheetGear workbook in the book's
                // culture and returned to the caller.
                return SpreadsheetGear.Factory.GetWorkbook(tempnam, this.CurrentCulture);
            }
            finally
            {
                // The temporary file is deleted whether the save and reopen worked or threw.
                if (!string.IsNullOrEmpty(tempnam) && File.Exists(tempnam))
                {
                    File.Delete(tempnam);
                }
            }
        }

        /// <summary>
        /// Tracks which objects have been rendered since their last change. An object missing from
        /// the set needs rendering, Rendered adds it, and Changed removes it. Relies on T's
        /// equality and hashing for membership.
        /// </summary>
        class ChangedObjectTracker<T>
        {
            protected HashSet<T> m_RenderedObjects;

            internal ChangedObjectTracker()
            {
                m_RenderedObjects = new HashSet<T>();
            }

            internal bool RequiresRendering(T obj)
            {
                return !m_RenderedObjects.Contains(obj);
            }

            internal void Rendered(T obj)
            {
                m_RenderedObjects.Add(obj);
            }

            internal void Changed(T obj)
            {
                m_RenderedObjects.Remove(obj);
            }

            /// <summary>
            /// Returns true only when the object moves from rendered to needing rendering; an
            /// object already waiting returns false and is left as is. The overrides below use this
            /// to avoid repeating follow-up work.
            /// </summary>
            internal bool TryAddObjectToRefresh(T obj)
            {
                if (RequiresRendering(obj))
                    return false;

                Changed(obj);

                return true;
            }
        }
        ChangedObjectTracker<Grid> m_GridTracker;
        ChangedObjectTracker<FreestyleReport> m_FreestyleReportTracker;
        ChangedObjectTracker<SmallMultipleChart> m_SmallMultipleChartTracker;
        ChangedObjectTracker<BusinessChart> m_BusinessChartTracker;
        ChangedObjectTracker<Treemap> m_TreemapTracker;
        ChangedObjectTracker<Repeater> m_RepeaterTracker;
        ChangedObjectTracker<DimensionSlicer> m_DimensionSlicerTracker;
        ChangedObjectTracker<TalmeVio.Model.InCellChart> m_InCellChartTracker;
        ChangedObjectTracker<Table> m_TableTracker;
        ChangedObjectTracker<QueryGenerator> m_QueryGenTracker;
        ChangedObjectTracker<DisplayObject> m_PowerBITracker;

        public bool GridRequiresRendering(Grid grd)
        {
            return m_GridTracker.RequiresRendering(grd);
        }

        internal void GridRendered(Grid grd)
        {
            // Rendering a grid also removes it from the base class's refresh lists, so it is not
            // refreshed again until something changes it.
            SheetObjectsToRefresh.Remove(grd);
            SheetObjectsNamedRangesToRefresh.Remove(grd);
            m_GridTracker.Rendered(grd);
        }

        public void GridChanged(Grid grd)
        {
            GridChanged(grd, true);
        }

        public void GridChanged(Grid grd, bool clearPagingCache)
        {
            // Changing a grid also refreshes any comment frame driven by it; the paging cache is
            // cleared unless the caller asks to keep it, as DirtyAll(false) does.
            m_GridTracker.Changed(grd);
            RefreshDrivenCommentFrame(grd);
            if (clearPagingCache)
            {
                ClearPagingCacheForReport(grd);
            }
        }

        protected override bool TryAddGridToRefresh(Grid oGrid, bool clearPagingCache)
        {
            // The tracker is consulted before the base refresh runs; only a real rendered-to-dirty
            // change goes on to dirty repeaters that overlap the grid.
            bool retval = m_GridTracker.TryAddObjectToRefresh(oGrid);
            base.TryAddGridToRefresh(oGrid, clearPagingCache);
            if (retval)
                EmbeddedObjectChanged(oGrid);
            return retval;
        }

        public bool FreestyleReportRequiresRendering(FreestyleReport fr)
        {
            return m_FreestyleReportTracker.RequiresRendering(fr);
        }

        internal void FreestyleReportRendered(FreestyleReport fr)
        {
            SheetObjectsToRefresh.Remove(fr);
            SheetObjectsNamedRangesToRefresh.Remove(fr);
            m_FreestyleReportTracker.Rendered(fr);
        }

        public void FreestyleReportChanged(FreestyleReport fr)
        {
            m_FreestyleReportTracker.Changed(fr);
        }

        protected override bool TryAddFreestyleReportToRefresh(FreestyleReport rep)
        {
            bool retval = m_FreestyleReportTracker.TryAddObjectToRefresh(rep);
            base.TryAddFreestyleReportToRefresh(rep);
            if (retval)
                EmbeddedObjectChanged(rep);
            return retval;
        }

        private void EmbeddedObjectChanged(IEmbeddedObject obj)
        {
            // Despite its name, this holds the object's sheet name. Only repeaters whose repeat
            // range is on that same sheet are checked.
            string workbook = obj.Location.Worksheet.Name;
            var areas = obj.Areas.ToArray();
            foreach (var ws in this.Worksheets)
            {
                foreach (Repeater r in ws.Repeaters)
                {
                    if (r.RepeatRange.Worksheet.Name == workbook)
                    {
                        var ar = r.RepeatRange.GetAreas();
                        for (int rr = 0; rr < ar.Length; rr++)
                        {
                            Rectangle repArea = ar[rr];
                            // A repeater is marked changed as soon as any of its areas intersects
                            // any area of the object; the break stops after the first match. For
                            // example, a grid on B2:D10 dirties a repeater over C5:F20 on the same
                            // sheet.
                            if (areas.Any(a => a.IntersectsWith(repArea)))
                            {
                                this.RepeaterChanged(r);
                                break;
                            }
                        }
                    }
                }
            }
        }

        public bool SmallMultipleChartRequiresRendering(SmallMultipleChart smc)
        {
            return m_SmallMultipleChartTracker.RequiresRendering(smc);
        }

        internal void SmallMultipleChartRendered(SmallMultipleChart smc)
        {
            m_SmallMultipleChartTracker.Rendered(smc);
        }

        public void SmallMultipleChartChanged(SmallMultipleChart smc)
        {
            m_SmallMultipleChartTracker.Changed(smc);
        }

        protected override bool TryAddSmallMultipleChartToRefresh(TalmeVio.Model.SmallMultipleChart chart)
        {
            // For charts, treemaps, repeaters, slicers and in-cell charts the base refresh runs
            // first and the tracker result is returned, with no repeater cascade.
            base.TryAddSmallMultipleChartToRefresh(chart);
            return m_SmallMultipleChartTracker.TryAddObjectToRefresh((SmallMultipleChart)chart);
        }

        public bool BusinessChartRequiresRendering(BusinessChart bc)
        {
            return m_BusinessChartTracker.RequiresRendering(bc);
        }

        internal void BusinessChartRendered(BusinessChart bc)
        {
            m_BusinessChartTracker.Rendered(bc);
        }

        public void BusinessChartChanged(BusinessChart bc)
        {
            m_BusinessChartTracker.Changed(bc);
        }

        protected override bool TryAddBusinessChartToRefresh(TalmeVio.Model.BusinessChart bc)
        {
            base.TryAddBusinessChartToRefresh(bc);
            return m_BusinessChartTracker.TryAddObjectToRefresh((BusinessChart)bc);
        }

        public bool TreemapRequiresRendering(Treemap t)
        {
            return m_TreemapTracker.RequiresRendering(t);
        }

        internal void TreemapRendered(Treemap t)
        {
            m_TreemapTracker.Rendered(t);
        }

        public void TreemapChanged(Treemap t)
        {
            m_TreemapTracker.Changed(t);
        }

        protected override bool TryAddTreemapToRefresh(TalmeVio.Model.Treemap t)
        {
            base.TryAddTreemapToRefresh(t);
            return m_TreemapTracker.TryAddObjectToRefresh((Treemap)t);
        }

        public bool RepeaterRequiresRendering(Repeater r)
        {
            return m_RepeaterTracker.RequiresRendering(r);
        }

        internal void RepeaterRendered(Repeater r)
        {
            m_RepeaterTracker.Rendered(r);
        }

        public void RepeaterChanged(Repeater r)
        {
            RepeaterChanged(r, true);
        }

        public void RepeaterChanged(Repeater r, bool clearPagingCache)
        {
            m_RepeaterTracker.Changed(r);
            if (clearPagingCache)
            {
                ClearPagingCacheForReport(r);
            }
        }

        protected override bool TryAddRepeaterToRefresh(Repeater r, bool clearPagingCache)
        {
            base.TryAddRepeaterToRefresh(r, clearPagingCache);
            return m_RepeaterTracker.TryAddObjectToRefresh(r);
        }

        public bool DimensionSlicerRequiresRendering(DimensionSlicer dimsl)
        {
            return m_DimensionSlicerTracker.RequiresRendering(dimsl);
        }

        internal void DimensionSlicerRendered(DimensionSlicer dimsl)
        {
            m_DimensionSlicerTracker.Rendered(dimsl);
        }

        public void DimensionSlicerChanged(DimensionSlicer dimsl)
        {
            m_DimensionSlicerTracker.Changed(dimsl);
        }

        protected override bool TryAddDimensionSlicerToRefresh(TalmeVio.Model.DimensionSlicer dimsl)
        {
            base.TryAddDimensionSlicerToRefresh(dimsl);
            return m_DimensionSlicerTracker.TryAddObjectToRefresh((DimensionSlicer)dimsl);
        }

        public bool InCellChartRequiresRendering(TalmeVio.Model.InCellChart cellchart)
        {
            return m_InCellChartTracker.RequiresRendering(cellchart);
        }

        internal void InCellChartRendered(TalmeVio.Model.InCellChart cellchart)
        {
            m_InCellChartTracker.Rendered(cellchart);
        }

        public void InCellChartChanged(TalmeVio.Model.InCellChart cellchart)
        {
            m_InCellChartTracker.Changed(cellchart);
        }

        protected override bool TryAddInCellChartToRefresh(TalmeVio.Model.InCellChart cellchart)
        {
            base.TryAddInCellChartToRefresh(cellchart);
            return m_InCellChartTracker.TryAddObjectToRefresh(cellchart);
        }

        public bool TableRequiresRendering(Table t)
        {
            return m_TableTracker.RequiresRendering(t);
        }

        internal void TableRendered(Table t)
        {
            // Besides the tracker and the base refresh lists, the table leaves the XL3RUNSQL
            // refresh set, so it needs no further run-SQL refresh until it is recorded again.
            SheetObjectsToRefresh.Remove(t);
            SheetObjectsNamedRangesToRefresh.Remove(t);
            m_TableTracker.Rendered(t);
            ClearTableRefreshedByRunSql(t);
        }

        public void TableChanged(Table t)
        {
            TableChanged(t, true);
        }

        public void TableChanged(Table t, bool clearPagingCache)
        {
            m_TableTracker.Changed(t);
            this.RefreshDrivenCommentFrame(t);
            if (clearPagingCache)
            {
                ClearPagingCacheForReport(t);
            }
        }

        protected override bool TryAddTableToRefresh(Table t, bool clearPagingCache)
        {
            bool retval = m_TableTracker.TryAddObjectToRefresh(t);
            base.TryAddTableToRefresh(t, clearPagingCache);
            if (retval)
                EmbeddedObjectChanged(t);
            return retval;
        }

        public bool QueryGeneratorRequiresRendering(QueryGenerator g)
        {
            return m_QueryGenTracker.RequiresRendering(g);
        }

        internal void QueryGeneratorRendered(QueryGenerator g)
        {
            // Query generators are removed only from SheetObjectsToRefresh, not from the
            // named-range refresh list.
            SheetObjectsToRefresh.Remove(g);
            m_QueryGenTracker.Rendered(g);
        }

        public void QueryGeneratorChanged(QueryGenerator g)
        {
            m_QueryGenTracker.Changed(g);
        }

        protected override bool TryAddQueryGeneratorToRefresh(QueryGenerator g)
        {
            bool retval = m_QueryGenTracker.TryAddObjectToRefresh(g);
            base.TryAddQueryGeneratorToRefresh(g);
            if (retval)
                EmbeddedObjectChanged(g);
            return retval;
        }

        /// <summary>
        /// Tracked like the other objects, but there is no TryAdd…ToRefresh override for these
        /// here, so only explicit Changed calls mark them.
        /// </summary>
        public bool PowerBIRequiresRendering(DisplayObject g)
        {
            return m_PowerBITracker.RequiresRendering(g);
        }

        internal void PowerBIRendered(DisplayObject g)
        {
            m_PowerBITracker.Rendered(g);
        }

        public void PowerBIChanged(DisplayObject g)
        {
            m_PowerBITracker.Changed(g);
        }

        /// <summary>
        /// A plain list rather than a tracker: an entry means the grid chart must be rendered.
        /// Duplicates are allowed, so after two GridChartChanged calls one GridChartRendered still
        /// leaves it pending.
        /// </summary>
        internal List<GridChart> GridChartsToRender { get; private set; }

        public bool GridChartRequiresRendering(GridChart gridchart)
        {
            return GridChartsToRender.Contains(gridchart);
        }

        internal void GridChartRendered(GridChart gridchart)
        {
            GridChartsToRender.Remove(gridchart);
        }

        public void GridChartChanged(GridChart gridchart)
        {
            GridChartsToRender.Add(gridchart);
        }

        public override bool HasTalmeVioContent
        {
            get
            {
                if (!base.HasTalmeVioContent)
                {
                    // When the base class finds no content, the book still counts as having
                    // content if any sheet holds a floating web object.
                    return this.Worksheets.SelectMany(ws => ((WebSheet)ws).FloatingWebObjects).Any();
                }
                return true;
            }
        }

        public SpreadsheetGear.IRange GetRenderRange()
        {
            if (RenderAreaType == RenderAreaTypes.Range)
            {
                // Range mode evaluates RenderArea against the active SpreadsheetGear sheet, so an
                // unqualified address such as "A1:D10" refers to that sheet.
                return m_Workbook.Worksheets[ActiveWorksheet.Name].EvaluateRange(this.RenderArea);
            }
            else
            {
                SpreadsheetGear.IWorksheet wsheet = m_Workbook.Worksheets[ActiveWorksheet.Name];
                SpreadsheetGear.IRange rng = wsheet.UsedRange;
                int maxRow;
                int maxCol;
                // Otherwise the range runs from A1 to the larger of the model cell grid's extents
                // and SpreadsheetGear's used range. With UsedRange starting at row 2 with 5 rows
                // (last row 6) and a grid extent of row 10, maxRow is 10.
                this.ActiveWorksheet.CellGrid.GetExtents(out maxRow, out maxCol);
                maxRow = Math.Max(maxRow, rng.Row + rng.RowCount - 1);
                maxCol = Math.Max(maxCol, rng.Column + rng.ColumnCount - 1);
                return wsheet.Cells[0, 0, maxRow, maxCol];
            }
        }

        /// <summary>
        /// Filled by ReadCustomAttribute during load and used later by AttachSpreadsheetObjects, so
        /// it matters only when reading happens first.
        /// </summary>
        internal string LoadedActiveSheetName { get; set; }

        protected override void ReadCustomAttribute(XmlReader reader)
        {
            switch (reader.Name)
            {
                case "activesheet":
                    LoadedActiveSheetName = reader.Value;
                    break;
                case "autorefreshgrids":
                    AutoRefreshGrids = SerialisableObject.IsTrue(reader.Value);
                    break;
                case "autorefreshquerytables":
                    AutoRefreshQueryTables = SerialisableObject.IsTrue(reader.Value);
                    break;
                default:
                    base.ReadCustomAttribute(reader);
                    break;
            }
        }

        protected override void ReadCustomElement(XmlReader reader)
        {
            // Each case consumes its own element, leaving the reader on the next node; unknown
            // elements go to the base class.
            string nodeName = reader.LocalName;

            switch (nodeName)
            {
                case ("publishinfo"):
                    this.PublicationInfo.ReadXml(reader);
                    break;
                case ("renderarea"):
                    // Walks the element's attributes; a "sheet" or "range" attribute sets both the
                    // mode and the area, and the later one wins if both appear. When no attributes
                    // remain, Read moves past the element.
                    while (true)
                    {
                        switch (reader.Name)
                        {
                            case ("sheet"):
                                this.RenderAreaType = RenderAreaTypes.Sheet;
                                this.RenderArea = reader.Value;
                                break;
                            case ("range"):
                                this.RenderAreaType = RenderAreaTypes.Range;
                                this.RenderArea = reader.Value;
                                break;
                        }
                        if (!reader.MoveToNextAttribute())
                        {
                            reader.Read();
                            break;
                        }
                    }
                    break;
                case ("settings"):
                    ReadSettings(reader);
                    break;
                case ("styles"):
                    ReadStyles(reader);
                    break;
                case ("addins"):
                    ReadAddins(reader);
                    break;
                case ("workbookmdxdefinitions"):
                    // This element is skipped whole, so its content is not loaded into this book.
                    reader.Skip();
                    break;
                default:
                    base.ReadCustomElement(reader);
                    break;
            }
        }

        protected override void AttachSpreadsheetObjects()
        {
            foreach (WebSheet ws in this.WebSheets)
            {
                // Each model sheet is bound to the SpreadsheetGear sheet of the same name before
                // the base class attaches its own objects, which may need those bindings.
                ws.Worksheet = m_Workbook.Worksheets[ws.Name];
            }

            base.AttachSpreadsheetObjects();

            // Copies the loaded null-replacement options into the function runtime, so functions
            // returning null show the configured value.
            this.FuncRuntime.NullReplacementSet = this.FormulaOptions.ReplaceNullValues;
            this.FuncRuntime.NullReplacement = this.FormulaOptions.ReplaceNullValuesWith;

            if (RenderAreaType == RenderAreaTypes.Sheet)
            {
                ActiveWorksheet = (TalmeVio.Model.Worksheet)WebSheets[this.RenderArea];
            }
            else if (RenderAreaType == RenderAreaTypes.Range)
            {
                // For a range render area, the active sheet becomes the sheet the address resolves
                // to; for "Sheet2!A1:C5" that is Sheet2.
                ActiveWorksheet = (TalmeVio.Model.Worksheet)WebSheets[this.m_Workbook.ActiveWorksheet.EvaluateRange(this.RenderArea).Worksheet.Name];
            }
            else
            {
                if (string.IsNullOrEmpty(LoadedActiveSheetName))
                {
                    // With no saved active sheet, the first visible sheet becomes active. First
                    // throws if sheets exist but none is visible.
                    ActiveWorksheet = this.WebSheets.Count == 0 ? null : WebSheets.First(ws => ws.Visible == Worksheet.Visibility.Visible);
                }
                else
                {
                    this.ActiveWorksheet = this.WebSheets[LoadedActiveSheetName];
                }
            }

            // When the app-service setting is on, FastPdf is turned on for every book attached.
            if (TalmeVio.Web.Core.AppSettings.IsAppService)
                this.FastPdf = true;
        }

        public override object ReadCustomXml(ISerialisableObject sender, XmlReader reader)
        {
            return base.ReadCustomXml(sender, reader);
        }

        private void ReadSettings(XmlReader reader)
        {
            // ReadSettings, ReadStyles and ReadAddins all expect the reader on their start element
            // and throw otherwise; an empty element is consumed with one Read.
            if (reader.LocalName != "settings")
            {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement)
            {
                reader.Read();
            }
            else
            {
                reader.Read();

                while (true)
                {
                    switch (reader.LocalName)
                    {
                        // The end tag has the same local name as the start tag, so meeting
                        // "settings" again means the section is done; Read then moves past it.
                        case "settings":
                            reader.Read();
                            return;
                        case "excel":
                            // The "excel" wrapper is entered, not skipped, so its children reach
                            // the cases below; its end tag also lands here and is simply read
                            // past.
                            reader.Read();
                            break;
                        case "calculation":
                            while (true)
                            {
                                if (reader.LocalName == "originalmode")
                                {
                                    // "manual" and "semi" map to their modes; anything else,
                                    // including the "auto" that WriteSettings writes, gives
                                    // Automatic.
                                    switch (reader.Value)
                                    {
                                        case "manual":
                                            OriginalCalculationMode = SpreadsheetGear.Calculation.Manual;
                                            break;
                                        case "semi":
                                            OriginalCalculationMode = SpreadsheetGear.Calculation.Semiautomatic;
                                            break;
                                        default:
                                            OriginalCalculationMode = SpreadsheetGear.Calculation.Automatic;
                                            break;
                                    }
                                }
                                if (!reader.MoveToNextAttribute())
                                {
                                    reader.Read();
                                    break;
                                }
                            }
                            break;
                        case "comments":
                            while (true)
                            {
                                if (reader.LocalName == "display")
                                {
                                    // The attribute must hold an integer, which is cast straight
                                    // to CommentDisplayMode; a non-numeric value throws
                                    // FormatException.
                                    this.WindowInfo.DisplayCommentIndicator = (WindowInfo.CommentDisplayMode)Convert.ToInt32(reader.Value);
                                }
                                if (!reader.MoveToNextAttribute())
                                {
                                    reader.Read();
                                    break;
                                }
                            }
                            break;
                        default:
                            // Unknown elements are skipped with their content, so newer settings
                            // do not stop the load.
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        private void ReadStyles(XmlReader reader)
        {
            if (reader.LocalName != "styles")
            {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement)
            {
                reader.Read();
            }
            else
            {
                reader.Read();

                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "styles":
                            reader.Read();
                            return;
                        // Reads the style and two colours from the hyperlink element's attributes;
                        // attributes not listed are ignored.
                        case "hyperlink":
                            while (true)
                            {
                                switch (reader.LocalName)
                                {
                                    case "style":
                                        this.HyperLinkStyle = reader.Value;
                                        break;
                                    case "color":
                                        this.LinkColor = reader.Value;
                                        break;
                                    case "followcolor":
                                        this.FollowedLinkColor = reader.Value;
                                        break;
                                }
                                if (!reader.MoveToNextAttribute())
                                {
                                    reader.Read();
                                    break;
                                }
                            }
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        private void ReadAddins(XmlReader reader)
        {
            if (reader.LocalName != "addins")
            {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement)
            {
                reader.Read();
            }
            else
            {
                reader.Read();

                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "addins":
                            reader.Read();
                            return;
                        case "addin":
                            string key = null;
                            bool val = false;
                            while (true)
                            {
                                switch (reader.LocalName)
                                {
                                    case "name":
                                        key = reader.Value;
                                        break;
                                    case "linked":
                                        val = SerialisableObject.IsTrue(reader.Value);
                                        break;
                                }

                                if (!reader.MoveToNextAttribute())
                                {
                                    // An add-in is added when its last attribute is reached. A
                                    // repeated name throws ArgumentException from Dictionary.Add,
                                    // and a missing name leaves key null, which throws
                                    // ArgumentNullException.
                                    Addins.Add(key, val);
                                    reader.Read();
                                    break;
                                }
                            }
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        protected override void WriteCustomAttributes(XmlWriter writer)
        {
            // The active sheet is written only when there is one; the two auto-refresh flags are
            // always written.
            if (this.ActiveWorksheet != null)
            {
                writer.WriteAttributeString("activesheet", this.ActiveWorksheet.Name);
            }

            writer.WriteAttributeString("autorefreshgrids", SerialisableObject.BoolToString(this.AutoRefreshGrids));
            writer.WriteAttributeString("autorefreshquerytables", SerialisableObject.BoolToString(this.AutoRefreshQueryTables));

            base.WriteCustomAttributes(writer);
        }

        protected override void WriteCustomElements(XmlWriter writer)
        {
            this.PublicationInfo.WriteXml(writer);

            // Only Sheet and Range write a render-area element; Book writes nothing, and that
            // absence reads back as Book.
            switch (RenderAreaType)
            {
                case RenderAreaTypes.Sheet:
                    writer.WriteStartElement("renderarea");
                    writer.WriteAttributeString("sheet", this.RenderArea);
                    writer.WriteEndElement();
                    break;
                case RenderAreaTypes.Range:
                    writer.WriteStartElement("renderarea");
                    writer.WriteAttributeString("range", this.RenderArea);
                    writer.WriteEndElement();
                    break;
                case RenderAreaTypes.Book:
                default:
                    //nothing to do
                    break;
            }

            this.WriteSettings(writer);
            this.WriteStyles(writer);
            this.WriteAddins(writer);

            base.WriteCustomElements(writer);
        }

        private void WriteSettings(XmlWriter writer)
        {
            string origVal;
            // Writes the workbook set's current calculation mode, not OriginalCalculationMode.
            // Automatic is written as "auto", which ReadSettings maps back to Automatic through
            // its default case.
            switch (this.Workbook.WorkbookSet.Calculation)
            {
                case SpreadsheetGear.Calculation.Automatic:
                    origVal = "auto";
                    break;
                case SpreadsheetGear.Calculation.Semiautomatic:
                    origVal = "semi";
                    break;
                case SpreadsheetGear.Calculation.Manual:
                default:
                    origVal = "manual";
                    break;
            }

            writer.WriteStartElement("settings");
            writer.WriteStartElement("excel");
            writer.WriteStartElement("calculation");
            writer.WriteAttributeString("originalmode", origVal);
            writer.WriteEndElement();

            writer.WriteStartElement("comments");
            writer.WriteAttributeString("display", ((int)this.WindowInfo.DisplayCommentIndicator).ToString());
            writer.WriteEndElement();

            // Closes "excel" and then "settings"; the calculation and comments elements were
            // closed after their attributes.
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        private void WriteStyles(XmlWriter writer)
        {
            // The whole styles element is written only when a hyperlink style is set, so the
            // colours alone are not saved.
            if (!string.IsNullOrEmpty(this.HyperLinkStyle))
            {
                writer.WriteStartElement("styles");
                writer.WriteStartElement("hyperlink");
                writer.WriteAttributeString("style", this.HyperLinkStyle);
                writer.WriteAttributeString("color", this.LinkColor);
                writer.WriteAttributeString("followcolor", this.FollowedLinkColor);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        private void WriteAddins(XmlWriter writer)
        {
            // The addins element is always written, as "<addins />" when empty, which ReadAddins
            // consumes through its IsEmptyElement branch.
            writer.WriteStartElement("addins");
            foreach (var pair in m_Addins)
            {
                writer.WriteStartElement("addin");
                writer.WriteAttributeString("name", pair.Key);
                writer.WriteAttributeString("linked", SerialisableObject.BoolToString(pair.Value));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public override void AddTwoPassCell(string Sheet, int Row, int Column, bool supportsArray = false)
        {
            // Stores the model cell at the given row and column; needs ResetTwoPassCells to have
            // created the bag.
            m_TwoPassCells.Add(Worksheets[Sheet].Cells[Row, Column]);
        }

        public override void DirtyTwoPassCells(out bool AnyCellsDirtied)
        {
            foreach (Range cell in m_TwoPassCells)
            {
                // A cell inside an array formula dirties its whole array, since array parts cannot
                // be recalculated one by one.
                if (cell.HasArray)
                {
                    cell.CurrentArray.Dirty();
                }
                else
                {
                    cell.Dirty();
                }
            }

            // Reports true whenever any two-pass cell is registered, whether or not its value
            // would change.
            AnyCellsDirtied = m_TwoPassCells.Count > 0;
        }

        public override void ResetTwoPassCells()
        {
            m_TwoPassCells = new ConcurrentBag<TalmeVio.Model.Range>();
        }

        public override INameCollection Names
        {
            get
            {
                // Each access builds a new wrapper over SpreadsheetGear's names, so it should not
                // be cached across workbook changes.
                return new WebNameCollection(this, this.Workbook.Names);
            }
        }

        public override IEnumerable<IName> GetAllNames()
        {
            // Materialises the base sequence into an array, so callers get a snapshot that stays
            // fixed while names change.
            return base.GetAllNames().ToArray();
        }

        protected override TalmeVio.Model.Range GetRangeWhileLoading(string sheetName, string address, string name, TalmeVio.Model.Name.Scopes scope, bool useRangeAbs)
        {
            // A name with no sheet is anchored to the first sheet when CanLoadNameWithoutSheet
            // allows it, otherwise it is not loaded.
            if (sheetName == null)
            {
                if (CanLoadNameWithoutSheet(name, scope))
                {
                    return GetDetachedRange(() => new NamedRange(this.Worksheets[0], name, scope, address));
                }

                return null;
            }

            if (!String.IsNullOrEmpty(name))
            {
                return GetDetachedRange(() => new NamedRange(this.Worksheets[sheetName], name, scope, address));
            }
            // An empty address yields an InvalidRange rather than null, so callers still get a
            // range object.
            if (String.IsNullOrEmpty(address))
            {
                return new TalmeVio.Model.InvalidRange();
            }
            else
            {
                // A leading '=' is dropped, so "=Sheet2!$B$3" becomes "Sheet2!$B$3" before the
                // sheet part is split off.
                if (address[0] == '=')
                    address = address.Substring(1);

                string sheet;
                string addr;
                if (TalmeVio.Model.Range.TryGetSheetNameFromAddress(address, out sheet, out addr))
                {
                    sheetName = sheet;
                    address = addr;
                }

                // this part contains band-aid code to work with addresses from V1-4.
                bool rowabs = false;
                bool colabs = false;
                bool sheetabs = false;
                if (useRangeAbs) // is set to false during name initialisation due to the differences in 5+ address format
                {
                    TalmeVio.Model.Range.CheckAbsoluteReferences(address, out rowabs, out colabs, out sheetabs);
                }

                // The range is resolved when the detached range attaches: first by exact sheet
                // name, then ignoring case; an unknown sheet leaves ws null.
                var r = GetDetachedRange(() =>
                {
                    var ws = this.Worksheets[sheetName];
                    if (ws == null)
                        ws = this.Worksheets[sheetName, StringComparison.CurrentCultureIgnoreCase];
                    var rr = ws.Cells[address];
                    if (useRangeAbs)
                    {
                        rr.RowAbsolute = rowabs;
                        rr.ColumnAbsolute = colabs;
                        rr.SheetNameInAddress = sheetabs;
                    }
                    return rr;
                });
                // The absolute flags are put on the detached wrapper as well as on the attached
                // range, so both report the same address style.
                if (useRangeAbs)
                {
                    r.RowAbsolute = rowabs;
                    r.ColumnAbsolute = colabs;
                    r.SheetNameInAddress = sheetabs;
                }
                return r;
            }
        }


        protected override TalmeVio.Model.DetachedRange GetDetachedRange(Func<TalmeVio.Model.Range> attach)
        {
            return new TalmeVio.Model.DetachedRange(attach);
        }

        public override void SetRefreshFormula(String type, IRangeDrivenObject obj)
        {
        }

        public override void ClearRefreshFormula(string type, IRangeDrivenObject obj)
        {
        }

        protected override void CompleteV5Conversion()
        {
            base.CompleteV5Conversion();

            if (this.V5Book)
                FixupV5Changes();
        }

        /// <summary>
        /// For each dependency item, and each of its ancestors and descendants, grid references are
        /// rewritten from the grid's Id to its Guid string.
        /// </summary>
        private void FixupV5Changes()
        {
            // Fixup dependency tree
            foreach (DependentItem item in this.DependencyTree)
            {
                UpdateDependentItem(item);

                foreach (DependentItem.DependentItemAncestor ancestor in item.Ancestors)
                {
                    UpdateDependentItem(ancestor);
                }
                foreach (DependentItem.DependentItemDescendant descendant in item.Descendants)
                {
                    UpdateDependentItem(descendant);
                }
            }
        }

        private void UpdateDependentItem(DependentItemBase item)
        {
            if (item.ItemType == DependentItem.ItemTypes.Grid)
            {
                // Matches the item ID against grid Ids on every sheet; items with no matching
                // grid, and non-grid items, keep their ID.
                Grid grid = this.WebSheets.SelectMany(sheet => sheet.Grids, (sheet, grd) => new { sheet = sheet, grd = grd }).Where(a => a.grd.Id == item.ID).Select(a => a.grd).FirstOrDefault();
                if (grid != null)
                {
                    item.ID = grid.Guid.ToString();
                }
            }
        }


        public override Workbook CreateNewWorkbook()
        {
            // The new book shares this book's data engine and culture and gets a blank
            // SpreadsheetGear workbook with a null context, so its function runtime has no
            // application URL.
            WebBook wb = new WebBook(this.DataEngine, this.CurrentCulture);
            wb.SetupWorkbook(null);
            return wb;
        }

        public override bool SupportsExcelFileFormat(ExcelFileFormats format)
        {
            // Xls and Xlsx return true; every other format throws ArgumentException instead of
            // returning false.
            if (format == ExcelFileFormats.Xls || format == ExcelFileFormats.Xlsx)
                return true;

            throw new ArgumentException("Inavlid ExcelFileFormats");
        }

        public override void SaveAs(string path, ExcelFileFormats format)
        {
            // Xlsx saves as OpenXMLWorkbook; any other format value saves as the binary Excel
            // 97-2003 format.
            SpreadsheetGear.FileFormat ff = format == ExcelFileFormats.Xlsx ? SpreadsheetGear.FileFormat.OpenXMLWorkbook : SpreadsheetGear.FileFormat.Excel8;
            Workbook.SaveAs(path, ff);
        }

        public override void SaveAs(string path)
        {
            Workbook.SaveAs(path, Workbook.FileFormat);
        }

        public override void Close()
        {
            Workbook.Close();
        }

        public override string FullName
        {
            get
            {
                return Workbook.FullName;
            }
        }

        /// <summary>
        /// Used to obtain the current HttpContext on demand; GetCubeComments, GetCubeCommentsByKey
        /// and the "webserver" report info rely on a handler to set the value.
        /// </summary>
        public event EventHandler<EventArgsWithReturnValue<HttpContext>> ContextRequired;

        protected void OnContextRequired(EventArgsWithReturnValue<HttpContext> e)
        {
            if (ContextRequired != null)
            {
                ContextRequired(this, e);
            }
        }

        protected override CubeCommentCollection GetCubeCommentsByKey(List<string> keys, bool merge, bool exactMatch)
        {
            var ea = new EventArgsWithReturnValue<HttpContext>();
            this.OnContextRequired(ea);
            // The repository is built with whatever context the handler supplied, null when there
            // is no handler.
            TalmeVio.Web.Repository.Repository rep = new TalmeVio.Web.Repository.Repository(this, ea.Value);
            return rep.GetCubeComments(keys, merge, exactMatch);
        }

        protected override CubeCommentCollection GetCubeComments(string key, CubeCommentMemberCollection members, bool inclDesc, bool merge)
        {
            var ea = new EventArgsWithReturnValue<HttpContext>();
            this.OnContextRequired(ea);
            TalmeVio.Web.Repository.Repository rep = new TalmeVio.Web.Repository.Repository(this, ea.Value);
            return rep.GetCubeComments(key, members, inclDesc, merge);
        }

        public override void PermissionsUpdated()
        {
            base.PermissionsUpdated();
            if (this.Permissions.IsAllowed[BookPermissions.Worksheets] == PermissionAllowed.Allowed)
            {
                Workbook.WindowInfo.DisplayWorkbookTabs = false;
            }
        }

        #region MicroChart handling
        /// <summary>
        /// Adds a handler for a micro chart in the workbook.
        /// </summary>
        public void AddMicroChart(string sheet, int col, int row, MicroChartRenderHandler handler)
        {
            // The cell's info must already exist and hold FunctionInfo, as set when a microchart
            // formula was reported; otherwise the cast or assignment throws.
            WebCellInfo cell = (WebCellInfo)this.WebSheets[sheet].CellGrid[row, col];
            cell.FunctionInfo.Renderer = handler;
        }

        /// <summary>
        /// Attempts to get a micro chart in the workbook.
        /// </summary>
        public bool TryGetMicroChart(string sheet, int col, int row, out MicroChartRenderHandler handler)
        {
            WebCellInfo cell;
            // A missing cell leaves cell null; the method returns true only when a cell, its
            // FunctionInfo and a renderer all exist.
            this.WebSheets[sheet].CellGrid.TryGetValue(row, col, out cell);

            if (cell != null && cell.FunctionInfo != null)
            {
                handler = cell.FunctionInfo.Renderer;
                return handler != null;
            }
            else
            {
                handler = null;
                return false;
            }
        }
        #endregion

        #region Implementation of ISpreadsheetGearWorkbook

        SpreadsheetGear.IWorkbook ISpreadsheetGearWorkbook.SsgWorkbook
        {
            get
            {
                return this.Workbook;
            }
        }

        /// <summary>
        /// Only one GemBox source is kept. The path or bytes set during SetupWorkbook are dropped
        /// once the lazy load has used them.
        /// </summary>
        GemBox.Spreadsheet.ExcelFile _gemboxWorkbook;
        string _gemboxPath;
        byte[] _gemboxBytes;

        public GemBox.Spreadsheet.ExcelFile GemboxWorkbook
        {
            get
            {
                // Loaded on first access: from the path, else from the bytes, else a new empty
                // ExcelFile. After loading, the source field is cleared so the data is not held
                // twice.
                if (_gemboxWorkbook == null)
                {
                    if (_gemboxPath != null)
                    {
                        _gemboxWorkbook = GemBox.Spreadsheet.ExcelFile.Load(_gemboxPath);
                        _gemboxPath = null;
                    }
                    else if (_gemboxBytes != null)
                    {
                        using (var ms = new MemoryStream(_gemboxBytes))
                            _gemboxWorkbook = GemBox.Spreadsheet.ExcelFile.Load(ms);
                        _gemboxBytes = null;
                    }
                    else
                        _gemboxWorkbook = new ExcelFile();
                }
                return _gemboxWorkbook;
            }
        }

        #endregion

        #region Implementation of IWorkbook

        void TalmeVio.Web.Extensions.IWorkbook.Evaluate(string function, IArguments arguments, IValue result)
        {
            this.FuncRuntime.Evaluate(function, arguments, result);
        }

        void TalmeVio.Web.Extensions.IWorkbook.ShowDialog(IWorkbookExtension sender, Dialog dialog)
        {
            // new Guid() is Guid.Empty, which stays when the sender is not a registered extension;
            // if the sender is registered more than once, the last key wins.
            Guid guid = new Guid();
            foreach (KeyValuePair<Guid, IWorkbookExtension> kvp in this._extensions)
            {
                if (kvp.Value == sender)
                {
                    guid = kvp.Key;
                }
            }

            // Only one dialog is pending at a time; a new call replaces it until
            // ClearCurrentDialog.
            this.CurrentDialog = new Tuple<Guid, Dialog>(guid, dialog);
        }

        public void ClearCurrentDialog()
        {
            this.CurrentDialog = null;
        }

        public Tuple<Guid, Dialog> CurrentDialog { get; private set; }

        protected void OnIWorkbookDialogClose(string dialogName, string returnValue)
        {
            if (this.iworkbook_dialogclose != null)
            {
                iworkbook_dialogclose(this, new DialogCloseEventArgs(dialogName, returnValue));
            }
        }

        /// <summary>
        /// The interface event is backed by a private delegate so OnIWorkbookDialogClose can raise
        /// it; it does nothing when no handler is attached.
        /// </summary>
        event EventHandler<DialogCloseEventArgs> TalmeVio.Web.Extensions.IWorkbook.DialogClose { add { this.iworkbook_dialogclose += value; } remove { this.iworkbook_dialogclose -= value; } }

        EventHandler<DialogCloseEventArgs> iworkbook_dialogclose;

        #endregion

        public byte[] GetGemboxStyleSheet()
        {
            // The CSS order is the blank ".sC" class, the ".sDef" default, then one ".gbsN" class
            // per entry in Styles, where N is the entry's index, the same number
            // UpdateGemboxCellStyles assigns to cells.
            var str = new StringBuilder();

            str.Append(GetBlankStyle());
            str.Append(GetDefaultStyle());

            var count = 0;
            foreach (var style in this.Styles)
            {
                str.Append(".gbs" + count + "{" + style + "}");
                count++;
            }

            // The CSS text is returned as UTF-8 bytes.
            return Encoding.UTF8.GetBytes(str.ToString());
        }

        string GetDefaultStyle()
        {
            // Only the font name comes from the GemBox Normal style; colour, white background and
            // 11pt size are fixed, and the default text alignment is right.
            var basicCellStyle = this.GemboxWorkbook.Styles[GemBox.Spreadsheet.BuiltInCellStyleName.Normal];
            var colour = "rgb(255, 255, 255)";
            var fontName = basicCellStyle.Font.Name;
            var fontSize = "11";


            return @"
.sDef {
    vertical-align: bottom;
    color: rgb(0, 0, 0);
    font-family: " + fontName + @";
    font-size: " + fontSize + @"pt;
    background-color: " + colour + @";
    font-weight: normal;
    font-style: normal;
    text-decoration: none;
    border-width: 0px;
    border-style: initial;
    border-color: initial;
	text-align: right;
    padding: 0px 2px;
    overflow: hidden;
}";
        }

        string GetBlankStyle()
        {
            // Base class for cells with no captured style: padding and overflow match ".sDef", and
            // alignment is inherited.
            return @"
			.sC {
    padding: 0px 2px;
    text-align: inherit;
    vertical-align: inherit;
    overflow: hidden;
        }";
        }

        /// <summary>
        /// Caches pattern CSS by pattern style and foreground colour within one
        /// UpdateGemboxCellStyles run, since generating a pattern image is costly.
        /// </summary>
        readonly Dictionary<string, string> _patternCache = new Dictionary<string, string>();
        public void UpdateGemboxCellStyles()
        {
            // Does nothing unless embedded styles are in use; GemboxWorkbook itself is never null,
            // since its getter creates an empty file.
            if (!UseEmbeddedStyles)
            {
                return;
            }

            if (this.GemboxWorkbook == null)
            {
                throw new Exception("Missing Gembox embedded styles workbook");
            }

            using (_logger.InformationTimer("UpdateGemboxCellStyles"))
            {
                // The pattern cache is cleared per run, but Styles is not, so class indices stay
                // stable across runs and the list only grows.
                _patternCache.Clear();

                for (var i = 0; i < this.GemboxWorkbook.Worksheets.Count; ++i)
                {
                    var gwb = this.GemboxWorkbook.Worksheets[i];
                    // The sheet is made active before saving, so the HTML export covers this
                    // sheet; its styles are applied to the model sheet of the same name.
                    this.GemboxWorkbook.Worksheets.ActiveWorksheet = gwb;
                    var ws = this.WebSheets[gwb.Name];

                    var sb = new StringBuilder();
                    using (XmlWriter wrt = XmlWriter.Create(sb))
                    {
                        var hs = new GemBox.Spreadsheet.HtmlSaveOptions()
                        {
                            HtmlType = GemBox.Spreadsheet.HtmlType.Simplified,
                            EmbedImages = true,
                            WriteCellAddress = true,
                            SelectionType = GemBox.Spreadsheet.SelectionType.None
                        };

                        try
                        {
                            // A sheet GemBox cannot export is skipped; leaving the using block
                            // through continue still disposes the writer.
                            this.GemboxWorkbook.Save(wrt, hs);
                        }
                        catch (GemBox.Spreadsheet.SpreadsheetException)
                        {
                            continue;
                        }
                        string html = sb.ToString();

                        // Matches each exported cell tag: group 1 is the address from data-cell,
                        // group 3 the optional inline style. The tag must end in whitespace or
                        // '>', so a cell with no style still matches.
                        const string pattern = @"data-cell=""([^""]*)""( style=""([^""]*)"")?(\s|>)";
                        foreach (Match m in Regex.Matches(html, pattern, RegexOptions.IgnoreCase))
                        {
                            var addr = m.Groups[1].Value;
                            var styles = m.Groups[2].Success ? m.Groups[3].Value : "";
                            var cell = ws.Cells[addr];

                            styles = FixBorders(styles);

                            // The value type comes from the model cell, so General-aligned text is
                            // left-aligned the same way Excel shows it.
                            var isText = cell.ValueType == CellValueTypes.Text;

                            styles += AddAdditionalCellStyles(gwb.Cells[addr], styles, isText);

                            if (!string.IsNullOrWhiteSpace(styles))
                            {
                                // dedupe styles
                                int index = Styles.IndexOf(styles);
                                if (index == -1)
                                {
                                    Styles.Add(styles);
                                    index = Styles.Count - 1;
                                }

                                // Cells whose final style is empty get no class and fall back to
                                // the stylesheet defaults.
                                ws.SetCellStyle(cell.Location, "gbs" + index);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The patterns rewrite keyword widths inside border declarations: "border-top: thick
        /// solid;" becomes "3px solid", "medium" followed by "double" becomes 3px, and any other
        /// "medium" becomes 2px. The double rule runs before the general medium rule, or double
        /// borders would end at 2px.
        /// </summary>
        string FixBorders(string style)
        {
            // gives mapping of missing styles 
            style = Regex.Replace(style, "(border-[^;]*:\\s*)thick\\b(?=[^;]*;)",  "${1}3px");
            style = Regex.Replace(style, "(border-[^;]*:\\s*)medium\\b(?=[^;]*double[^;]*;)",  "${1}3px");
            style = Regex.Replace(style, "(border-[^;]*:\\s*)medium\\b(?=[^;]*;)",  "${1}2px");
            return style;
        }

        /// <summary>
        /// Cells always get 2px side padding, and each indent level adds 12px.
        /// </summary>
        const int EXCEL_DEFAULT_PADDING = 2; //pixels
        const int EXCEL_INDENT_PADDING = 12;

        string AddAdditionalCellStyles(ExcelCell cell, string cellStyle, bool isText)
        {
            var sb = new StringBuilder();
            // Decided from the incoming style, before anything is added, so a cell that had its
            // own style always gets padding and overflow.
            var shouldAddPadding = !String.IsNullOrWhiteSpace(cellStyle);

            // Solid fills already appear in the exported background colour, so only patterned and
            // gradient fills get extra CSS.
            if (cell.Style.FillPattern.PatternStyle != FillPatternStyle.None && cell.Style.FillPattern.PatternStyle != FillPatternStyle.Solid)
                sb.Append(GetPatternStyle(cell.Style.FillPattern));

            if (cell.Style.FillPattern.GradientStyle != GradientShadingStyle.None)
                sb.Append(GetGradientStyle(cell.Style.FillPattern));

            // Alignment is added only when the export gave none; General alignment is left-aligned
            // for text and otherwise falls back to the right alignment in ".sDef".
            if (!cellStyle.Contains("text-align"))
            {
                if ((isText && cell.Style.HorizontalAlignment == HorizontalAlignmentStyle.General)
                    || cell.Style.HorizontalAlignment == HorizontalAlignmentStyle.Left)
                {
                    sb.Append("text-align: left;");
                }
                else if (cell.Style.HorizontalAlignment == HorizontalAlignmentStyle.Center || cell.Style.HorizontalAlignment == HorizontalAlignmentStyle.CenterAcross)
                {
                    sb.Append("text-align: center;");
                }
            }

            // Bottom alignment adds nothing because ".sDef" already aligns to the bottom;
            // Distributed and Justify both map to middle.
            if (!cellStyle.Contains("vertical-align"))
            {
                switch (cell.Style.VerticalAlignment)
                {
                    case VerticalAlignmentStyle.Top:
                        sb.Append("vertical-align: top;");
                        break;
                    case VerticalAlignmentStyle.Center:
                    case VerticalAlignmentStyle.Distributed:
                    case VerticalAlignmentStyle.Justify:
                        sb.Append("vertical-align: middle;");
                        break;
                }
            }

            // Example: indent 2 gives 2 + 2*12 = 26, written as "padding: 0px 26px;". Padding is
            // added whenever there is an indent, any added style, or an original style.
            if ((cell.Style.Indent > 0 || sb.Length > 0) || shouldAddPadding)
            {
                int padding = EXCEL_DEFAULT_PADDING + (cell.Style.Indent * EXCEL_INDENT_PADDING);
                sb.Append("padding: 0px " + padding + "px;");
            }

            if (sb.Length > 0 || shouldAddPadding)
            {
                sb.Append("overflow:hidden;");
            }

            return sb.ToString();
        }

        string GetGradientStyle(ExcelFillPattern fillPattern)
        {
            var col1 = GetColorForHtml(fillPattern.GradientColor1);
            var col2 = GetColorForHtml(fillPattern.GradientColor2);

            // Corner and centre gradients become radial gradients placed at that corner or the
            // centre; the default "0% 0%" serves the upper-left corner.
            if (fillPattern.GradientStyle == GradientShadingStyle.FromCenter ||
                fillPattern.GradientStyle == GradientShadingStyle.FromCornerLowerLeft ||
                fillPattern.GradientStyle == GradientShadingStyle.FromCornerLowerRight ||
                fillPattern.GradientStyle == GradientShadingStyle.FromCornerUpperLeft ||
                fillPattern.GradientStyle == GradientShadingStyle.FromCornerUpperRight)
            {
                string loc = "0% 0%";
                switch (fillPattern.GradientStyle)
                {
                    case GradientShadingStyle.FromCornerUpperRight:
                        loc = "100% 0%";
                        break;
                    case GradientShadingStyle.FromCornerLowerLeft:
                        loc = "0% 100%";
                        break;
                    case GradientShadingStyle.FromCornerLowerRight:
                        loc = "100% 100%";
                        break;
                    case GradientShadingStyle.FromCenter:
                        loc = "50% 50%";
                        break;
                }

                return "background:radial-gradient(at " + loc + "," + col1 + ", " + col2 + ");";
            }

            // other gradient types are linear.
            var angle = "";
            // Reflect styles (FromLeftReflect, FromTopReflect, VerticalCenter,
            // DiagonalDownReflect) repeat the first colour at the end, e.g.
            // "linear-gradient(0deg,c1, c2, c1)". A style not listed leaves the angle empty.
            var singleCol = true;
            switch (fillPattern.GradientStyle)
            {
                case GradientShadingStyle.FromBottom:
                    angle = "180";
                    break;
                case GradientShadingStyle.FromLeft:
                    angle = "0";
                    break;
                case GradientShadingStyle.FromLeftReflect:
                    angle = "0";
                    singleCol = false;
                    break;
                case GradientShadingStyle.FromRight:
                    angle = "90";
                    break;
                case GradientShadingStyle.FromTop:
                    angle = "270";
                    break;
                case GradientShadingStyle.FromTopReflect:
                    angle = "90";
                    singleCol = false;
                    break;
                case GradientShadingStyle.HorizontalCenter:
                    angle = "135";
                    break;
                case GradientShadingStyle.HorizontalCenterReflect:
                    angle = "315";
                    break;
                case GradientShadingStyle.VerticalCenter:
                    angle = "315";
                    singleCol = false;
                    break;
                case GradientShadingStyle.VerticalCenterReflect:
                    angle = "225";
                    break;
                case GradientShadingStyle.DiagonalDown:
                    angle = "45";
                    break;
                case GradientShadingStyle.DiagonalDownReflect:
                    angle = "45";
                    singleCol = false;
                    break;
            }

            if (singleCol)
            {
                return "background:linear-gradient(" + angle + "deg," + col1 + ", " + col2 + ");";
            }
            else
            {
                return "background:linear-gradient(" + angle + "deg," + col1 + ", " + col2 + ", " + col1 + ");";
            }
        }

        string GetPatternAngle(FillPatternStyle style)
        {
            // Gives the stripe angle in degrees for stripe patterns; any other style gets an empty
            // string.
            switch (style)
            {
                case FillPatternStyle.DiagonalStripe:
                case FillPatternStyle.ThinDiagonalStripe:
                    return "135";

                case FillPatternStyle.ReverseDiagonalStripe:
                case FillPatternStyle.ThinReverseDiagonalStripe:
                    return "45";

                case FillPatternStyle.VerticalStripe:
                case FillPatternStyle.ThinVerticalStripe:
                    return "90";

                case FillPatternStyle.HorizontalStripe:
                case FillPatternStyle.ThinHorizontalStripe:
                case FillPatternStyle.ThinHorizontalCrosshatch:
                    return "0";
            }

            return "";
        }

        string GetPatternThickness(FillPatternStyle style)
        {
            // Thin stripes are drawn 0.5px wide and normal stripes 1px; other styles get an empty
            // string.
            switch (style)
            {
                case FillPatternStyle.HorizontalStripe:
                case FillPatternStyle.VerticalStripe:
                case FillPatternStyle.ReverseDiagonalStripe:
                case FillPatternStyle.DiagonalStripe:
                    return "1";

                case FillPatternStyle.ThinHorizontalStripe:
                case FillPatternStyle.ThinVerticalStripe:
                case FillPatternStyle.ThinReverseDiagonalStripe:
                case FillPatternStyle.ThinDiagonalStripe:
                    return "0.5";
            }

            return "";
        }

        string GetPatternStyle(ExcelFillPattern p)
        {
            var col = GetColorForHtml(p.PatternBackgroundColor);
            // An empty foreground colour is drawn as black; the colour is converted to an HTML
            // colour string for the CSS and the cache key.
            var fColor = p.PatternForegroundColor.IsEmpty ? Color.Black : Color.FromArgb(p.PatternForegroundColor.ToArgb());
            var forCol = ColorTranslator.ToHtml(fColor);

            // The key is the pattern style name plus the foreground colour, e.g.
            // "DiagonalStripe_Red".
            var key = p.PatternStyle + "_" + forCol;
            string existingStyle;
            if (_patternCache.TryGetValue(key, out existingStyle))
            {
                return existingStyle;
            }

            string ps = "";

            var angle = GetPatternAngle(p.PatternStyle);
            var thick = GetPatternThickness(p.PatternStyle);
            // Thin horizontal and vertical stripes use an 8px tile, all others 4px.
            var size = "4px 4px";
            if (p.PatternStyle == FillPatternStyle.ThinHorizontalStripe || p.PatternStyle == FillPatternStyle.ThinVerticalStripe)
                size = "8px 8px";

            // Diagonal stripes are drawn with a repeating CSS gradient; every other pattern uses a
            // recoloured bitmap.
            if (p.PatternStyle == FillPatternStyle.ReverseDiagonalStripe ||
                p.PatternStyle == FillPatternStyle.DiagonalStripe ||
                p.PatternStyle == FillPatternStyle.ThinReverseDiagonalStripe ||
                p.PatternStyle == FillPatternStyle.ThinDiagonalStripe)
            {
                ps = "background-image: repeating-linear-gradient(" + angle + "deg, " + forCol + " 0, " + forCol + " " + thick + "px, transparent 0, transparent 50%); background-size: " + size + ";";
            }
            else
            {
                ps = GeneratePatternImage(p.PatternStyle, fColor);
            }

            // The cache is checked first, so Add cannot meet a duplicate key within one run.
            _patternCache.Add(key, ps);
            return ps;

        }

        static string GetColorForHtml(SpreadsheetColor col)
        {
            // Copies the spreadsheet colour's ARGB value into a System.Drawing colour and formats
            // it for HTML.
            return ColorTranslator.ToHtml(Color.FromArgb(col.ToArgb()));
        }

        string GeneratePatternImage(FillPatternStyle pattern, Color foreCol)
        {
            // The embedded bitmap is chosen by the pattern enum's numeric value. Its foreground is
            // recoloured and its background made transparent, and the result is inlined as a
            // base64 PNG data URL.
            var filename = ((int)pattern).ToString();

            using (var b = Image.FromStream(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TalmeVio.Web.Mvc.Resources.Patterns." + filename + ".bmp")) as Bitmap)
            {
                using (var newImage = RangeCompatibility.RecolourBitmap(b, foreCol, Color.Transparent))
                {
                    using (var ms = new MemoryStream())
                    {
                        newImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

                        var data = Convert.ToBase64String(ms.ToArray());
                        return "background-image: url(\"data:image/png;base64," + data + "\");";
                    }
                }
            }
        }

        /// <summary>
        /// Ordered list of distinct CSS strings; an entry's index is the N in its "gbsN" class
        /// name. It is reset by SetupWorkbookImpl.
        /// </summary>
        List<string> Styles { get; set; }

    }
}
