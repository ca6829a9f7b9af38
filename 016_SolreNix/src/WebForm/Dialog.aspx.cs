/*
 * Builds the single dialog a client asks for through the "dialog" query-string value and adds it
 * to the page. Page_Load first checks the name against the configured allow and deny lists. It
 * then loads the matching user control from ~/UserControl/Dialogs, gives it a short control ID and
 * fills its properties from further query-string values and from the books open in this session,
 * found by tab GUID. Several branches share the private helpers: one resolves a tab to its open
 * workbook, one builds the member-selection dialog, one chooses a tabular selector, and one
 * rebuilds grid members before the actions dialog reads them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using TalmeVio;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Analytics;
using TalmeVio.View.DimensionSlice;
using TalmeVio.Web;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.Analytics;
using TalmeVio.Web.Mvc.View.DimensionSlicers;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site.WebServices;
using SolreNix.UserControl.Dialogs;
using Range = TalmeVio.Model.Range;
using SmallMultipleChart = TalmeVio.Model.SmallMultipleChart;
using Tuple = System.Tuple;
using TextPrompt = SolreNix.UserControl.TextPrompt;
using MessageBox = SolreNix.UserControl.MessageBox;

namespace SolreNix.WebForm
{
    /// <summary>
    /// Page that hosts exactly one dialog control per request; it inherits the session's open
    /// books, data engine and string lookup from the site Page base class.
    /// </summary>
    public class Dialog : TalmeVio.Web.Site.WebControls.Page
    {
        /// <summary>
        /// Runs the whole request: permission check, then one switch branch per dialog name, then
        /// at most one control added to the page. Any exception thrown by a branch, such as a
        /// malformed GUID or number, ends the request before a control is added.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // An expiry far in the past plus no-cache makes the browser fetch the dialog again on
            // every open, so it always shows the book's current state rather than a stored copy.
            Response.Expires = -10000;
            Response.CacheControl = "no-cache";

            // Stays null when no dialog name is given, or when a branch leaves early without
            // loading anything, and then nothing is added to the page.
            Control dialog = null;
            String query = Request.QueryString["dialog"];

            // Runs before the switch and even when the name is null, so a configured allow list
            // also refuses requests that carry no dialog name at all.
            CheckPermission(query);

            if (query != null)
            {
                switch (query)
                {
                    // Opens a member selector for the member formula in the active sheet's cell at
                    // column x, row y, with the formula's current members preselected.
                    case "formulamemberselector":
                        {
                            // new Guid throws when tabid is missing or is not a GUID, which ends
                            // the request.
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            // Convert.ToInt32 turns a missing value into 0 and throws on text that
                            // is not a number.
                            int x = Convert.ToInt32(Request.QueryString["x"]);
                            int y = Convert.ToInt32(Request.QueryString["y"]);

                            WebBook webBook = GetMvcWorkbook(tabID).Book;

                            Workbook.ArgumentSnifferInfo.FormulaSniffingTypes formulaType;
                            int connIndex;
                            string hierarchyName;
                            string[] members;
                            int? newSheetXPos;
                            int? newSheetYPos;
                            // Cells is indexed row first, so y comes before x. Of the values
                            // handed back, only the connection index, hierarchy name and member
                            // list are used here.
                            webBook.ArgumentSniffer.EvaluateXL3MemberFormula(webBook.ActiveWorksheet.Cells[y, x], out formulaType, out connIndex, out hierarchyName, out members, out newSheetXPos, out newSheetYPos);

                            // The formula names its connection by position within the book's
                            // Connections collection.
                            Connection formulaConn = webBook.Connections[connIndex];

                            // A new dimension is built for the named hierarchy, and each member
                            // name from the formula becomes a selection on it, so the dialog opens
                            // with the formula's current choice.
                            TalmeVio.Data.ReportDefinition.Dimension hier = base.DataEngine.InitDimension(formulaConn, hierarchyName);

                            foreach (string m in members)
                            {
                                hier.MemberSelections.Add(new MemberSelection(base.DataEngine.InitMember(formulaConn, m)));
                            }

                            // Selection types are off for a formula, and the last argument sets
                            // the dialog's MoreChanges flag.
                            dialog = CreateMemberSelector("fms", formulaConn, hier, false, true);
                            break;
                        }

                    // The allowed extensions come as a semicolon list, for example "xlsx;pdf",
                    // which becomes "*.xlsx" and "*.pdf". The repository description is read from
                    // the posted form, not the query string.
                    case "repositorysaveoptions":
                        {
                            string fileTypesString = Request.QueryString["fileformats"],
                                embeddedString = Request.QueryString["embedded"],
                                repositoryString = Request.Form["repository"];

                            // The three repository dialogs share the ID "rso", so client code can
                            // find any of them under the same name.
                            dialog = base.LoadControl("~/UserControl/Dialogs/RepositorySaveOptionsDialog.ascx");
                            dialog.ID = "rso";
                            RepositorySaveOptionsDialog rsdialog = (RepositorySaveOptionsDialog)dialog;

                            if (!String.IsNullOrEmpty(fileTypesString))
                            {
                                rsdialog.FileTypes = fileTypesString.Split(';').Select(ff => "*." + ff).ToArray();
                            }

                            if (!String.IsNullOrEmpty(embeddedString))
                            {
                                rsdialog.EmbeddedIn = embeddedString;
                            }

                            if (!String.IsNullOrEmpty(repositoryString))
                            {
                                // The form value arrives URL-encoded and is decoded before it is
                                // handed to the dialog as XML.
                                rsdialog.RepositoryXml = HttpUtility.UrlDecode(repositoryString);
                            }

                            break;
                        }

                    // Same file-type filter as the save dialog, with no embedding or repository
                    // values.
                    case "repositorypicker":
                        {
                            String fileTypesString = Request.QueryString["fileformats"];

                            dialog = base.LoadControl("~/UserControl/Dialogs/RepositoryPickerDialog.ascx");
                            dialog.ID = "rso";
                            RepositoryPickerDialog rsdialog = (RepositoryPickerDialog)dialog;

                            if (!String.IsNullOrEmpty(fileTypesString))
                            {
                                rsdialog.FileTypes = fileTypesString.Split(';').Select(ff => "*." + ff).ToArray();
                            }

                            break;
                        }

                    // Same as the plain picker, but loads the control that also collects
                    // parameters.
                    case "repositorypickerwithparameters":
                        {
                            String fileTypesString = Request.QueryString["fileformats"];

                            dialog = base.LoadControl("~/UserControl/Dialogs/RepositoryPickerWithParametersDialog.ascx");
                            dialog.ID = "rso";
                            RepositoryPickerWithParametersDialog rsdialog = (RepositoryPickerWithParametersDialog)dialog;

                            if (!String.IsNullOrEmpty(fileTypesString))
                            {
                                rsdialog.FileTypes = fileTypesString.Split(';').Select(ff => "*." + ff).ToArray();
                            }

                            break;
                        }

                    // Sets up breakout options for one of three sources chosen by "mode": a
                    // formula cell, a grid or a small multiple chart. Each path sets the
                    // connection, the starting definition and whether destination options are
                    // shown.
                    case "breakoutoptionsdialog":
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            WebBook book = GetMvcWorkbook(tabID).Book;

                            dialog = base.LoadControl("~/UserControl/Dialogs/BreakoutOptionsDialog.ascx");
                            BreakoutOptionsDialog bod = (BreakoutOptionsDialog)dialog;
                            dialog.ID = "bo";

                            BreakoutDefinition bd;

                            String mode = Request.QueryString["mode"];

                            // Formula mode reads the cell from the uppercase X and Y keys, unlike
                            // most other branches, which use lowercase x and y.
                            if (mode == "formula")
                            {
                                int x = Convert.ToInt32(Request.QueryString["X"]);
                                int y = Convert.ToInt32(Request.QueryString["Y"]);
                                Range r = book.ActiveWorksheet.Cells[y, x];

                                int connIndex;
                                String[] hierarchyNames;
                                String[] hierarchiesUsed;
                                // Only the connection index is used from the lookup arguments; the
                                // hierarchy names are ignored here.
                                book.ArgumentSniffer.EvaluateXL3LookupArguments(r, out connIndex, out hierarchyNames, out hierarchiesUsed);

                                bod.Connection = book.Connections[connIndex];

                                // The definition is looked up per connection, so formulas on the
                                // same connection share one breakout definition.
                                book.FormulaBreakoutDefinitions.TryGetValue(bod.Connection, out bd);
                                // Destination choices are hidden for formula breakouts.
                                bod.ShowBreakoutDestinationOptions = false;
                            }
                            else
                            {
                                // Every mode other than formula parses itemguid, including unknown
                                // modes, so a missing value throws even on the fallback path.
                                Guid gridID = new Guid(Request.QueryString["itemguid"]);

                                if (mode == "gridquick" || mode == "gridcustom")
                                {
                                    Grid grid = book.GetGrid(gridID);
                                    bod.Connection = grid.Report.Connection;

                                    // Quick mode starts from the grid's stored quick breakout
                                    // definition and hides destinations. Custom mode starts blank
                                    // with destinations shown.
                                    if (mode == "gridquick")
                                    {
                                        bd = grid.QuickBreakoutDef;

                                        bod.ShowBreakoutDestinationOptions = false;
                                    }
                                    else
                                    {
                                        bd = null;
                                        bod.ShowBreakoutDestinationOptions = true;
                                    }
                                }
                                else if (mode == "smcquick" || mode == "smccustom")
                                {
                                    // The item GUID is looked up as a small multiple chart here
                                    // and as a grid in the branch above.
                                    SmallMultipleChart smc = book.FindSmallMultipleChart(gridID);
                                    bod.Connection = smc.Report.Connection;

                                    if (mode == "smcquick")
                                    {
                                        bd = smc.QuickBreakoutDef;
                                    }
                                    else
                                    {
                                        bd = null;
                                    }

                                    // Destination options are hidden for both small multiple chart
                                    // modes.
                                    bod.ShowBreakoutDestinationOptions = false;
                                }
                                else
                                {
                                    // An unrecognised mode sets no connection and opens a blank
                                    // definition with destinations shown.
                                    bd = null;
                                    bod.ShowBreakoutDestinationOptions = true;
                                }
                            }

                            // Every path above assigns bd, possibly to null, so the dialog always
                            // receives a definite starting definition.
                            bod.BreakoutDefinition = bd;
                            break;
                        }

                    // Needs no parameters; the control gathers what it needs on its own.
                    case "rankbasic":
                        dialog = base.LoadControl("~/UserControl/Dialogs/RankBasicDialog.ascx");
                        dialog.ID = "rb";
                        break;

                    // Opens a member selector for one hierarchy of a grid, named by its unique
                    // name in "hier".
                    case "gridmemberselector":
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid gridID = new Guid(Request.QueryString["gridid"]);
                            string paramUniqueName = Request.QueryString["hier"];

                            Grid grid = GetMvcWorkbook(tabID).Book.GetGrid(gridID);
                            TalmeVio.Data.ReportDefinition.Dimension hier = grid.Report.FindDimension(paramUniqueName);
                            // Unlike the formula selector, selection types are allowed here.
                            MemberSelectionDialog msDialog = CreateMemberSelector("gms", grid.Report.Connection, hier, true, false);
                            // Single-member mode follows the dimension's own setting.
                            msDialog.MemberSelector.SingleSelect = hier.SingleMembers;
                            // The user can switch single select on or off only when the dimension
                            // is on the Filters axis; on rows or columns it is fixed.
                            msDialog.MemberSelector.SingleSelectEditable = hier.Dimensions.Axis.ID == Axes.Filters;
                            dialog = msDialog;
                            break;
                        }

                    // Opens the calculation editor for a grid position. Unlike most branches, the
                    // tab may belong to a workbook or to an analytics book.
                    case "clientcalculation":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/ClientCalculationDialog.ascx");
                            dialog.ID = "cc";
                            ClientCalculationDialog ccDialog = (ClientCalculationDialog)dialog;

                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid gridID = new Guid(Request.QueryString["gridid"]);
                            int axisID = Convert.ToInt32(Request.QueryString["axis"]);
                            int position = Convert.ToInt32(Request.QueryString["position"]);
                            // A placeholder of -1, or any index past the end of the calculated
                            // members, opens the dialog to create a new calculation rather than
                            // edit one.
                            int positionPlaceholder = Convert.ToInt32(Request.QueryString["placeholder"]);

                            MvcWorkbook book;
                            AnalyticsMvcBook anbook = null;
                            WebBook webBook;

                            // Workbooks are searched first and analytics books second, each with
                            // its own message for a stored null. A tab in neither throws "Book not
                            // found."
                            if (OpenWorkbooks.TryGetValue(tabID, out book))
                            {
                                if (book == null)
                                {
                                    throw (new Exception("Workbook not found."));
                                }

                                webBook = book.Book;
                            }
                            else if (OpenAnalyticsbooks.TryGetValue(tabID, out anbook))
                            {
                                if (anbook == null)
                                {
                                    throw (new Exception("Analysis book not found."));
                                }

                                // An analytics book reaches its grids through its inner web book.
                                webBook = anbook.Book.WebBook;
                            }
                            else
                            {
                                throw (new Exception("Book not found."));
                            }

                            if (webBook == null)
                            {
                                throw (new Exception("Book not found."));
                            }

                            Grid grid = webBook.GetGrid(gridID);
                            // The axis arrives as an integer and is turned into the Axes value.
                            Axes axis = Axis.AxisFromInt(axisID);
                            ccDialog.Grid = grid;
                            ccDialog.Axis = axis;
                            ccDialog.Position = position;

                            // For example, a placeholder of 2 with three calculated members edits
                            // the third one. The existing calculation is cast to
                            // ClientCalculatedMember and assigned to the dialog.
                            if (positionPlaceholder > -1 && positionPlaceholder < grid.Report.ClientCalculatedMembers.Count)
                            {
                                ccDialog.Calculation = (ClientCalculatedMember)grid.Report.ClientCalculatedMembers[positionPlaceholder];

                                /*
                                 * Get the ClientCalculation's matching SliceHighlight from the workbook so that we can initialise the DataFormat info
                                 */
                                GridSliceHighlight hl = webBook.GridFormats.GetSliceHighlight(new[] {"TalmeVioCalculation"}, new []{ccDialog.Calculation.Caption});

                                // When no highlight matches the calculation's caption, the dialog
                                // keeps its default data format.
                                if (hl != null)
                                {
                                    ccDialog.DataFormat = hl.DataFormat;
                                }
                            }

                            break;
                        }

                    // Reuses the calculation dialog for a table column, giving it a Table instead
                    // of a Grid and the column index as its position.
                    case "tablecalculation":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/ClientCalculationDialog.ascx");
                            dialog.ID = "cc";
                            ClientCalculationDialog ccDialog = (ClientCalculationDialog)dialog;

                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid tableID = new Guid(Request.QueryString["tableid"]);
                            // The index counts within the table's SpreadsheetColumns collection.
                            int columnIndex = Convert.ToInt32(Request.QueryString["columnindex"]);

                            Table table = GetMvcWorkbook(tabID).Book.GetTable(tableID);

                            ccDialog.Table = table;
                            ccDialog.Position = columnIndex;

                            // Only a column that is a calculated rowset column loads an existing
                            // calculation, found in ClientCalculations by its calculation GUID.
                            // Any other column, or an out-of-range index, opens a new calculation.
                            if (columnIndex > -1 && columnIndex < table.SpreadsheetColumns.Count)
                            {
                                Table.CalculatedRowsetColumn c = table.SpreadsheetColumns[columnIndex] as Table.CalculatedRowsetColumn;

                                if (c != null)
                                {
                                    ccDialog.TableCalculation = table.ClientCalculations[c.CalculationGuid];
                                }
                            }

                            break;
                        }

                    // Two names share one branch: a grid in a workbook, or a panel in an analytics
                    // book. The name is read again to pick the path.
                    case "drillacrossdialog":
                    case "analyticsdrillacrossdialog":
                    {
                        Connection conn = null;

                        if (Request.QueryString["dialog"] == "drillacrossdialog")
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid gridID = new Guid(Request.QueryString["guid"]);

                            // The book is read straight from OpenWorkbooks rather than through
                            // GetMvcWorkbook, so a closed tab does not produce the expiry message
                            // here.
                            conn = OpenWorkbooks[tabID].Book.FindGrid(gridID).Report.Connection;
                        }
                        else if (Request.QueryString["dialog"] == "analyticsdrillacrossdialog")
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid panelID = new Guid(Request.QueryString["panel"]);
                                
                            TalmeVio.Web.Mvc.Model.Analytics.Book book = OpenAnalyticsbooks[tabID].Book;

                            // if it is connected to a grid, we can set up the drill across
                            if (book.ActiveSheet.Layout.FindControl(panelID) is Grid)
                            {
                                // Analytics panels that are grids use the book's first connection.
                                conn = book.Connections.First();
                            }
                        }

                        dialog = base.LoadControl("~/UserControl/Dialogs/DrillAcrossDialog.ascx");
                        dialog.ID = "dad";
                        DrillAcrossDialog dad = (DrillAcrossDialog) dialog;

                        // When no connection was found, for example an analytics panel that is not
                        // a grid, the request fails after the control was loaded but before it is
                        // added to the page.
                        if (conn != default(Connection))
                        {
                            dad.Connection = conn;
                        }
                        else
                        {
                            throw new NotSupportedException();
                        }

                        break;
                    }
                    // Zooms one dashboard item; every parameter is required and parsed without a
                    // guard.
                    case "dashitemzoom":

                        dialog = base.LoadControl("~/UserControl/Dialogs/DashboardItemZoomDialog.ascx");
                        dialog.ID = "dz";

                        var dashboardItemZoomDialog = (DashboardItemZoomDialog) dialog;

                        string tabid = Request.QueryString["tabid"];
                        string sheet = Request.QueryString["sheet"];
                        string itemid = Request.QueryString["itemid"];
                        string width = Request.QueryString["width"];
                        string height = Request.QueryString["height"];
                        string divId = Request.QueryString["divId"];

                        dashboardItemZoomDialog.TabID = new Guid(tabid);
                        // The sheet is passed as an index, not a name.
                        dashboardItemZoomDialog.SheetIndex = Int32.Parse(sheet);
                        dashboardItemZoomDialog.ItemID = new Guid(itemid);
                        // Width and height may be fractional and are parsed with the current
                        // culture, then truncated: "412.7" becomes 412.
                        dashboardItemZoomDialog.Width = (int) Double.Parse(width);
                        dashboardItemZoomDialog.Height = (int) Double.Parse(height);
                        // The id of the calling workbook's div is passed on unchanged.
                        dashboardItemZoomDialog.CallingWorkbookDivId = divId;

                        break;

                    // Both GUIDs are required; the picker looks up the slicer list itself from the
                    // tab and list ids.
                    case "dimslicelistpicker":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/DimensionSlicerListPicker.ascx");
                            dialog.ID = "dslp";
                            DimensionSlicerListPicker listPicker = (DimensionSlicerListPicker)dialog;

                            string listTabID = Request.QueryString["tabid"];
                            string slicerListID = Request.QueryString["dimslicelistid"];

                            listPicker.TabID = new Guid(listTabID);
                            listPicker.SlicerListID = new Guid(slicerListID);
                            break;
                        }

                    // The mobile context menu, Save to Excel and print options dialogs take no
                    // parameters.
                    case "mobilecontextmenu":
                        dialog = base.LoadControl("~/UserControl/Dialogs/MobileContextMenu.ascx");
                        dialog.ID = "mcm";
                        break;

                    case "savetoexcel":
                        dialog = base.LoadControl("~/UserControl/Dialogs/SaveToExcelDialog.ascx");
                        dialog.ID = "ste";
                        break;

                    case "printoptions":
                        dialog = base.LoadControl("~/UserControl/Dialogs/PrintOptionsDialog.ascx");
                        dialog.ID = "po";
                        break;

                    // The gradient arrives as JSON and is turned into a ColorGradient with
                    // Json.NET. When "grad" is absent the dialog keeps its default gradient.
                    case "gradientpickerdialog":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/GradientPickerDialog.ascx");
                            dialog.ID = "gpd";
                            GradientPickerDialog gradientDialog = (GradientPickerDialog)dialog;

                            string gradient = Request.QueryString["grad"];

                            if (!gradient.IsNullOrEmpty())
                            {
                                gradientDialog.Gradient = Newtonsoft.Json.JsonConvert.DeserializeObject<ColorGradient>(gradient);
                            }

                            break;
                        }

                    // Opens advanced member search for a connection serialised into the query
                    // string. It is deserialised with '|' as the separator and the user's stored
                    // passwords.
                    case "membersearchadvanced":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/MemberSearchAdvancedDialog.ascx");
                            dialog.ID = "msa";
                            MemberSearchAdvancedDialog searchDialog = (MemberSearchAdvancedDialog)dialog;

                            Connection searchConn = DataExtensionMethods.Deserialise(Request.QueryString["connection"], this, base.UserPasswords, '|');
                            searchDialog.SearchControl.Connection = searchConn;
                            searchDialog.SearchControl.Hierarchy = Request.QueryString["hierarchy"];

                            // Only the exact text "true" turns on single select; any other value
                            // leaves the control's default.
                            if (Request.QueryString["singleSelect"] == "true")
                            {
                                searchDialog.SearchControl.SingleSelect = true;
                            }

                            string searchTabID = Request.QueryString["tabid"];
                            string searchSlicerID = Request.QueryString["slicerid"];

                            // The book and slicer are passed only when both ids are present, so a
                            // search can also run without a slicer.
                            if (!String.IsNullOrEmpty(searchTabID) && !String.IsNullOrEmpty(searchSlicerID))
                            {
                                searchDialog.SearchControl.BookAndSlicer = Tuple.Create(new Guid(searchTabID), new Guid(searchSlicerID));
                            }

                            break;
                        }

                    // Opens the actions dialog for a grid cell or header. Optional coordinates,
                    // axis, dimension and position are set only when present, so missing ones keep
                    // the dialog's defaults.
                    case "actions":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/ActionsDialog.ascx");
                            dialog.ID = "acts";
                            ActionsDialog acts = (ActionsDialog)dialog;

                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid gridID = new Guid(Request.QueryString["gridid"]);
                            string cellType = Request.QueryString["celltype"];
                            string actionType = Request.QueryString["actiontype"];

                            WebBook book = GetMvcWorkbook(tabID).Book;
                            Grid grid = book.GetGrid(gridID);

                            // The grid's member lists must be filled before the dialog reads them,
                            // so the grid is rebuilt first when needed.
                            CheckAndRebuildGrid(book, grid);

                            acts.Book = book;
                            acts.Grid = grid;
                            acts.CellType = cellType;
                            acts.ActionType = actionType;

                            if (!String.IsNullOrEmpty(Request.QueryString["x"]))
                            {
                                acts.X = Convert.ToInt32(Request.QueryString["x"]);
                            }

                            if (!String.IsNullOrEmpty(Request.QueryString["y"]))
                            {
                                acts.Y = Convert.ToInt32(Request.QueryString["y"]);
                            }

                            if (!String.IsNullOrEmpty(Request.QueryString["axis"]))
                            {
                                // An axis value is converted to Axes in the same way as in the
                                // other grid dialogs.
                                int axis = Convert.ToInt32(Request.QueryString["axis"]);
                                acts.Axis = Axis.AxisFromInt(axis);
                            }

                            if (!String.IsNullOrEmpty(Request.QueryString["dimension"]))
                            {
                                acts.Dimension = Convert.ToInt32(Request.QueryString["dimension"]);
                            }

                            if (!String.IsNullOrEmpty(Request.QueryString["position"]))
                            {
                                acts.Position = Convert.ToInt32(Request.QueryString["position"]);
                            }

                            break;
                        }

                    // Shows the level number of every member at the clicked cell, one entry per
                    // hierarchy. Column hierarchies use column x and row hierarchies use row y.
                    case "levelselection":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/LevelSelectionDialog.ascx");
                            dialog.ID = "lvlsel";
                            LevelSelectionDialog lvlsel = (LevelSelectionDialog)dialog;

                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid gridID = new Guid(Request.QueryString["gridid"]);
                            int x = Convert.ToInt32(Request.QueryString["x"]);
                            int y = Convert.ToInt32(Request.QueryString["y"]);

                            Grid grid = GetMvcWorkbook(tabID).Book.GetGrid(gridID);
                            lvlsel.LevelGrid.Connection = grid.Report.Connection;
                            lvlsel.LevelGrid.AllowBlank = true;

                            // For example, a grid with two column dimensions and one row dimension
                            // gives three entries, keyed by hierarchy unique name. Column
                            // hierarchies come first.
                            for (int i = 0; i < grid.ColumnDimensionCount; i++)
                            {
                                MemberInfoList mbrsCol = grid.MembersOnColumns[i];
                                lvlsel.LevelGrid.Hierarchies.Add(mbrsCol.UniqueName);
                                // x must be a valid index into each column member list, and y into
                                // each row member list.
                                lvlsel.LevelGrid.Values.Add(mbrsCol.UniqueName, mbrsCol[x].LevelNumber);
                            }

                            for (int j = 0; j < grid.RowDimensionCount; j++)
                            {
                                MemberInfoList mbrsRow = grid.MembersOnRows[j];
                                lvlsel.LevelGrid.Hierarchies.Add(mbrsRow.UniqueName);
                                lvlsel.LevelGrid.Values.Add(mbrsRow.UniqueName, mbrsRow[y].LevelNumber);
                            }

                            break;
                        }

                    // Loads the comment text of one cell of the active sheet into the dialog.
                    case "commentdialog":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/CommentDialog.ascx");
                            dialog.ID = "comment";

                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            int x = Convert.ToInt32(Request.QueryString["x"]);
                            int y = Convert.ToInt32(Request.QueryString["y"]);
                            WebBook book = GetMvcWorkbook(tabID).Book;

                            CommentDialog dlg = (CommentDialog)dialog;

                            // A negative x or y means no cell, and the dialog opens with no text.
                            if (x > -1 && y > -1)
                            {
                                SpreadsheetGear.IComment comment =
                                    book.ActiveWebSheet.Worksheet.Cells[y, x].Comment;

                                if (comment != null)
                                {
                                    // Only the plain text of the comment's text frame is passed;
                                    // formatting is not.
                                    dlg.Comment = comment.Shape.TextFrame.Characters.Text;
                                }
                            }

                            break;
                        }

                    // Shares the ID "comment" with the single-cell comment dialog and receives the
                    // whole active worksheet.
                    case "bookcommentsdialog":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/BookCommentsDialog.ascx");
                            dialog.ID = "comment";

                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            WebBook book = GetMvcWorkbook(tabID).Book;

                            BookCommentsDialog dlg = (BookCommentsDialog)dialog;
                            dlg.Worksheet = book.ActiveWorksheet;
                            break;
                        }

                    // The rich-text comment dialog gets the tab, action, comment type and cell
                    // location. The book lookup still throws the expiry error when the tab is not
                    // open.
                    case "commentwysiwygdialog":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/CommentWysiwygDialog.ascx");
                            dialog.ID = "commentwysiwyg";

                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            string action = Request.QueryString["action"];
                            string type = Request.QueryString["type"];
                            int x = Convert.ToInt32(Request.QueryString["x"]);
                            int y = Convert.ToInt32(Request.QueryString["y"]);
                            // ReSharper disable once UnusedVariable
                            WebBook book = GetMvcWorkbook(tabID).Book;

                            CommentWysiwygDialog dlg = (CommentWysiwygDialog)dialog;
                            dlg.TabID = tabID;
                            dlg.CommentAction = action;
                            dlg.CommentType = type;
                            // x and y are kept together as a point, with x as the column and y as
                            // the row as in the other cell dialogs.
                            dlg.Location = new System.Drawing.Point(x, y);
                            // A comment GUID is passed only when given, which points the dialog at
                            // an existing comment.
                            if (!string.IsNullOrEmpty(Request.QueryString["guid"]))
                            {
                                dlg.Guid = new Guid(Request.QueryString["guid"]);
                            }
                            break; 
                        }

                    // The attachment dialog gets the comment's integer id and the book it belongs
                    // to.
                    case "commentattachmentdialog":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/CommentAttachmentDialog.ascx");
                            dialog.ID = "commentattach";

                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            int id = Convert.ToInt32(Request.QueryString["id"]);
                            WebBook book = GetMvcWorkbook(tabID).Book;

                            CommentAttachmentDialog dlg = (CommentAttachmentDialog)dialog;
                            dlg.CommentID = id;
                            dlg.Workbook = book;
                            break; 
                        }

                    // Needs no parameters.
                    case "drillthroughoptionsdialog":
                        dialog = base.LoadControl("~/UserControl/Dialogs/DrillthroughOptionsDialog.ascx");
                        dialog.ID = "dto";
                        break;

                    // Two names share one control: one asks for credentials for connections
                    // already in an open book, the other for a connection stored in a published
                    // file.
                    case "connectionauthentication":
                    case "connectionfileauthentication":
                        dialog = base.LoadControl("~/UserControl/Dialogs/ConnectionAuthenticationDialog.ascx");
                        dialog.ID = "ca";
                        ConnectionAuthenticationDialog cad = (ConnectionAuthenticationDialog)dialog;

                        if (Request.QueryString["dialog"] == "connectionauthentication")
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            TalmeVio.Web.Mvc.Model.WebBook book = GetMvcWorkbook(tabID).Book;
                            cad.Book = book;

                            string connIds = Request.QueryString["connids"];

                            if (!String.IsNullOrEmpty(connIds))
                            {
                                // connids and sqlconnids are comma lists of integers, and
                                // dbconnids a comma list of GUIDs. Select runs lazily, so a bad
                                // entry throws only when the dialog enumerates the list, not here.
                                cad.Connections = connIds.Split(',').Select(connid => Convert.ToInt32(connid));
                            }

                            string dbConnIds = Request.QueryString["dbconnids"];

                            if (!String.IsNullOrEmpty(dbConnIds))
                            {
                                cad.DBConnections = dbConnIds.Split(',').Select(dbconnid => new Guid(dbconnid));
                            }

                            string sqlConnIds = Request.QueryString["sqlconnids"];

                            if (!String.IsNullOrEmpty(sqlConnIds))
                            {
                                cad.SqlConnections = sqlConnIds.Split(',').Select(sqlconnid => Convert.ToInt32(sqlconnid));
                            }
                        }
                        else if (Request.QueryString["dialog"] == "connectionfileauthentication")
                        {
                            // connstr must start with the 23-character prefix below, which is cut
                            // off by length without checking it. A shorter string makes Substring
                            // throw.
                            String tempConnStr = Request.QueryString["connstr"];

                            const String PublishedConnectionPrefix = @"XL3PublishedConnection:";

                            String filePath = tempConnStr.Substring(PublishedConnectionPrefix.Length);

                            // The rest of the string is treated as a file path and opened relative
                            // to the application URL.
                            cad.Connection = Connect.OpenConnectionFromFile(filePath, base.ApplicationUrl);
                        }

                        break;

                    // The filter and number format dialogs take no parameters.
                    case "filterbasic":

                        dialog = base.LoadControl("~/UserControl/Dialogs/FilterBasicDialog.ascx");
                        dialog.ID = "fb";
                        break;

                    case "numberformat":

                        dialog = base.LoadControl("~/UserControl/Dialogs/NumberFormatDialog.ascx");
                        dialog.ID = "numfmt";
                        break;

                    // Hands the grid to the dialog's options editor rather than to the dialog
                    // itself.
                    case "gridproperties":
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid gridID = new Guid(Request.QueryString["gridid"]);

                            Grid grid = GetMvcWorkbook(tabID).Book.GetGrid(gridID);

                            dialog = base.LoadControl("~/UserControl/Dialogs/GridPropertiesDialog.ascx");
                            dialog.ID = "gp";
                            GridPropertiesDialog gp = ((GridPropertiesDialog) dialog);
                            gp.OptionsEditor.Grid = grid;
                            break;
                        }

                    // Opens a member selector for one dimension of a small multiple chart, given
                    // by axis number and position on that axis.
                    case "smcmemberselector":
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid smcID = new Guid(Request.QueryString["smcid"]);
                            Axes axisID = TalmeVio.Data.ReportDefinition.Axis.AxisFromInt(int.Parse(Request.QueryString["axis"]));
                            int dimPosition = int.Parse(Request.QueryString["dim"]);

                            Report smcReport = GetMvcWorkbook(tabID).Book.FindSmallMultipleChart(smcID).Report;

                            // dim is a zero-based index into the chosen axis's dimensions.
                            TalmeVio.Data.ReportDefinition.Dimension hier = smcReport.Axes[axisID].Dimensions[dimPosition];

                            MemberSelectionDialog memberSelectionDialog = CreateMemberSelector("sms", smcReport.Connection, hier, true, false);
                            // Single select follows the dimension and is editable only on the
                            // Filters axis, as for grid member selectors.
                            memberSelectionDialog.MemberSelector.SingleSelect = hier.SingleMembers;
                            memberSelectionDialog.MemberSelector.SingleSelectEditable = hier.Dimensions.Axis.ID == Axes.Filters;
                            dialog = memberSelectionDialog;
                            break;
                        }

                    // Opens the data view of a small multiple chart. Here the tabid value is
                    // stored in a variable named for the main panel.
                    case "smcviewdata":
                        {
                            Guid mainPanelID = new Guid(Request.QueryString["tabid"]);
                            Guid smcID = new Guid(Request.QueryString["smcid"]);

                            Point? pagesSection = null;
                            // A page and section pair is passed only when both are present, parsed
                            // with the invariant culture; otherwise the point stays null.
                            if (Request.QueryString["page"] != null && Request.QueryString["section"] != null)
                            {
                                pagesSection = new Point(int.Parse(Request.QueryString["page"], System.Globalization.CultureInfo.InvariantCulture),
                                    int.Parse(Request.QueryString["section"],  System.Globalization.CultureInfo.InvariantCulture));
                            }

                            WebBook book = GetMvcWorkbook(mainPanelID).Book;
                            SmallMultipleChart smc = book.FindSmallMultipleChart(smcID);
                           
                            dialog = base.LoadControl("~/UserControl/Dialogs/SmallMultipleViewData.ascx");
                            dialog.ID = "smcvd";
                           
                            SmallMultipleViewData greenDialog = (SmallMultipleViewData) dialog;
                            greenDialog.Workbook = book;
                            // The chart found in the book is cast to the web model's small
                            // multiple chart type that the view expects.
                            greenDialog.Chart = (TalmeVio.Web.Mvc.Model.SmallMultipleChart)smc;
                            greenDialog.Point = pagesSection;
                            break;
                        }

                    // Gives the highlight dialog the grid, axis and position of the slice being
                    // coloured.
                    case "slicehighlight":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/SliceHighlightDialog.ascx");
                            dialog.ID = "slicehigh";
                            SliceHighlightDialog colourOptions = (SliceHighlightDialog)dialog;

                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid gridID = new Guid(Request.QueryString["gridid"]);
                            int axisID = Convert.ToInt32(Request.QueryString["axis"]);
                            int position = Convert.ToInt32(Request.QueryString["position"]);


                            Grid grid = GetMvcWorkbook(tabID).Book.GetGrid(gridID);
                            colourOptions.Grid = grid;
                            colourOptions.Axis = Axis.AxisFromInt(axisID);
                            colourOptions.Position = position;
                            break;
                        }

                    // Gives the axis member dialog the grid, axis and position, the same way as
                    // the slice highlight dialog.
                    case "axismember":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/AxisMemberDialog.ascx");
                            dialog.ID = "axismem";
                            AxisMemberDialog axisMemberDialog = (AxisMemberDialog)dialog;

                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid gridID = new Guid(Request.QueryString["gridid"]);
                            Axes axis = Axis.AxisFromInt(Convert.ToInt32(Request.QueryString["axis"]));
                            int position = Convert.ToInt32(Request.QueryString["position"]);

                            WebBook book = GetMvcWorkbook(tabID).Book;

                            Grid grid = book.GetGrid(gridID);

                            axisMemberDialog.Grid = grid;
                            axisMemberDialog.Axis = axis;
                            axisMemberDialog.Position = position;

                            break;
                        }

                    // Needs no parameters; the cast only checks that the loaded control is of the
                    // expected type.
                    case "scriptparameters":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/ExecutableScriptParametersDialog.ascx");
                            dialog.ID = "esp";
                            ExecutableScriptParametersDialog scriptParameterDialog = (ExecutableScriptParametersDialog)dialog;

                            break;
                        }

                    // Opens a member selector for a dimension slicer. The slicer is found in one
                    // of three ways set by "type", and all three then share the setup below.
                    case "slicermemberselector":
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            WebBook book = GetMvcWorkbook(tabID).Book;
                            
                            TalmeVio.Web.Mvc.Model.DimensionSlicer slicer;

                            // now we're getting more complicated there's more than one way to get the dimension slicer

                            // this method is for when the slicer is set up on list of predefined members (below)
                            switch (Request.QueryString["type"])
                            {
                                // SUBNM: the slicer belongs to a formula cell. "point" is
                                // "column,row", so "3,7" reads Cells[7, 3]. A missing sheetname
                                // means the active worksheet.
                                case "SUBNM":

                                    TalmeVio.Controller.FormulaController controller = book.FuncRuntime.Queries.FormulaController;

                                    string sheetName = Request.QueryString["sheetname"];
                                    TalmeVio.Model.Worksheet ws = sheetName.IsNullOrEmpty() ? book.ActiveWorksheet : book.Worksheets[sheetName];

                                    string[] strPoint = Request.QueryString["point"].Split(',');
                                    Range formulaCell = ws.Cells[Int32.Parse(strPoint[1]), Int32.Parse(strPoint[0])];
                     
                                    slicer = (TalmeVio.Web.Mvc.Model.DimensionSlicer) controller.TM1.GetSUBNMInfo(formulaCell).Slicer;
                                    // Members are rebuilt before the dialog opens so the slicer's
                                    // retrieved members are current. The out flag it returns is
                                    // discarded.
                                    new TalmeVio.Web.Mvc.View.DimensionSlicers.DimensionSliceBuilder(slicer, base.DataEngine, book).RebuildMembers(out bool _, false);

                                    break;

                                // this method is for when a table datatable has a slicer column
                                case "cell":

                                    sheetName = Request.QueryString["sheetname"];
                                    ws = sheetName.IsNullOrEmpty() ? book.ActiveWorksheet : book.Worksheets[sheetName];

                                    strPoint = Request.QueryString["point"].Split(',');
                                    Range formulaCell2 = ws.Cells[Int32.Parse(strPoint[1]), Int32.Parse(strPoint[0])];

                                    System.Drawing.Point cellPt = formulaCell2.Location;

                                     // whose tablecolumn is the slicer?
                                    Table table = ws.Tables.FirstOrDefault(t => t.DataArea.Contains(cellPt));

                                    if (table == null) 
                                    {
                                        throw new Exception("Could not find table");
                                    }
                                    
                                    int cIndex = table.GetColumnIndex(cellPt);

                                    TalmeVio.Data.Access.RowsetColumn column = table.SpreadsheetColumns[cIndex];

                                    // Settings are matched to the column by field name. A column
                                    // with no settings, or with any restriction other than Slicer,
                                    // throws.
                                    var dataEntryOptions = table.DataEntryOptions.ColumnSettings.FirstOrDefault(cs => cs.Name == column.FieldName);

                                    if ( dataEntryOptions == null || dataEntryOptions.RestrictionType != TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer)
                                    {
                                        throw new Exception("Could not find slicer column");
                                    }

                                    slicer = (TalmeVio.Web.Mvc.Model.DimensionSlicer) dataEntryOptions.Slicer;

                                    break;

                                // Any other type, including none, looks the slicer up by its own
                                // GUID in the book.
                                default:
                                    Guid slicerId = new Guid(Request.QueryString["slicerid"]);
                                    slicer = book.GetDimensionSlicer(slicerId);
                                    break;

                            }

                            Report slicerReport = slicer.Report;

                            // A slicer's report holds its hierarchy as the first dimension on the
                            // Columns axis.
                            TalmeVio.Data.ReportDefinition.Dimension hier = slicerReport.Axes[Axes.Columns].Dimensions[0];

                            // Selection types are off, and the current choice is loaded below from
                            // the slicer rather than from the dimension.
                            dialog = CreateMemberSelector("sms", slicerReport.Connection, hier, false, false);

                            MemberSelectionDialog memberSelectionDialog = (MemberSelectionDialog)dialog;

                            MemberSelectionCollection mscSelectedMembers = new MemberSelectionCollection("selections");

                            // Each stored selection is either an MDX named-set reference or a
                            // member name. A set becomes a string selection item captioned with
                            // the set name, with the other part held as a string variable; a plain
                            // name becomes a member.
                            foreach (string div in slicer.MembersSelected)
                            {
                                string wsName;
                                string ssName;

                                if (base.DataEngine.IsMdxColonSet(slicerReport.Connection, div, out wsName, out ssName))
                                {
                                    mscSelectedMembers.Add(
                                        new MemberSelection(
                                            new MdxStringSelectionItem()
                                            {
                                                Caption = ssName,
                                                MdxVariable = new StringVariable(wsName),
                                            }));
                                }
                                else
                                {
                                    mscSelectedMembers.Add(new MemberSelection(base.DataEngine.InitMember(slicerReport.Connection, div)));
                                }
                            }

                            // set the selections to those already included
                            memberSelectionDialog.MemberSelector.CustomMemberSelections[hier.UniqueName] = mscSelectedMembers;
                            // Single select is the inverse of the slicer's multi-select flag. The
                            // tree shows only the slicer's retrieved members, limited to its
                            // levels, and only individual members can be chosen.
                            memberSelectionDialog.MemberSelector.SingleSelect = !slicer.MultiSelect;
                            memberSelectionDialog.MemberSelector.ShowAdvancedWarning = false;
                            memberSelectionDialog.MemberSelector.MemberTree.Members = slicer.RetrievedMembers;
                            memberSelectionDialog.MemberSelector.MemberTree.RestrictLevels = slicer.RestrictLevels;
                            memberSelectionDialog.MemberSelector.MemberTree.RestrictLevelNumber = slicer.RestrictLevelNumber;
                            memberSelectionDialog.MemberSelector.AllowedSelectionMode = SolreNix.UserControl.MemberSelector.SelectionModes.Member;
                            // pass the slicer id up to the member selection dialog commsMemberSelectionDataSource - so that it knows which slicer its saving to
                            memberSelectionDialog.MemberSelector.BookAndSlicer = new Tuple<Guid, Guid>(tabID, slicer.Guid);
                            break;
                        }

                    // The title is a resource key looked up with GetString, while the prompt text
                    // is shown as given. Either one missing keeps the control's default.
                    case "textprompt":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/TextPrompt.ascx");
                            dialog.ID = "tp";
                            TextPrompt text = (TextPrompt)dialog;

                            string title = Request.QueryString["title"];
                            string prompt = Request.QueryString["text"];

                            if (!String.IsNullOrEmpty(title)) text.PromptTitle = base.GetString(title);
                            if (!String.IsNullOrEmpty(prompt)) text.PromptText = prompt;
                            break;
                        }
                    
                    // Reads button0, button1 and so on until the first missing or empty key. For
                    // example, button0 and button1 with no button2 give two buttons; a later
                    // button3 is never read.
                    case "buttonprompt":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/ButtonPrompt.ascx");
                            dialog.ID = "bp";
                            ButtonPrompt text = (ButtonPrompt)dialog;
                            List<string> buttonText = new List<string>();

                            int buttonCount = 0;
                            while (!String.IsNullOrEmpty(Request.QueryString["button" + buttonCount.ToString()]))
                            {
                                buttonText.Add(Request.QueryString["button" + buttonCount.ToString()]);
                                buttonCount++;
                            }

                            text.Buttons.AddRange(buttonText);
                            break;
                        }
                    
                    case "orderitems":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/OrderItemsDialog.ascx");
                            dialog.ID = "oid";
                            OrderItemsDialog oid = (OrderItemsDialog)dialog;
                            // Uses the list's own count as the next key, so adding item0 makes the
                            // loop read item1 next. It stops at the first missing or empty key.
                            while (!string.IsNullOrEmpty(Request.QueryString["item" + oid.Items.Count.ToString()]))
                            {
                                oid.Items.Add(Request.QueryString["item" + oid.Items.Count.ToString()]);
                            }
                            break;
                        }

                    // The message is set only when it is non-empty, so the control keeps its own
                    // text otherwise.
                    case "messagebox":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/MessageBox.ascx");
                            dialog.ID = "msg";
                            MessageBox msg = (MessageBox)dialog;

                            if (!String.IsNullOrEmpty(Request.QueryString["message"]))
                            {
                                msg.Text = Request.QueryString["message"];
                            }

                            break;
                        }

                    // The schedule picker and role picker dialogs take no parameters.
                    case "schedulepicker":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/SchedulePickerDialog.ascx");
                            dialog.ID = "spd";
                            break;
                        }

                    case "rolepicker":
                        {
                            dialog = base.LoadControl("~/UserControl/Dialogs/RolePickerDialog.ascx");
                            dialog.ID = "rpd";
                            break;
                        }

                    // Opens a member selector for a table column. "area" is "w" for the where list
                    // and anything else for the select list; colidx is an index within that list.
                    case "tablememberselector":
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid tableID = new Guid(Request.QueryString["tableid"]);
                            string area = Request.QueryString["area"];
                            int columnIndex = Convert.ToInt32(Request.QueryString["colidx"]); // The index is relative to either the whole of the where or select array

                            Table table = GetMvcWorkbook(tabID).Book.GetTable(tableID);

                            // May return null when no selector fits the column, and then no
                            // control is added to the page.
                            dialog = CreateTabularMemberSelector("tms", table, area, columnIndex);
                            break;
                        }

                    // Shows the properties of one member of a grid, found by axis, dimension index
                    // and member index.
                    case "gridmemberproperties":
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            Guid gridID = new Guid(Request.QueryString["gridid"]);
                            int axis = Convert.ToInt32(Request.QueryString["axis"]);
                            int dimensionIndex = Convert.ToInt32(Request.QueryString["dim"]);
                            int memberIndex = Convert.ToInt32(Request.QueryString["mem"]);

                            Grid submittedGrid = GetMvcWorkbook(tabID).Book.GetGrid(gridID);

                            dialog = base.LoadControl("~/UserControl/Dialogs/GridMemberPropertiesDialog.ascx");
                            dialog.ID = "gmp";

                            GridMemberPropertiesDialog gridMemberPropertiesDialog = (GridMemberPropertiesDialog)dialog;
                            gridMemberPropertiesDialog.Grid = submittedGrid;
                            gridMemberPropertiesDialog.Connection = submittedGrid.Report.Connection;

                            // is it from the row axis?
                            var axisMemberInfo = axis == 0 
                                ? submittedGrid.MembersOnColumns[dimensionIndex] 
                                : submittedGrid.MembersOnRows[dimensionIndex];

                            // just get me the MemberInfo for the selected row/column index
                            var memberInfo = axisMemberInfo[memberIndex];

                            // Only the member's unique name is handed over; the dialog uses the
                            // grid and connection set above to look up the rest.
                            gridMemberPropertiesDialog.Member = memberInfo.UniqueName;
                            break;
                        }

                    // The web authentication and Power BI authentication dialogs take no
                    // parameters.
                    case "webauthentication":
                        dialog = base.LoadControl("~/UserControl/Dialogs/WebAuthenticationDialog.ascx");
                        dialog.ID = "wa";
                        break;

                    case "multisheetoptionsdialog":
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            // The book lookup throws the expiry error when the tab is not open,
                            // before the control is loaded.
                            MvcWorkbook webBook = GetMvcWorkbook(tabID);

                            dialog = base.LoadControl("~/UserControl/Dialogs/MultisheetOptionsDialog.ascx");
                            dialog.ID = "msod";
                            MultisheetOptionsDialog msod = (MultisheetOptionsDialog)dialog;

                            msod.Book = webBook.Book;
                        }
                        break;

                    case "powerbiauth":
                        dialog = base.LoadControl("~/UserControl/Dialogs/PowerBIAuthenticationDialog.ascx");
                        dialog.ID = "pbia";
                        break;

                    // Needs an open analytics book and a sheet index; the dialog receives that
                    // sheet's layout.
                    case "analyticssortlayout":
                        {
                            Guid tabID = new Guid(Request.QueryString["tabid"]);
                            int sheetIndex = int.Parse(Request.QueryString["sheet"]);

                            // Read straight from OpenAnalyticsbooks, so a missing tab fails with
                            // the dictionary's own error rather than the expiry message.
                            AnalyticsMvcBook book = OpenAnalyticsbooks[tabID];

                            dialog = base.LoadControl("~/UserControl/Dialogs/AnalyticsSortLayoutDialog.ascx");
                            dialog.ID = "aslid";
                            AnalyticsSortLayoutDialog asl = (AnalyticsSortLayoutDialog)dialog;

                            asl.Layout = book.Book.Sheets[sheetIndex].Layout;
                        }
                        break;

                    // The tab id is optional. Without it the dialog is still added to the page,
                    // but with no book set.
                    case "analyticsbookaddsheetdialog":
                    {
                        dialog = base.LoadControl("~/UserControl/Dialogs/AnalyticsbookAddSheetDialog.ascx");
                        // Uses the ID "cc", the same ID the calculation dialogs use.
                        dialog.ID = "cc";
                        AnalyticsbookAddSheetDialog ccDialog = (AnalyticsbookAddSheetDialog)dialog;

                        string checkString = Request.QueryString["tabid"];

                        if ( string.IsNullOrEmpty(checkString))
                        {
                            break;
                        }

                        Guid tabID = new Guid(checkString);
                        AnalyticsMvcBook anbook = OpenAnalyticsbooks[tabID];

                        ccDialog.Book = anbook.Book;
                        break;
                    }

                    // Any name not matched above fails after the permission check has already
                    // accepted it.
                    default:
                        throw (new ArgumentException("dialog"));
                }
            }

            // At most one control is added, and only after its branch has finished setting it up.
            if (dialog != null) this.Page.Controls.Add(dialog);
        }

        /// <summary>
        /// Refuses a dialog name that is missing from the allow list, when one is configured, or
        /// that is on the deny list, when one is configured. With both lists set, a name must be
        /// allowed and not denied.
        /// </summary>
        private void CheckPermission(string dialogName)
        {
            string[] allowedDialogs = AppSettings.AllowedDialogs;
            if (allowedDialogs != null)
            {
                if (!allowedDialogs.Contains(dialogName)) throw new Exception("Access denied");
            }

            string[] disallowedDialogs = AppSettings.DisallowedDialogs;
            if (disallowedDialogs != null)
            {
                if (disallowedDialogs.Contains(dialogName)) throw new Exception("Access denied");
            }
        }

        private MvcWorkbook GetMvcWorkbook(Guid tabid)
        {
            MvcWorkbook webBook;

            // Only ordinary workbooks are searched. A tab that is not open, for example after the
            // session has expired, throws a warning-level logged exception carrying the service's
            // expiry message.
            if (!OpenWorkbooks.TryGetValue(tabid, out webBook))
            {
                throw (new LoggedException(new Exception(WcfWorkbookService.GetExpiryMessage(null))) { Severity = LoggedException.ExceptionSeverity.Warning });
            }

            return webBook;
        }

        /// <summary>
        /// Rebuilds a grid's members and numbers when its column members have never been filled or
        /// the book reports that it needs rendering; otherwise it does nothing.
        /// </summary>
        private void CheckAndRebuildGrid(WebBook book, Grid grd)
        {
            if (grd.MembersOnColumns == null || book.GridRequiresRendering(grd))
            {
                // The serialiser works on the sheet that holds the grid, cast to WebSheet, and
                // refreshes in UpdateNumbers mode.
                TalmeVio.View.GridSerialiser serialiser = new TalmeVio.Web.Mvc.View.GridSerialising.WebGridSerialiser(base.DataEngine, book, (WebSheet) ((Workbook)book).GetSheetForGrid(grd), grd, Grid.RefreshMode.UpdateNumbers);
                serialiser.RebuildGrid();
            }
        }

        /// <summary>
        /// Loads the shared member-selection dialog and sets its connection, hierarchy, whether
        /// selection types are allowed and the MoreChanges flag. Callers add any single-select or
        /// slicer settings afterwards.
        /// </summary>
        private MemberSelectionDialog CreateMemberSelector(String id, Connection conn, TalmeVio.Data.ReportDefinition.Dimension Hierarchy, bool AllowSelectionTypes, bool MoreChanges)
        {
            Control c = base.LoadControl("~/UserControl/Dialogs/MemberSelectionDialog.ascx");
            c.ID = id;
            MemberSelectionDialog memberSelectionDialog = (MemberSelectionDialog)c;
            memberSelectionDialog.MemberSelector.Connection = conn;
            memberSelectionDialog.MemberSelector.Hierarchy = Hierarchy;
            memberSelectionDialog.MemberSelector.AllowSelectionTypes = AllowSelectionTypes;
            memberSelectionDialog.MoreChanges = MoreChanges;

            return memberSelectionDialog;
        }

        /// <summary>
        /// Chooses a member selector for a table column from the kind of query behind the table. A
        /// report query maps the column to a dimension, and a tabular query maps it to a member
        /// column. It returns null when the query is neither kind, the index is past the end, or
        /// the column is not a member column.
        /// </summary>
        private Control CreateTabularMemberSelector(String id, Table tbl, string area, int columnIndex)
        {
            Control c = null;

            if (tbl.Query is Report report)
            {
                Axes colAxis;
                int dimIndex;

                // Where-area indexes are used as they are and point at the Filters axis.
                if (area == "w")
                {
                    colAxis = TalmeVio.Data.ReportDefinition.Axes.Filters;
                    dimIndex = columnIndex;
                }
                else // Select array index is shifted by the pivot position
                {
                    // A select-area index counts rendered columns and is first adjusted for the
                    // pivot position before it picks a dimension on the Rows axis.
                    new TableController(this.DataEngine, tbl).AdjustColumnFromRender(ref columnIndex);

                    colAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
                    dimIndex = columnIndex;
                }

                // Only the upper bound is checked; an index past the last dimension returns null.
                if (dimIndex >= report.Axes[colAxis].Dimensions.Count) return null;

                return CreateMemberSelector(id, report.Connection, report.Axes[colAxis].Dimensions[dimIndex], true, false);
            }

            if (tbl.Query is TalmeVio.Data.TabularDefinition.TabularReport tr)
            {
                TalmeVio.Data.Connection conn = tr.Connection;
                TalmeVio.Data.TabularDefinition.MemberColumn mc;

                if (area == "w")
                {
                    // Where and select columns that are not member columns become null through the
                    // as cast, and fall through to a null result.
                    mc = tr.WhereColumns[columnIndex] as TalmeVio.Data.TabularDefinition.MemberColumn;
                }
                else
                {
                    new TableController(this.DataEngine, tbl).AdjustColumnFromRender(ref columnIndex);

                    mc = tr.SelectColumns[columnIndex] as TalmeVio.Data.TabularDefinition.MemberColumn;
                }

                // Hierarchy columns get the hierarchy selector, and any other member column gets
                // the flat column selector.
                if (mc is TalmeVio.Data.TabularDefinition.HierarchyColumn hc)
                {
                    c = base.LoadControl("~/UserControl/Dialogs/TabularHierarchyMemberSelectionDialog.ascx");
                    c.ID = id;
                    TabularHierarchyMemberSelectionDialog msd = (TabularHierarchyMemberSelectionDialog)c;
                    msd.TabularHierarchyMemberSelector.Connection = conn;
                    msd.TabularHierarchyMemberSelector.Hierarchy = hc;
                }
                else if (mc != null)
                {
                    c = base.LoadControl("~/UserControl/Dialogs/TabularMemberSelectionDialog.ascx");
                    c.ID = id;
                    TabularMemberSelectionDialog msd = (TabularMemberSelectionDialog)c;
                    msd.TabularMemberSelector.Connection = conn;
                    msd.TabularMemberSelector.Column = mc;
                }
            }

            // Null for a tabular column that is not a member column, and for a query that is
            // neither type.
            return c;
        }
    }
}
