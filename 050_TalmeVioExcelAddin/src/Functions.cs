/*
 * Exposes the add-in's Excel-DNA worksheet functions and commands, each a thin wrapper that
 * forwards to the shared Core object or to the static WorkbookSet and ExcelHooks properties. Both
 * properties must be assigned before any entry point runs. Hidden functions report failure as -1
 * or as arrays left at their defaults, and the commands swallow exceptions or show them in a
 * message box. Formula functions find the calling workbook through GetCallerInfo and GetWorkbook;
 * when that workbook is unknown, the cell is registered and shows the working placeholder. The
 * parameter and slicer helpers forward to Workbook.ExcelArgumentSnifferInfo, so their conversion
 * rules live there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using ExcelDna.Integration;
using TalmeVio.Controller;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Excel.UserInterface.Wpf.Forms;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.ViewModel.Forms;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Thread = System.Threading.Thread;
using Range = ExcelDna.Integration.ExcelReference;
using ExcelProtectionHandler = TalmeVio.Excel.UserInterface.Wpf.ExcelProtectionHandler;

namespace TalmeVio.Excel.Addin
{
    [ExcelFunctionProvider]
    public static partial class Functions
    {
        public static ExcelHooks ExcelHooks { get; set; }
        public static TalmeVio.Excel.Model.WorkbookSet WorkbookSet { get; set; }

        static Functions()
        {
            // Runs once, on whichever thread first touches the class, so CurrentCulture holds that
            // thread's culture and not that of later callers; the logger is resolved here from
            // ServiceProvider.Current.
            CurrentCulture = Thread.CurrentThread.CurrentCulture;
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

        #region function helpers

        static CultureInfo CurrentCulture;
        static TalmeVioLogger _logger;

        /// <summary>
        /// Returned in place of a result while the calling book is not yet known or a lookup is
        /// still pending.
        /// </summary>
        const string WorkingValue = "working...";

        /// <summary>
        /// Turns a formula exception into the text shown in the cell. The caller's workbook gets
        /// the first chance to supply a message, and any failure while finding it is ignored.
        /// Otherwise fixed codes apply: MetadataException gives "#mem!", a ConnectionException
        /// whose reason is NotFoundForUserAccount gives "#con!", and everything else gives "#err!".
        /// </summary>
        static string FormulaExceptionThrown(Exception ex)
        {
            try
            {
                GetCallerInfo(out Range _, out string workbookName, out string sheetName);
                var book = GetWorkbook(workbookName);
                if (book != null)
                {
                    book.FormulaExceptionThrown(ex, out string returnMessage);
                    if (returnMessage != null)
                        return returnMessage;
                }
            }
            catch { /* Do nothing */ }

            if (ex is MetadataException)
                return "#mem!";
            if (ex is ConnectionException c && (c.Reason == ConnectionException.Reasons.NotFoundForUserAccount))
                return "#con!";

            return "#err!";
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static void XL3DisableUI(object blnDisable)
        {
            try
            {
                // If reading the argument throws, the catch leaves both flags as they were.
                var disable = GetBoolParameter(blnDisable);

                // The same value goes to form message boxes and to BaseForm, so one call
                // suppresses or restores both together.
                FormExtensions.MessageBoxesDisabledByFormula = disable;

                BaseForm.DisableUI = disable;
            }
            catch { }
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static bool XL3ConnectionsValid()
        {
            try
            {
                // Returns true only when every connection of the current workbook reports a
                // non-empty CUBE_NAME; a workbook with no connections therefore gives true, and
                // any exception gives false.
                foreach (var con in WorkbookSet.GetWorkbook().Connections)
                {
                    if (string.IsNullOrEmpty(WorkbookSet.DataEngine.GetCubeProp(con, "CUBE_NAME")))
                        return false;
                }
            }
            catch { return false; }
            return true;
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static void XL3SetSlicerSelection(object[] SlicerGUIDs, object[,] SlicerSelections)
        {
            try
            {
                // When Excel cannot be updated, nothing happens: no slicer changes and no report
                // refresh.
                if (!WorkbookSet.CanUpdateExcel())
                {
                    return;
                }

                var workbook = WorkbookSet.GetWorkbook();
                var ctrlDimSlicer = new DimensionSlicerController(WorkbookSet.DataEngine, workbook);

                // Screen updating is hidden for the whole batch, and the single
                // RefreshRequiredReports call at the end also runs inside it.
                using (var updateSuspender = new ExcelHideUpdate(WorkbookSet.Application))
                {
                    int i = 0;

                    // The i-th GUID pairs with row i of SlicerSelections. For example, 3 GUIDs and
                    // 2 selection rows leave the third slicer untouched because its selection
                    // stays null. An element that is not a string throws on the cast, and the
                    // outer catch then ends the call before the refresh.
                    foreach (string guid in SlicerGUIDs)
                    {
                        List<string> selection = null;

                        // Rows beyond the array's first dimension give a null selection, which
                        // means the slicer is not changed. A row of blanks gives an empty list,
                        // which is still applied.
                        if (i <= SlicerSelections.GetUpperBound(0))
                        {
                            selection = new List<string>();
                            for (int j = SlicerSelections.GetLowerBound(1); j <= SlicerSelections.GetUpperBound(1); j++)
                            {
                                // Skip empty strings
                                var value = SlicerSelections[i, j] as string;
                                if (!string.IsNullOrEmpty(value))
                                    selection.Add(value);
                            }
                        }

                        // A GUID that does not parse is skipped, but i still advances below so the
                        // later GUIDs stay paired with their own rows.
                        if (Guid.TryParse(guid, out Guid slicerGuid))
                        {
                            var slicer = workbook.FindDimensionSlicer(slicerGuid);

                            // Set the new selection if provided
                            if (slicer != null && selection != null)
                            {
                                slicer.SetMembersSelected(selection);

                                // The view is looked up separately from the model, so the model is
                                // updated even when no slicer control is currently shown.
                                var slicerUi = DimensionSlicerView.GetSlicer(workbook, slicerGuid);

                                if (slicerUi is not null)
                                    slicerUi.SetupSelectedMembers(true);
                            }
                        }

                        i++;
                    }

                    Core.RefreshRequiredReports(workbook);
                }
            }
            catch { }
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3PublishWorkbook(string webServerUrl, string destinationPath)
        {
            try
            {
                // Splits destinationPath into folder and book name. For "/Reports/Sales/Q1.xlsx",
                // pathSep is 14 and bookSep is 17, giving folder "/Reports/Sales" and name "Q1".
                var pathSep = destinationPath.LastIndexOf('/');
                var bookSep = destinationPath.LastIndexOf('.');
                // With no dot, or a dot only in the folder part as in "/v1.2/Q1", the name runs to
                // the end of the string. A path with no '/' makes Substring throw, and that
                // exception is shown to the user.
                if (bookSep == -1 || bookSep < pathSep)
                    bookSep = destinationPath.Length;

                var folder = destinationPath.Substring(0, pathSep);
                var bookname = destinationPath.Substring(pathSep + 1, bookSep - pathSep - 1);

                ReportPublisher.Publish(WorkbookSet.GetWorkbook(), webServerUrl, folder, bookname);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static object[,] Xl3ActiveCellGridName()
        {
            // Two vertical cells: the grid's name and the address of its visible area. Both stay
            // blank when there is no instance or no active grid.
            var names = new object[2, 1];
            names[0, 0] = "";
            names[1, 0] = "";
            try
            {
                // The static instance is tested directly, so a missing Core yields blanks instead
                // of the exception that the Core property would raise.
                if (Core.Instance == null)
                    return names;
                var grid = Core.GetActiveGrid();
                if (grid != null)
                {
                    names[0, 0] = grid.ToString();

                    // The rectangle spans the visible grid including its dimension headers,
                    // measured in cells from the grid's position.
                    Rectangle rect = new Rectangle(grid.Position, new Size(grid.VisibleWidthIncludingDimensions, grid.VisibleHeightIncludingDimensions));

                    var range = WorkbookSet.ActiveSheet.Cells[rect];

                    names[1, 0] = range.GetAddress(true, true, true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }

            return names;
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static object[,] Xl3ActiveCellGridConnection()
        {
            // Server, database, cube, connection id
            var names = new object[4, 1];
            names[0, 0] = "";
            names[1, 0] = "";
            names[2, 0] = "";
            names[3, 0] = "";
            try
            {
                var grid = Core.GetActiveGrid();
                // All three links must exist. Otherwise the four rows stay as empty strings.
                if (grid != null
                    && grid.Report != null
                    && grid.Report.Connection != null)
                {
                    var con = grid.Report.Connection;
                    names[0, 0] = con.Server.Value;
                    names[1, 0] = con.Database.Value;
                    names[2, 0] = con.Cube.Value;
                    names[3, 0] = con.Id;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }

            return names;
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static object[,] XL3ActiveCellGridRealMembersOnly()
        {
            var names = new object[1, 1];
            names[0, 0] = "";
            try
            {
                var grid = Core.GetActiveGrid();
                if (grid != null)
                {
                    // The result is the text "True" or "False" rather than a boolean, and it stays
                    // blank when there is no active grid.
                    if (Core.CheckCellInGridDataAndRealMembers(WorkbookSet.ActiveCell, grid))
                        names[0, 0] = "True";
                    else
                        names[0, 0] = "False";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }

            return names;
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static object[,] XL3ActiveCellGridTuple()
        {
            // If the cell is outside a grid's data area, this 2x1 array of nulls is returned
            // unchanged.
            var tupleData = new object[2, 1];
            try
            {
                var activeCell = WorkbookSet.ActiveCell;
                var grid = Core.GetActiveGrid();
                var workbook = activeCell.Worksheet.Workbook;
                if (grid != null && Core.CheckCellInGridDataAndRealMembers(activeCell, grid))
                {
                    var gridController = Core.GetGridController(workbook, grid);
                    var dataOrigin = grid.GetDataOrigin();
                    // Converts the sheet cell to offsets from the grid's data origin. Cell column
                    // 8, row 12 with origin (5,10) becomes column 3, row 2.
                    var column = activeCell.Column - dataOrigin.X;
                    var row = activeCell.Row - dataOrigin.Y;
                    gridController.GetTupleCoordinates(column, row, out _, out string[] hierarchies, out string[] memberUnames, true);

                    if (hierarchies.Length > 0)
                    {
                        // Output alternates hierarchy and member unique name, two rows per
                        // hierarchy. If memberUnames is shorter than hierarchies, the trailing
                        // rows stay null.
                        tupleData = new object[hierarchies.Length * 2, 1];
                        int tupleIndex = 0;
                        for (int i = 0; i < hierarchies.Length && i < memberUnames.Length; i++)
                        {
                            tupleData[tupleIndex++, 0] = hierarchies[i];
                            tupleData[tupleIndex++, 0] = memberUnames[i];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
            return tupleData;
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static int XL3RunMacro(string Macro)
        {
            try
            {
                // The handler is disposed even when the macro throws. The result is 0 on success
                // and -1 on any exception.
                using (new ExcelProtectionHandler(WorkbookSet.GetWorkbook()))
                {
                    Core.Application.Run(Macro);
                }
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static object XL3PictureLinkClick(string picID = null)
        {
            try
            {
                // When the command runs from a picture or shape, xlfCaller returns the object's
                // name as text. An explicit picID takes precedence over that name.
                var id = XlCall.Excel(XlCall.xlfCaller) as string;
                var pictureLinkKey = (string.IsNullOrEmpty(picID)) ? id : picID;
                var sheet = WorkbookSet.GetWorksheet();
                var pictureLink = sheet.PictureLinks[pictureLinkKey];
                if (pictureLink != null)
                {
                    // Holding Shift while clicking edits the link instead of activating it.
                    if (Control.ModifierKeys == Keys.Shift)
                    {
                        Core.EditPictureLink(pictureLink);
                    }
                    else
                    {
                        Core.ActivatePictureLink(pictureLink, sheet);
                    }
                }
            }
            catch { }

            // The active cell is returned as a reference even after a failure. Location.X is the
            // column and Y is the row, matching ExcelReference's (row, column) order.
            var loc = WorkbookSet.ActiveCell.Location;
            return new Range(loc.Y, loc.X);
        }

        #endregion

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static int XL3HandleMenuItem(string MenuItem, [Optional()]object Parm)
        {
            try
            {
                // A missing Parm becomes an empty string.
                var parm = GetOptionalStringParameter(Parm, "");

                // Goes through ExcelHooks.Core rather than the Core property, so there is no
                // separate null check on Core.Instance here.
                ExcelHooks.Core.Menus.HandleMenuItem(MenuItem, parm);

                return 0;
            }
            catch
            {
                return -1;
            }
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static int XL3HandleDynamicMenu(string MenuItem, [Optional()]object Parm)
        {
            try
            {
                // Only the first call while the flag is set is handled. The flag is cleared only
                // after HandleMenuItem succeeds, so a throwing call leaves it set and the next
                // call tries again. Calls made while the flag is clear return 0 and do nothing.
                if (Menu.FirstDynamicMenuCall)
                {
                    var parm = GetOptionalStringParameter(Parm, "");

                    Core.Menus.HandleMenuItem(MenuItem, parm);

                    Menu.FirstDynamicMenuCall = false;
                }
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true)]
        public static int XL3PublishWithExtension(string guid, string xml)
        {
            try
            {
                Dictionary<Guid, XmlDocument> extensions = null;

                // If either argument is empty, extensions stays null and PublishWithExtensions
                // receives null.
                if (!string.IsNullOrEmpty(guid) && !string.IsNullOrEmpty(xml))
                {
                    extensions = new Dictionary<Guid, XmlDocument>();
                    // A malformed GUID or malformed XML throws here, and the catch turns that into
                    // -1.
                    var g = new Guid(guid);
                    var doc = new XmlDocument();
                    // With no resolver, LoadXml does not fetch external DTDs or entities
                    // referenced by the XML.
                    doc.XmlResolver = null;
                    doc.LoadXml(xml);
                    extensions.Add(g, doc);
                }

                Core.PublishWithExtensions(extensions);

                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// When Core.Instance is null, ExcelHooks.Core is read and the instance is checked again.
        /// If it is still null, an exception is thrown, so callers receive either an instance or an
        /// exception that their own try blocks catch.
        /// </summary>
        static Core Core { get { if (Core.Instance == null) { var hooks = ExcelHooks.Core; if (Core.Instance == null) { throw new Exception("Could not create Core.Instance"); } } return Core.Instance; } }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3RefreshAllGrids()
        {
            try
            {
                Core.RefreshAllGrids();
            }
            catch { }
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3RefreshGrid(string grid)
        {
            try
            {
                Core.RefreshGrid(grid);
            }
            catch { }
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3RefreshAllTables()
        {
            try
            {
                Core.RefreshAllTables();
            }
            catch { }
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3RefreshTable(string table)
        {
            try
            {
                Core.RefreshTable(table);
            }
            catch { }
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3RefreshRequiredReports()
        {
            try
            {
                Core.RefreshRequiredReports();
            }
            catch { }
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3RefreshSelectedItem()
        {
            try
            {
                // The refreshes run only when ExcelHooks accepts the active workbook, in this
                // order: grid, table, query generator, freestyle report.
                if (ExcelHooks.RaiseEventForWorkbook(WorkbookSet.Application.ActiveWorkbook))
                {
                    Core.RefreshSelectedGrid(false);
                    Core.RefreshSelectedTable();
                    Core.RefreshQueryGenerator(null);
                    Core.RefreshSelectedFreestyleReport(true);
                }
            }
            catch { }
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3DesignSelectedItem()
        {
            try
            {
                if (ExcelHooks.RaiseEventForWorkbook(WorkbookSet.Application.ActiveWorkbook))
                    Core.DesignSelectedObject();
            }
            catch { }
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3PropertiesSelectedItem()
        {
            try
            {
                if (ExcelHooks.RaiseEventForWorkbook(WorkbookSet.Application.ActiveWorkbook))
                    Core.PropertiesSelectedObject();
            }
            catch { }
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3RefreshSelectedGrid()
        {
            try
            {
                Core.RefreshSelectedGrid(false);
            }
            catch { }
        }

        [ExcelFunction(IsHidden = true, IsExceptionSafe = true, IsMacroType = true)]
        public static object XL3CopyDimensionSlicer(string guid)
        {
            try
            {
                // A malformed GUID throws here and is swallowed. The function returns 0 whether or
                // not a slicer was found and copied.
                var slicerGuid = new Guid(guid);

                // Searches the slicers on every worksheet and takes the first one whose Guid
                // matches.
                var slicer = WorkbookSet.GetWorkbook().Worksheets
                    .SelectMany(sheet => sheet.DimensionSlicers, (sheet, slicer) => (sheet, slicer))
                    .Where(a => a.slicer.Guid == slicerGuid)
                    .Select(a => a.slicer)
                    .FirstOrDefault();

                if (slicer != null)
                {
                    Core.CopyDimensionSlicer(slicer);
                }
            }
            catch { }

            return 0;
        }

        [ExcelCommand(IsExceptionSafe = true)]
        public static void XL3RefreshDynamicPictures()
        {
            try
            {
                Core.RefreshDynamicPictures();
            }
            catch { }
        }

        #region Core functions

        public static void EndCalculationPass()
        {
            // Forwards to EndCalculationPassInternal.
            EndCalculationPassInternal();
        }

        [ExcelFunction(Category = "DorriliaXL", Description = "Return caption(s) of the specified member(s), use with XL3Lookup to return data from the cube", IsExceptionSafe = true, IsMacroType = true)]
        public static object XL3FlexMember(
                                [ExcelArgument(Name = "Connection", Description = "Connection to use")]int connection,
                                [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")]string hierarchy,
                                [Optional, ExcelArgument(Name = "Member", Description = "Member uniquename")]object member,
                                [Optional, ExcelArgument(Name = "FlexPath", Description = "Flex path name")]object path,
                                [Optional, ExcelArgument(Name = "FlexSetLevel", Description = "Flex set level")]object level)
        {
            // Forwards connection, hierarchy and member to XL3MemberLookup, with Missing.Value as
            // its fourth argument. The FlexPath and FlexSetLevel values are not passed on.
            return XL3MemberLookup(connection, hierarchy, member, Missing.Value);
        }

        [ExcelFunction(Category = "DorriliaXL", Description = "Defines a flex path for a given set of cells", IsExceptionSafe = true, IsMacroType = true)]
        public static object XL3FlexReportPath(
                                    [ExcelArgument(Name = "Path", Description = "Name for the drill path")]string path,
                                    [ExcelArgument(Name = "Target", Description = "Cells the path applies to")]object target)
        {
            try
            {
                // This overload also returns the text of the formula's argument, which is parsed
                // below as argument index 1 of XL3FLEXREPORTPATH.
                GetCallerInfo(out Range xlcaller, out string workbookName, out string sheetName, out string targetRange);
                Workbook callerWorkbook = GetWorkbook(workbookName);
                // If the calling workbook is unknown, the cell is recorded for later and the
                // working placeholder is returned.
                if (callerWorkbook == null)
                    return HandleBookIsUnknown(workbookName, sheetName, xlcaller.ColumnFirst, xlcaller.RowFirst);

                var parse_target = callerWorkbook.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(targetRange, "XL3FLEXREPORTPATH", 1);
                // The path is registered against the calling cell's column and row, so the
                // registration is keyed by where the formula sits.
                return callerWorkbook.QueryEngine.RegisterFlexReportPath(new Point(xlcaller.ColumnFirst, xlcaller.RowFirst), sheetName, path, parse_target);
            }
            catch (MetadataException mex)
            {
                return FormulaExceptionThrown(mex);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        [ExcelFunction(Category = "DorriliaXL", Description = "Defines the set of members.", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3FlexReportSet(
                                [ExcelArgument(Name = "Path", Description = "Name for the drill path")]string path,
                                [ExcelArgument(Name = "Source", Description = "MDX to defined drilldown")]string source,
                                [Optional, ExcelArgument(Name = "AutoExpand", Description = "If true, auto drill to next defined set")]object autoexpand,
                                [Optional, ExcelArgument(Name = "Name", Description = "Name of set")]string name
                                )
        {
            try
            {
                GetCallerInfo(out Range xlcaller, out string workbookName, out string sheetName);
                Workbook callerWorkbook = GetWorkbook(workbookName);
                if (callerWorkbook == null)
                    return HandleBookIsUnknown(workbookName, sheetName, xlcaller.ColumnFirst, xlcaller.RowFirst);

                // When AutoExpand is omitted, GetOptionalBoolParameter supplies false.
                return callerWorkbook.QueryEngine.RegisterFlexReportSet(new Point(xlcaller.ColumnFirst, xlcaller.RowFirst), sheetName, path, name, source, GetOptionalBoolParameter(autoexpand, false));
            }
            catch (MetadataException mex)
            {
                return FormulaExceptionThrown(mex);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        #endregion

        #region Internal functionality

        static readonly Dictionary<IntPtr, SheetInfo> _CalcPassInfos = new Dictionary<IntPtr, SheetInfo>();
        static bool _reentrancyLock = false;

        #region Helper methods

        /// <summary>
        /// Each helper below passes its argument unchanged to the method of the same name on
        /// Workbook.ExcelArgumentSnifferInfo.
        /// </summary>
        public static bool WasArgumentPassed(object oParameter)
        {
            return Workbook.ExcelArgumentSnifferInfo.WasArgumentPassed(oParameter);
        }

        public static int? GetOptionalIntParameter(object oParameter)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetOptionalIntParameter(oParameter);
        }

        public static int GetOptionalIntParameter(object oParameter, int defaultValue)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetOptionalIntParameter(oParameter, defaultValue);
        }

        public static double? GetOptionalDoubleParameter(object oParameter)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetOptionalDoubleParameter(oParameter);
        }

        public static double GetOptionalDoubleParameter(object oParameter, double defaultValue)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetOptionalDoubleParameter(oParameter, defaultValue);
        }

        public static bool GetBoolParameterLooselyTyped(object oParameter)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetBoolParameterLooselyTyped(oParameter);
        }

        public static bool GetBoolParameter(object oParameter)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetBoolParameter(oParameter);
        }

        public static bool? GetOptionalBoolParameter(object oParameter)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetOptionalBoolParameter(oParameter);
        }

        public static bool GetOptionalBoolParameter(object oParameter, bool defaultValue)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetOptionalBoolParameter(oParameter, defaultValue);
        }

        public static string GetStringParameter(object oParameter)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetStringParameter(oParameter);
        }

        public static string GetOptionalStringParameter(object oParameter)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetOptionalStringParameter(oParameter);
        }

        public static string GetOptionalStringParameter(object oParameter, string defaultValue)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetOptionalStringParameter(oParameter, defaultValue);
        }

        public static int GetIntParameter(object oParameter)
        {
            return Workbook.ExcelArgumentSnifferInfo.GetIntParameter(oParameter);
        }

        /// <summary>
        /// A 2-D array passes through as it is. A single double, or any non-null value when
        /// allowAnyDataType is set, is wrapped in a 1x1 array. With allowBlanks, a null, empty,
        /// missing or "" value gives a 1x1 array holding null. Anything else, such as the text
        /// "abc" with default flags, returns false and leaves data null.
        /// </summary>
        private static bool TryGetDataArray(object value, out object[,] data, bool allowBlanks = false, bool allowAnyDataType = false)
        {
            data = value as object[,];   // It's an array
            if (data == null)  // It's a single value so put it in an array
            {
                if (value != null && (allowAnyDataType || value.GetType() == typeof(double)))
                {
                    data = new object[1, 1];
                    data[0, 0] = value;
                }
                else
                    if (allowBlanks)
                {
                    if (value == null || value == ExcelEmpty.Value || value == ExcelMissing.Value || value as string == "")
                        data = new object[1, 1];
                }
            }

            return data != null;
        }

        /// <summary>
        /// Always returns true. A bool[,] is returned as it is, and an object[,] is converted cell
        /// by cell with blanks and non-booleans read through GetOptionalBoolParameter with false as
        /// the default. Any other value becomes a 1x1 array holding the value if it is a bool, or
        /// defaultValue otherwise.
        /// </summary>
        private static bool TryGetBoolArray(object value, out bool[,] data, bool defaultValue = false)
        {
            data = value as bool[,];
            if (data != null)
                return true;

            if (value is object[,] arr)
            {
                int minColumnBound = arr.GetLowerBound(1);
                int maxColumnBound = arr.GetUpperBound(1);
                int minRowBound = arr.GetLowerBound(0);
                int maxRowBound = arr.GetUpperBound(0);

                // The result is zero-based whatever the source bounds are. A source indexed [1..2,
                // 1..3] becomes bool[2,3], and data[0,0] comes from arr[1,1].
                data = new bool[maxRowBound - minRowBound + 1, maxColumnBound - minColumnBound + 1];
                for (int row = 0; row <= maxRowBound - minRowBound; row++)
                {
                    for (int column = 0; column <= maxColumnBound - minColumnBound; column++)
                        data[row, column] = GetOptionalBoolParameter(arr[minRowBound + row, minColumnBound + column], false);
                }

                return true;
            }
            bool boolValue = (value as bool?) ?? defaultValue;
            data = new bool[1, 1] { { boolValue } };
            return true;
        }

        #endregion

        #region Slicer code

        /// <summary>
        /// The three overloads differ only in the element types of the members output and of the
        /// parameters, and all forward to the sniffer.
        /// </summary>
        public static void GetSlicerTuple(out string[] hierarchies, out string[] members, params object[] slicerParameters)
        {
            Workbook.ExcelArgumentSnifferInfo.GetSlicerTuple(out hierarchies, out members, slicerParameters);
        }

        public static void GetSlicerTuple(out string[] hierarchies, out object[] members, params object[] slicerParameters)
        {
            Workbook.ExcelArgumentSnifferInfo.GetSlicerTuple(out hierarchies, out members, slicerParameters);
        }

        public static void GetSlicerTuple(out string[] hierarchies, out string[] members, params string[] slicerParameters)
        {
            Workbook.ExcelArgumentSnifferInfo.GetSlicerTuple(out hierarchies, out members, slicerParameters);
        }

        /// <summary>
        /// Collects string arguments in order and skips null, missing and empty values. String
        /// arguments are kept as they are, and ExcelReference arguments are dropped. Any other
        /// scalar is converted with ToString, so a double 5 becomes "5".
        /// </summary>
        private static bool TryGetStringParameters(out string[] parameters, params object[] parameterObjects)
        {
            List<string> slicerList = new List<string>();
            foreach (var argument in parameterObjects)
            {
                if (argument != null && argument != ExcelMissing.Value && argument != ExcelEmpty.Value)
                {
                    if (argument is string)
                        slicerList.Add((string)argument);
                    else if (argument is object[,])
                    {
                        // A 2-D array is flattened in row-major order, the usual enumeration order
                        // of C# multidimensional arrays. Items that convert to an empty or null
                        // string are dropped.
                        foreach (var item in (object[,])argument)
                        {
                            if (item != null && argument != ExcelMissing.Value && argument != ExcelEmpty.Value)
                            {
                                string s = GetOptionalStringParameter(item);
                                if (!string.IsNullOrEmpty(s))
                                    slicerList.Add(s);
                            }
                        }
                    }
                    else if (!(argument is ExcelReference))
                        slicerList.Add(argument.ToString());
                }
            }

            // When nothing was collected, the result is false with parameters set to null rather
            // than an empty array.
            if (slicerList.Count == 0)
            {
                parameters = null;
                return false;
            }

            parameters = slicerList.ToArray();
            return true;
        }

        #endregion

        #region Member Lookup Engine

        static object HandleBookIsUnknown(string workbookname, string worksheetname, int Column, int Row)
        {
            // The cell is recorded with WorkbookSet before the placeholder is returned.
            WorkbookSet.AddBookIsUnknownCell(workbookname, worksheetname, Column, Row);

            return WorkingValue;
        }

        /// <summary>
        /// Maps a lookup outcome to a cell value. The sheet name, column and row are used only when
        /// a Number lookup has no value.
        /// </summary>
        static object GetLookupReturnValue(LookupReturnTypes lookupReturnType, double? value, string text, Workbook callerWorkbook, string sheetName, int column, int row)
        {
            object returnValue;

            switch (lookupReturnType)
            {
                case LookupReturnTypes.Working:
                    returnValue = WorkingValue;
                    break;

                case LookupReturnTypes.Number:
                    // A null number is not shown as zero. It is reported to the FormulaController
                    // when there is one, and the workbook's own null return value is used.
                    if (value != null)
                        returnValue = value.Value;
                    else
                    {
                        if (callerWorkbook.QueryEngine.FormulaController != null)
                            callerWorkbook.QueryEngine.FormulaController.RegisterNullLookupResult(callerWorkbook, sheetName, column, row);
                        returnValue = GetNullReturnValue(callerWorkbook);
                    }
                    break;

                case LookupReturnTypes.Text:
                // Text and unique-name lookups both return the text unchanged.
                case LookupReturnTypes.UniqueName:
                    returnValue = text;
                    break;

                default:
                    // Any enum value not handled above throws InvalidEnumArgumentException rather
                    // than returning a default.
                    throw new InvalidEnumArgumentException("lookupReturnType", (int)lookupReturnType, typeof(LookupReturnTypes));
            }

            return returnValue;
        }

        #endregion
        #endregion
    }
}
