/*
 * Connects the shared workbook model to a live Excel workbook through COM interop. It exposes
 * Excel state such as names, sheets, reference style, colours and calculation. It saves the
 * model's XML in chunked cells on a very hidden definitions sheet and reads it back on load, after
 * which every connection is updated and validated. A second load path reads V5 workbooks, whose
 * connection, grid, format and calculation XML sit in fixed cells, then rewrites their formulas
 * and removes leftover controls. The nested argument sniffer evaluates long function formulas one
 * argument at a time and records the connection, hierarchies and members they name, while
 * hidden-sheet formulas track refresh and spy ranges and a per-sheet list of two-pass cells is
 * dirtied under manual calculation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using TalmeVio.Data;
using TalmeVio.Excel.Model.Shapes;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Model.DataModel;
using TalmeVio.Model.Freestyle;
using static TalmeVio.Model.Map;
using TalmeVio.Model.Shapes;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Xml.Serialization;
using Interop = Microsoft.Vbe.Interop.Forms;
using Label = Microsoft.Vbe.Interop.Forms.Label;
using XL3Connection = TalmeVio.Data.Connection;
using IConnection = TalmeVio.Data.IConnection;
using Range = TalmeVio.Excel.Model.Range;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using ModelWorksheet = TalmeVio.Model.Worksheet;
using Shape = TalmeVio.Excel.Model.Shapes.Shape;
using TalmeVio.Excel.Extensions;
using TalmeVio.Controller;
using TalmeVio.Excel.Model.Extensions;
using FormulaCell = TalmeVio.SpreadsheetFunctions.FormulaCell;

namespace TalmeVio.Excel.Model
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class Workbook : TalmeVio.Model.Workbook, TalmeVio.Excel.Extensions.IWorkbook
    {
      

        #region Read V5 XML Stuff

        /// <summary>
        /// Fixed cells of the V5 layout. GetVerticalXml reads downward from $A$2 and $P$2,
        /// ReadV5CustomMdxCalcs reads only the single cell $B$2, and ReadV5Grids scans column F
        /// from $F$1, with each grid's XML spread across the columns to the right.
        /// </summary>
        private const string V5ConnectionXmlCell = "$A$2";
        private const string V5GridXmlCell = "$F$1";
        private const string V5CellFormatXmlCell = "$P$2";
        private const string V5CustomMdxCalcsXmlCell = "$B$2";

        /// <summary>
        /// Workbook-level names read by GetFormulaOptions. The last constant is not a name but a
        /// marker value: when the null-replacement name holds exactly this text, the replacement
        /// becomes the empty string.
        /// </summary>
        private const string V5NRDisplayNullValues = "___xlc_DisplayNullValues___";
        private const string V5NRDisplayNullValuesAs = "___xlc_DisplayNullValuesAs___";
        private const string V5NRDefaultDisplayOption = "___xlc_DefaultDisplayOption___";
        private const string V5NRPromptForInsertOnDrill = "___xlc_PromptForInsertOnDrill___";
        private const string V5NRSuppressZerosOnDrill = "___xlc_SuppressZerosOnDrill___";
        private const string V5NRSuppressNullsOnDrill = "___xlc_SuppressNULLSOnDrill___";
        private const string V5NRDisplayNullValuesAsEmpty = "___xlc_DisplayNullValuesAs_empty___";

        /// <summary>
        /// Add-in file names that FixAddinPath searches for in formulas, removing the quoted path
        /// written in front of them.
        /// </summary>
        private const string V5XL3AddinName = "TalmeVioV2.xla";
        private const string V5MCAddinName = "MicroCharts.xla";

        /// <summary>
        /// The constructor starts every instance with this flag set to true.
        /// </summary>
        public bool IsNewWorkbook { get; set; }
        public bool IsUnconvertedV5 { get; set; }
        public string NameBeforeSave { get; set; }
        public bool HasOpenFired { get; set; }
        public string MonarchFile { get; set; }
        public bool FullDirtyOnNextCalc { get; set; }

        /// <summary>
        /// Loads a V5 workbook from the cells of oSheet. It marks the book as V5 and forces a full
        /// rebuild calculation, so the cells read afterwards hold freshly calculated values. It
        /// then reads connections, grids, cell formats and session calculations in that order;
        /// grids are matched to connections already read through CheckConnection, so connections
        /// must come first. UpdateConnections runs only when validation does not return Fail, and
        /// PostReadXml runs either way.
        /// </summary>
        public void ReadV5Xml(WorkbookSet wbs, Worksheet oSheet)
        {
            V5Book = true;

            using (var hide = new ExcelHideUpdate(oSheet.ExcelWorksheet.Application))
            {
                oSheet.ExcelWorksheet.Application.CalculateFullRebuild();
            }

            using (var hide = new ExcelHideUpdate(oSheet.ExcelWorksheet.Application))
            {
                // ReadCustomXml is handed to an UnknownElementReader that stays open across all
                // four reads, the connection update and PostReadXml.
                using (var unknownReader = new UnknownElementReader(this.ReadCustomXml))
                {
                    ReadV5Connections(oSheet);
                    ReadV5Grids(oSheet);
                    ReadV5CellFormats(oSheet);
                    ReadV5CustomMdxCalcs(oSheet);

                    // ValidateConnections is called with both flags true, and any result other
                    // than Fail lets UpdateConnections run.
                    if (WorkbookSet.ConnectionCallbacks.ValidateConnections(this, true, true) != WorkbookSet.ValidateConnectionsResult.Fail)
                    {
                        UpdateConnections();
                    }

                    PostReadXml();
                }
            }
        }

        /// <summary>
        /// Reads only the single cell $B$2, unlike the other V5 readers, which join a column of
        /// cells. A null or empty value means there are no session calculations, and
        /// SessionCalculations is left untouched.
        /// </summary>
        private void ReadV5CustomMdxCalcs(TalmeVio.Model.Worksheet oSheet)
        {
            var val = oSheet.EvaluateRange(V5CustomMdxCalcsXmlCell).Value;

            if (val == null)
            {
                return;
            }

            var str = val.ToString();

            if (string.IsNullOrEmpty(str))
            {
                return;
            }

            ReadXmlString(str, ReadV5CustomMdxCalcs);
        }

        /// <summary>
        /// Walks the children of workbookmdxdefinitions as a flat state machine. A
        /// connectionmdxdefinitions start tag opens a collection for its connectionid and its end
        /// tag closes it. Each sessionmdx in between is added to the open collection according to
        /// its type attribute. Reaching the closing workbookmdxdefinitions tag stores the collected
        /// calculations and runs them against Connections, while an empty root element returns
        /// without touching SessionCalculations.
        /// </summary>
        private void ReadV5CustomMdxCalcs(XmlReader reader)
        {
            if (reader.LocalName != "workbookmdxdefinitions")
            {
                throw new Exception("Unexpected Node");
            }
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // Holds one SessionCalculationCollection per connection block, each created with the
            // PivotTable connection type.
            var allSessionCalcs = new TalmeVio.Data.ReportDefinition.SessionCalculationCollectionByConnection();

            TalmeVio.Data.ReportDefinition.SessionCalculationCollection curConnCalcs = null;

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "workbookmdxdefinitions":
                        reader.Read();
                        this.SessionCalculations = allSessionCalcs;
                        DataEngine.RunCalculations(Connections, SessionCalculations);
                        return;
                    case "connectionmdxdefinitions":

                        // This case sees both the start tag and the end tag. The start tag opens a
                        // collection, and the end tag sets curConnCalcs to null, so sessionmdx
                        // entries outside any connection block are dropped.
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            curConnCalcs = new TalmeVio.Data.ReportDefinition.SessionCalculationCollection(Convert.ToInt32(reader.GetAttribute("connectionid")), TalmeVio.Data.ConnectionType.PivotTable);
                            allSessionCalcs.Add(curConnCalcs);
                        }
                        else
                        {
                            curConnCalcs = null;
                        }

                        reader.Read();
                        break;

                    case "sessionmdx":

                        // Entries with an unrecognised type, or entries outside a connection
                        // block, fall through to the Read below and are ignored.
                        switch (reader.GetAttribute("type"))
                        {
                            case "usermember":
                                if (curConnCalcs != null)
                                {
                                    var sm = curConnCalcs.CreateSessionMember();

                                    sm.Caption = reader.GetAttribute("name");
                                    sm.Expression = reader.GetAttribute("expression");
                                    sm.FormatString = reader.GetAttribute("formatstring");
                                    sm.ParentUniqueName = reader.GetAttribute("parentmember");
                                    sm.HierarchyUniqueName = reader.GetAttribute("parenthierarchy");
                                    // Visible is decided by SerialisableObject.IsTrue on the raw
                                    // attribute text.
                                    sm.Visible = SerialisableObject.IsTrue(reader.GetAttribute("visible"));

                                    var solveOrderString = reader.GetAttribute("solveorder");
                                    // A missing or empty solveorder gives 0. Other text goes
                                    // through Convert.ToInt32, so "3" gives 3 and non-numeric text
                                    // throws.
                                    sm.SolveOrder = string.IsNullOrEmpty(solveOrderString) ? 0 : Convert.ToInt32(solveOrderString);

                                    curConnCalcs.Add(sm);
                                }
                                else
                                {
                                    break;
                                }

                                break;

                            case "userscript":
                                if (curConnCalcs != null)
                                {
                                    var ss = curConnCalcs.CreateSessionScript();

                                    ss.Expression = reader.GetAttribute("expression");

                                    curConnCalcs.Add(ss);
                                }
                                else
                                {
                                    break;
                                }
                                break;

                            case "userset":
                                if (curConnCalcs != null)
                                {
                                    var ss = curConnCalcs.CreateSessionSet();

                                    ss.Caption = reader.GetAttribute("name");
                                    ss.Expression = reader.GetAttribute("expression");
                                    ss.Visible = SerialisableObject.IsTrue(reader.GetAttribute("visible"));

                                    curConnCalcs.Add(ss);
                                }
                                else
                                {
                                    break;
                                }
                                break;
                        }

                        // The sessionmdx node is read only through its attributes, so the reader
                        // simply moves past it.
                        reader.Read();

                        break;

                    default:
                        // Unknown nodes are skipped together with their whole subtree.
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Joins the format XML from $P$2 and the cells below it, then passes it to ReadCustomXml
        /// with this workbook as sender. Null or empty text skips the read.
        /// </summary>
        private void ReadV5CellFormats(ModelWorksheet oSheet)
        {
            var xml = GetVerticalXml(oSheet, V5CellFormatXmlCell);

            if (string.IsNullOrEmpty(xml))
            {
                return;
            }

            void read(XmlReader xrreader)
            {
                ReadCustomXml(this, xrreader);
            }

            ReadXmlString(xml, read);
        }

        /// <summary>
        /// Connection XML starts at $A$2 and continues down the column. Each connection element
        /// becomes a new Connection in Connections.
        /// </summary>
        private void ReadV5Connections(ModelWorksheet oSheet)
        {
            var xml = GetVerticalXml(oSheet, V5ConnectionXmlCell);

            if (string.IsNullOrEmpty(xml))
            {
                return;
            }

            ReadXmlString(xml, ReadV5Connections);
        }

        /// <summary>
        /// Concatenates the value of FirstCellAddress and of each cell below it, stopping at the
        /// first cell whose Value is null. Example: A2 "&lt;a&gt;", A3 "&lt;/a&gt;" and a null A4
        /// give "&lt;a&gt;&lt;/a&gt;". A null first cell returns null, which the callers treat like
        /// an empty string.
        /// </summary>
        private static string GetVerticalXml(ModelWorksheet oSheet, string FirstCellAddress)
        {
            var addr = oSheet.EvaluateRange(FirstCellAddress);
            var val = addr.Value;

            string s = null;

            while (val != null)
            {
                s += val.ToString();

                addr = addr.Offset(1, 0);
                val = addr.Value;
            }

            return s;
        }

        /// <summary>
        /// Reads the children of the reportman root until its end tag, and returns at once for an
        /// empty root. Each connection element is read by Connection.ReadXml and added to
        /// Connections; other elements are skipped.
        /// </summary>
        private void ReadV5Connections(XmlReader reader)
        {
            if (reader.LocalName != "reportman")
            {
                throw new Exception("Unexpected Node");
            }
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "reportman":
                        reader.Read();
                        return;

                    case "connection":
                        var conn = new XL3Connection();

                        conn.ReadXml(reader);

                        Connections.Add(conn);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        private void ReadV5Grids(TalmeVio.Model.Worksheet oSheet)
        {
            var addr = oSheet.EvaluateRange(V5GridXmlCell);

            // When $F$1 is empty, the scan starts at $F$2.
            if (addr.Value == null)
            {
                addr = addr.Offset(1, 0);
            }

            // This is one past the last used row. The loop test is inclusive, so the row after the
            // used range is also examined.
            var lastRow = oSheet.UsedRange.Row + oSheet.UsedRange.RowCount;

            while (addr.Row <= lastRow)
            {
                if (addr.Value != null && addr.ValueType == CellValueTypes.Number)
                {
                    // The count arrives as a double and is truncated, so 2.0 gives 2.
                    var rowCount = (int)(double)(addr.Value);

                    var location = addr.Offset(0, 1);
                    var val = location.Value;

                    if (val == null)
                    {
                        addr = addr.Offset(1, 0);
                        continue;
                    }

                    var str = val.ToString();

                    if (string.IsNullOrEmpty(str))
                    {
                        addr = addr.Offset(1, 0);
                        continue;
                    }

                    location = location.Offset(0, 1);

                    // The grid number is read as the cell's displayed text, so it is appended to
                    // the name prefixes exactly as shown in the cell.
                    var sGridNumber = location.Text;

                    for (int i = 0; i < rowCount; i++)
                    {
                        location = location.Offset(0, 1);
                        val = location.Value;

                        if (val == null)
                        {
                            break;
                        }

                        string s = val.ToString();

                        if (string.IsNullOrEmpty(s))
                        {
                            break;
                        }

                        str += s;
                    }

                    // Reads the XL3VersionNo custom document property. A missing property or any
                    // other failure leaves the empty string, which matches neither version prefix
                    // below.
                    string sExcelVersion = "";
                    try
                    {
                        sExcelVersion = (ExcelWorkbook.CustomDocumentProperties as Microsoft.Office.Core.DocumentProperties)["XL3VersionNo"].Value.ToString();
                    }
                    catch { }
                    if (sExcelVersion == null)
                        sExcelVersion = "";

                    // A placeholder name that resolves to a range decides the sheet directly and
                    // takes precedence over the version-based lookup.
                    IName oXL3PlaceHolder = Names["XL3GridPlaceHolder" + sGridNumber];
                    ModelWorksheet oGridSheet = null;
                    if (oXL3PlaceHolder != null && oXL3PlaceHolder.RefersToRange != null)
                        oGridSheet = (Worksheet)oXL3PlaceHolder.RefersToRange.Worksheet;
                    else if (sExcelVersion.StartsWith("2.") || sExcelVersion.StartsWith("3."))
                    {
                        // Parses the joined XML only to find a sheet child of its root. Its text
                        // is compared with each worksheet's CodeName, not with its tab name.
                        System.Xml.XmlDocument xgGridXml = new System.Xml.XmlDocument();
                        xgGridXml.LoadXml(str);
                        XmlNode oNode = xgGridXml.DocumentElement.SelectSingleNode("sheet");
                        if (oNode != null)
                        {
                            string sSheetName = oNode.InnerText;

                            foreach (Worksheet oWS in Worksheets)
                            {
                                if (oWS.ExcelWorksheet.CodeName == sSheetName)
                                {
                                    oGridSheet = oWS;
                                    break;
                                }
                            }

                        }
                    }

                    // A record with no resolvable sheet is dropped without error.
                    if (oGridSheet != null)
                    {
                        TalmeVio.Model.Grid grd = new TalmeVio.Model.Grid();
                        grd.Xml = str;

                        // Two optional names carry the filter area and the outer data area. Only
                        // the first area of each referenced range is kept.
                        IName fnamed = Names["XL3GridPlaceHolderClear" + sGridNumber];
                        if (fnamed != null && fnamed.RefersToRange != null)
                            grd.LastSerialiseInfo.FilterArea = fnamed.RefersToRange.GetAreas().FirstOrDefault();
                        IName inameddata = Names["XL3GridPlaceHolderClearData" + sGridNumber];
                        if (inameddata != null && inameddata.RefersToRange != null)
                            grd.LastSerialiseInfo.DataOuterArea = inameddata.RefersToRange.GetAreas().FirstOrDefault();

                        // CheckConnection runs before the grid is added, so the grid is stored
                        // with its remapped connection id.
                        grd.ApplyRestrictionsInExcel = false;
                        CheckConnection(grd);
                        oGridSheet.Grids.Add(grd);
                    }
                }

                addr = addr.Offset(1, 0);
            }
        }

        /// <summary>
        /// Keeps the grid's connection id when Connections already has an entry for it. Otherwise
        /// the first connection whose server, database and cube values match, ignoring case in the
        /// current culture, donates its id. With no match, the id is left as it was.
        /// </summary>
        private void CheckConnection(TalmeVio.Model.Grid grd)
        {
            if (Connections[grd.Report.Connection.Id] != null)
            {
                return;
            }

            foreach (var conn in Connections)
            {
                if (
                    string.Equals(conn.Server.Value, grd.Report.Connection.Server.Value, StringComparison.CurrentCultureIgnoreCase) &&
                    string.Equals(conn.Database.Value, grd.Report.Connection.Database.Value, StringComparison.CurrentCultureIgnoreCase) &&
                    string.Equals(conn.Cube.Value, grd.Report.Connection.Cube.Value, StringComparison.CurrentCultureIgnoreCase)
                    )
                {
                    grd.Report.Connection.Id = conn.Id;
                    return;
                }
            }
        }

        /// <summary>
        /// Shared reader for the V5 XML strings. It wraps the text in an XmlReader built with
        /// SerialisableObject's default settings inside a SerialisationCulture scope, moves to the
        /// root element and passes the reader to read. The reader and the culture scope both end
        /// when read returns, so read must consume everything it needs before returning.
        /// </summary>
        private static void ReadXmlString(string xml, Action<XmlReader> read)
        {
            using (StringReader strRd = new StringReader(xml))
            {
                using (SerialisationCulture.BeginSerialisation())
                {
                    //Give the serialiser a reader and let it suck it dry

                    using (XmlReader reader = XmlReader.Create(strRd, SerialisableObject.GetDefaultReadSettings()))
                    {
                        reader.MoveToContent();
                        read(reader);
                    }
                }
            }
        }

        #endregion

        #region Convert V5

        /// <summary>
        /// Runs the base conversion and then rewrites the sheet formulas, both with screen updating
        /// hidden and inside an ExcelSafeLocale scope. ConvertFormulae therefore sees the workbook
        /// as the base conversion left it.
        /// </summary>
        protected override void V5ConvertBook()
        {
            using (var hide = new ExcelHideUpdate(ExcelWorkbook.Application))
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    base.V5ConvertBook();

                    ConvertFormulae();
                }
            }
        }

        /// <summary>
        /// Returns the name's stored value without its leading '=' and, when it is wrapped in
        /// double quotes, without those too. Example: a name holding ="TRUE" gives TRUE. A true
        /// result means only that the name exists; the value can still be any text.
        /// </summary>
        bool TryGetNamedRange(string namedRange, out string value)
        {
            var oName = Names[namedRange];

            if (oName != null)
            {
                value = oName.Value.TrimStart('=');
                if (!string.IsNullOrEmpty(value) && value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"')
                {
                    value = value.Substring(1, value.Length - 2);
                }

                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Returns true whenever the key exists under HKEY_CURRENT_USER, even when the named value
        /// is absent and Value is therefore null. Callers must check Value as well as the result.
        /// </summary>
        bool TryGetRegistryValue(string Name, out object Value)
        {
            var oRegKey = Registry.CurrentUser.OpenSubKey("Software\\TalmeVio Ltd\\TalmeVio");

            if (oRegKey != null)
            {
                Value = oRegKey.GetValue(Name);
                return true;
            }
            Value = null;
            return false;
        }

        /// <summary>
        /// Builds FormulaOptions from workbook names, with registry fallbacks for the two
        /// null-display settings. Example: with no DisplayNullValues name and a
        /// FuncsNullFlagOverride value of 1, the text becomes "True" and ReplaceNullValues is set
        /// to true. Each boolean option changes only when its text parses with bool.TryParse, which
        /// accepts true or false in any case. ReplaceNullValuesWith is always assigned, possibly
        /// null.
        /// </summary>
        void GetFormulaOptions()
        {
            string sNulls;
            string sNullsWith;
            string sZeros;
            string sNonNulls;

            if (!TryGetNamedRange(V5NRDisplayNullValues, out sNulls))
            {
                // Only a registry value that prints as exactly "1" turns the flag on; any other
                // value stores "False".
                if (TryGetRegistryValue("FuncsNullFlagOverride", out object Value) && Value != null)
                    sNulls = (Value.ToString() == "1") ? bool.TrueString : bool.FalseString;
            }

            if (!TryGetNamedRange(V5NRDisplayNullValuesAs, out sNullsWith))
            {
                if (TryGetRegistryValue("FuncsNullFlag", out object Value) && Value != null)
                    sNullsWith = Value.ToString();
            }

            TryGetNamedRange(V5NRSuppressZerosOnDrill, out sZeros);
            TryGetNamedRange(V5NRSuppressNullsOnDrill, out sNonNulls);

            // The marker text from the V5 name becomes the empty string, so the replacement is
            // empty rather than the marker text itself.
            if (sNullsWith == V5NRDisplayNullValuesAsEmpty)
            {
                sNullsWith = "";
            }

            FormulaOptions.ReplaceNullValuesWith = sNullsWith;

            if (bool.TryParse(sNulls, out bool b))
                FormulaOptions.ReplaceNullValues = b;

            if (bool.TryParse(sNonNulls, out b))
                FormulaOptions.SuppressNullsOnDrill = b;

            if (bool.TryParse(sZeros, out b))
                FormulaOptions.SuppressZerosOnDrill = b;
        }

        /// <summary>
        /// Unhides every hidden row and column before the rewrite steps, so the searches and
        /// replacements run over a fully visible grid. The finally block re-hides exactly the
        /// recorded ranges, so a failing step cannot leave them visible. Labels and range-tracker
        /// formulas are removed after that block, and only when none of the steps threw.
        /// </summary>
        public void ConvertFormulae()
        {
            // Holds one list per worksheet, in worksheet order, and the finally block re-hides
            // from these lists.
            List<List<Excel.Range>> lHideRowsCols = new List<List<Excel.Range>>();
            List<List<Excel.Range>> lHideColsRows = new List<List<Excel.Range>>();

            foreach (Worksheet ws in this.Worksheets)
            {
                List<Excel.Range> hiddenrows;
                List<Excel.Range> hiddencols;

                GetHiddenRanges(ws, out hiddenrows, out hiddencols);

                hiddenrows.ForEach(r => r.EntireRow.Hidden = false);
                hiddencols.ForEach(r => r.EntireColumn.Hidden = false);

                lHideRowsCols.Add(hiddenrows);
                lHideColsRows.Add(hiddencols);
            }

            try
            {
                GetFormulaOptions();
                FixAddinPath(V5XL3AddinName);
                FixAddinPath(V5MCAddinName);
                FixNameErrorCells();
            }
            finally
            {
                foreach (List<Excel.Range> l in lHideRowsCols)
                    l.ForEach(r => r.EntireRow.Hidden = true);

                foreach (List<Excel.Range> l in lHideColsRows)
                    l.ForEach(r => r.EntireColumn.Hidden = true);
            }

            RemoveV5Labels();
            ClearRangeTrackers();
        }

        /// <summary>
        /// now we've saved off the format range information, we can get rid of the range trackers from the workbook to eliminate stale data
        /// </summary>
        void ClearRangeTrackers()
        {
            // Repeats a partial-match Find for XL3RangeTracker in formulas, starting from A1 each
            // time, and blanks every cell found. The loop ends only when Find returns null or
            // throws. This works because each hit is cleared and cannot be found again.
            foreach (Worksheet ws in Worksheets)
            {
                Excel.Range firstcell = (Excel.Range)ws.ExcelWorksheet.Cells[1, 1];

                Excel.Range found = firstcell;

                while (found != null)
                {
                    try
                    {
                        found = ws.ExcelWorksheet.Cells.Find("XL3RangeTracker", firstcell, Excel.XlFindLookIn.xlFormulas
                        , Excel.XlLookAt.xlPart
                        , Excel.XlSearchOrder.xlByRows
                        , Excel.XlSearchDirection.xlNext
                        , false
                        , System.Type.Missing
                        );
                    }
                    catch
                    {
                        found = null;
                    }

                    if (found != null)
                    {
                        found.Formula = "";
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first formula on any sheet that mentions AddinName with a quoted path before
        /// it, then removes that exact path text on every sheet where the add-in name still
        /// appears. The path runs from the last single quote before the name to the first quote
        /// after it, plus one character. Example: in ='p\TalmeVioV2.xla'!XL3Lookup(1) the removed
        /// text is 'p\TalmeVioV2.xla'! and the formula becomes =XL3Lookup(1). Only the first match
        /// on each sheet is inspected, and only one path is removed per call.
        /// </summary>
        void FixAddinPath(string AddinName)
        {
            //Try and find existing path - sometimes the V5 upgrade has put in an overridden path ('D:\settingsfortest\TalmeVioV2.xla!_xll.XL3Getfromcrossjoin..')
            // so seek that out...

            string XLAPath = null;

            foreach (Worksheet ws in Worksheets)
            {
                object firstcell = ws.ExcelWorksheet.Cells[1, 1];

                Excel.Range found;

                try
                {
                    found = ws.ExcelWorksheet.Cells.Find(AddinName, firstcell, Excel.XlFindLookIn.xlFormulas
                    , Excel.XlLookAt.xlPart
                    , Excel.XlSearchOrder.xlByRows
                    , Excel.XlSearchDirection.xlNext
                    , false
                    , System.Type.Missing
                    );
                }
                catch
                {
                    found = null;
                }

                if (found != null)
                {
                    string formula = (string)found.Formula;

                    int idx = formula.IndexOf(AddinName, StringComparison.InvariantCultureIgnoreCase);

                    int quoteBefore = -1;

                    int quoteAfter = formula.IndexOf('\'', idx);

                    for (int i = 0; i < idx; i++)
                    {
                        if (formula[i] == '\'')
                            quoteBefore = i;
                    }

                    if (quoteBefore > -1 && quoteAfter > -1)
                    {
                        // Length quoteAfter - quoteBefore + 2 takes both quotes and the character
                        // after the closing quote, which is the '!' in the example above.
                        XLAPath = formula.Substring(quoteBefore, quoteAfter - quoteBefore + 2);
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(XLAPath))
            {
                foreach (Worksheet ws in Worksheets)
                {
                    object firstcell = ws.ExcelWorksheet.Cells[1, 1];

                    Excel.Range found;

                    try
                    {
                        found = ws.ExcelWorksheet.Cells.Find(AddinName, firstcell, Excel.XlFindLookIn.xlFormulas
                        , Excel.XlLookAt.xlPart
                        , Excel.XlSearchOrder.xlByRows
                        , Excel.XlSearchDirection.xlNext
                        , false
                        , System.Type.Missing
                        );
                    }
                    catch
                    {
                        found = null;
                    }

                    if (found != null)
                    {
                        // Cells.Replace works on the whole sheet. The Find above only decides
                        // whether the sheet still contains the add-in name at all.
                        ws.ExcelWorksheet.Cells.Replace(XLAPath, "", Excel.XlLookAt.xlPart, Excel.XlSearchOrder.xlByRows, false, System.Type.Missing, System.Type.Missing);
                    }
                }
            }
        }

        /// <summary>
        /// For each sheet, re-enters the formulas of cells that show #NAME?, matched on the whole
        /// value, and then those whose formulas contain XL3, matched as part of the formula text.
        /// </summary>
        void FixNameErrorCells()
        {
            foreach (Worksheet oWs in Worksheets)
            {
                FixCells(oWs, "#NAME?", Excel.XlFindLookIn.xlValues, Excel.XlLookAt.xlWhole);
                FixCells(oWs, "XL3", Excel.XlFindLookIn.xlFormulas, Excel.XlLookAt.xlPart);
            }
        }

        /// <summary>
        /// Walks every match of what on the sheet with Find, each search starting after the
        /// previous hit. The walk stops when Find returns an address already visited, because
        /// Excel's Find wraps back to the first match. Constants that match are recorded but never
        /// changed; formula cells may be re-entered, depending on the token count test below.
        /// </summary>
        private static void FixCells(Worksheet ws, object what, Excel.XlFindLookIn findIn, Excel.XlLookAt lookAt)
        {
            object firstcell = ws.ExcelWorksheet.Cells[1, 1];

            Excel.Range found;

            var addresses = new List<string>();

            try
            {
                found = ws.ExcelWorksheet.Cells.Find(what, firstcell, findIn
                    , lookAt
                    , Excel.XlSearchOrder.xlByRows
                    , Excel.XlSearchDirection.xlNext
                    , false
                    , System.Type.Missing
                    );
            }
            catch
            {
                found = null;
            }

            while (found != null)
            {
                string address = found.Address;

                if (addresses.Contains(address))
                {
                    break;
                }

                addresses.Add(address);

                if ((bool)found.HasFormula)
                {
                    try
                    {
                        var sFormula = found.Formula.ToString().ToLower();

                        // Splitting counts occurrences, since n matches give n + 1 pieces.
                        // Example: =xl3member(...) gives 2 pieces on xl3 but 1 on each longer
                        // token, so it is re-entered. For =xl3lookup(...) the xl3 and xl3lookup
                        // splits both give 2, and for =xl3memberlookup(...) the xl3 and
                        // xl3memberlookup splits both give 2, so both are left alone.
                        var l1 = sFormula.Split(new string[] { "xl3" }, StringSplitOptions.None);
                        var l2 = sFormula.Split(new string[] { "xl3lookup" }, StringSplitOptions.None);
                        var l3 = sFormula.Split(new string[] { "xl3memberlookup" }, StringSplitOptions.None);

                        if (l1.Count() != l2.Count() && l1.Count() != l3.Count())
                        {
                            found.Formula = found.Formula; //Make XLC recalce formula - generates error!
                        }
                    }
                    catch
                    {
                    }
                }

                // The next Find starts after this hit. Starting again from A1 would return the
                // same cell and end the walk at once through the visited-address check.
                firstcell = found;

                try
                {
                    found = ws.ExcelWorksheet.Cells.Find(what, firstcell, findIn
                        , lookAt
                        , Excel.XlSearchOrder.xlByRows
                        , Excel.XlSearchDirection.xlNext
                        , false
                        , System.Type.Missing
                        );
                }
                catch
                {
                    found = null;
                }
            }
        }

        /// <summary>
        /// remove all unused labels 
        /// </summary>
        void RemoveV5Labels()
        {
            // Walks each sheet's OLE objects from the last index down, so deleting one does not
            // shift the indexes still to be visited. Objects whose names start with @XL3 are
            // deleted outright. Other objects are deleted only when they are Forms labels with a
            // blank or whitespace caption and a transparent background.
            foreach (var owsName in Worksheets)
            {
                Excel.OLEObjects oleobjects = ((Worksheet)owsName).ExcelWorksheet.OLEObjects() as Excel.OLEObjects;

                if (oleobjects != null)
                {
                    for (int i = oleobjects.Count; i >= 1; i--)
                    {
                        Excel.OLEObject obj = oleobjects.Item(i) as Excel.OLEObject;
                        if (obj != null && obj.Name.StartsWith("@XL3"))
                        {
                            obj.Delete(); //Yep - it was V4 XL3
                        }
                        else
                        {
                            Label l = obj.Object as Label;
                            if (l != null)
                            {
                                if ((l.Caption == null || l.Caption.Trim() == "") && l.BackStyle == Microsoft.Vbe.Interop.Forms.fmBackStyle.fmBackStyleTransparent)
                                    obj.Delete();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the hidden rows and columns of the used range, merging runs of adjacent ones
        /// into a single range with Application.Union. Example: hidden rows at offsets 2, 3 and 5
        /// give two entries, rows 2 to 3 as one union and row 5 alone. Rows are tested through
        /// column 1 and columns through row 1, each taken as its entire row or column.
        /// </summary>
        private static void GetHiddenRanges(Worksheet ws, out List<Excel.Range> hiddenrows, out List<Excel.Range> hiddencols)
        {
            hiddenrows = new List<Excel.Range>();
            hiddencols = new List<Excel.Range>();

            var r = ws.ExcelWorksheet.UsedRange;

            var rowStart = r.Row;
            var rowCount = r.Rows.Count;

            // These hold the offset of the previous hidden row or column, so an offset one higher
            // extends the current run instead of starting a new one.
            int lastfoundrow = -1;
            int lastfoundcol = -1;

            Excel.Range continueRange = null;
            Excel.Range continueCol = null;

            for (int i = 0; i < rowCount; i++)
            {
                var rng = ((Excel.Range)ws.ExcelWorksheet.Cells[rowStart + i, 1]).EntireRow;

                var hid = (bool)rng.Hidden;

                if (hid)
                {
                    if (continueRange == null)
                    {
                        continueRange = rng;
                    }
                    else if (i == lastfoundrow + 1)
                    {
                        continueRange = ws.ExcelWorksheet.Application.Union(continueRange, rng);
                    }
                    else
                    {
                        hiddenrows.Add(continueRange);
                        continueRange = rng;
                    }

                    lastfoundrow = i;
                }
            }

            // The last run is still open after the loop and is added here.
            if (continueRange != null)
            {
                hiddenrows.Add(continueRange);
            }

            var colStart = r.Column;
            var colCount = r.Columns.Count;

            for (int i = 0; i < colCount; i++)
            {
                var rng = ((Excel.Range)ws.ExcelWorksheet.Cells[1, colStart + i]).EntireColumn;

                var hid = (bool)rng.Hidden;

                if (hid)
                {
                    if (continueCol == null)
                    {
                        continueCol = rng;
                    }
                    else if (i == lastfoundcol + 1)
                    {
                        continueCol = ws.ExcelWorksheet.Application.Union(continueCol, rng);
                    }
                    else
                    {
                        hiddencols.Add(continueCol);
                        continueCol = rng;
                    }

                    lastfoundcol = i;
                }
            }

            if (continueCol != null)
            {
                hiddencols.Add(continueCol);
            }
        }

        #endregion

        #region Object initialisation, etc

        #region variables

        /// <summary>
        /// Set only while DirtyTwoPassCells runs. AddTwoPassCell checks this field, not the public
        /// IsCalculating property, so cells dirtied in that window are not registered again.
        /// </summary>
        private bool _isCalculating;

        /// <summary>
        /// Created on first access by the Names getter.
        /// </summary>
        private NameCollection _names;

        /// <summary>
        /// Two-pass cells grouped by sheet name. A list is created together with its first cell, so
        /// no stored list is ever empty.
        /// </summary>
        private Dictionary<string, List<TwoPassCell>> _twoPassCells = new Dictionary<string, List<TwoPassCell>>();

        #endregion

        #region constructor

        /// <summary>
        /// Builds the Excel-backed workbook around oWB. The query engine is created before
        /// UpdateSpreadsheetLocale, which writes into its SpreadsheetCommon. The three provider
        /// sets are registered before the engine is reset and prepared for a calculation, and only
        /// then is FormulaException routed to FormulaExceptionThrown. The remaining collections
        /// start empty, and IsNewWorkbook starts true.
        /// </summary>
        public Workbook(Excel.Workbook oWB, TalmeVio.Data.DataEngine oDataEngine, System.Globalization.CultureInfo currentCulture, int langID, IExtensionContext extensionContext)
            : base(oDataEngine, currentCulture)
        {
            //Set up properties supplied in parameters
            this.ExcelWorkbook = oWB;
            this.DataEngine = oDataEngine;
            this.ExtensionContext = extensionContext;

            this.IsCalculating = false;

            //Set up langID up in advance - we need it to load worksheets.
            this.LangID = langID;

            this.LastExecutedXml = new Dictionary<ISerialisableObject, string>();

            this.InCellChartFormulae = new InCellChartFormulaCollection();

            this.QueryEngine = new TalmeVio.SpreadsheetFunctions.Client.QueryEngine(this, oDataEngine, false);
            this.QueryEngine.Serialise = true;

            UpdateSpreadsheetLocale();
            TalmeVio.SpreadsheetFunctions.DorriliaQueryProviders.Register(this.QueryEngine, this, oDataEngine, this.QueryEngine.SpreadsheetCommon);
            TalmeVio.SpreadsheetFunctions.AnalysisServicesQueryProviders.Register(this.QueryEngine, this, oDataEngine, this.QueryEngine.SpreadsheetCommon);
            TalmeVio.SpreadsheetFunctions.StandardQueryProviders.Register(this.QueryEngine, this, oDataEngine, this.QueryEngine.SpreadsheetCommon);

            this.QueryEngine.Reset();
            this.QueryEngine.BeforeCalculate();
            QueryEngine.FormulaException += QueryEngine_FormulaException;

            // Keys compare without regard to case in the current culture.
            this.DynamicPictureUpdates = new Dictionary<string, System.Tuple<string, bool>>(StringComparer.CurrentCultureIgnoreCase);

            this.WritebackExceptions = new List<Tuple<WritebackEventArgs, Exception, DateTime>>();

            this.DimensionSlicers = new WorkbookDimensionSlicerCollection();

            this.Parameters = new ParameterCollection();

            this.AppliedParameters = new ParameterCollection();

            IsNewWorkbook = true;
        }

        /// <summary>
        /// Turns a formula failure into an error text. Only when FindException locates a
        /// ProtocolException in ex, and the workbook has an Analysis Services connection or a SQL
        /// Server relational connection, is error set to #auth! and
        /// FormulaConnectionRequiresAuthentication set to true. In every other case error stays
        /// null, and exceptions raised while checking the connections are swallowed.
        /// </summary>
        public void FormulaExceptionThrown(Exception ex, out string error)
        {
            error = null;

            if (ex.FindException<System.ServiceModel.ProtocolException>() != null)
            {
                try
                {
                    // We have connections and one or more of them requires authentication.
                    if (
                        Connections.Any(c => c.Type == ConnectionType.AnalysisServices)
                        || RelationalConnections.Any(c => c.Type == RelationalConnectionType.SQLServer)
                    )
                    {
                        error = "#auth!";
                        FormulaConnectionRequiresAuthentication = true;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The error text is discarded here; only the authentication flag set by
        /// FormulaExceptionThrown remains.
        /// </summary>
        private void QueryEngine_FormulaException(object sender, EventArgs<Exception> e)
        {
            this.FormulaExceptionThrown(e.Data, out string error);
        }

        public void Activate()
        {
            // Activation happens inside an ExcelSafeLocale scope, like the other direct calls into
            // Excel in this class.
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                ExcelWorkbook.Activate();
            }
        }

        /// <summary>
        /// Base locale handling runs first, then the engine's separators and date placeholders are
        /// refreshed from Excel.
        /// </summary>
        public override void LocaleChanged()
        {
            base.LocaleChanged();
            this.UpdateSpreadsheetLocale();
        }

        /// <summary>
        /// Copies the first character of each of Excel's international settings into the query
        /// engine. Example: a year code of "y" gives 'y', and a list separator of ";" gives ';'.
        /// Settings longer than one character are cut to their first character.
        /// </summary>
        private void UpdateSpreadsheetLocale()
        {
            this.QueryEngine.SpreadsheetCommon.YearPlaceholder = ((string)this.ExcelWorkbook.Application.get_International(Excel.XlApplicationInternational.xlYearCode))[0];
            this.QueryEngine.SpreadsheetCommon.MonthPlaceholder = ((string)this.ExcelWorkbook.Application.get_International(Excel.XlApplicationInternational.xlMonthCode))[0];
            this.QueryEngine.SpreadsheetCommon.DayPlaceholder = ((string)this.ExcelWorkbook.Application.get_International(Excel.XlApplicationInternational.xlDayCode))[0];
            this.QueryEngine.SpreadsheetCommon.HourPlaceholder = ((string)this.ExcelWorkbook.Application.get_International(Excel.XlApplicationInternational.xlHourCode))[0];
            this.QueryEngine.SpreadsheetCommon.MinutePlaceholder = ((string)this.ExcelWorkbook.Application.get_International(Excel.XlApplicationInternational.xlMinuteCode))[0];
            this.QueryEngine.SpreadsheetCommon.SecondPlaceholder = ((string)this.ExcelWorkbook.Application.get_International(Excel.XlApplicationInternational.xlSecondCode))[0];

            this.QueryEngine.SpreadsheetCommon.DecimalSeparator = ((string)this.ExcelWorkbook.Application.get_International(Excel.XlApplicationInternational.xlDecimalSeparator))[0];
            this.QueryEngine.SpreadsheetCommon.ThousandSeparator = ((string)this.ExcelWorkbook.Application.get_International(Excel.XlApplicationInternational.xlThousandsSeparator))[0];
            this.QueryEngine.SpreadsheetCommon.ListSeparator = ((string)this.ExcelWorkbook.Application.get_International(Excel.XlApplicationInternational.xlListSeparator))[0];

            // VerticalListSeparator is logged but not assigned by this method.
            _logger.Verbose("Updating Spreadsheet locale [y{y} m{m} d{d} h{h} m{m} s{s}][d{dec} t{thou} l{list} v{vert}]", 
                this.QueryEngine.SpreadsheetCommon.YearPlaceholder,
                this.QueryEngine.SpreadsheetCommon.MonthPlaceholder,
                this.QueryEngine.SpreadsheetCommon.DayPlaceholder,
                this.QueryEngine.SpreadsheetCommon.HourPlaceholder,
                this.QueryEngine.SpreadsheetCommon.MinutePlaceholder,
                this.QueryEngine.SpreadsheetCommon.SecondPlaceholder,
                this.QueryEngine.SpreadsheetCommon.DecimalSeparator,
                this.QueryEngine.SpreadsheetCommon.ThousandSeparator,
                this.QueryEngine.SpreadsheetCommon.ListSeparator,
                this.QueryEngine.SpreadsheetCommon.VerticalListSeparator
            );
        }

        #endregion

        #region properties

        public object[,] SelectionValueArray { get; set; }

        public IExtensionContext ExtensionContext { get; private set; }

        public TalmeVio.SpreadsheetFunctions.Client.QueryEngine QueryEngine { get; private set; }

        public bool IsDesignMode { get; set; }

        public Dictionary<string, System.Tuple<string, bool>> DynamicPictureUpdates { get; private set; }

        /// <summary>
        /// Re-types the base collection. It is the WorksheetCollection created in
        /// CreateChildObjects, so the cast returns that object.
        /// </summary>
        public new WorksheetCollection Worksheets
        {
            get { return base.Worksheets as WorksheetCollection; }
        }

        public TalmeVio.Model.DockPositions SmallMultipleChartFormattingPaneDockPosition { get; set; }

        public event EventHandler AfterLoad;

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed between the null check and
        /// the call cannot cause a call through null.
        /// </summary>
        protected void OnAfterLoad()
        {
            var handler = this.AfterLoad;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public override bool MustUnmergePartialMergesCellByCell
        {
            get { return false; }
        }

        /// <summary>
        /// True only while the COM workbook is set and reports a non-empty name.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                try
                {
                    return ExcelWorkbook != null && ExcelWorkbook.Name.Length > 0;
                }
                catch //If the workbook no longer exists, we get an exception
                {
                    return false;
                }
            }
        }

        public override string Name
        {
            get { return ExcelWorkbook.Name; }
        }

        public override string FilePath
        {
            get { return ExcelWorkbook.FullName; }
        }

        public Excel.Workbook ExcelWorkbook { get; private set; }

        /// <summary>
        /// Reads and writes the Application's reference style, so the setting applies to every open
        /// workbook, not only this one. Any style other than xlA1 reads as R1C1, and the setter
        /// writes only when the value differs.
        /// </summary>
        public override TalmeVio.Model.ReferenceStyles ReferenceStyle
        {
            get
            {
                if (ExcelWorkbook.Application.ReferenceStyle != XlReferenceStyle.xlA1)
                {
                    return TalmeVio.Model.ReferenceStyles.R1C1;
                }
                else
                {
                    return TalmeVio.Model.ReferenceStyles.A1;
                }
            }
            set
            {
                if (ReferenceStyle != value)
                {
                    ExcelWorkbook.Application.ReferenceStyle = value == TalmeVio.Model.ReferenceStyles.A1 ? XlReferenceStyle.xlA1 : XlReferenceStyle.xlR1C1;
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public override string StandardFontName
        {
            get { return ExcelWorkbook.Application.StandardFont; }
        }

        public override int StandardFontSize
        {
            get { return (int)(ExcelWorkbook.Application.StandardFontSize); }
        }

        /// <summary>
        /// Returns null when the active sheet is not a worksheet, such as a chart sheet. It also
        /// returns null, with a logged warning, when the worksheet is missing from the model
        /// collection.
        /// </summary>
        public override ModelWorksheet ActiveWorksheet
        {
            get
            {
                Excel.Worksheet ws = ExcelWorkbook.ActiveSheet as Excel.Worksheet;

                if (ws != null)
                {
                    TalmeVio.Model.Worksheet activeSheet = this.Worksheets[ws.Name];
                    if (activeSheet == null)
                    {
                        _logger.Warning("Null worksheet found for sheet {sheetName}", ws.Name);
                    }

                    return activeSheet;
                }

                return null;
            }

            // Activates the Excel worksheet that has the model sheet's name. The pattern match
            // skips the call when that item is not a worksheet.
            set
            {
                if (ExcelWorkbook.Worksheets[value.Name] is Excel.Worksheet ws)
                {
                    ((Excel._Worksheet)ws).Activate();
                }
            }
        }

        /// <summary>
        /// Translates the integer error values that Excel puts in cell values into
        /// SpreadsheetErrorCodes. Values of any other type, and integers other than the seven
        /// listed, give None.
        /// </summary>
        public override SpreadsheetErrorCodes GetError(object value)
        {
            if (value is int newValue)
            {
                switch (newValue)
                {
                    case unchecked((int)0x800A07D0): //Null
                        return SpreadsheetErrorCodes.Null; //Null

                    case unchecked((int)0x800A07D7): //div0
                        return SpreadsheetErrorCodes.Div0; //div0

                    case unchecked((int)0x800A07DF): //value
                        return SpreadsheetErrorCodes.Value; //value

                    case unchecked((int)0x800A07E7): //ref
                        return SpreadsheetErrorCodes.Reference; //ref

                    case unchecked((int)0x800A07ED): //name
                        return SpreadsheetErrorCodes.Name; //name

                    case unchecked((int)0x800A07F4): //Num
                        return SpreadsheetErrorCodes.Number;

                    case unchecked((int)0x800A07FA): //NA
                        return SpreadsheetErrorCodes.NA; //NA
                }
            }

            return SpreadsheetErrorCodes.None;
        }

        public System.Collections.Generic.Dictionary<ISerialisableObject, string> LastExecutedXml { get; private set; }

        #endregion

        #region methods

        /// <summary>
        /// Resolves a range reference met while loading XML. With no sheet name, only names allowed
        /// by CanLoadNameWithoutSheet are returned, attached to the first worksheet; with a name, a
        /// NamedRange on that sheet is returned. Addresses of 255 characters or more are split into
        /// parts that are evaluated and unioned. Shorter ones are evaluated directly, keeping
        /// dollar signs when useRangeAbs is set, and an unknown sheet gives null on that path.
        /// </summary>
        protected override TalmeVio.Model.Range GetRangeWhileLoading(string sheetName, string address, string name, TalmeVio.Model.Name.Scopes scope, bool useRangeAbs)
        {
            if (string.IsNullOrEmpty(sheetName))
            {
                if (this.CanLoadNameWithoutSheet(name, scope))
                {
                    return new NamedRange(this.Worksheets[0], name, scope);
                }

                return null;
            }

            if (!string.IsNullOrEmpty(name))
            {
                return new NamedRange(this.Worksheets[sheetName], name, scope);
            }

            if (address.Length >= 255)
            {
                // Wrapping the address in a Sum call lets ParseFormulaArguments split it into one
                // argument per area. Example: "A1:B2,D4" comes back as A1:B2 and D4.
                string[] addresses = this.QueryEngine.SpreadsheetCommon.ParseFormulaArguments("=Sum(" + address + ")", "Sum");

                TalmeVio.Model.Range rng = null;

                foreach (string sItem in addresses)
                {
                    TalmeVio.Model.Range rng2 = this.Worksheets[sheetName].EvaluateRange(sItem);

                    if (rng2 != null)
                    {
                        rng = rng2.Union(rng);
                    }
                }

                return rng;
            }
            else
            {
                TalmeVio.Model.Worksheet sht = this.Worksheets[sheetName];

                if (sht == null)
                {
                    return null;
                }

                return useRangeAbs ? sht.EvaluateRangeAndDollaring(address) : sht.EvaluateRange(address);
            }
        }

        /// <summary>
        /// Supplies the Excel-specific worksheet collection and argument sniffer, which the
        /// re-typed Worksheets and ArgumentSniffer properties cast back.
        /// </summary>
        protected override void CreateChildObjects(out TalmeVio.Model.WorksheetCollection worksheets, out Workbook.ArgumentSnifferInfo argSnifferInfo)
        {
            worksheets = new WorksheetCollection(this);
            argSnifferInfo = new ExcelArgumentSnifferInfo(this);
        }

        /// <summary>
        /// Supports only small-multiple charts and spreadsheet charts. The shape is looked up by
        /// name on the named sheet and rendered through the clipboard. Other object types throw
        /// NotSupportedException, and a missing sheet or shape gives null.
        /// </summary>
        public override Image GetImage(FloatingObjectTypes floatingObjectType, string floatingObjectSheetName, string floatingObjectID, SizeF size)
        {
            if (floatingObjectType == TalmeVio.Model.FloatingObjectTypes.SmallMultipleChart || floatingObjectType == TalmeVio.Model.FloatingObjectTypes.SpreadsheetChart)
            {
                var shp = Worksheets[floatingObjectSheetName]?.Shapes.FirstOrDefault(s => s.Name == floatingObjectID) as Shape;
                return TryGetShapeImage(size, shp);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Tries a copy of the shape first. If no image comes back, it retries while the shape is
        /// selected through SelectTemporarily, whose scope ends once the retry is done.
        /// </summary>
        public static Image TryGetShapeImage(SizeF size, Shape shp)
        {
            if (shp == null)
            {
                return null;
            }

            var result = TryGetShapeImageImpl(size, shp);

            if (result == null)
            {
                // If that fails, select the shape and try again.
                using (shp.ExcelShape.SelectTemporarily())
                {
                    result = TryGetShapeImageImpl(size, shp);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Resizes the shape to the requested size only for the Copy, then reads the picture from
        /// the clipboard. Width and height are restored in finally even if Copy throws. Example: a
        /// 300 by 200 shape requested at 150 by 100 is copied at 150 by 100 and then returns to 300
        /// by 200.
        /// </summary>
        private static Image TryGetShapeImageImpl(SizeF size, Shape shp)
        {
            var prevWidth = shp.Width;
            var prevHeight = shp.Height;

            try
            {
                // Set target size for copying.
                shp.Width = size.Width;
                shp.Height = size.Height;

                // Copy to clipboard.
                shp.Copy();
            }
            finally
            {
                // Restore the original size
                shp.Width = prevWidth;
                shp.Height = prevHeight;
            }

            return ShapeExtensions.ImageFromClipboard();
        }

        public new ExcelArgumentSnifferInfo ArgumentSniffer
        {
            get { return (ExcelArgumentSnifferInfo)base.ArgumentSniffer; }
        }

        /// <summary>
        /// Excel argument sniffer: it evaluates the arguments of a function formula inside an
        /// ExcelSafeLocale scope and stores what they refer to on the workbook's ArgumentSniffer.
        /// The Sniff methods share one pattern. They convert positional arguments with the Get
        /// helpers below, resolve members or hierarchy names through the query engine or data
        /// engine where needed, and write the results to the sniffer fields.
        /// </summary>
        public class ExcelArgumentSnifferInfo : Workbook.ArgumentSnifferInfo
        {
            protected internal ExcelArgumentSnifferInfo(Workbook workbook)
                : base(workbook)
            {
            }

            protected new Workbook Book
            {
                get { return (Workbook)base.Book; }
            }

            /// <summary>
            /// Prepares the workbook's query engine for a calculation before any arguments are
            /// evaluated.
            /// </summary>
            protected override void BeforeCalculate()
            {
                this.Book.QueryEngine.BeforeCalculate();
            }

            /// <summary>
            /// Formulas under 255 characters go to the base evaluation unchanged. Longer formulas
            /// are split into the arguments of the XL3ArgumentSniffer call, and each argument is
            /// evaluated on its own. The list is padded to 30 entries, and the Sniff method chosen
            /// by FormulaSniffingType fills the sniffer and marks it Set. This path always returns
            /// null, and a type with no case leaves the sniffer untouched.
            /// </summary>
            protected override object EvaluateArguments(ModelWorksheet sheet, string formula)
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    if (formula.Length < 255)
                    {
                        return base.EvaluateArguments(sheet, formula);
                    }

                    Workbook book = (Workbook)sheet.Workbook;

                    List<object> arguments = book.QueryEngine.SpreadsheetCommon.ParseFormulaArguments(formula, "XL3ArgumentSniffer").Select(argumentString =>
                    {
                        return base.EvaluateArguments(sheet, argumentString);
                    }).ToList();

                    // Missing arguments must be specified - or nulls will be passed to the spreadsheet functions
                    if (arguments.Count < 30)
                    {
                        // Example: a formula with 4 arguments gets 26 null entries appended, so
                        // fixed indexes such as arguments[4] in the Sniff methods stay within the
                        // list.
                        arguments.AddRange(new object[30 - arguments.Count]);
                    }

#pragma warning disable CS0618 // XL3Functions are obsolete anyway.

                    // Only these sniffing types are handled on the long-formula path. The other
                    // public Sniff methods below are not reached from this switch.
                    switch (this.FormulaSniffingType)
                    {
                        case FormulaSniffingTypes.XL3Lookup:
                        case FormulaSniffingTypes.XL3MemberLookup_V4:
                        case FormulaSniffingTypes.XL3RankValueLookup_V4: // old
                        case FormulaSniffingTypes.XL3Lookup_V5:
                            SniffXL3Lookup(book, arguments);
                            book.ArgumentSniffer.Set = true;
                            break;

                        case FormulaSniffingTypes.XL3MemberLookup:
                            SniffXL3MemberLookup(book, GetCaller(), arguments);
                            book.ArgumentSniffer.Set = true;
                            break;

                        case FormulaSniffingTypes.XL3Member:
                            SniffXL3Member(book, arguments);
                            book.ArgumentSniffer.Set = true;
                            break;

#pragma warning restore CS0618

                        case FormulaSniffingTypes.XL3ValueRankLookup:
                            SniffXL3RankValueLookup(book, arguments);
                            book.ArgumentSniffer.Set = true;
                            break;

                        case FormulaSniffingTypes.TM1RPTVIEW:
                            SniffTM1RPTVIEW(book, arguments);
                            book.ArgumentSniffer.Set = true;
                            break;

                        case FormulaSniffingTypes.SUBNM:
                            SniffSUBNM(book, arguments);
                            book.ArgumentSniffer.Set = true;
                            break;
                    }

                    return null;
                }
            }

            /// <summary>
            /// Describes the cell whose formula is being sniffed, for query engine calls that need
            /// the calling cell.
            /// </summary>
            private FormulaCell GetCaller()
            {
                return new FormulaCell(this.CurrentFormulaLocal, this.CurrentWorksheet, this.CurrentColumn, this.CurrentRow);
            }

            /// <summary>
            /// The arguments are connection, hierarchy and member, then an optional flex path and
            /// flex set level. The hierarchy name is normalised for the connection before the
            /// member is resolved through the query engine from the calling cell. The resolved
            /// members replace the raw member text.
            /// </summary>
            public void SniffXL3FlexMemberLookup(Workbook workbook, FormulaCell caller, List<object> arguments)
            {
                int conn = GetIntParameter(arguments[0]);
                string hierarchy = GetStringParameter(arguments[1]);
                string member = GetStringParameter(arguments[2]);
                string flexPath = GetOptionalStringParameter(arguments[3]);
                int? flexSetLevel = GetOptionalIntParameter(arguments[4]);
                hierarchy = this.Book.DataEngine.FixHierarchyName(workbook.Connections[conn], hierarchy);

                var members = workbook.QueryEngine.GetMembers(caller, conn, hierarchy, member);

                workbook.ArgumentSniffer.ConnectionID = conn;
                workbook.ArgumentSniffer.Hierarchies = new string[] { hierarchy };
                workbook.ArgumentSniffer.Members = members.ToArray();
                workbook.ArgumentSniffer.FlexPath = flexPath;
                workbook.ArgumentSniffer.FlexSetLevel = flexSetLevel;
            }

            /// <summary>
            /// Takes the same first three arguments as the flex lookup. Arguments 3 and 4 are an
            /// optional format and an optional aggregate function, each truncated to int when
            /// given.
            /// </summary>
            public void SniffXL3MemberLookup(Workbook workbook, FormulaCell caller, List<object> arguments)
            {
                int conn = GetIntParameter(arguments[0]);
                string hierarchy = GetStringParameter(arguments[1]);
                string member = GetStringParameter(arguments[2]);
                int? format = GetOptionalIntParameter(arguments[3]);
                int? aggFunction = GetOptionalIntParameter(arguments[4]);
                hierarchy = this.Book.DataEngine.FixHierarchyName(workbook.Connections[conn], hierarchy);

                var members = workbook.QueryEngine.GetMembers(caller, conn, hierarchy, member);

                workbook.ArgumentSniffer.ConnectionID = conn;
                workbook.ArgumentSniffer.Hierarchies = new string[] { hierarchy };
                workbook.ArgumentSniffer.Members = members.ToArray();
                workbook.ArgumentSniffer.Format = format;
                workbook.ArgumentSniffer.AggregateFunction = aggFunction;
            }

            /// <summary>
            /// Every argument from index 2 onward is a member. Missing or empty ones are skipped
            /// rather than ending the list, so members after a gap are still collected. Example:
            /// (1, "[H]", "A", missing, "B") gives members A and B. The hierarchy is stored as
            /// passed, without the normalisation the lookup methods apply.
            /// </summary>
            public void SniffXL3Member(Workbook workbook, List<object> arguments)
            {
                int conn = GetIntParameter(arguments[0]);
                string hierarchy = GetStringParameter(arguments[1]);

                List<string> members = new List<string>();

                for (int i = 2; i < arguments.Count; i++)
                {
                    string member = GetOptionalStringParameter(arguments[i]);

                    if (!string.IsNullOrEmpty(member))
                    {
                        members.Add(member);
                    }
                }

                workbook.ArgumentSniffer.ConnectionID = conn;
                workbook.ArgumentSniffer.Hierarchies = new string[] { hierarchy };
                workbook.ArgumentSniffer.Members = members.ToArray();
            }

            /// <summary>
            /// Takes connection, hierarchy and member, and resolves the member through the query
            /// engine after normalising the hierarchy name.
            /// </summary>
            public void SniffXL3MemberAlias(Workbook workbook, FormulaCell caller, List<object> arguments)
            {
                int conn = GetIntParameter(arguments[0]);
                string hierarchy = GetStringParameter(arguments[1]);
                string member = GetStringParameter(arguments[2]);
                hierarchy = this.Book.DataEngine.FixHierarchyName(workbook.Connections[conn], hierarchy);

                var members = workbook.QueryEngine.GetMembers(caller, conn, hierarchy, member);

                workbook.ArgumentSniffer.ConnectionID = conn;
                workbook.ArgumentSniffer.Hierarchies = new string[] { hierarchy };
                workbook.ArgumentSniffer.Members = members.ToArray();
            }

            /// <summary>
            /// Arguments 0 to 4 are connection, hierarchy, member or level, relationship and an
            /// optional offset; pairs from index 5 are slicer hierarchy and member. The unique name
            /// of the navigated member is stored along with the navigation inputs.
            /// </summary>
            public void SniffXL3MemberNavigate(Workbook workbook, FormulaCell caller, List<object> arguments)
            {
                int conn = GetIntParameter(arguments[0]);
                string hierarchy = GetStringParameter(arguments[1]);
                string memberOrLevel = GetStringParameter(arguments[2]);
                string relationship = GetStringParameter(arguments[3]);
                int? offset = GetOptionalIntParameter(arguments[4]);
                List<string> slicerHierarchies = new List<string>();
                List<string> slicerMembers = new List<string>();

                // Slicers
                for (int i = 5; i < arguments.Count - 2; i += 2)
                {
                    object slicerHierarchy = arguments[i];
                    object slicerMember = arguments[i + 1];

                    // BODGE ALERT - shortcut for V4 sniffer for people using this function as a range table in Pivot mode.
                    // If either of the slicer parameters is missing, the slicer arguments are ignored.
                    // This method used to need limiting to pivotmode - but I can't see any harm in supporting
                    // this shortcut always.
                    if (slicerHierarchy != ExcelMissing.Value && slicerMember != ExcelMissing.Value)
                    {
                        slicerHierarchies.Add(GetStringParameter(slicerHierarchy));
                        slicerMembers.Add(GetStringParameter(slicerMember));
                    }
                }

                var nav = workbook.QueryEngine.GetMemberNavigate(caller, conn, hierarchy, memberOrLevel, relationship, offset, slicerHierarchies.ToArray(), slicerMembers.ToArray());

                workbook.ArgumentSniffer.ConnectionID = conn;
                workbook.ArgumentSniffer.Hierarchies = new string[] { hierarchy };
                workbook.ArgumentSniffer.Members = new[] { nav.UniqueName };
                workbook.ArgumentSniffer.MemberOrLevel = memberOrLevel;
                workbook.ArgumentSniffer.Relationship = relationship;
                workbook.ArgumentSniffer.Offset = offset;
            }

            /// <summary>
            /// Argument 0 is the connection, and the rest are hierarchy and member pairs. Because
            /// slicers is a string array, the string[] overload of GetSlicerTuple is chosen; it
            /// stops at the first empty hierarchy and drops an unpaired last entry. Example: 29
            /// slicer entries give at most 14 pairs. When ConvertToUniqueNames is set, captions are
            /// turned into unique names and hierarchy names are normalised for the connection.
            /// </summary>
            public void SniffXL3Lookup(Workbook workbook, List<object> arguments)
            {
                int conn = GetIntParameter(arguments[0]);

                List<string> slicers = new List<string>();
                for (int i = 1; i < arguments.Count; i++)
                {
                    slicers.Add(GetOptionalStringParameter(arguments[i]));
                }

                GetSlicerTuple(out string[] hiers, out string[] members, slicers.ToArray());

                if (workbook.ArgumentSniffer.ConvertToUniqueNames)
                {
                    var newMembers = workbook.QueryEngine.CaptionsToUniqueNames(GetCaller(), conn, hiers, members);
                    var conn2 = workbook.Connections[conn];
                    var newHiers = hiers.Select(hier => Book.DataEngine.FixHierarchyName(conn2, hier));
                    members = newMembers.ToArray();
                    hiers = newHiers.ToArray();
                }

                workbook.ArgumentSniffer.ConnectionID = conn;
                workbook.ArgumentSniffer.Hierarchies = hiers;
                workbook.ArgumentSniffer.Members = members;
            }

            /// <summary>
            /// Fixed arguments 0 to 6 are connection, rank, top or bottom, maximum count, measure,
            /// rank hierarchy and rank members; pairs from index 7 are slicers. Unlike
            /// SniffXL3Lookup, members are always converted to unique names here, whatever
            /// ConvertToUniqueNames says. The rank arguments use GetIntParameter, so a missing
            /// value throws.
            /// </summary>
            public void SniffXL3RankValueLookup(Workbook workbook, List<object> arguments)
            {
                int conn = GetIntParameter(arguments[0]);
                int rank = GetIntParameter(arguments[1]);
                int topOrBottom = GetIntParameter(arguments[2]);
                int maxCount = GetIntParameter(arguments[3]);
                string measure = GetStringParameter(arguments[4]);
                string rankHierarchy = GetStringParameter(arguments[5]);
                string rankMembers = GetStringParameter(arguments[6]);

                List<string> slicers = new List<string>();
                for (int i = 7; i < arguments.Count; i++)
                {
                    slicers.Add(GetOptionalStringParameter(arguments[i]));
                }

                GetSlicerTuple(out string[] hiers, out string[] members, slicers.ToArray());

                members = workbook.QueryEngine.CaptionsToUniqueNames(GetCaller(), conn, hiers, members).ToArray();

                XL3Connection connection = workbook.Connections[conn];
                hiers = hiers.Select(hier => Book.DataEngine.FixHierarchyName(connection, hier)).ToArray();

                workbook.ArgumentSniffer.ConnectionID = conn;
                workbook.ArgumentSniffer.Position = rank;
                workbook.ArgumentSniffer.TopOrBottom = topOrBottom;
                workbook.ArgumentSniffer.MaxCount = maxCount;
                workbook.ArgumentSniffer.Measure = measure;
                workbook.ArgumentSniffer.RankHierarchy = rankHierarchy;
                workbook.ArgumentSniffer.RankMembers = rankMembers;
                workbook.ArgumentSniffer.Hierarchies = hiers;
                workbook.ArgumentSniffer.Members = members;
            }

            /// <summary>
            /// Stores object type, object name and property as strings. No connection is involved,
            /// and a missing argument throws ArgumentNullException.
            /// </summary>
            public void SniffXL3SetProperty(Workbook workbook, List<object> arguments)
            {
                string objectType = GetStringParameter(arguments[0]);
                string objectName = GetStringParameter(arguments[1]);
                string property = GetStringParameter(arguments[2]);

                workbook.ArgumentSniffer.ObjectType = objectType;
                workbook.ArgumentSniffer.ObjectName = objectName;
                workbook.ArgumentSniffer.Property = property;
            }

            /// <summary>
            /// Stores the member exactly as passed, without resolving it through the query engine.
            /// </summary>
            public void SniffXL3PropertyLookup(Workbook workbook, List<object> arguments)
            {
                int conn = GetIntParameter(arguments[0]);
                string hierarchy = GetStringParameter(arguments[1]);
                string member = GetStringParameter(arguments[2]);
                string property = GetStringParameter(arguments[3]);

                workbook.ArgumentSniffer.ConnectionID = conn;
                workbook.ArgumentSniffer.Hierarchies = new string[] { hierarchy };
                workbook.ArgumentSniffer.Members = new string[] { member };
                workbook.ArgumentSniffer.Property = property;
            }

            /// <summary>
            /// Location and text are optional, and the link type defaults to 1. From index 3,
            /// arguments alternate cell and value and are read until a pair where both are missing.
            /// Example: (loc, text, 2, "A1", 5, missing, missing) stores the single cell A1 with
            /// value 5. Values are unwrapped from references but not converted.
            /// </summary>
            public void SniffXL3Link(Workbook workbook, List<object> arguments)
            {
                workbook.ArgumentSniffer.Location = GetOptionalStringParameter(arguments[0]);
                workbook.ArgumentSniffer.Text = GetOptionalStringParameter(arguments[1]);
                workbook.ArgumentSniffer.LinkType = GetOptionalIntParameter(arguments[2]) ?? 1;

                var cells = new List<string>();
                var values = new List<object>();

                for (int i = 3; i < arguments.Count - 1; i += 2)
                {
                    string cell = GetOptionalStringParameter(arguments[i]);
                    object val = GetValue(arguments[i + 1], false);

                    if (cell == null && val == null)
                    {
                        break;
                    }

                    cells.Add(cell);
                    values.Add(val);
                }

                workbook.ArgumentSniffer.Cells = cells.ToArray();
                workbook.ArgumentSniffer.Values = values.ToArray();
            }

            /// <summary>
            /// Reads only the first argument, a required string, into ObjectName.
            /// </summary>
            public void SniffTM1RPTVIEW(Workbook workbook, List<object> arguments)
            {
                string objectName = GetStringParameter(arguments[0]);
                workbook.ArgumentSniffer.ObjectName = objectName;
            }

            /// <summary>
            /// The hierarchy is required. Member, selection and property are read only when that
            /// many arguments exist. A numeric selection stays a double and anything else becomes a
            /// string, so 3 and "3" arrive as different types.
            /// </summary>
            public void SniffSUBNM(Workbook workbook, List<object> arguments)
            {
                string hier = GetStringParameter(arguments[0]);
                string member = arguments.Count > 1 ? GetOptionalStringParameter(arguments[1]) : null;

                object sel = null;

                if (arguments.Count > 2)
                {
                    sel = arguments[2] is double ? (object)(double)(arguments[2]) : GetOptionalStringParameter(arguments[2]);
                }

                string property = arguments.Count > 3 ? GetOptionalStringParameter(arguments[3]) : null;

                workbook.ArgumentSniffer.Hierarchies = new[] { hier };
                workbook.ArgumentSniffer.ObjectName = member;
                workbook.ArgumentSniffer.SelectionObject = sel;
                workbook.ArgumentSniffer.Property = property;
            }

            /// <summary>
            /// Unwraps one argument. Null and the missing or empty markers give null, or throw when
            /// throwIfMissing is set. An ExcelReference gives its cell value, an interop Range
            /// gives its Value2, and anything else is returned as is.
            /// </summary>
            private static object GetValue(object oParameter, bool throwIfMissing)
            {
                if (oParameter == null || oParameter == ExcelMissing.Value || oParameter == ExcelEmpty.Value || oParameter == System.Type.Missing)
                {
                    if (throwIfMissing)
                    {
                        throw new ArgumentNullException();
                    }

                    return null;
                }

                if (oParameter is ExcelReference excelRef)
                {
                    return excelRef.GetValue();
                }

                if (oParameter is Excel.Range rng)
                {
                    return rng.Value2;
                }

                return oParameter;
            }

            /// <summary>
            /// Uses the same missing test as GetValue but does not unwrap the argument.
            /// </summary>
            public static bool WasArgumentPassed(object oParameter)
            {
                if (oParameter == null || oParameter == ExcelMissing.Value || oParameter == ExcelEmpty.Value || oParameter == System.Type.Missing)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Any failure, whether a missing argument or an unconvertible value, surfaces as
            /// ArgumentNullException. Convert.ToInt32 rounds doubles to the nearest integer with
            /// halves going to even, so 2.5 gives 2 and 2.7 gives 3.
            /// </summary>
            public static int GetIntParameter(object oParameter)
            {
                try
                {
                    var value = GetValue(oParameter, true);
                    return Convert.ToInt32(value);
                }
                catch
                {
                    throw new ArgumentNullException();
                }
            }

            /// <summary>
            /// Converts through double and then casts, which truncates toward zero: 2.7 gives 2,
            /// not the 3 that GetIntParameter returns for the same value. Missing or unconvertible
            /// values give null.
            /// </summary>
            public static int? GetOptionalIntParameter(object oParameter)
            {
                return (int?)GetOptionalDoubleParameter(oParameter);
            }

            public static int GetOptionalIntParameter(object oParameter, int defaultValue)
            {
                return GetOptionalIntParameter(oParameter) ?? defaultValue;
            }

            /// <summary>
            /// Conversion failures are swallowed, so text such as "abc" gives null just like a
            /// missing argument.
            /// </summary>
            public static double? GetOptionalDoubleParameter(object oParameter)
            {
                try
                {
                    var value = GetValue(oParameter, false);
                    if (value != null)
                    {
                        return Convert.ToDouble(value);
                    }
                }
                catch
                {
                }

                return null;
            }

            public static double GetOptionalDoubleParameter(object oParameter, double defaultValue)
            {
                return (GetOptionalDoubleParameter(oParameter) ?? defaultValue);
            }

            /// <summary>
            /// Tries Convert.ToBoolean first. The int, double and string checks run only when that
            /// gives null, and anything still unmatched is false. Example: "yes" fails both the
            /// conversion and bool.TryParse, so it gives false.
            /// </summary>
            public static bool GetBoolParameterLooselyTyped(object oParameter)
            {
                // Normal if string, int or double

                if (GetOptionalBoolParameter(oParameter) is bool b)
                {
                    return b;
                }

                if (oParameter is int i)
                {
                    return i == 1;
                }

                if (oParameter is double d)
                {
                    return d == 1;
                }

                if (oParameter is string && bool.TryParse((string)oParameter, out bool result))
                {
                    return result;
                }

                // Assume false
                return false;
            }

            /// <summary>
            /// Convert.ToBoolean accepts true or false text and any number, where nonzero is true.
            /// Other text and missing arguments throw ArgumentNullException.
            /// </summary>
            public static bool GetBoolParameter(object oParameter)
            {
                try
                {
                    var value = GetValue(oParameter, true);
                    return Convert.ToBoolean(value);
                }
                catch
                {
                    throw new ArgumentNullException();
                }
            }

            /// <summary>
            /// Conversion failures give null, the same as missing arguments.
            /// </summary>
            public static bool? GetOptionalBoolParameter(object oParameter)
            {
                try
                {
                    var value = GetValue(oParameter, false);
                    if (value != null)
                    {
                        return Convert.ToBoolean(value);
                    }
                }
                catch
                {
                }

                return null;
            }

            public static bool GetOptionalBoolParameter(object oParameter, bool defaultValue)
            {
                return (GetOptionalBoolParameter(oParameter) ?? defaultValue);
            }

            /// <summary>
            /// Strings are returned directly without going through GetValue, so an empty string is
            /// accepted. Missing arguments throw ArgumentNullException.
            /// </summary>
            public static string GetStringParameter(object oParameter)
            {
                if (oParameter is string sParam)
                {
                    return sParam;
                }

                try
                {
                    var value = GetValue(oParameter, true);
                    return Convert.ToString(value);
                }
                catch
                {
                    throw new ArgumentNullException();
                }
            }

            /// <summary>
            /// Returns null only for null or a missing or empty marker. Referenced values and other
            /// objects are turned into text with ToString.
            /// </summary>
            public static string GetOptionalStringParameter(object oParameter)
            {
                if (oParameter is string sParam)
                {
                    return sParam;
                }

                if (oParameter == null || oParameter == ExcelMissing.Value || oParameter == ExcelEmpty.Value || oParameter == System.Type.Missing)
                {
                    return null;
                }

                if (oParameter is ExcelReference excelRef)
                {
                    return excelRef.GetValue().ToString();
                }

                if (oParameter is Excel.Range rng)
                {
                    return ((object)rng.Value2).ToString();
                }

                return oParameter.ToString();
            }

            public static string GetOptionalStringParameter(object oParmeter, string defaultValue)
            {
                return GetOptionalStringParameter(oParmeter) ?? defaultValue;
            }

            /// <summary>
            /// Convert a list of slicer parameters into hierarchy and member arrays, stopping at the first empty hierarchy
            /// </summary>
            public static void GetSlicerTuple(out string[] hierarchies, out string[] members, params object[] slicerParameters)
            {
                // An unpaired last hierarchy gets an empty-string member rather than being
                // dropped, unlike in the string[] overload. Example: ("[A]", "x", "[B]") gives
                // hierarchies [A] and [B] with members x and the empty string.
                List<string> lstHiers = new List<string>();
                List<string> lstMembers = new List<string>();

                for (int i = 0; i < slicerParameters.Length; i += 2)
                {
                    var hier = GetOptionalStringParameter(slicerParameters[i]);
                    var member = (i + 1 < slicerParameters.Length) ? GetOptionalStringParameter(slicerParameters[i + 1]) : string.Empty;

                    if (string.IsNullOrEmpty(hier))
                    {
                        break;
                    }

                    lstHiers.Add(hier);
                    lstMembers.Add(member);
                }

                hierarchies = lstHiers.ToArray();
                members = lstMembers.ToArray();
            }

            /// <summary>
            /// Members keep their unwrapped raw values, so numbers stay numbers. An unpaired last
            /// hierarchy gets a null member.
            /// </summary>
            public static void GetSlicerTuple(out string[] hierarchies, out object[] members, params object[] slicerParameters)
            {
                List<string> lstHiers = new List<string>();
                List<object> lstMembers = new List<object>();

                for (int i = 0; i < slicerParameters.Length; i += 2)
                {
                    var hier = GetOptionalStringParameter(slicerParameters[i]);
                    var member = (i + 1 < slicerParameters.Length) ? GetValue(slicerParameters[i + 1], false) : null;

                    if (string.IsNullOrEmpty(hier))
                    {
                        break;
                    }

                    lstHiers.Add(hier);
                    lstMembers.Add(member);
                }

                hierarchies = lstHiers.ToArray();
                members = lstMembers.ToArray();
            }
            /// <summary>
            /// Takes only complete pairs, because the loop bound Length - 1 drops an odd last
            /// entry. Example: ("[A]", "x", "[B]") gives only [A] with x. Entries are used as
            /// given, so a null member is kept.
            /// </summary>
            public static void GetSlicerTuple(out string[] hierarchies, out string[] members, params string[] slicerParameters)
            {
                List<string> lstHiers = new List<string>();
                List<string> lstMembers = new List<string>();

                for (int i = 0; i < slicerParameters.Length - 1; i += 2)
                {
                    string hier = slicerParameters[i];
                    string member = slicerParameters[i + 1];

                    if (string.IsNullOrEmpty(hier))
                    {
                        break;
                    }

                    lstHiers.Add(hier);
                    lstMembers.Add(member);
                }

                hierarchies = lstHiers.ToArray();
                members = lstMembers.ToArray();
            }
        }

        #endregion

        #region xml

        /// <summary>
        /// The query engine is written ahead of the base custom elements. ReadCustomElement
        /// recognises it by its queryengine element name.
        /// </summary>
        protected override void WriteCustomElements(XmlWriter writer)
        {
            ((TalmeVio.Xml.Serialization.SerialisableObject)(this.QueryEngine)).WriteXml(writer);

            base.WriteCustomElements(writer);
        }

        /// <summary>
        /// Only the queryengine element is read here; every other custom element goes to the base
        /// reader.
        /// </summary>
        protected override void ReadCustomElement(XmlReader reader)
        {
            if (reader.Name == "queryengine")
            {
                ((TalmeVio.Xml.Serialization.SerialisableObject)(this.QueryEngine)).ReadXml(reader);
            }
            else
            {
               base.ReadCustomElement(reader);
            }
        }

        protected override void WriteCustomAttributes(XmlWriter writer)
        {
            base.WriteCustomAttributes(writer);
        }

        protected override void ReadCustomAttribute(XmlReader reader)
        {
            base.ReadCustomAttribute(reader);
        }

        #endregion

        #endregion

        #region functions to make Excel act better

        /// <summary>
        /// This is a plain flag that the constructor sets to false. It is separate from the private
        /// _isCalculating field that AddTwoPassCell checks.
        /// </summary>
        public bool IsCalculating
        {
            get;
            set;
        }

        public bool HasTwoPassCells
        {
            get { return _twoPassCells.Count > 0; }
        }

        /// <summary>
        /// Registers a cell to be dirtied after the current pass, grouped by sheet name, and keeps
        /// duplicates. Calls made while DirtyTwoPassCells is running are ignored, so the cells it
        /// dirties cannot register themselves again.
        /// </summary>
        public override void AddTwoPassCell(string sheetName, int row, int column, bool supportsArray = false)
        {
            if (_isCalculating)
            {
                return;
            }

            List<TwoPassCell> points;

            if (!_twoPassCells.TryGetValue(sheetName, out points))
            {
                points = new List<TwoPassCell>();

                _twoPassCells.Add(sheetName, points);
            }

            points.Add(new TwoPassCell(column, row, supportsArray));
        }
        /// <summary>
        /// Immutable cell position. X is the column and Y the row, as AddTwoPassCell passes them,
        /// and Array marks cells whose whole array formula is to be dirtied.
        /// </summary>
        private struct TwoPassCell
        {
            private int _x;
            private int _y;
            private bool _array;

            internal TwoPassCell(int x, int y, bool array)
            {
                _x = x;
                _y = y;
                _array = array;
            }

            public int X
            {
                get { return _x; }
            }

            public int Y
            {
                get { return _y; }
            }

            public bool Array
            {
                get { return _array; }
            }

        }

        /// <summary>
        /// Forgets all registered cells. DirtyTwoPassCells does not clear them itself.
        /// </summary>
        public override void ResetTwoPassCells()
        {
            _twoPassCells.Clear();
        }

        /// <summary>
        /// Switches Excel to manual calculation and marks each registered sheet's cells dirty as
        /// one range per sheet. The previous calculation mode and the flag are restored in finally.
        /// AnyCellsDirtied is true when at least one sheet has registered cells.
        /// </summary>
        public override void DirtyTwoPassCells(out bool AnyCellsDirtied)
        {
            Excel.XlCalculation Calc = ExcelWorkbook.Application.Calculation;

            try
            {
                this.ExcelWorkbook.Application.Calculation = Excel.XlCalculation.xlCalculationManual;
                _isCalculating = true;

                AnyCellsDirtied = false;

                foreach (KeyValuePair<string, List<TwoPassCell>> kvp in _twoPassCells)
                {
                    ConvertPointList(kvp.Key, kvp.Value).Dirty();

                    AnyCellsDirtied = true;
                }
            }
            finally
            {
                _isCalculating = false;
                this.ExcelWorkbook.Application.Calculation = Calc;
            }
        }

        /// <summary>
        /// Builds one Range from a sheet's cells by joining their addresses with commas and
        /// evaluating the text in batches. When the text passes 240 characters it is evaluated and
        /// unioned into the result, and a new batch starts without a leading comma. Example: with
        /// addresses of about 8 characters plus a comma, about 27 addresses fit before each flush.
        /// An empty or null list gives null.
        /// </summary>
        private Range ConvertPointList(string sheet, List<TwoPassCell> points)
        {
            if (points == null || points.Count == 0)
            {
                return null;
            }

            ModelWorksheet ws = Worksheets[sheet];

            System.Text.StringBuilder builder = new System.Text.StringBuilder(256);

            builder.Append(this.GetTwoPassCellDirtyAddress(ws, points[0])); //S.C.6.2.010 XLC-2769 Array Formulas as TwoPassCells

            //Combine ranges into one when possible (max length 255)
            string comma = ",";
            Range rng = null;

            for (int i = 1; i < points.Count; i++)
            {
                if (builder.Length > 240)
                {
                    Range tmp = (Range)ws.EvaluateRange(builder.ToString());

                    if (rng == null)
                        rng = tmp;
                    else
                        rng = (Range)rng.Union(tmp);

                    builder = new System.Text.StringBuilder(256);

                    comma = "";
                }

                builder.Append(comma + this.GetTwoPassCellDirtyAddress(ws, points[i]));
                comma = ",";
            }

            Range tmp2 = (Range)ws.EvaluateRange(builder.ToString());

            if (rng == null)
                rng = tmp2;
            else
                rng = (Range)rng.Union(tmp2);

            return rng;
        }

        /// <summary>
        /// For array cells, the whole array is dirtied: while the cell still holds an array
        /// formula, its CurrentArray address, such as B2:D4, is returned, and otherwise only the
        /// single cell. Addresses carry no dollar signs.
        /// </summary>
        private string GetTwoPassCellDirtyAddress(TalmeVio.Model.Worksheet ws, TwoPassCell p) //S.C.6.2.010 XLC-2769 Array Formulas as TwoPassCells
        {
            if (p.Array)
            {
                var celladdress = SpreadsheetCommon.CellAddress(p.X, p.Y);
                var cellrange = ws.EvaluateRange(celladdress);
                if (cellrange.HasArray)
                {
                    return cellrange.CurrentArray.GetAddress(false, false);
                }
            }

            return SpreadsheetCommon.CellAddress(p.X, p.Y);
        }

        /// <summary>
        /// Created on first access. The ExcelSafeLocale scope wraps both the creation and every
        /// later read.
        /// </summary>
        public override TalmeVio.Model.INameCollection Names
        {
            get
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    if (_names == null)
                    {
                        _names = new NameCollection(this);
                    }

                    return _names;
                }
            }
        }

        /// <summary>
        /// Builds =XL3Spy("type","guid",address) for the object. The spy range's AddressForFormula
        /// is the third argument, which CheckOverlappingSpyRange parses back out of stored
        /// formulas.
        /// </summary>
        string GetXL3SpyFormula(string type, IRangeDrivenObject obj, TalmeVio.Model.Range spyRange)
        {
            return "=XL3Spy(\"" + type + "\",\"" + obj.Guid.ToString() + "\"" + ","
                        + spyRange.AddressForFormula + ")";
        }

        /// <summary>
        /// First clears older spy formulas whose range lies inside the new one, then stores the new
        /// formula with single quotes removed. The same text is passed as both prefix and formula,
        /// so only an identical stored formula counts as present, and a spy of the same object on
        /// another range is added in a new cell.
        /// </summary>
        public void SetXL3SpyFormula(string type, IRangeDrivenObject obj, TalmeVio.Model.Range spyRange)
        {
            string addFormula = GetXL3SpyFormula(type, obj, spyRange);

            CheckOverlappingSpyRange(spyRange);

            // This is to hack around a problem with localised sheets because localisation is a world of pain
            AddFormulaToHiddenSheet(addFormula.Replace("'", ""), addFormula.Replace("'", ""));
        }

        /// <summary>
        /// Removes the first stored formula that matches this type, object and exact range.
        /// </summary>
        public void ClearXL3SpyFormula(string type, IRangeDrivenObject obj, TalmeVio.Model.Range spyRange)
        {
            string addFormula = GetXL3SpyFormula(type, obj, spyRange);

            ClearFormulaFromHiddenSheet(addFormula.Replace("'", ""), true);
        }

        /// <summary>
        /// Matches on type and object only, with no range and no closing bracket, and clears every
        /// matching formula rather than just the first.
        /// </summary>
        public void ClearXL3SpyFormula(string type, IRangeDrivenObject obj)
        {
            string addFormula = "=XL3Spy(\"" + type + "\",\"" + obj.Guid.ToString() + "\"";

            ClearFormulaFromHiddenSheet(addFormula, false);
        }

        /// <summary>
        /// Scans the definitions sheet and blanks each spy formula whose third argument, the
        /// watched range, lies within the new spy's address. Example: an existing spy on B2:B3 is
        /// cleared when a new spy covers A1:C10.
        /// </summary>
        private void CheckOverlappingSpyRange(TalmeVio.Model.Range range)
        {
            string formulaAddress = range.AddressForFormula;

            //Ensure no new formulae fit within spy range
            int totalUsedRows = GetHiddenSheetUsedRows(out TalmeVio.Model.Range hiddenSheetCell);

            for (int i = 0; i <= totalUsedRows; i++)
            {
                string formulaText = hiddenSheetCell.Formula;

                if (formulaText.StartsWith("=XL3Spy") && SpreadsheetCommon.IsAddressWithin(QueryEngine.SpreadsheetCommon.ParseFormulaArgument(formulaText, "XL3Spy", 2), formulaAddress))
                {
                    //We found the old formula that fits within the new spy, clear its contents. It'll get re-evaluated and replaced with the correct formula shortly.
                    hiddenSheetCell.Formula = null;
                }

                hiddenSheetCell = hiddenSheetCell.Offset(1, TalmeVio.Model.Directions.Horizontal);
            }
        }


        /// <summary>
        /// Stores =XL3Refresh("type","guid",ranges) on the definitions sheet. With no driving
        /// ranges the formula is empty: an existing entry for the object is then blanked, and
        /// nothing is added when there is none.
        /// </summary>
        public override void SetRefreshFormula(string type, IRangeDrivenObject obj)
        {
            string prefix = "=XL3Refresh(\"" + type + "\",\"" + obj.Guid.ToString() + "\"";
            var drvRanges = obj.GetDrivingRanges();
            string formula = drvRanges.Count == 0 ? "" : prefix + "," + GetDrivingRangesAsString(drvRanges) + ")";

            AddFormulaToHiddenSheet(prefix, formula);
        }

        /// <summary>
        /// Returns Row plus RowCount of the definitions sheet's used range, which callers use as an
        /// inclusive loop bound. Example: a used range starting at row 1 with 5 rows gives 6, so a
        /// loop from 0 to 6 visits 7 cells.
        /// </summary>
        private int GetHiddenSheetUsedRows(out TalmeVio.Model.Range firstcell)
        {
            /* Returns the number of rows to scan on the hidden sheet (and will add the hidden sheet to the workbook) */

            ModelWorksheet ws = this.CreateHiddenSheet("@@TALMEVIODEFS@@");

            firstcell = ws.Cells[0, 1];

            TalmeVio.Model.Range rng = ws.UsedRange;

            return rng.Row + rng.RowCount;
        }

        /// <summary>
        /// Scans the definition cells once, remembering the first empty cell and stopping at the
        /// first formula that starts with prefix. A match is rewritten only when it still differs
        /// after single quotes are removed from both sides. With no match, a non-empty formula goes
        /// into the first empty cell seen. Example: prefix =XL3Refresh("Grid","g1" matches a stored
        /// =XL3Refresh("Grid","g1",Sheet1!A1), which is replaced if the ranges changed.
        /// </summary>
        private void AddFormulaToHiddenSheet(string prefix, string formula)
        {
            int numberOfRefreshRanges = GetHiddenSheetUsedRows(out TalmeVio.Model.Range refreshNameCell);

            int emptyRow = -1;

            bool found = false;

            TalmeVio.Model.Range offsetCell = refreshNameCell;

            for (int k = 0; k <= numberOfRefreshRanges; k++)
            {
                string hiddenCellText = offsetCell.Formula.Replace("_xll.", ""); //< S.C.18.9.020 XLC-4623, checks formula for _xll. and removes it to exclude from checking
                // Once emptyRow is set, later empty cells fall through to the prefix test, which
                // empty text cannot pass.
                if (emptyRow == -1 && string.IsNullOrEmpty(hiddenCellText))
                {
                    emptyRow = k;
                }
                else
                {
                    if (hiddenCellText.StartsWith(prefix))
                    {
                        if (hiddenCellText.Replace("'", "") != formula.Replace("'", ""))
                        {
                            //Some parts of formula text are case insensitive, so can have been uppercased / lowercased. If defined after it's been uppercased. Need to redefine it.
                            //Also the preceding and trailing of sheetnames are different in localised builds. So we can't compare for >Sheet1< and en-au builds will generate formulae 'Name'.
                            //This is a hack to work around it.
                            offsetCell.Formula = formula;
                        }

                        found = true;
                        break;
                    }
                }

                offsetCell = offsetCell.Offset(1, TalmeVio.Model.Directions.Horizontal);
            }

            if (!found && !string.IsNullOrEmpty(formula))
            {
                refreshNameCell.Offset(emptyRow, TalmeVio.Model.Directions.Horizontal).Formula = formula;
            }
        }

        /// <summary>
        /// Clears the first refresh formula for this object, matched by type and guid.
        /// </summary>
        public override void ClearRefreshFormula(string type, IRangeDrivenObject obj)
        {
            string prefix = "=XL3Refresh(\"" + type + "\",\"" + obj.Guid.ToString() + "\"";

            ClearFormulaFromHiddenSheet(prefix, breakWhenFound: true);
        }

        /// <summary>
        /// Blanks formulas on the definitions sheet that start with prefix once any _xll. text is
        /// removed. It clears only the first match when breakWhenFound is set, otherwise every
        /// match, over the same inclusive row bound as GetHiddenSheetUsedRows.
        /// </summary>
        private void ClearFormulaFromHiddenSheet(string prefix, bool breakWhenFound = true)
        {
            ModelWorksheet ws = this.CreateHiddenSheet("@@TALMEVIODEFS@@");

            TalmeVio.Model.Range refreshNameCell = ws.Cells[0, 1];

            TalmeVio.Model.Range rng = ws.UsedRange;

            int rows = rng.Row + rng.RowCount;

            TalmeVio.Model.Range offsetCell = refreshNameCell;

            for (int i = 0; i <= rows; i++)
            {
                string hiddenCellText = offsetCell.Formula.Replace("_xll.", ""); //< S.C.18.9.020 XLC-4623, checks formula for _xll. and removes it to exclude from checking

                if (hiddenCellText.StartsWith(prefix))
                {
                    offsetCell.Formula = null;

                    if (breakWhenFound)
                    {
                        break;
                    }
                }

                offsetCell = offsetCell.Offset(1, TalmeVio.Model.Directions.Horizontal);
            }
        }

        #region Spreadsheet eventing functions

        /// <summary>
        /// Maps an interop worksheet to its model wrapper through the worksheet collection.
        /// </summary>
        public Worksheet GetWorksheet(Excel.Worksheet worksheet)
        {
            return this.Worksheets.GetWorksheet(worksheet);
        }

        /// <summary>
        /// Lazily yields objects of type T from each worksheet in turn. The ExcelSafeLocale scope
        /// opens on the first MoveNext and closes when enumeration finishes or the enumerator is
        /// disposed, which foreach does even after an early break.
        /// </summary>
        public override IEnumerable<T> GetOleObjects<T>()
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                foreach (Worksheet ws in this.Worksheets)
                {
                    foreach (T grd in ws.GetOleObjects<T>())
                    {
                        yield return grd;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first object on any sheet that satisfies predicate, or null, and stops
        /// enumerating at the match.
        /// </summary>
        public override T GetOleObject<T>(Predicate<T> predicate)
        {
            foreach (T obj in this.GetOleObjects<T>())
            {
                if (predicate(obj))
                    return obj;
            }

            return null;
        }


        #endregion

        /// <summary>
        /// Lazily yields matches sheet by sheet, with the ExcelSafeLocale scope held open for as
        /// long as the enumeration runs.
        /// </summary>
        public IEnumerable<Range> FindAll(object what, Excel.XlFindLookIn findIn, Excel.XlLookAt lookAt, bool matchCase)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                foreach (Worksheet ws in this.Worksheets)
                {
                    foreach (Range rng in ws.FindAll(what, findIn, lookAt, matchCase))
                    {
                        yield return rng;
                    }
                }
            }
        }

        /// <summary>
        /// Probes the first cell of the TalmeVioFormats sheet before updating formats. If the probe
        /// or the update throws, the exception is swallowed and the formats are left as they are.
        /// </summary>
        public void UpdateFormatsWithChecks()
        {
            try
            {
                // Check if User has removed the XLCFormats worksheet. That is what it can take to get DoneFirstCellFormat to true
                TalmeVio.Model.CellFormat.Get(this.Worksheets["TalmeVioFormats"].Cells[0, 0]);

                //Now redo the formats as we have the new ones.
                this.UpdateFormats();
            }
            catch
            {
                //Not openned yet, so do not update formats
            }
        }

        #endregion

        /// <summary>
        /// Evaluates the formula with Excel. When the result is a range, a dependency from
        /// ActiveGrid is recorded on every other grid of that sheet that covers the range's
        /// top-left cell. The point is zero-based, so a range starting at C5 is tested as (2, 4).
        /// Other cells of the range are not checked, and a result that is not a range gives null.
        /// </summary>
        internal Range EvaluateRange(string Formula, TalmeVio.Model.Grid ActiveGrid)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                object obj = ExcelWorkbook.Application.Evaluate(Formula);

                if (obj is Excel.Range rng)
                {
                    Worksheet sheet = this.GetWorksheet(rng.Worksheet);

                    foreach (var grd in sheet.Grids)
                    {
                        if (grd != ActiveGrid && grd.Intersects(new System.Drawing.Point(rng.Column - 1, rng.Row - 1)))
                        {
                            this.AddGridDependsOn(ActiveGrid, grd);
                        }
                    }

                    return new Range(sheet, rng);
                }
            }

            return null;
        }

        #region Excel saving & loading functions

        /// <summary>
        /// Prepares the book for saving. It removes user-deleted in-cell charts and makes sure the
        /// very hidden definitions sheet exists. When updateXml is set, it writes the workbook XML
        /// from column A, a backup copy in column D when the book has both a TalmeVio worksheet and
        /// objects, and the compressed cube definitions in column C. The previously active sheet is
        /// reactivated at the end, because adding a sheet makes the new one active; failures there
        /// are ignored.
        /// </summary>
        public void PrepareWorkbookForSave(bool updateXml)
        {
            //Tidy up user-deleted InCell charts
            InCellCharts.RemoveUserDeletedCharts();

            Excel.Worksheet activeSheet = ExcelWorkbook.ActiveSheet as Excel.Worksheet;

            //Also make sure we have a metadata sheet
            ModelWorksheet xlsWS = Worksheets.FirstOrDefault(ws => ws.Name == "@@TALMEVIODEFS@@");
            Excel.Worksheet hiddenSheet;

            if (xlsWS == null)
            {
                // Before and After are missing, so Excel places the single new sheet at its
                // default position.
                hiddenSheet = (Excel.Worksheet)this.ExcelWorkbook.Worksheets.Add(
                    Type.Missing, Type.Missing, 1, Type.Missing);

                hiddenSheet.Name = "@@TALMEVIODEFS@@";
                hiddenSheet.Visible = XlSheetVisibility.xlSheetVeryHidden;
            }
            else
            {
                //Excel sheet also holds all data
                hiddenSheet = ((Worksheet)xlsWS).ExcelWorksheet;
            }

            //Clear out currently refreshing sheets
            SheetObjectsToRefresh.Clear();
            SheetObjectsToRefresh.Clear();

            if (updateXml)
            {
                string str;
                // The XML is produced once inside a persisting scope and reused for both the main
                // copy and the backup copy.
                using (SerialisableObject.BeginPersisting())
                {
                    str = this.Xml;
                }

                StoreStringAcrossCells(hiddenSheet, str, 0, 0);
                if (HasTalmeVioWorksheet && HasTalmeVioObjects)
                {
                    StoreStringAcrossCells(hiddenSheet, str, 0, 3);
                }

                //Now any cube definition files
                string cubes = this.Databases.CompressCubesToString();
                if (!string.IsNullOrEmpty(cubes))
                {
                    StoreStringAcrossCells(hiddenSheet, cubes, 0, 2);
                }
            }

            try
            {
                if (activeSheet != null)
                {
                    ((Excel._Worksheet)activeSheet).Activate();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Joins cell values down the column from the zero-based start position until a null or
        /// empty cell. Example: A1 "&lt;w", A2 "b/&gt;" and an empty A3 give "&lt;wb/&gt;". The
        /// blank cell that StoreStringAcrossCells writes after the last chunk is what ends this
        /// loop.
        /// </summary>
        private static string ReadStringAcrossCells(Excel.Worksheet oSheet, int startRow, int startColumn)
        {
            Excel.Range firstcell = (Excel.Range)oSheet.Cells[startRow + 1, startColumn + 1];

            StringBuilder sb = new StringBuilder();
            object oValue = firstcell.Value2;
            while (oValue != null && oValue.ToString() != "")
            {
                sb.Append(oValue.ToString());
                firstcell = firstcell.Offset[1, 0];
                oValue = firstcell.Value2;
            }
            return sb.ToString();
        }

        private static void StoreStringAcrossCells(Excel.Worksheet oSheet, string str, int startRow, int startColumn)
        {
            StoreStringAcrossCells_SetArray(oSheet, str, startRow, startColumn);
        }

        /// <summary>
        /// Splits str into chunks of 32750 characters, each prefixed with an apostrophe so Excel
        /// stores it as text, then appends one blank. The whole column is written in a single
        /// Value2 assignment. Example: 70000 characters give chunks of 32750, 32750 and 4500 plus
        /// the blank, filling four cells. The trailing blank ends reading even when an older,
        /// longer string left chunks further down, and an empty str writes only the blank.
        /// </summary>
        private static void StoreStringAcrossCells_SetArray(Excel.Worksheet oSheet, string str, int startRow, int startColumn)
        {
            const int chunkSize = 32750;
            List<string> chunkedStrings = new List<string>();

            //You'd think 32767 but there seems to be a bug setting the maximum length
            for (int i = 0; i < str.Length; i += chunkSize)
            {
                chunkedStrings.Add("'" + str.Substring(i, (chunkSize > str.Length - i) ? str.Length - i : chunkSize));
            }

            //Blank on the end
            chunkedStrings.Add("");

            string[,] allVals = new string[chunkedStrings.Count, 1];

            int nPos = 0;

            chunkedStrings.ForEach(val => allVals[nPos++, 0] = val);

            oSheet.Range[oSheet.Cells[startRow + 1, startColumn + 1], oSheet.Cells[startRow + chunkedStrings.Count, startColumn + 1]].Value2 = allVals;
        }

        #region V5 reading

        /// <summary>
        /// Restores the model after Excel opens a workbook. The stored XML and cube files are read
        /// first; then security is checked, external connections are resolved and pivot databases
        /// are registered. After that, grid and table locations are set from their positions and
        /// the open event fires. Connections are rebuilt from oSampleConn when the book's own data
        /// may not be used, and every connection is then updated and validated. AfterLoad is raised
        /// last, after the hidden-update scope has ended.
        /// </summary>
        internal void AfterWorkbookLoad(Excel.Worksheet oXMLSheet, bool blnCanUseOwnData, XL3Connection oSampleConn, Action<Workbook> DoResolveExternalConnections, IConnectionCallbacks connectionCallbacks, Action<Excel.Workbook> DoCheckWorkbookSecurity, Func<int> OnBackupXmlFound)
        {
            ((Excel.Application)oXMLSheet.Application).ClearMultiSheetSelection();

            using (var hide = ExcelHideUpdate.TryHideUpdate(oXMLSheet.Application))
            {
                using (new UnknownElementReader(this.ReadCustomXml))
                {
                    // Column A holds the main XML written by PrepareWorkbookForSave.
                    Xml = ReadStringAcrossCells(oXMLSheet, 0, 0);

                    // Only a book that has a TalmeVio worksheet but no objects consults the backup
                    // copy in column D.
                    if (HasTalmeVioWorksheet && !HasTalmeVioObjects)
                    {
                        string backupXml = ReadStringAcrossCells(oXMLSheet, 0, 3);
                        if (!backupXml.IsNullOrEmpty())
                        {
                            // An answer of 1 replaces the loaded XML with the backup, 2 blanks the
                            // backup by storing an empty string, and any other answer leaves both
                            // as they are.
                            switch (OnBackupXmlFound())
                            {
                                case 1:
                                    Xml = backupXml;
                                    break;

                                case 2:
                                    StoreStringAcrossCells(oXMLSheet, "", 0, 3);
                                    break;
                            }
                        }
                    }

                    ReadCubeFiles(oXMLSheet);
                }

                DoCheckWorkbookSecurity(ExcelWorkbook);

                DoResolveExternalConnections(this);

                RegisterPivotDatabases();

                // For each PowerPivot connection tied to a pivot database through its XL3_DB_GUID
                // property, variables that no parameter of the database's SQL query uses are
                // removed. Iterating from the end keeps the indexes valid while items are removed.
                foreach (XL3Connection conn in Connections.Where(conn => conn.Type == ConnectionType.PowerPivot))
                {
                    string guid;

                    if (conn.Properties.TryGetValue("XL3_DB_GUID", out guid))
                    {
                        var query = PivotDatabases[Guid.Parse(guid)]?.DataSource as TalmeVio.Data.Relational.SqlQuery;

                        if (query != null)
                        {
                            //Remove variables from connection if they do not feature in the query

                            for (int i = conn.Variables.Count - 1; i >= 0; i--)
                            {
                                TalmeVio.Data.ReportDefinition.Variable variable = conn.Variables[i];
                                if (query.Parameters.FirstOrDefault(p => p.Variable.Name == variable.Name) is null)
                                {
                                    conn.Variables.Remove(variable);
                                }
                            }
                        }
                    }
                }

                //Make sure FreestyleObjects know which cell they are on. Calcs will then work without a workbook.
                foreach (Worksheet ws in this.Worksheets)
                {
                    foreach (TalmeVio.Model.Grid grd in ws.Grids)
                    {
                        // Position.Y supplies the row and Position.X the column.
                        grd.Location = ws.Cells[grd.Position.Y, grd.Position.X];
                    }

                    foreach (TalmeVio.Model.Table tbl in ws.Tables)
                    {
                        tbl.Location = ws.Cells[tbl.Position.Y, tbl.Position.X];
                    }
                }

                FireIWorkbookOnOpen();

                if (!blnCanUseOwnData)
                {
                    //When opening on another machine, the Excel docs will point to
                    //the first time they were saved (as they save down the original
                    //connection info via Excel Add-in when they save

                    //The simplest solution to fix this is to clear the list and re-create
                    //the connections loaded from the internal XML
                    int[] connIDs = this.Connections.Select(conn => conn.Id).ToArray();

                    this.Connections.Clear();

                    foreach (int id in connIDs)
                    {
                        XL3Connection conn = new XL3Connection();

                        conn.CopyFrom(oSampleConn);

                        conn.Id = id;

                        this.Connections.Add(conn);
                    }

                    // Session calculations are rerun against the rebuilt connections.
                    DataEngine.RunCalculations(this.Connections, this.SessionCalculations);
                }

                UpdateAndValidateConnections(connectionCallbacks);
            }

            this.OnAfterLoad();
        }

        /// <summary>
        /// Resets and refreshes connection state, then passes each underlying multidimensional
        /// connection and each relational connection to the callbacks for update, stopping early if
        /// the book becomes disabled. Unless the book is disabled, it validates all connections,
        /// reruns session calculations and aliases, and updates the workbook. It then applies the
        /// report differences found by comparing report details from before and after
        /// UpdateConnections. A Fail result from validation returns before any of that.
        /// </summary>
        internal void UpdateAndValidateConnections(IConnectionCallbacks connectionCallbacks)
        {
            this.ResetConnections();
            this.UpdateConnections(false, false);

            //first check the user is allowed to update the connection and get e.g. XML back 
            bool allConnsUpdated = true;
            List<XL3Connection> connectionsLoggedOn = new List<XL3Connection>();

            bool bookDisabled = false;
            bool askToDisable = true;

            // Groups connections of both kinds by type, server and database and keeps the id of
            // the first connection in each group. A connection whose id is in this set is passed
            // to the callbacks with wasUnused true. Example: connections 1 and 4 on the same
            // server and database give the set {1}.
            HashSet<int> unusedConnections = this.Connections.Cast<IConnection>().Concat(this.RelationalConnections).GroupBy(c => c.Type.ToString() + ':' + c.Server + ':' + c.Database).Select(grp => grp.First().Id).ToHashSet();

            // Lets a TalmeVio connection skip the update callback when a connection already
            // updated in this run has the same type, database and security token.
            bool ConnectionIsLoggedOn(IEnumerable<XL3Connection> knownGoodConnections, XL3Connection candidateConnection)
            {
                return candidateConnection.Type == ConnectionType.TalmeVio && knownGoodConnections.Any(goodConn =>
                       goodConn.Type == candidateConnection.Type &&
                       goodConn.Properties.TryGetValue("XL3_SECURITYTOKEN", out string newToken) &&
                       candidateConnection.Properties.TryGetValue("XL3_SECURITYTOKEN", out string oldToken) &&
                       oldToken == newToken && goodConn.Database.Value == candidateConnection.Database.Value);
            }

            // A DatabaseStatusException blacklists the Excel workbook for a failed database status
            // check and disables the book. The remaining underlying connections of the same
            // connection are still tried before the outer loop stops.
            void HandleDatabaseDown(IConnection conn)
            {
                // this connection could not be updated as the DB was unavailable - blacklist as it may be a temporary issue
                ExcelWorkbook.Blacklist(WorkbookSet.OpenOptions.DatabaseStatusCheckFailed, true);
                bookDisabled = true;
            }

            // Asks the callbacks at most once per call. After the first question, every later
            // cancelled connection returns false without asking.
            bool DisableBookAfterConnectionCancel()
            {
                if (!askToDisable)
                {
                    return false;
                }

                askToDisable = false;

                if (connectionCallbacks.DisableBookAfterConnectionCancel(this))
                {
                    return true;
                }

                return false;
            }

            if (!bookDisabled)
            {
                foreach (var conn in Connections)
                {
                    foreach (var underlyingConn in conn.GetUnderlyingConnections())
                    {
                        try
                        {
                            bool connectionUpdated;

                            // Security shortcut (was lost when XLCAS connections were unified with XLC connections)
                            if (ConnectionIsLoggedOn(connectionsLoggedOn, underlyingConn))
                            {
                                connectionUpdated = true;
                            }
                            else
                            {
                                bool wasUnused = unusedConnections.Contains(underlyingConn.Id);
                                connectionUpdated = connectionCallbacks.UpdateConnection(this, underlyingConn, wasUnused);
                            }

                            if (connectionUpdated)
                            {
                                connectionsLoggedOn.Add(underlyingConn);
                            }
                            else if (!underlyingConn.Disabled && DisableBookAfterConnectionCancel())
                            {
                                bookDisabled = true;
                                break;
                            }

                            allConnsUpdated &= connectionUpdated;
                        }
                        catch (TalmeVio.Data.Access.DatabaseStatusException)
                        {
                            HandleDatabaseDown(underlyingConn);
                        }
                        catch
                        {
                        }
                    }

                    // Any other exception from an underlying connection is swallowed above. This
                    // check ends the outer loop once the book is disabled.
                    if (bookDisabled)
                        break;
                }
            }

            if (!bookDisabled)
            {
                // Unlike the loop above, only DatabaseStatusException is caught here, so any other
                // exception from UpdateSQLConnection propagates to the caller.
                foreach (var conn in RelationalConnections)
                {
                    try
                    {
                        bool wasUnused = unusedConnections.Contains(conn.Id);

                        var connectionUpdated = connectionCallbacks.UpdateSQLConnection(this, conn, wasUnused);

                        allConnsUpdated &= connectionUpdated;

                        if (!connectionUpdated)
                        {
                            if (DisableBookAfterConnectionCancel())
                            {
                                bookDisabled = true;
                            }
                        }
                    }
                    catch (TalmeVio.Data.Access.DatabaseStatusException)
                    {
                        HandleDatabaseDown(conn);
                    }

                    if (bookDisabled)  
                        break;  
                }
            }

            if (!bookDisabled)
            {
                // Both OK and UpdatedByUser continue to the recalculation below; only Fail stops
                // here.
                WorkbookSet.ValidateConnectionsResult updated = connectionCallbacks.ValidateConnections(this, true, true);

                switch (updated)
                {
                    case WorkbookSet.ValidateConnectionsResult.OK:
                        // OK!
                        break;

                    case WorkbookSet.ValidateConnectionsResult.Fail:
                        return;

                    case WorkbookSet.ValidateConnectionsResult.UpdatedByUser:
                        //Dont update connections - the user updated them
                        break;
                }

                DataEngine.RunCalculations(Connections, SessionCalculations);
                DataEngine.RebuildAliases(Connections, TalmeVio.Data.Alias.RebuildOptions.DontValidateObjects);

                var controller = new UpdateConnectionsController();

                //save off the original details (yes... there are well known ways of doing a safer clone ... but its all held in the XML
                //get this right in the version with the new versioned XML
                var origList = controller.GetReportDetails(this, null);

                //Now update the workbook to fix any issues needing an update
                this.UpdateConnections();

                //then diff them
                var postUpdateReports = controller.GetReportDetails(this, null);

                // GetModifiedDetails compares the snapshots taken before and after
                // UpdateConnections, and only those differences are applied to the workbook.
                var updates = controller.GetModifiedDetails(origList, postUpdateReports);

                //and update the book
                controller.UpdateWorkbook(updates, this);
            }
        }

        /// <summary>
        /// Reads the compressed cube definitions from column C and decompresses them under the temp
        /// path, with a callback that returns a new GUID string for each GUID it is given. The
        /// returned map from cube GUID to server text repoints each database's cube connection, and
        /// each connection whose XL3_DB_GUID property names a cube in the map. A null map leaves
        /// everything unchanged.
        /// </summary>
        private void ReadCubeFiles(Excel.Worksheet oXMLSheet)
        {
            //We need to test for the existence of any cube files and update server names as required
            //Need to grap these references before we retest in the called methods
            string cube = ReadStringAcrossCells(oXMLSheet, 0, 2);

            Dictionary<Guid, string> dic = TalmeVio.Model.CubeDefinition.DatabaseCollection.DecompressCubes(Path.GetTempPath(), cube, (Guid g) => Guid.NewGuid().ToString());

            if (dic != null)
            {
                foreach (Database db in this.Databases)
                {
                    if (dic.TryGetValue(db.Cube.Guid, out var value))
                    {
                        db.Cube.Connection.Server = new StringVariable(value);
                    }
                }

                //FloatingObjects get updated through their connection variable and Databases - hope that doesnt need to change
                foreach (var conn in Connections)
                {
                    if (conn.Properties.TryGetValue("XL3_DB_GUID", out var guid) && dic.TryGetValue(new Guid(guid), out var server))
                    {
                        conn.Server = new StringVariable(server);
                    }
                }
            }
        }

        /// <summary>
        /// Validates the query engine metadata and runs the base update. It then sends each
        /// PivotTable connection through the update callback and refreshes every query generator,
        /// grid, table and freestyle report marked RefreshOnLoad, sheet by sheet and in that order.
        /// </summary>
        public override void UpdateConnections()
        {
            this.QueryEngine.ValidateMetadata();

            base.UpdateConnections();

            foreach (var conn in this.Connections)
            {
                if (conn.Type == ConnectionType.PivotTable)
                {
                    WorkbookSet.ConnectionCallbacks.UpdateConnection(this, conn, false);
                }
            }

            foreach (Worksheet ws in this.Worksheets)
            {
                foreach (var oQGen in ws.QueryGenerators)
                {
                    if (oQGen.RefreshOnLoad)
                    {
                        this.RefreshQueryGenerator(oQGen);
                    }
                }

                foreach (var oGrid in ws.Grids)
                {
                    if (oGrid.RefreshOnLoad)
                    {
                        this.RefreshGrid(oGrid);
                    }
                }

                foreach (TalmeVio.Model.Table tbl in ws.Tables)
                {
                    if (tbl.RefreshOnLoad)
                    {
                        this.RefreshTable(tbl);
                    }
                }

                foreach (FreestyleReport rep in ws.FreestyleReports)
                {
                    if (rep.RefreshOnLoad)
                    {
                        this.RefreshFreestyleReport(rep);
                    }
                }

            }
        }

        /// <summary>
        /// Swaps in the workbook connection with the same id before rebuilding the report.
        /// </summary>
        private void UpdateReportConnection(TalmeVio.Data.ReportDefinition.Report report, XL3Connection sampleConnection, bool canUseOwnData)
        {
            report.Connection = this.GetUpdatedConnection(report.Connection);

            try
            {
                this.DataEngine.RebuildReport(report);
            }
            catch
            {
                //Only way of dealing effectively with missing cube - ignore errors - effectively report will not be usable.
            }
        }

        private void UpdateReportConnection(TalmeVio.Data.TabularDefinition.TabularReport report, XL3Connection sampleConnection, bool canUseOwnData)
        {
            report.Connection = this.GetUpdatedConnection(report.Connection);
        }

        /// <summary>
        /// Looks the connection up by id. When no workbook connection has that id, the caller keeps
        /// its own connection object.
        /// </summary>
        private XL3Connection GetUpdatedConnection(XL3Connection connection)
        {
            return this.Connections.FirstOrDefault(conn => conn.Id == connection.Id) ?? connection;
        }

        #endregion

        #endregion

        /// <summary>
        /// Both DPI values are fixed at 96 for this host.
        /// </summary>
        public override int ClientDpi
        {
            get { return 96; }
        }

        public override int MicrochartRenderDpi
        {
            get { return 96; }
        }

        /// <summary>
        /// Recalculates only when Excel is in automatic mode and reports whether it did. In any
        /// other calculation mode nothing happens and false is returned.
        /// </summary>
        public bool CalculateIfInAutomaticMode()
        {
            if (this.ExcelWorkbook.Application.Calculation == Excel.XlCalculation.xlCalculationAutomatic)
            {
                Calculate();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Application.Calculate recalculates all open workbooks, not only this one.
        /// </summary>
        public override void Calculate()
        {
            this.ExcelWorkbook.Application.Calculate();
        }

        /// <summary>
        /// Exposes the same method of Workbook (which this class inherits from
        /// indirectly), but returns a TalmeVio.Excel.Model.QueryTable reference
        /// to retain the automation capabilities
        /// </summary>
        public bool TryGetQueryTable(string sheetName, string queryTableName, out QueryTable queryTable)
        {
            // True only when the base lookup succeeds and the table is the Excel QueryTable type;
            // otherwise queryTable is null.
            TalmeVio.Model.QueryTable xlbase = null;
            bool result = base.TryGetQueryTable(sheetName, queryTableName, out xlbase);

            queryTable = xlbase as QueryTable;
            return result && queryTable != null;
        }

        #region Overrides of Object

        /// <summary>
        /// Two wrappers are equal when their Excel workbooks have the same name, compared ordinally
        /// and with case.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            Workbook webBook = (Workbook)obj;
            return this.ExcelWorkbook.Name == webBook.ExcelWorkbook.Name;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion

        #region Overrides of Workbook

        /// <summary>
        /// Reads the infowindow and markercreator elements into Map shims and returns the shim;
        /// every other element goes to the base reader.
        /// </summary>
        public override object ReadCustomXml(ISerialisableObject sender, XmlReader reader)
        {
            switch (reader.LocalName)
            {
                case "infowindow": //backwards compatibility
                    Map.InfoWindowShim shim = new Map.InfoWindowShim();
                    shim.ReadXml(reader);
                    return shim;

                case "markercreator": //Web only
                    Map.MarkerCreatorShim creatorShim = new Map.MarkerCreatorShim();
                    creatorShim.ReadXml(reader);
                    return creatorShim;
            }

            return base.ReadCustomXml(sender, reader);
        }

        /// <summary>
        /// The column comes before the row in this signature, while Cells takes the row first.
        /// </summary>
        public Range GetRange(string worksheet, int nColumn, int nRow)
        {
            return (Range)this.Worksheets[worksheet].Cells[nRow, nColumn];
        }

        #region Security - WD-Aid

        public bool FormulaConnectionRequiresAuthentication { get; set; }

        public Dictionary<XL3Connection, WritebackEventArgs> PendingFormulaWritebacks { get; private set; }

        public List<System.Tuple<WritebackEventArgs, Exception, DateTime>> WritebackExceptions { get; private set; }

        /// <summary>
        /// Actions which will be executed after the next QueryEngine.Calculate() event.
        /// </summary>
        public List<FormulaAction> PendingFormulaActions { get; private set; }

        /// <summary>
        /// Collects writebacks per connection until they are sent. The first arguments for a
        /// connection are stored as given, and later ones have their Values appended to that first
        /// object, which is therefore changed in place. Example: two writebacks of 3 and 2 values
        /// for one connection leave one entry with 5 values.
        /// </summary>
        public void AddFormulaWriteback(XL3Connection Conn, WritebackEventArgs writebackEventArgs)
        {
            if (this.PendingFormulaWritebacks == null)
            {
                this.PendingFormulaWritebacks = new Dictionary<XL3Connection, WritebackEventArgs>();
            }

            if (!this.PendingFormulaWritebacks.TryGetValue(Conn, out WritebackEventArgs wrbackArgs))
            {
                wrbackArgs = writebackEventArgs;
                this.PendingFormulaWritebacks.Add(Conn, wrbackArgs);
                return;
            }

            wrbackArgs.Values.AddRange(writebackEventArgs.Values);
        }

        /// <summary>
        /// The list is created on first use and set back to null by ExecuteFormulaActions.
        /// </summary>
        public void AddFormulaAction(FormulaAction fact)
        {
            if (this.PendingFormulaActions == null)
            {
                this.PendingFormulaActions = new List<FormulaAction>();
            }

            this.PendingFormulaActions.Add(fact);
        }

        /// <summary>
        /// Runs each pending action, then writes a reset value into each action's reset cell with
        /// screen updates hidden. A successful action keeps its own ResetValue. A failing one is
        /// replaced by a copy whose ResetValue is the exception message, so an action that throws
        /// "Invalid" leaves Invalid in its reset cell. The pending list is set to null in finally,
        /// before any reset value is written.
        /// </summary>
        public void ExecuteFormulaActions()
        {
            if (this.PendingFormulaActions == null || this.PendingFormulaActions.Count == 0)
            {
                return;
            }

            List<FormulaAction> checkedFormulaActions = new List<FormulaAction>();

            try
            {
                foreach (FormulaAction fact in this.PendingFormulaActions)
                {
                    try
                    {
                        fact.Action.Invoke();
                        checkedFormulaActions.Add(fact);
                    }
                    catch (Exception ex)
                    {
                        checkedFormulaActions.Add(new FormulaAction()
                        {
                            ResetWorksheet = fact.ResetWorksheet,
                            ResetLocation = fact.ResetLocation,
                            ResetValue = ex.Message
                        });
                    }
                }
            }
            finally
            {
                //Defend against something bad in one formula action

                this.PendingFormulaActions = null;
            }

            //Now revert all of our checkedFormulaActions

            using (new ExcelHideUpdate(this.ExcelWorkbook.Application))
            {
                foreach (FormulaAction fact in checkedFormulaActions)
                {
                    if (fact.ResetWorksheet != null)
                    {
                        fact.ResetWorksheet.Cells[fact.ResetLocation].Value = fact.ResetValue;
                    }
                }
            }
        }

        #endregion

        #endregion

        public InCellChartFormulaCollection InCellChartFormulae { get; private set; }

        /// <summary>
        /// Opens a new Excel workbook in the same application and wraps it with this data engine
        /// and culture; the extension context is null.
        /// </summary>
        public override TalmeVio.Model.Workbook CreateNewWorkbook()
        {
            return new Workbook(this.ExcelWorkbook.Application.Workbooks.Add(Type.Missing), this.DataEngine, this.CurrentCulture, TalmeVio.Resources.TextResources.LangID, null);
        }

        /// <summary>
        /// Returns true for Xls and Xlsx and throws ArgumentException for every other format, so it
        /// never returns false.
        /// </summary>
        public override bool SupportsExcelFileFormat(TalmeVio.Model.ExcelFileFormats format)
        {
            switch (format)
            {
                case TalmeVio.Model.ExcelFileFormats.Xls:
                case TalmeVio.Model.ExcelFileFormats.Xlsx:
                    return true;

                default:
                    throw new ArgumentException("Inavlid ExcelFileFormats");
            }
        }

        /// <summary>
        /// Xlsx maps to the Open XML workbook format; every other value, including Xls, saves in
        /// the normal binary format.
        /// </summary>
        public override void SaveAs(string path, TalmeVio.Model.ExcelFileFormats format)
        {
            XlFileFormat xlFormat = (format == TalmeVio.Model.ExcelFileFormats.Xlsx ? XlFileFormat.xlOpenXMLWorkbook : XlFileFormat.xlWorkbookNormal);

            ExcelWorkbook.SaveAs(path, xlFormat, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }

        public override void SaveAs(string path)
        {
            // A missing file format keeps the workbook's own.
            ExcelWorkbook.SaveAs(path, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }

        protected override TalmeVio.Model.DetachedRange GetDetachedRange(Func<TalmeVio.Model.Range> attach)
        {
            return new TalmeVio.Model.DetachedRange(attach);
        }

        /// <summary>
        /// Closes the Excel workbook without saving changes.
        /// </summary>
        public override void Close()
        {
            ExcelWorkbook.Close(false, Type.Missing, Type.Missing);
        }

        public override string FullName
        {
            get { return ExcelWorkbook.FullName; }
        }

        /// <summary>
        /// Asks each worksheet to remove its extra grid labels.
        /// </summary>
        public void RemoveExtraGridLabels()
        {
            foreach (var sheet in Worksheets)
            {
                ((Worksheet)sheet).RemoveExtraGridLabels();
            }
        }

        #region IWorkbook Support

        internal void FireIWorkbookOnOpen()
        {
            this.OnIWorkbookOpen();
        }

        internal void FireIWorkbookOnClose()
        {
            this.OnIWorkbookClose();
        }


        public void FireIWorkbookOnConnectionChanged(TalmeVio.Extensions.IConnection connection)
        {
            this.OnIWorkbookConnectionChanged(connection);
        }

        #endregion

        #region Refresh support

        /// <summary>
        /// Holds the grid being refreshed. TryAddGridToRefresh refuses to queue that same grid
        /// again while it is set.
        /// </summary>
        public TalmeVio.Model.Grid CurrentRefreshingGrid
        {
            get;
            set;
        }

        /// <summary>
        /// Returns false for the grid currently refreshing, so a refresh cannot queue its own grid.
        /// </summary>
        protected override bool TryAddGridToRefresh(TalmeVio.Model.Grid oGrid, bool clearPagingCache)
        {
            if (oGrid == this.CurrentRefreshingGrid)
            {
                return false;
            }

            return base.TryAddGridToRefresh(oGrid, clearPagingCache);
        }

        public TalmeVio.Model.Table CurrentRefreshingTable
        {
            get;
            set;
        }

        /// <summary>
        /// Same guard as for grids, applied to the table currently refreshing.
        /// </summary>
        protected override bool TryAddTableToRefresh(TalmeVio.Model.Table oTbl, bool clearPagingCache)
        {
            if (oTbl == this.CurrentRefreshingTable)
            {
                return false;
            }

            return base.TryAddTableToRefresh(oTbl, clearPagingCache);
        }

        public FreestyleReport CurrentRefreshingFreestyleReport
        {
            get;
            set;
        }

        /// <summary>
        /// Same guard as for grids, applied to the freestyle report currently refreshing.
        /// </summary>
        protected override bool TryAddFreestyleReportToRefresh(FreestyleReport rep)
        {
            if (rep == this.CurrentRefreshingFreestyleReport)
            {
                return false;
            }

            return base.TryAddFreestyleReportToRefresh(rep);
        }

        #endregion

        /// <summary>
        /// Disposes the base and, on explicit disposal, the worksheets. The COM workbook is
        /// released with FinalReleaseComObject on both paths and the property set to null, so a
        /// second call skips it. After this, members that use ExcelWorkbook, such as Name, throw.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                this.Worksheets.Dispose();
            }

            if (ExcelWorkbook != null)
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(ExcelWorkbook);
                ExcelWorkbook = null;
            }
        }

        /// <summary>
        /// We were notified that the comments text had changed and so the values
        /// we hold now should be flagged as invalid.
        /// </summary>
        public void HandleCommentsChange(Guid guid)
        {
            // Flags only the first worksheet whose comment parameters carry guid; sheets without
            // comment parameters are passed over.
            var csh = Worksheets.FirstOrDefault(sh => sh.CommentParameters != null && sh.CommentParameters.Guid == guid);

            if (csh != null)
            {
                ((Worksheet)csh).CommentsNeedRefresh = true;
            }
        }

        /// <summary>
        /// Returns whether or not the workbook is using a specific color profile.
        /// </summary>
        public bool HasColorProfiles
        {
            // An empty list counts as having no profile, so GetStandardColours falls back to the
            // Excel palette.
            get { return ColourProfiles != null && ColourProfiles.Count > 0; }
        }

        /// <summary>
        /// Color profiles as used to control MicroChart colors (only).
        /// </summary>
        public List<Color> ColourProfiles { get; set; }

        /// <summary>
        /// Returns a list of colors, defining the standard colors to be used when formatting (for example) classifications and graphs.
        /// </summary>
        /// <returns>A list of colors.</returns>
        public override List<Color> GetStandardColours()
        {
            // Without colour profiles, the workbook's Excel palette is read. Each entry arrives as
            // a double OLE colour and is converted with ColorTranslator.FromOle. Example: 255
            // becomes pure red, since OLE colours keep red in the low byte.
            List<Color> standardColours = new List<Color>();

            if (this.HasColorProfiles)
            {
                standardColours.AddRange(this.ColourProfiles);
            }
            else
            {
                foreach (double colorOLE in (Array)ExcelWorkbook.Colors[Type.Missing])
                {
                    standardColours.Add(ColorTranslator.FromOle((int)colorOLE));
                }
            }

            return standardColours;
        }

        public event EventHandler<CubeCommentsRequiredEventArgs> CubeCommentsRequired;

        protected void OnCubeCommentsRequired(CubeCommentsRequiredEventArgs e)
        {
            var handler = this.CubeCommentsRequired;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises CubeCommentsRequired and returns whatever a handler put in Comments; with no
        /// handler attached, the result is null.
        /// </summary>
        protected override CubeCommentCollection GetCubeCommentsByKey(System.Collections.Generic.List<string> keys, bool merge, bool exactMatch)
        {
            CubeCommentsRequiredEventArgs args = new CubeCommentsRequiredEventArgs(keys, merge, exactMatch, this);
            this.OnCubeCommentsRequired(args);
            return args.Comments;
        }

        /// <summary>
        /// Same request in its single-key form, with members and the descendants flag.
        /// </summary>
        protected override CubeCommentCollection GetCubeComments(string key, CubeCommentMemberCollection members, bool inclDesc, bool merge)
        {
            CubeCommentsRequiredEventArgs args = new CubeCommentsRequiredEventArgs(key, members, inclDesc, merge, this);
            this.OnCubeCommentsRequired(args);
            return args.Comments;
        }

        /// <summary>
        /// Carries a comment request in one of two forms: a list of keys, or a single key with
        /// members and a descendants flag. HasCommentKeys tells the forms apart, and handlers
        /// answer by setting Comments.
        /// </summary>
        public class CubeCommentsRequiredEventArgs : EventArgs
        {
            /// <summary>
            /// The key to used to show cube comments.
            /// </summary>
            public string CommentKey { get; private set; }

            /// <summary>
            /// The dimension members.
            /// </summary>
            public CubeCommentMemberCollection Members { get; private set; }

            /// <summary>
            /// Whether or not to include descendents (and if so, at what depth).
            /// </summary>
            public bool IncludeDescendents { get; private set; }

            /// <summary>
            /// Whether to merge the result with any comments already contained in the comments collection.
            /// </summary>
            public bool Merge { get; private set; }

            /// <summary>
            /// The Workbook that owns this event.
            /// </summary>
            public Workbook Workbook { get; private set; }

            /// <summary>
            /// The keys to used to show cube comments.
            /// </summary>
            public List<String> CommentKeys { get; private set; }

            /// <summary>
            /// Whether or not the Comment Keys are in use.
            /// </summary>
            public bool HasCommentKeys { get { return CommentKeys != null; } }

            /// <summary>
            /// The comments to add to the workbook.
            /// </summary>
            public CubeCommentCollection Comments { get; set; }

            /// <summary>
            /// Whether to only return exact matches to the keys or combine server/db with the formula key.
            /// </summary>
            public bool ExactMatch { get; private set; }

            /// <summary>
            /// Creates a new instance of the event argument with Comment Keys.
            /// </summary>
            /// <param name="commentKeys">The comment keys.</param>
            /// <param name="merge">The merge flag.</param>
            /// <param name="exactMatch">The exact match flag.</param>
            /// <param name="book">The workbook.</param>
            public CubeCommentsRequiredEventArgs(List<String> commentKeys, bool merge, bool exactMatch, Workbook book)
            {
                // Key-list form: CommentKey and Members stay null and descendants are off.
                this.IncludeDescendents = false;
                this.Merge = merge;
                this.Workbook = book;
                this.ExactMatch = exactMatch;
                this.CommentKeys = commentKeys;
            }

            /// <summary>
            /// Creates a new instance of the event argument without Comment Keys.
            /// </summary>
            /// <param name="key">The comment key.</param>
            /// <param name="members">The comments list of dimension members.</param>
            /// <param name="inclDesc">The include descendents flag.</param>
            /// <param name="merge">The merge flag.</param>
            /// <param name="book">The workbook.</param>
            public CubeCommentsRequiredEventArgs(string key, CubeCommentMemberCollection members, bool inclDesc, bool merge, Workbook book)
            {
                // Single-key form: CommentKeys stays null, so HasCommentKeys is false, and
                // ExactMatch stays false.
                this.CommentKey = key;
                this.Members = members;
                this.IncludeDescendents = inclDesc;
                this.Merge = merge;
                this.Workbook = book;
            }
        }

        #region Chart stuff

        public Excel.Chart FindExcelChart(TalmeVio.Model.Grid grid, TalmeVio.Model.GridChart chart)
        {
            return FindExcelChart(grid, GetSheetForGrid, chart.ChartName);
        }

        public Excel.Chart FindExcelChart(TalmeVio.Model.Table tbl, TalmeVio.Model.TableChart chart)
        {
            return FindExcelChart(tbl, this.GetSheetForTable, chart.ChartName);
        }

        /// <summary>
        /// Looks on the sheet that owns obj first, then on every worksheet in order, returning the
        /// first chart with that name or null.
        /// </summary>
        public Excel.Chart FindExcelChart<T>(T obj, Func<T, ModelWorksheet> getSheet, string chartname)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                var chart = ((Worksheet)getSheet(obj)).FindExcelChart(chartname);

                if (chart != null)
                {
                    return chart;
                }

                foreach (ModelWorksheet ws in Worksheets)
                {
                    chart = ((Worksheet)ws).FindExcelChart(chartname);

                    if (chart != null)
                    {
                        return chart;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Called when Hooking to an HTML Page to relay chart calculation events
        /// </summary>
        public void HookChartEvents()
        {
            // Hooks the chart events of every worksheet in turn.
            foreach (ModelWorksheet ws in Worksheets)
            {
                ((Worksheet)ws).HookChartEvents();
            }
        }

        public event EventHandler<EventArgs<Tuple<Worksheet, Excel.ChartObject>>> ChartCalculate;
        public event EventHandler<EventArgs<Tuple<Worksheet, Excel.ChartObject>>> ChartResize;
        public event EventHandler<EventArgs<Tuple<Worksheet, Excel.ChartObject, int, int>>> ChartSeriesChange;

        /// <summary>
        /// Raises the event only when a handler is attached, passing the sheet and chart together
        /// as a tuple.
        /// </summary>
        internal void OnChartCalculate(Worksheet sheet, Excel.ChartObject chart)
        {
            if (this.ChartCalculate != null)
            {
                this.ChartCalculate(this, new EventArgs<Tuple<Worksheet, Excel.ChartObject>>(Tuple.Create(sheet, chart)));
            }
        }

        internal void OnChartResize(Worksheet sheet, Excel.ChartObject chart)
        {
            if (this.ChartResize != null)
            {
                this.ChartResize(this, new EventArgs<Tuple<Worksheet, Excel.ChartObject>>(Tuple.Create(sheet, chart)));
            }
        }

        /// <summary>
        /// The series and point values are passed unchanged as the third and fourth tuple items.
        /// </summary>
        internal void OnChartSeriesChange(Worksheet sheet, Excel.ChartObject chart, int ser, int pt)
        {
            if (this.ChartSeriesChange != null)
            {
                this.ChartSeriesChange(this, new EventArgs<Tuple<Worksheet, Excel.ChartObject, int, int>>(Tuple.Create(sheet, chart, ser, pt)));
            }
        }
        #endregion

        /// <summary>
        /// The template is looked for next to the executing assembly, under a fixed file name.
        /// </summary>
        public string GetConnectionTemplateFileName()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\ConnectionTemplate.xlsx";
        }

        /// <summary>
        /// Copies the first sheet of the connection template after the last sheet of this workbook
        /// and returns the copy, or null when the template does not open. The template is opened
        /// read-only, without updating links or adding it to the recent list, and closed without
        /// saving. Cell parameters on the template sheet are recreated on the copy, and the
        /// previously active sheet is then reactivated.
        /// </summary>
        public Worksheet UpdateConnectionTemplateSheet(WorkbookSet wbs)
        {
            using (new ExcelHideUpdate(this.ExcelWorkbook.Application))
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    TalmeVio.Model.Worksheet currentActiveSheet = wbs.ActiveSheet;
                    Worksheet webWorksheet = null;

                    _logger.Debug("About to use connection template file");
                    string connectionFileName = this.GetConnectionTemplateFileName();
                    _logger.Debug("About to load connection template workbook {connectionFileName}", connectionFileName);
                    Excel.Workbook connectionSource = this.ExcelWorkbook.Application.Workbooks.Open(connectionFileName, false, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, false, Type.Missing, Type.Missing);
                    _logger.Debug("Loaded connection template workbook");

                    if (connectionSource != null)
                    {
                        Excel.Worksheet sourceExcelWorksheet = (Excel.Worksheet)(connectionSource.Worksheets[1]);
                        _logger.Debug("About to copy connection template sheet");

                        var sheetNames = Worksheets.Select(sheet => sheet.Name).ToList();

                        sourceExcelWorksheet.Copy(Type.Missing, ExcelWorkbook.Sheets[ExcelWorkbook.Sheets.Count]);

                        // The copy is the only sheet whose name was not there before Copy, so it
                        // is found whatever name Excel gives it.
                        webWorksheet = (Worksheet)Worksheets.First(sheet => !sheetNames.Contains(sheet.Name));
                        _logger.Debug("Copied connection template. Copying web parameters from template");
                        CopyWebParameters(wbs.GetWorksheet(sourceExcelWorksheet), webWorksheet);

                        connectionSource.Close(false, Type.Missing, Type.Missing);
                        _logger.Debug("Reactivating worksheet");
                        ((Worksheet)currentActiveSheet).Activate();
                    }
                    return webWorksheet;
                }
            }
        }

        /// <summary>
        /// For each cell parameter of the template workbook whose range lies on the source sheet,
        /// adds a parameter with the same name to the destination workbook, at the same absolute
        /// address on the destination sheet. Example: a parameter on $B$3 of the template becomes
        /// one on $B$3 of the copy.
        /// </summary>
        private void CopyWebParameters(Worksheet sourceWorksheet, Worksheet destinationWorksheet)
        {
            foreach (CellParameter parameter in sourceWorksheet.Workbook.Parameters.OfType<CellParameter>().Where(p => IsParameterCopyable(p, sourceWorksheet)))
            {
                destinationWorksheet.Workbook.Parameters.Add(new CellParameter(parameter.Name, destinationWorksheet.Cells[parameter.Range.GetAddress(true, true, false)]));
            }
        }

        /// <summary>
        /// Parameters without a range, or with a range on another sheet, are not copied.
        /// </summary>
        private bool IsParameterCopyable(CellParameter param, Worksheet sourceWorksheet)
        {
            if (param.Range == null)
            {
                return false;
            }
            else if (param.Range.Worksheet != sourceWorksheet)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The query engine doubles as this workbook's query client.
        /// </summary>
        public override IQueryClient QueryClient => this.QueryEngine;
    }
}
