/*
 * Routes one menu or ribbon command string, with an optional parameter, to the matching action,
 * mostly a method on m_oCore. The command first passes gates in a fixed order: a case-insensitive
 * sheet-copy shortcut, a check that Excel can be updated, and a licence check that exempts a few
 * commands. Inside the try block, prefix checks run before the large switch on the lower-cased
 * command, so an earlier prefix match wins, and an extension command can replace the command text
 * before the later checks run. Errors are logged and shown to the user. The finally block clears
 * IsNewWorkbook on the active cell's workbook, and favourites are refreshed afterwards only when
 * the chosen case set the flag for it.
 */
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Extensions.UI;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using TalmeVio.Data.Access;
using TalmeVio.ViewModel.Forms;
using Google.Apis.Auth.OAuth2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;
using MenuItem = TalmeVio.Extensions.UI.MenuItem;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Range = TalmeVio.Excel.Model.Range;
using Workbook = TalmeVio.Model.Workbook;
using Worksheet = TalmeVio.Model.Worksheet;
using BusinessChart = TalmeVio.Excel.Model.BusinessChart;

namespace TalmeVio.Excel.Addin
{
    public partial class Menu : IDisposable
    {
        /// <summary>
        /// Handles a menu interaction from Excel.
        /// </summary>
        /// <param name="strOption">the menu command</param>
        /// <param name="strParm">an option menu command parameter</param>
        public void HandleMenuItem(string strOption, string strParm)
        {
            // Keeps the caller's casing, because strOption is lower-cased below and may be
            // replaced by an extension's result. The small-multiple business chart branch in the
            // default case reads its case-sensitive suffix from this copy.
            string strOptionOriginal = strOption;
            // Raised before any gate, so it fires even for commands that the usability or licence
            // checks later reject, and for commands that match nothing.
            TalmeVio.ViewModel.Forms.FormExtensions.OnUserInteractionOccurred();
            // Set only by switch cases whose dialogs may add a favourite. It is read after the try
            // block to decide whether UpdateFavourites runs.
            bool refreshFavourites = false;
            // A null or whitespace parameter is logged as "[empty]", so the log entry still shows
            // that no parameter came with the command.
            _logger.Information("{caller} {option} with {param}", _logger.CallerName("HandleMenuItem"), strOption, string.IsNullOrWhiteSpace(strParm) ? "[empty]" : strParm);

            //Hard case sensitive menus, these are added for i18n as they push events in TitleCase.
            //

            // I18n specific menu strings
            //
            if (strOption.ToLower() == "sheetcopysheet")
            {
                // Matched with a current-culture ToLower before the command is normalised. It
                // returns before the usability and licence gates, so a sheet copy runs even when
                // those gates would reject other commands. The finally block below is not reached
                // from here.
                m_oCore.CopySheet();
                return;
            }

            //OK to assume in English for the remainder
            //
            strOption = strOption.ToLower(CultureInfo.InvariantCulture);

            // Check the ribbon is usable
            //
            bool limitedMacro;
            // CanUpdateExcel reports through limitedMacro whether the block is the limited kind.
            // When the workbook set cannot update Excel, every command except the one named below
            // is dropped without a message.
            if (!m_oWorkbookSet.CanUpdateExcel(out limitedMacro))
            {
                // Only the pairing of limitedMacro true with mnuunblacklistworkbook gets past this
                // point. For example, limitedMacro false with mnuunblacklistworkbook returns, and
                // limitedMacro true with mnuinsertgrid also returns. Only limitedMacro true with
                // mnuunblacklistworkbook reaches the switch and calls ReactivateWorkbook.
                if (!limitedMacro || strOption != "mnuunblacklistworkbook")
                {
                    return;
                }
            }

            // With an invalid licence, only the six listed commands get through: the about and
            // register commands and one more, each in a ribbon and an in-cell form. Anything else
            // is logged as a warning, and the licence status is shown instead. The test uses the
            // lower-cased command, so the caller's casing does not matter here.
            if (!m_oWorkbookSet.LicenseCheck.IsValid && strOption != "mnuabouttalmevio" && strOption != "mnuregister"
                && strOption != "mnuyoutube" && strOption != "mnuincellabouttalmevio" && strOption != "mnuincellregister"
                && strOption != "mnuincellyoutube")
            {
                _logger.Warning("{caller} found unlicensed", _logger.CallerName("HandleMenuItem"));
                m_oCore.ShowLicenseStatus();
                return;
            }

            // Captured before the try so that the finally block can reach the cell's workbook. The
            // grid branch below may replace it, and the cases that act on a cell use whatever
            // value it holds by then. It can be null, which the grid-or-table case and the finally
            // block both check.
            Range rngActive = m_oWorkbookSet.ActiveCell;
            // Every return inside this try still runs the finally block, so commands handled by
            // the prefix checks also clear IsNewWorkbook. The returns before this point skip it.
            try
            {
                // The prefix checks run in this order, and each returns on a match. A command
                // starting with dyn, fav, tm1view, allgrid, alltable, allfreestylereport,
                // allpivotview or gridmnuaction therefore never reaches the switch. A dyn command
                // ends here with only the logging and the finally block.
                if (strOption.StartsWith("dyn"))
                {
                    // Dynamic menu entries handled in handling code
                    // Do nothing
                    return;
                }

                // InsertFavourite receives the whole lower-cased command, prefix included, rather
                // than a stripped identifier.
                if (strOption.StartsWith("fav"))
                {
                    m_oCore.InsertFavourite(strOption);
                    return;
                }

                if (strOption.StartsWith("tm1view"))
                {
                    // Replace removes every occurrence of tm1view, not only the leading one, so
                    // tm1viewsales becomes sales. The identifier is already lower-case, while
                    // strParm keeps the caller's text.
                    m_oCore.InsertView(strOption.Replace("tm1view", ""), strParm);
                    return;
                }

                // The allgrid, alltable, allfreestylereport and allpivotview handlers each receive
                // the full lower-cased command string, prefix included.
                if (strOption.StartsWith("allgrid"))
                {
                    m_oCore.AllGridsGridSelected(strOption);
                    return;
                }

                if (strOption.StartsWith("alltable"))
                {
                    m_oCore.AllTablesTableSelected(strOption);
                    return;
                }

                if (strOption.StartsWith("allfreestylereport"))
                {
                    m_oCore.AllFreestyleReportsFreestyleSelected(strOption);
                    return;
                }

                if (strOption.StartsWith("allpivotview"))
                {
                    m_oCore.RefreshObjectsForPivotView(strOption);
                    return;
                }

                // This check has to stay ahead of the generic grid check and the switch. Otherwise
                // a gridmnuaction command would be handled as a grid command and end in the
                // default case, which ignores it.
                if (strOption.StartsWith("gridmnuaction"))
                {
                    // The text after the prefix is parsed as an invariant-culture integer, so
                    // gridmnuaction3 passes 3. An empty or non-numeric suffix makes int.Parse
                    // throw a FormatException, which the catch block logs and shows.
                    m_oCore.HandleGridLinkAction(int.Parse(strOption.Replace("gridmnuaction", ""), CultureInfo.InvariantCulture));
                    return;
                }

                // Extensions
                //
                if (strOption.StartsWith("ext"))
                {
                    // A null result from GetExtensionMenu leaves strOption unchanged. An ext
                    // command matches no later prefix or switch case, so it then ends in the
                    // default case without doing anything.
                    MenuItem oExtMenu = GetExtensionMenu(strOption);

                    // Fire the extension event
                    if (oExtMenu != null)
                    {
                        // The extension's return value is lower-cased and becomes the command to
                        // run. The earlier prefix checks have already been passed, so a returned
                        // fav, tm1view, allgrid or gridmnuaction command is not handled by them.
                        // Only the flex, grid, dashrib, design, aspect and execscript checks and
                        // the switch can still match it.
                        strOption = oExtMenu.FireOnClick(oExtMenu.Name, m_oWorkbookSet.GetWorkbook()).ToLower();
                    }

                    // When an extension returns an empty command, handling stops here, and only
                    // the finally block runs.
                    if (string.IsNullOrEmpty(strOption))
                    {
                        return;
                    }
                }

                // Flex report items

                if (strOption.StartsWith("flexexpandto"))
                {
                    // If strParm is not an integer, this branch neither calls anything nor
                    // returns. The command then falls through the remaining checks to the default
                    // case, which ignores it. For example, strParm "2" expands to level 2, while
                    // "two" does nothing.
                    int nLevel = 0;
                    if (int.TryParse(strParm, out nLevel))
                    {
                        m_oCore.HandleFlexExpandTo(nLevel);
                        return;
                    }
                }

                // The drill target is passed on as the raw parameter, with no parsing or checking
                // here.
                if (strOption.StartsWith("flexdrillto"))
                {
                    m_oCore.HandleFlexDrillTo(strParm);
                    return;
                }

                // Only grid commands that carry a parameter go through GetGridRibbonDefaultCell.
                // It receives the current active cell and returns the cell used for the rest of
                // the method, including the finally block. Grid commands without a parameter keep
                // the original active cell.
                if (strOption.StartsWith("grid") && !String.IsNullOrEmpty(strParm))
                {
                    // Handle our grid submenu items
                    rngActive = GetGridRibbonDefaultCell(strOption, strParm, rngActive);
                    // A null cell ends handling. Because rngActive is then null, the finally block
                    // leaves IsNewWorkbook untouched.
                    if (rngActive == null)
                    {
                        // This is not part of an explicit dashboard but actually on a worksheet
                        return;
                    }
                }

                // The full lower-cased command, prefix included, goes to HandleDashRibbon.
                if (strOption.StartsWith("dashrib"))
                {
                    m_oCore.ExcelDashboardHelper.HandleDashRibbon(strOption);
                    return;
                }

                // Every command beginning with design goes to the designer ribbon handler, so
                // switch cases cannot use that prefix. mnuenterdesign is unaffected because it
                // begins with mnu.
                if (strOption.StartsWith("design"))
                {
                    m_oCore.HandleDesignerRibbon(strOption);
                    return;
                }

                // aspect switch, prefabs etc

                if (strOption.StartsWith("aspect"))
                {
                    // For aspect commands only strParm is used; the text after the prefix is
                    // ignored.
                    m_oCore.SwitchAspect(strParm);
                    return;
                }

                // This form passes strParm to ExecuteScript, whereas the switch's mnuexecutescript
                // case calls the overload with no arguments.
                if (strOption.StartsWith("execscript"))
                {
                    m_oCore.ExecuteScript(strParm);
                    return;
                }

                // Handle the rest
                //
                switch (strOption)
                {
                    case "mnutest":
                        // Opens a modal test form on the current workbook's first connection.
                        // First throws InvalidOperationException when there are no connections,
                        // and the cast throws if GetWorkbook does not return a
                        // TalmeVio.Model.Workbook; the catch block reports either. The using block
                        // disposes the form once ShowDialog returns.
                        using (SetFunctionTestForm oTest = new SetFunctionTestForm(m_oWorkbookSet, m_oWorkbookSet.GetWorkbook(), ((Workbook)m_oWorkbookSet.GetWorkbook()).Connections.First()))
                        {
                            oTest.ShowDialog();
                        }
                        break;

                    // TUTORIAL
                    //
                    case "mnusample1":
                    case "mnusample2":
                    case "mnututorial1":
                    case "mnututorial2":
                        // Substring(3) drops the mnu prefix to form the file name, so mnusample1
                        // opens sample1.xlsx and mnututorial2 opens tutorial2.xlsx. A new case
                        // here needs a file whose name matches the text after that prefix.
                        m_oCore.OpenSampleWorkbook(strOption.Substring(3) + ".xlsx");
                        break;

                    case "mnusamplereports":
                        // Process.Start with a web address hands it to the shell, which opens it
                        // in the default browser. No result is checked.
                        System.Diagnostics.Process.Start("https://www.reports-vendor.example/resources/sample-reports/");
                        break;

                    case "mnuincellregister":
                    case "mnuregister":
                        // This is the same action the licence gate takes for unlicensed users.
                        // Both of these commands are exempt from that gate, so they work while the
                        // licence is invalid.
                        m_oCore.ShowLicenseStatus();
                        break;

                    case "mnuincellyoutube":
                    case "mnuyoutube":
                        m_oCore.ShowYouTube();
                        break;

                    case "mnuinsertquerytable":
                        m_oCore.InsertTableReport();
                        break;

                    case "mnuinsertincellchart":
                        //Incell charts are not dynamic, show our form to insert a formula
                        m_oCore.ShowInsertSparkFormula();
                        break;

                    case "incellmnuedit":
                        m_oCore.ShowEditIncellChart();
                        break;

                    case "incellmnudelete":
                        m_oCore.DeleteIncellChart();
                        break;

                    // Four command names open the same about box: the licence-exempt ribbon and
                    // in-cell about commands, mnuabouttgk and mnuabout.
                    case "mnuincellabouttalmevio":
                    case "mnuabouttgk":

                    case "mnuabouttalmevio":
                    case "mnuabout":
                        m_oCore.ShowAboutBox();
                        break;

                    // CELL PARAMETERS
                    //
                    case "cellparametersadd":
                        m_oCore.AddCellParameter();
                        break;

                    case "cellparametersupdate":
                        m_oCore.UpdateCellParameter();
                        break;

                    case "cellparametersdelete":
                        m_oCore.DeleteCellParameter();
                        break;

                    // Tools
                    case "mnumanageconnections":
                    case "mnugrpconnections":
                        // Both connection commands call ShowManageMDConnections with the same
                        // arguments, false and QueryTypes.Any.
                        m_oCore.ShowManageMDConnections(false, QueryTypes.Any);
                        break;

                    case "mnusaptest":
                        m_oCore.SapTest();
                        break;

                    // Data Entry
                    case "entrysave":
                        m_oCore.DataEntrySave();
                        break;

                    case "entrydiscard":
                        m_oCore.DataEntryDiscard();
                        break;

                    case "entryinsertrow":
                        m_oCore.DataEntryInsert();
                        break;

                    case "entrydeleterow":
                        m_oCore.DataEntryDelete();
                        break;

                    // Comments
                    case "mnusetsheetcommentparameters":
                        m_oCore.TempSetSheetCommentParameters();
                        break;

                    case "mnucommenttaskpane":
                        m_oCore.ToggleCommentTaskPane();
                        break;

                    case "mnuworkbookslicers":
                    case "mnutoggleworkbookslicers":
                        m_oCore.ToggleSlicersTaskPane();
                        break;

                    case "mnutogglechatgptpane":
                        m_oCore.ToggleChatGPTTaskPane();
                        break;

                    // Cube Display
                    //
                    case "mnuenterdesign":
                        m_oCore.ShowDesignerRibbon();
                        break;

                    case "mnumanagecalcs":
                        m_oCore.ShowManageMdxCalculations();
                        break;

                    case "mnumanagewriteback":
                        m_oCore.ShowManageWritebackForm();
                        break;

                    case "mnumanageaspects":
                        m_oCore.ManageAspects();
                        break;

                    case "mnumanagegridlinks":
                        m_oCore.ShowManageGridLinks();
                        break;

                    case "mnuclearworkbook":
                        m_oCore.ClearWorkbook();
                        break;

                    case "mnuconvertallgridstovalues":
                        m_oCore.ConvertAllGridsToValues();
                        break;

                    case "mnudeleteconnectedobjects":
                        m_oCore.DeleteConnectedObjects();
                        break;

                    case "mnuscheduling":
                        m_oCore.ManageScheduling();
                        break;

                    // INSERTION
                    //
                    // LINKED OBJECTS
                    //
                    case "dashinsertgrid":
                    case "mnuinsertgrid":
                    case "mnugrpgridortable":
                        // This case needs an active cell to decide what to edit. Without one it
                        // does nothing, and refreshFavourites stays false.
                        if (rngActive == null)
                        {
                            break;
                        }
                        // Looks up all three kinds of object at the active cell. The code treats a
                        // null grid or a null out value as meaning there is no object of that
                        // kind.
                        Grid oGrid = m_oWorkbookSet.GetGrid(rngActive);
                        Table oTable;
                        ((Worksheet)m_oWorkbookSet.GetWorksheet()).TryGetTable(rngActive.Location, out oTable);
                        QueryGenerator oQueryGenerator;
                        ((Worksheet)m_oWorkbookSet.GetWorksheet()).TryGetQueryGenerator(rngActive.Location, out oQueryGenerator);
                        // Editing takes priority over inserting, in this order: a grid whose
                        // gridmnuEditGrid item passes CheckGridMenuItem, then a table, then a
                        // query generator; otherwise a new grid is inserted. For example, a cell
                        // inside both a table and a grid that fails the check opens the table
                        // editor.
                        if (oGrid != null && CheckGridMenuItem("gridmnuEditGrid", oGrid))
                        {
                            m_oCore.EditGrid();
                        }
                        else if (oTable != null)
                        {
                            m_oCore.TableEdit();
                        }
                        else if (oQueryGenerator != null)
                        {
                            m_oCore.EditQueryGenerator(null);
                        }
                        else
                        {
                            m_oCore.InsertGrid();
                        }
                        refreshFavourites = true; //in case user inserts favourite as grid
                        break;

                    // Widgets
                    //
                    case "mnuworkbookoptions":
                        m_oCore.ShowWorkbookOptions();
                        break;

                    case "mnulordanorlogging":
                        m_oCore.ShowLordanorLogging();
                        break;

                    case "mnualerts":
                        m_oCore.ManageAlerts();
                        break;

                    case "mnuincellapplicationoptions":
                    case "mnuapplicationoptions":
                        m_oCore.ShowAppOptions();
                        break;

                    //MEASURE SMALL MULTIPLES
                    //
                    case "dashinsertsmallmultiple":
                    case "mnuinsertsmallmultiple":
                    case "mnuinsertsmallmultiplesubitem":
                        // The cube variant passes null for both arguments and sets
                        // refreshFavourites. The range and SQL variants below pass the same nulls
                        // but leave the flag unset.
                        m_oCore.InsertSmallMultiplesForCube(null, null);
                        refreshFavourites = true; //in case user inserts favourite in grid
                        break;

                    case "mnuinsertsmallmultipleexcel":
                        m_oCore.InsertSmallMultiplesForRange(null, null);
                        break;

                    case "mnuinsertsmallmultiplesql":
                        m_oCore.InsertSmallMultiplesForSql(null, null);
                        break;

                    // SLICERS

                    case "mnugroupslicers":
                        m_oCore.InsertAnySourceSlicer();
                        refreshFavourites = true; //in case user inserts favourite slicer
                        break;

                    case "dashinsertcombobox":
                    case "mnuinsertcombobox":
                        m_oCore.InsertDimensionSlicer(null);
                        refreshFavourites = true; //in case user inserts favourite slicer
                        break;

                    case "mnuinsertwidget":
                    case "dashinsertwidget":
                        m_oCore.InsertWidget();
                        break;

                    case "mnuslicerlist":
                    case "dashinsertslicerlist":
                        m_oCore.InsertDimensionSlicerList();
                        refreshFavourites = true; //in case user inserts favourite slicer
                        break;

                    case "dashinsertmap":
                    case "mnuinsertmap":
                        m_oCore.InsertMap();
                        refreshFavourites = true; //in case user inserts favourite map data source
                        break;

                    case "dashinserttreemap":
                    case "mnuinserttreemap":
                        m_oCore.InsertTreemap();
                        refreshFavourites = true; //in case user inserts favourite map data source
                        break;

                    case "mnuinsertcommentframe":
                        m_oCore.InsertCommentFrame();
                        break;

                    case "mnupowerbireport":
                        m_oCore.InsertPowerBIReport();
                        break;

                    case "mnupowerbidashboard":
                        m_oCore.InsertPowerBIDashboard();
                        break;

                    case "mnupowerbitile":
                        m_oCore.InsertPowerBITile();
                        break;

                    case "mnurepeater":
                    case "dashinsertrepeater":
                        m_oCore.InsertRepeater();
                        break;

                    //CONTAINERS
                    //
                    case "mnudashboardsheet":
                        m_oCore.InsertDashboardSheet();
                        break;

                    // FREESTYLE REPORTS

                    case "mnuinsertfreestylereport":
                    case "mnuinsertfreestylereportrange":
                        m_oCore.InsertFreestyleReport();
                        break;

                    case "mnuinsertfreestylereportnew":
                        m_oCore.InsertNewFreestyleReport();
                        refreshFavourites = true; //in case user inserts favourite as grid
                        break;

                    // Business charts
                    //
                    case "mnuinsertbusinesschartvariance":
                    case "mnuinsertbusinesschartwaterfall":

                    case "mnuinsertbusinesschartcomparevalues":
                    case "mnuinsertbusinesschartvalueswithvarianceoffset":
                    case "mnuinsertbusinesschartvalueswithforecast":
                    case "mnuinsertbusinesschartvalueswithforecasttwocolumns":

                    case "mnuinsertbusinesschartclusteredcolumns":
                    case "mnuinsertbusinesschartstackedcolumns":
                    case "mnuinsertbusinesschartstackedcolumns100":

                        //
                        SeriesChartType eChartType;
                        int nChartStyle;
                        // GetBusinessChartParameters maps the lower-cased command to a style
                        // number in Item1 and a SeriesChartType in Item2.
                        Tuple<int, SeriesChartType> p = GetBusinessChartParameters(strOption);
                        nChartStyle = p.Item1;
                        eChartType = p.Item2;

                        // The command text is passed along with the derived style and type, so
                        // InsertBusinessChart still receives which of the nine listed business
                        // chart commands was picked.
                        m_oCore.InsertBusinessChart(strOption, nChartStyle, eChartType);
                        break;

                    //XL CHARTSd
                    //
                    case "mnuinsertexcelbusinesssample":
                        m_oCore.InsertExcelBusinessChartSample();
                        break;

                    // VIEWPORTS
                    //
                    case "dashinsertviewport":
                    case "mnuinsertscollableviewport":
                        m_oCore.InsertScollableViewport();
                        break;

                    case "dashinsertpagedviewport":
                    case "mnuinsertpagedviewport":
                        m_oCore.InsertPagedViewport();
                        break;

                    case "mnuinsertscollableviewportwithtrigger":
                        m_oCore.InsertScollableViewportWithTrigger();
                        break;

                    // Treemaps
                    case "mnuinserttgktreemap":
                        // Unlike mnuinserttreemap, which calls InsertTreemap with no arguments,
                        // this command passes false and DataSourceTypes.Range.
                        m_oCore.InsertTreemap(false, DataSourceTypes.Range);
                        refreshFavourites = true; //in case user inserts favourite as datasource
                        break;

                    // Tables
                    case "mnuinserttable":
                    case "mnuinserttablesql":
                        // mnuinsertquerytable above also calls InsertTableReport, but only these
                        // two table commands set refreshFavourites.
                        m_oCore.InsertTableReport();
                        refreshFavourites = true; //in case user inserts favourite as datasource
                        break;

                    case "mnuinsertibcstable":
                        m_oCore.InsertIbcsTableReport();
                        break;

                    case "mnuinserttablejoined":
                        m_oCore.InsertJoinedTableReport();
                        refreshFavourites = true;
                        break;

                    case "mnuinsertslicersql":
                        m_oCore.InsertTableSlicer();
                        break;

                    case "mnuinsertannotedviewport":
                        // The manual and automatic annotated viewports differ only in this flag:
                        // mnuinsertannotedviewport passes false, and the auto variant passes true.
                        m_oCore.InsertAnnotatedViewport(false);
                        break;

                    case "mnuinsertannotedviewportauto":
                        m_oCore.InsertAnnotatedViewport(true);
                        break;

                    case "mnuinsertriskmap":
                        m_oCore.InsertRiskMap();
                        break;

                    //Excel Slicers
                    //
                    case "mnuinsertslicerexcel":
                    case "mnuinsertslicerexcelincell":
                    case "mnuinsertslicerexceltgk":
                        // All three Excel slicer commands call one handler with no argument, so
                        // the handler does not receive which of them was clicked.
                        m_oCore.InsertExcelSlicer();
                        break;

                    // COMPATIBILITY
                    //
                    case "mnuimportpanorama":
                        m_oCore.ImportPanorama();
                        break;

                    case "mnuimportproclarity":
                        m_oCore.ImportProclarity();
                        break;

                    case "mnuinserttabularmembers":
                        m_oCore.InsertTabularMembers();
                        break;

                    // MULTISHEET TEMPLATE SERIALISER
                    // Master\Children workbook serialiser
                    //
                    case "mnumultisheettemplateserialiser":
                        m_oCore.GenerateMultisheetTemplateWorkbook();
                        break;

                    case "mnuinsertpager":
                        m_oCore.InsertPager();
                        break;

                    // TABLES
                    //
                    case "tablemnuproperties":
                    case "tblmnutableproperties":
                        // Where a table action is listed under both a tablemnu and a tblmnu name,
                        // both names run the same handler.
                        m_oCore.TableProperties();
                        break;

                    case "tablemnuedit":
                    case "tblmnuedittable":
                        m_oCore.TableEdit();
                        refreshFavourites = true;
                        break;

                    case "tablemnusqleditparameters":
                        m_oCore.TableEditParameters();
                        break;


                    case "tablemnurefresh":
                    case "tblmnurefreshtable":
                        m_oCore.TableRefreshWithOverride();
                        break;

                    case "tablemnuheaderpivot":
                    case "tablemnuheaderunpivot":
                        m_oCore.TableTogglePivot();
                        break;

                    case "tablemnuheaderaddcolumn":
                    case "tblmnuinsertcalc":
                        m_oCore.TableAddColumn();
                        break;

                    case "tablemnuheadercalceditcolumn":
                        m_oCore.TableEditColumn();
                        break;

                    case "tablemnuheadercalcremovecolumn":
                        m_oCore.TableRemoveColumn();
                        break;

                    case "tablemnucopytable":
                        m_oCore.CopyTable();
                        break;

                    case "tablemnuconvertvalues":
                        m_oCore.TableConvertToValues();
                        break;

                    case "tablemnubreakout":
                        m_oCore.TableBreakout();
                        break;

                    case "tablemnudelete":
                        m_oCore.TableDelete();
                        break;

                    case "tablemnudatadrilldown":
                        m_oCore.TableDrillDown();
                        break;

                    case "tablemnudatadrillup":
                        m_oCore.TableDrillUp();
                        break;

                    case "tablemnuheaderformat":
                    case "tablemnudataformat":
                        // The TableFormat flags are false, false for the plain header and data
                        // formats, false, true for the column conditional format, and true, true
                        // for the table conditional format.
                        m_oCore.TableFormat(false, false);
                        break;

                    case "tablemnudataconditionalformatcolumn":
                        m_oCore.TableFormat(false, true);
                        break;

                    case "tablemnudataconditionalformattable":
                        m_oCore.TableFormat(true, true);
                        break;

                    case "tablemnuaddpager":
                        m_oCore.TableAddPager();
                        break;

                    case "tablemnuaddchartauto":
                    case "tablemnuaddchartmanual":
                        // strOption is already lower-case, so blnAuto is true only for the auto
                        // command, and the manual command passes false.
                        bool blnAuto = (strOption.ToLower() == "tablemnuaddchartauto");
                        m_oCore.TableAddChart(blnAuto);
                        break;

                    case "tablemnuheadersortingasc":
                    case "tblmnusortasc":
                        // Ascending and descending sort each accept a tablemnuheader name and a
                        // tblmnu name. The clear case below calls TableSortClear for either of its
                        // two names.
                        m_oCore.TableSort(SortingDirection.Ascending);
                        break;

                    case "tblmnusortdesc":
                    case "tablemnuheadersortingdesc":
                        m_oCore.TableSort(SortingDirection.Descending);
                        break;

                    case "tablemnuheadersortingclear":
                    case "tblmnusortclear":
                        { m_oCore.TableSortClear(); }
                        break;

                    case "tablemnuheaderaddslicer":
                    case "tablemnuwhereaddslicer":
                        m_oCore.TableAddSlicer();
                        break;

                    // LORDANOR
                    //
                    case "mnuincellhelp":
                        // Each help command opens its own web page through the shell and returns
                        // at once; the in-cell command has a page separate from mnuhelp.
                        System.Diagnostics.Process.Start("https://help.reports-vendor.example/in-cell-chart-designer-0502be0b-8ee5-4428-9013-c465404c6e4f");
                        break;

                    case "mnuhelp":
                        System.Diagnostics.Process.Start("https://help.reports-vendor.example/xl-reporting-4fa3d997-207a-4257-aba7-e73579e4f55c");
                        break;

                    case "mnumanageflexreporting":
                        m_oCore.ManageFlexReporting();
                        break;

                    case "mnumanagecubealiases":
                        m_oCore.ManageCubeAliases();
                        break;

                    case "mnuauditworkbook":
                        m_oCore.AuditWorkbook();
                        break;

                    // FORMULA GENERATION
                    //
                    // INSERTION
                    //
                    case "formaddcomment":
                        m_oCore.ShowFormulaCubeComment();
                        break;

                    case "mnurefreshformula":
                        m_oCore.RefreshFormula();
                        break;

                    case "mnurefreshselection":
                        m_oCore.RefreshSelection();
                        break;

                    case "formeditxl3propertylookup":
                        m_oCore.ShowEditPropertyLookup();
                        break;

                    // UPDATE LINKED OBJECTS

                    case "mnuinsertxl3memberlookup":
                        m_oCore.ShowInsertMemberLookup();
                        break;

                    case "mnuinsertxl3membernavigate":
                        m_oCore.ShowInsertMemberNavigate();
                        break;

                    case "mnuinsertxl3memberproperty":
                        m_oCore.ShowInsertPropertyLookup();
                        break;

                    case "mnuinsertxl3memberalias":
                        m_oCore.ShowInsertAliasLookup();
                        break;

                    case "mnuinsertxl3link":
                    case "mnuinserttgklink":
                        m_oCore.ShowInsertLink();
                        break;

                    case "mnuinsertxl3webreportlink":
                    case "mnuinserttgkwebreportlink":
                        m_oCore.ShowInsertWebReportLink();
                        break;

                    case "mnuinsertxl3lookup":
                        m_oCore.ShowInsertLookup();
                        break;

                    case "mnuinsertxl3ranklookup":
                        m_oCore.ShowInsertRanking();
                        break;

                    case "mnuinsertxl3dataserieslookup":
                        m_oCore.ShowInsertDataSeriesForm();
                        break;

                    case "mnuinsertxl3sparkchart":
                        // mnuinsertxl3sparkchart opens the same insert form as mnuinsertincell1,
                        // both with MicroChartTypes.Line.
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Line);
                        break;

                    // PROPAGATE LINKED OBJECTS

                    case "formpropagate":
                        m_oCore.PropagateFormula();
                        break;

                    // BREAK OUT

                    case "formbreakout":
                    case "formbreakoutranking":
                        // The ranking break-out shares BreakoutFormula with the plain break-out.
                        m_oCore.BreakoutFormula();
                        break;

                    case "mnuinsertformulareport":
                        m_oCore.InsertFormulaReport();
                        refreshFavourites = true; //in case user inserts favourite as data source
                        break;

                    case "formspreadxl3lookup":
                        m_oCore.DoFormulaSpread();
                        break;

                    case "formeditxl3lookup":
                        m_oCore.ShowEditLookup();
                        break;

                    case "formeditxl3memberlookup":
                        m_oCore.ShowEditMemberLookup();
                        break;

                    case "formeditxl3link":
                        m_oCore.ShowEditLink();
                        break;

                    case "formeditquerytable":
                        m_oCore.ShowEditQueryTable();
                        break;

                    case "formeditxl3webreportlink":
                        m_oCore.ShowEditWebReportLink();
                        break;

                    case "formchangesparkcharttype":
                        m_oCore.EditSparkChartType();
                        break;

                    case "formformatsparkchart":
                        m_oCore.FormatSparkChart();
                        break;

                    // SPARKCHART
                    //
                    case "sparkchartmnugotoformula":
                        m_oCore.GoToSparkChartFormula();
                        break;

                    case "sparkchartmnuformat":
                        m_oCore.FormatSparkChartFormula();
                        break;

                    case "gridmnuaddcomment":
                        // gridmnuaddcomment and gridmnugridcomments further down both call
                        // ShowGridComment.
                        m_oCore.ShowGridComment();
                        break;

                    case "gridmnusearchcomment":
                        m_oCore.ShowCubeCommentSearch();
                        break;

                    // DRILL ACROSS
                    //
                    case "griddrillacross_hierarchy":
                        // The drill-across commands pass strParm unchanged, so the target comes
                        // from the menu parameter rather than the command text.
                        m_oCore.DrillAcrossHierarchy(strParm);
                        break;

                    case "griddrillacross":
                    case "griddrillacross_level":
                        // griddrillacross without a suffix is handled the same way as the level
                        // variant.
                        m_oCore.DrillAcrossLevel(strParm);
                        break;

                    case "sparkchartgridmnuformat":
                        m_oCore.FormatGridInCellChart();
                        break;

                    // CHARTING
                    //
                    case "gridmnuchartlowestmembers":
                        // The four chart commands differ only in the GridChartAreaTypes value they
                        // pass: Lowest, Highest, All or Level.
                        m_oCore.GridChart(GridChartAreaTypes.Lowest);
                        break;

                    case "gridmnucharthighestmembers":
                        m_oCore.GridChart(GridChartAreaTypes.Highest);
                        break;

                    case "gridmnuchartallmembers":
                        m_oCore.GridChart(GridChartAreaTypes.All);
                        break;

                    case "gridmnuchartlevel":
                        m_oCore.GridChart(GridChartAreaTypes.Level);
                        break;

                    case "gridmnuchartmanage":
                        m_oCore.ManageGridCharts();
                        break;

                    case "gridmnugridtosmallmultiple":
                        m_oCore.GridToSmallMultiple();
                        break;

                    // Axis Naming sets\ranges
                    //

                    case "gridmnuaxiscreateset":
                        m_oCore.CreateAxisNamedSet();
                        break;

                    case "gridmnuaxissetfunctions":
                        m_oCore.EditAxisSetFunctions();
                        break;

                    case "gridmnuaxisclear":
                        m_oCore.ClearAxisSetFunctions();
                        break;

                    // REFRESH
                    //
                    case "gridmnurefreshgrid":
                        m_oCore.RefreshGridWithOverride();
                        break;

                    // CHARTING
                    //
                    case "gridmnuaddmessagechart":
                        m_oCore.InsertMessageLineChart();
                        break;

                    // UPDATE
                    //

                    case "gridmnuupdatedata":
                        m_oCore.RefreshSelectedGrid(true);
                        break;

                    case "gridmnueditgrid":
                        m_oCore.EditGrid();
                        refreshFavourites = true; //in case user inserts favourite as grid
                        break;

                    // DELETE GRID
                    case "gridmnudeletegrid":
                        // Deleting a grid and converting it to values share DeleteGrid. The only
                        // difference is the argument: true for gridmnudeletegrid and false for
                        // gridmnuconvertvalues.
                        m_oCore.DeleteGrid(true);
                        break;

                    // CONVERT GRID TO VALUES
                    case "gridmnuconvertvalues":
                        m_oCore.DeleteGrid(false);
                        break;

                    // PROPAGATE TO OTHER SHEETS

                    case "gridmnupropagate":
                        m_oCore.PropagateGrid();
                        break;

                    // GRID PROPERTIES
                    //
                    case "gridmnugridproperties":
                        m_oCore.GridProperties();
                        break;

                    case "gridmnucopygrid":
                        m_oCore.CopyGrid();
                        break;

                    // DRILL DOWN //

                    case "gridmnudrillall":
                        m_oCore.DrillAll();
                        break;

                    // KEEP ONLY

                    case "gridmnukeeponly":
                        m_oCore.KeepOnly();
                        break;

                    // ZOOM OUT

                    case "gridmnuzoomout":
                    case "gridmnuzoomoutwithchildren":
                        // strOption is already lower-case, so this exact match makes
                        // blnIncludeChildren true only for gridmnuzoomoutwithchildren.
                        bool blnIncludeChildren = strOption == "gridmnuzoomoutwithchildren";
                        m_oCore.GridZoomOut(blnIncludeChildren);
                        break;

                    // MEMBER MANIPULATION
                    //
                    // GROUP CREATE
                    //

                    case "gridmnugroupmembers":
                        m_oCore.CreateMemberGroup();
                        break;

                    // NAMED SET

                    case "gridmnunamedset":
                        m_oCore.CreateNamedSet();
                        break;

                    // TUPLE SET

                    case "gridmnutupleset":
                        m_oCore.CreateTupleSet();
                        break;

                    // TUPLE ARRAY
                    // Handles both the single cell \ grid variant
                    //
                    case "gridmnutuplearray":
                        m_oCore.CreateTupleArray();
                        break;

                    // KEEP ONLY EXCEPT

                    case "gridmnukeeponlyexcept":
                        m_oCore.KeepOnlyExcept();
                        break;

                    // REMOVE

                    case "gridmnuremoveonly":
                        m_oCore.Exclude();
                        break;

                    // PLACE HOLDERS
                    case "gridmnuplaceholder":
                    case "gridmnuplaceholderrow":
                    case "gridmnuplaceholdercol":
                        // All three placeholder commands pass the active cell and null. The cell
                        // may be the one returned by GetGridRibbonDefaultCell if the command came
                        // with a parameter.
                        m_oCore.AddPlaceHolder(rngActive, null);
                        break;

                    case "gridmnublankcol":
                        // The blank column uses the same call but passes a string of eight spaces
                        // instead of null.
                        m_oCore.AddPlaceHolder(rngActive, "        ");
                        break;

                    case "gridmnulinkedgrid":
                        m_oCore.AddLinkedGrid(rngActive);
                        break;

                    case "gridmnupareto":
                        m_oCore.AddParetoCalculations(rngActive);
                        break;

                    // DISPLAY
                    //
                    case "gridmnuapplymembernumberformat":
                        m_oCore.ApplyMemberNumberFormat();
                        break;

                    // CONVERT TO FORMULA
                    //
                    case "gridmnuconvertformula":
                        m_oCore.ConvertGridToFormula(false);
                        break;

                    case "gridmnuconvertformuladbrw":
                        m_oCore.ConvertGridToFormulaDBRW();
                        break;

                    case "gridmnuconvertflexformula":
                        m_oCore.ConvertGridToFormula(true);
                        break;

                    case "gridmnuconvertfreestylereport":
                        m_oCore.ConvertGridToFreestyleReport(true);
                        break;

                    case "gridmnuundogrid":
                        m_oCore.UndoGrid();
                        break;

                    case "gridmnuredogrid":
                        m_oCore.RedoGrid();
                        break;

                    // FLEX REPORTS
                    //
                    case "formflexaddslicer":
                        m_oCore.AddFlexSlicer();
                        break;

                    case "formflexeditmember":
                        m_oCore.EditFlexMember();
                        break;

                    // FORMATTING
                    //
                    case "gridmnuapplymemberformat":
                        // Across these cases, ApplyFormat's first argument is true for the member
                        // formats. The second is true for the level and grid formats, the third
                        // only for the grid conditional format, and the fourth only for the
                        // subsection format. The fifth carries strParm for the section and
                        // subsection cases and is empty otherwise. The last is true for the three
                        // conditional variants.
                        m_oCore.ApplyFormat(true, false, false, false, "", false);
                        break;

                    case "gridmnuapplylevelformat":
                        m_oCore.ApplyFormat(false, true, false, false, "", false);
                        break;

                    case "gridmnuapplymemberconditionalformat":
                        m_oCore.ApplyFormat(true, false, false, false, "", true);
                        break;

                    case "gridmnuapplylevelconditionalformat":
                        m_oCore.ApplyFormat(false, true, false, false, "", true);
                        break;

                    case "gridmnuapplygridconditionalformat":
                        m_oCore.ApplyFormat(false, true, true, false, "", true);
                        break;

                    case "gridmnuapplysectionformat":
                        m_oCore.ApplyFormat(false, false, false, false, strParm, false);
                        break;

                    case "gridmnuapplysubsectionformat":
                        m_oCore.ApplyFormat(false, false, false, true, strParm, false);
                        break;

                    case "gridmnuapplysinglecellformat":
                        m_oCore.ApplySingleCellFormat();
                        break;

                    // PLACE HOLDERS

                    case "gridmnueditplaceholder":
                        m_oCore.EditPlaceHolder();
                        break;

                    case "gridmnudeleteplaceholder":
                        m_oCore.DeletePlaceHolder();
                        break;

                    // gridmnumanageplaceholder and gridmnuplaceholdermanage further down both open
                    // ManageClientCalculationsForSelectedGrid.
                    case "gridmnumanageplaceholder":
                        m_oCore.ManageClientCalculationsForSelectedGrid();
                        break;

                    case "gridmnugridbreakout":
                        m_oCore.GridBreakout();
                        break;

                    // Analysis Sheets
                    //
                    case "gridmnuanalyse":
                        // Takes the text after the first underscore of strParm, so analyse_Auto
                        // gives Auto and x_Custom gives Custom. With no underscore, IndexOf
                        // returns -1 and Substring(0) keeps the whole parameter. The comparisons
                        // below are case-sensitive because strParm is never lower-cased.
                        string strSelected = strParm.Substring(strParm.IndexOf('_') + 1);
                        if (strSelected == "Auto")
                        {
                            m_oCore.GetAnalysisAuto();
                        }
                        else if (strSelected == "Custom")
                        {
                            m_oCore.GetAnalysisCustom();
                        }
                        else
                        {
                            Guid gStructureID;
                            // Any other text has to parse as a Guid. If it does not, the case ends
                            // with no action and no message.
                            if (!Guid.TryParse(strSelected, out gStructureID))
                            {
                                break;
                            }
                            m_oCore.GetAnalysis(gStructureID);
                        }
                        break;

                    // SORTING
                    case "gridmnusortasc":
                        // In the sort cases, the first argument is true for the ascending commands
                        // and false for the descending ones. The second is true only for the two
                        // nobrk variants, and each case passes rngActive.
                        m_oCore.ApplyGridSort(true, false, rngActive);
                        break;

                    case "gridmnusortdesc":
                        m_oCore.ApplyGridSort(false, false, rngActive);
                        break;

                    case "gridmnusortascnobrk":
                        m_oCore.ApplyGridSort(true, true, rngActive);
                        break;

                    case "gridmnusortdescnobrk":
                        m_oCore.ApplyGridSort(false, true, rngActive);
                        break;

                    case "gridmnusortaz":
                        // The alphabetic sort takes only a direction: true for A to Z, false for Z
                        // to A.
                        m_oCore.ApplyGridAlphaSort(true, rngActive);
                        break;

                    case "gridmnusortza":
                        m_oCore.ApplyGridAlphaSort(false, rngActive);
                        break;

                    // Ranking
                    //
                    case "gridmnuranktop10":
                        // The fixed top and bottom rankings pass 10, while the two other ranking
                        // commands pass null as the count.
                        m_oCore.ApplyGridRank(true, 10, rngActive);
                        break;

                    case "gridmnuranktopother":
                        m_oCore.ApplyGridRank(true, null, rngActive);
                        break;

                    case "gridmnurankbottom10":
                        m_oCore.ApplyGridRank(false, 10, rngActive);
                        break;

                    case "gridmnurankbottomother":
                        m_oCore.ApplyGridRank(false, null, rngActive);
                        break;

                    // Filterning
                    //
                    case "gridmnufilternegative":
                        // Each filter passes an operator and 0. The negative filter passes ">=",
                        // the zeros filter passes "<>", and the other filter passes a null
                        // operator.
                        m_oCore.ApplyGridFilter(">=", 0, rngActive);
                        break;

                    case "gridmnufilterzeros":
                        m_oCore.ApplyGridFilter("<>", 0, rngActive);
                        break;

                    case "gridmnufilterother":
                        m_oCore.ApplyGridFilter(null, 0, rngActive);
                        break;

                    // Clear
                    //

                    case "gridmnuapplyclear":
                        m_oCore.ApplyGridClear(rngActive);
                        break;

                    case "gridmnuapplyclearcolumnsandrows":
                        // Clearing columns and rows uses the two-argument overload with true,
                        // while plain clear uses the one-argument form.
                        m_oCore.ApplyGridClear(rngActive, true);
                        break;

                    // WRITEBACK
                    //
                    // IN EXCEL
                    //

                    // SUBTOTALS
                    case "gridmnusubtotalssum":
                        // The subtotal cases map to AggregateTypes Sum, Average, Max, Min, Count
                        // and None, each with the active cell. The cube aggregate and toggle
                        // commands call separate methods.
                        m_oCore.ApplySubtotals(AggregateTypes.Sum, rngActive);
                        break;

                    case "gridmnusubtotalsavg":
                        m_oCore.ApplySubtotals(AggregateTypes.Average, rngActive);
                        break;

                    case "gridmnusubtotalsmax":
                        m_oCore.ApplySubtotals(AggregateTypes.Max, rngActive);
                        break;

                    case "gridmnusubtotalsmin":
                        m_oCore.ApplySubtotals(AggregateTypes.Min, rngActive);
                        break;

                    case "gridmnusubtotalscount":
                        m_oCore.ApplySubtotals(AggregateTypes.Count, rngActive);
                        break;

                    case "gridmnusubtotalscubeaggregate":
                        m_oCore.ApplySubtotalLocationToggle(rngActive);
                        break;

                    case "gridmnuaddslice":
                        m_oCore.GridAddSlicer();
                        break;

                    case "gridmnusubtotalsnone":
                        m_oCore.ApplySubtotals(AggregateTypes.None, rngActive);
                        break;

                    case "gridmnusubtotalstoggle":
                        m_oCore.ApplySubtotalToggle(rngActive);
                        break;

                    case "gridmnugridactions":
                        m_oCore.ShowGridActions();
                        break;

                    //Gridlinks
                    //
                    case "gridmnugridcomments":
                        m_oCore.ShowGridComment();
                        break;

                    case "gridmnumanagewritebacks":
                        m_oCore.ShowManageWritebackFormForSelectedGrid();
                        break;

                    case "gridmnusendwritebacks":
                        m_oCore.SubmitWritebackForSelectedGrid();
                        break;

                    case "gridmnuplaceholdermanage":
                        m_oCore.ManageClientCalculationsForSelectedGrid();
                        break;

                    case "gridmnupivottableclearall":
                        m_oCore.GridPivotTableClearAll();
                        break;

                    case "gridmnupivottablelevelclear":
                        m_oCore.GridPivotTableClearLevel();
                        break;

                    case "gridmnupivottabledataclear":
                        m_oCore.GridPivotTableDataSortClear();
                        break;

                    case "gridmnuapplypivottablesortlevelalphaasc":
                        m_oCore.GridPivotTableLevelAlphaSort(SortingDirection.Ascending);
                        break;

                    case "gridmnuapplypivottablesortlevelalphadesc":
                        m_oCore.GridPivotTableLevelAlphaSort(SortingDirection.Descending);
                        break;

                    case "gridmnuapplypivottablesortlevelvalueasc":
                        m_oCore.GridPivotTableLevelValueSort(SortingDirection.Ascending);
                        break;

                    case "gridmnuapplypivottablesortlevelvaluedesc":
                        m_oCore.GridPivotTableLevelValueSort(SortingDirection.Descending);
                        break;

                    case "gridmnuapplypivottablesortvalueasc":
                        m_oCore.GridPivotTableValueSort(SortingDirection.Ascending);
                        break;

                    case "gridmnuapplypivottablesortvaluedesc":
                        m_oCore.GridPivotTableValueSort(SortingDirection.Descending);
                        break;

                    case "gridmnuapplypivottablefiltlevelvalue":
                        m_oCore.GridPivotTableLevelValueFilter();
                        break;

                    case "gridmnuapplypivottablefiltvalue":
                        // This case calls GridPivotTableValueFilter with no argument, whereas the
                        // value filter cases below pass a ComparisonOperators value.
                        m_oCore.GridPivotTableValueFilter();
                        break;

                    case "gridmnuapplypivottableranklevelvalue":
                        m_oCore.GridPivotTableLevelValueRanking();
                        break;

                    case "gridmnuapplypivottablerankvalue":
                        m_oCore.GridPivotTableValueRanking();
                        break;

                    //Filter Label
                    //
                    case "gridmnufilterpivottablelabelequal":
                        m_oCore.GridPivotTableLabelFilter(SearchStringTypes.Exact);
                        break;

                    case "gridmnufilterpivottablelabelnequal":
                        m_oCore.GridPivotTableLabelFilter(SearchStringTypes.NotExact);
                        break;

                    case "gridmnufilterpivottablelabelbegin":
                        m_oCore.GridPivotTableLabelFilter(SearchStringTypes.StartsWith);
                        break;

                    case "gridmnufilterpivottablelabelnbegin":
                        m_oCore.GridPivotTableLabelFilter(SearchStringTypes.NotStartsWith);
                        break;

                    case "gridmnufilterpivottablelabelend":
                        m_oCore.GridPivotTableLabelFilter(SearchStringTypes.EndsWith);
                        break;

                    case "gridmnufilterpivottablelabelnend":
                        m_oCore.GridPivotTableLabelFilter(SearchStringTypes.NotEndsWith);
                        break;

                    case "gridmnufilterpivottablelabelcontain":
                    case "gridmnugroupapplypivottablelabel":
                        m_oCore.GridPivotTableLabelFilter(SearchStringTypes.Contains);
                        break;

                    case "gridmnufilterpivottablelabelncontain":
                        m_oCore.GridPivotTableLabelFilter(SearchStringTypes.NotContains);
                        break;

                    //Filter Value
                    //
                    case "gridmnufilterpivottablevalueequals":
                        m_oCore.GridPivotTableValueFilter(ComparisonOperators.EqualTo);
                        break;

                    case "gridmnufilterpivottablevaluenequals":
                        m_oCore.GridPivotTableValueFilter(ComparisonOperators.NotEqualTo);
                        break;

                    // gridmnugroupapplypivottablevalue shares GreaterThan with the plain
                    // greater-than filter, just as the group label command above shares Contains.
                    case "gridmnufilterpivottablevaluegreater":
                    case "gridmnugroupapplypivottablevalue":
                        m_oCore.GridPivotTableValueFilter(ComparisonOperators.GreaterThan);
                        break;

                    case "gridmnufilterpivottablevaluegreatereq":
                        m_oCore.GridPivotTableValueFilter(ComparisonOperators.GreaterThanOrEqualTo);
                        break;

                    case "gridmnufilterpivottablevalueless":
                        m_oCore.GridPivotTableValueFilter(ComparisonOperators.LessThan);
                        break;

                    case "gridmnufilterpivottablevaluelesseq":
                        m_oCore.GridPivotTableValueFilter(ComparisonOperators.LessThanOrEqualTo);
                        break;

                    case "gridmnufilterpivottablevaluebetween":
                        m_oCore.GridPivotTableValueFilter(ComparisonOperators.Between);
                        break;

                    case "gridmnufilterpivottablevaluenbetween":
                        m_oCore.GridPivotTableValueFilter(ComparisonOperators.NotBetween);
                        break;

                    //Ranking
                    //
                    case "gridmnurankpivottablevaluetopother":
                        // gridmnurankpivottablevaluetopother calls GridPivotTableRanking, separate
                        // from the level and value ranking methods above.
                        m_oCore.GridPivotTableRanking();
                        break;

                    case "grdmnuwritebackoffline":
                        m_oCore.ShowManageWritebackFormForSelectedGrid();
                        break;

                    // PICTURE LINK
                    //
                    case "mnueditpicturelink":
                        // The picture link comes from _menuCreationContext, not from the active
                        // cell, so it is whatever that context holds when the command arrives.
                        m_oCore.EditPictureLink(_menuCreationContext.PictureLink);
                        break;

                    // PUBLISH
                    //
                    case "mnuwebfavs":
                        m_oCore.ShowWebFavourites();
                        // Both favourites dialogs set refreshFavourites, so the favourites lists
                        // are updated once handling finishes.
                        refreshFavourites = true;
                        break;

                    case "mnupublishedsqlqueries":
                        m_oCore.InsertPublishedSqlTableReport();
                        break;

                    case "mnumanagefavs":
                        m_oCore.ShowManageFavourites();
                        refreshFavourites = true;
                        break;

                    case "mnupublish":
                    case "mnupublishsubitem":
                        m_oCore.Publish();
                        break;

                    case "mnuwebpublishtemplate":
                        m_oCore.PublishTemplate();
                        break;

                    case "mnuwebparameters":
                        m_oCore.ShowManageParameters();
                        break;

                    case "mnuwebdepends":
                        m_oCore.ShowManageDependencies();
                        break;

                    case "mnuaddwebparameter":
                        // mnuaddwebparameter calls AddOrUpdateCellParameter, whereas the
                        // cell-parameter add and update commands above call separate methods.
                        m_oCore.AddOrUpdateCellParameter();
                        break;

                    case "mnuwebopentemplate":
                        m_oCore.OpenWebTemplate();
                        break;

                    case "mnupublishconnection":
                        m_oCore.PublishConnection();
                        break;

                    case "mnupublishsqlquery":
                        m_oCore.PublishSqlQuery();
                        break;

                    // ACTIONS
                    //
                    case "formdrillthrough":
                        m_oCore.DoDrillthroughFormula();
                        break;

                    case "formcellhistory":
                        m_oCore.FormulaCellHistory();
                        break;

                    case "formactions":
                        m_oCore.DoActionsFormula();
                        break;

                    case "gridmnugriddrillthrough":
                        m_oCore.DoDrillthroughGrid();
                        break;

                    case "grdmnutranspose":
                        m_oCore.DoTransposeGrid();
                        break;

                    case "gridmnugridspread":
                        m_oCore.DoGridSpread();
                        break;

                    case "gridmnugridcopydata":
                        m_oCore.DoGridCopyData();
                        break;

                    case "gridmnucellhistory":
                        m_oCore.GridCellHistory();
                        break;

                    case "gridmnucellformuladrilldown":
                        m_oCore.GridFormulaDrilldown();
                        break;

                    // REFRESHING
                    //
                    case "mnurefreshallgrids":
                        m_oCore.RefreshAllGrids();
                        break;

                    case "mnurefreshalltables":
                        m_oCore.RefreshAllTables();
                        break;

                    case "mnurefreshalldimensionslicers":
                        m_oCore.RefreshAllDimensionSlicers();
                        break;

                    case "mnurefreshallgridsandtables":
                        // The two refresh-all commands pass the same flags except the last, which
                        // is false for the whole-workbook command and true for the sheet command.
                        m_oCore.RefreshAllWithOverride(true, true, true, false, true, false);
                        break;

                    case "mnurefreshsheetgridsandtables":
                        m_oCore.RefreshAllWithOverride(true, true, true, false, true, true);
                        break;

                    case "mnurefreshallpivotviews":
                        m_oCore.RefreshAllPivotViews();
                        break;

                    case "mnuimportv5book":
                        // The V5 imports call the static V5Import helper with the workbook set
                        // rather than going through m_oCore.
                        V5Import.ImportV5Book(m_oWorkbookSet);
                        break;

                    case "mnubatchimportv5book":
                        V5Import.BatchImportV5Folder(m_oWorkbookSet);
                        break;

                    case "mnurefreshconnectionsrequiredgrids":
                        // The data engine cache is cleared before RefreshRequiredReports runs.
                        // mnucleardataenginecache below does the clearing only.
                        m_oCore.ClearDataEngineCache();
                        m_oCore.RefreshRequiredReports();
                        break;

                    case "mnucleardataenginecache":
                        m_oCore.ClearDataEngineCache();
                        break;

                    case "mnuunblacklistworkbook":
                        // This is the one command that the limited-macro branch of the usability
                        // gate lets through, so it can run while every other command is blocked.
                        m_oCore.ReactivateWorkbook();
                        break;

                    // WINDOW OPTIONS
                    // Task pane
                    //
                    case "mnutoggletaskpane":
                        m_oCore.ToggleTaskPane();
                        break;

                    case "mnuroundcorners":
                        m_oCore.RoundCorners();
                        break;

                    // LORDANOR CHARTS
                    //
                    case "mnuincellconvertmicrocharts":
                    case "mnuconvertmicrocharts":
                        m_oCore.ConvertMicrocharts();
                        break;

                    // The in-cell chart numbers map to MicroChartTypes: 1 Line, 2 Area, 3 Bar, 4
                    // StackedBar, 5 Columns, 6 Stacked100, 7 Pie, 8 Donut, 9 SparkLine, 10 Values,
                    // 11 Dot, 12 BulletBar, 13 Icon, 14 DeltaBar and 15 Compare.
                    case "mnuinsertincell1":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Line);
                        break;

                    case "mnuinsertincell2":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Area);
                        break;

                    case "mnuinsertincell3":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Bar);
                        break;

                    case "mnuinsertincell4":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.StackedBar);
                        break;

                    case "mnuinsertincell5":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Columns);
                        break;

                    case "mnuinsertincell6":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Stacked100);
                        break;

                    case "mnuinsertincell7":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Pie);
                        break;

                    case "mnuinsertincell8":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Donut);
                        break;

                    case "mnuinsertincell9":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.SparkLine);
                        break;

                    case "mnuinsertincell10":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Values);
                        break;

                    case "mnuinsertincell15":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Compare);
                        break;

                    case "mnuinsertincell11":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Dot);
                        break;

                    case "mnuinsertincell12":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.BulletBar);
                        break;

                    case "mnuinsertincell13":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.Icon);
                        break;

                    case "mnuinsertincell14":
                        m_oCore.ShowInsertIncellChart(MicroChartTypes.DeltaBar);
                        break;

                    case "mnubuildcube":
                        m_oCore.BuildCubeCustom();
                        break;

                    case "mnubuildcubeanddogrid":
                        m_oCore.BuildCubeAuto();
                        break;

                    // Each cube-build action has a plain name and a name ending in tbl, and both
                    // call the same handler.
                    case "cubebuildrefresh":
                    case "cubebuildrefreshtbl":
                        m_oCore.BuildCubeRefresh();
                        break;

                    case "cubebuildredesign":
                    case "cubebuildredesigntbl":
                        m_oCore.BuildCubeRedesign();
                        break;

                    case "cubebuildexportfile":
                    case "cubebuildexportfiletbl":
                        m_oCore.BuildCubeExportFile();
                        break;

                    // GEOCODE
                    //

                    case "mnugeocoderange":
                        m_oCore.GeocodeRange();
                        break;

                    //Dynamic Pictures
                    //

                    case "mnurefreshdynamicpictures":
                        m_oCore.RefreshDynamicPictures();
                        break;

                    // FORMULA ERROR HANDLING
                    //
                    case "mnufunctionexceptions":
                        // The three exception commands open ShowFormulaExceptions with a different
                        // FormulaExceptions.ExceptionTypes value each.
                        m_oCore.ShowFormulaExceptions(FormulaExceptions.ExceptionTypes.Function);
                        break;

                    case "mnuqueryexceptions":
                        m_oCore.ShowFormulaExceptions(FormulaExceptions.ExceptionTypes.Query);
                        break;

                    case "mnuwritebackexceptions":
                        m_oCore.ShowFormulaExceptions(FormulaExceptions.ExceptionTypes.Writeback);
                        break;

                    case "formerroranalyser":
                        m_oCore.FormulaErrorAnalyser();
                        break;

                    //PICTURE LINKS
                    //

                    case "mnuinsertpicturelink":
                        m_oCore.InsertPictureLink();
                        break;

                    //
                    // BULK EDITING
                    //
                    case "mnubulkedit":
                        m_oCore.BulkEditProperties();
                        break;

                    //
                    // V5 COMPATIBILITY
                    //
                    case "mnuinsertbusinessrulesheet":
                        m_oCore.ImportBusinessRuleSheet();
                        break;

                    //
                    // Repository Management
                    //
                    case "mnurepositoryexportitems":
                        m_oCore.ExportRepositoryItems();
                        break;

                    case "mnurepositoryimportitems":
                        m_oCore.ImportRepositoryItems();
                        break;

                    //
                    // Query Generator
                    //
                    case "mnuinsertquerygenerator":
                        m_oCore.AddQueryGenerator();
                        break;

                    case "qrygenmnurefresh":
                        // The query generator cases pass null. EditQueryGenerator(null) is also
                        // what the grid-or-table case calls when it finds a query generator at the
                        // active cell.
                        m_oCore.RefreshQueryGenerator(null);
                        break;

                    case "qrygenmnudesign":
                        m_oCore.EditQueryGenerator(null);
                        break;

                    case "qrygenmnuproperties":
                        m_oCore.EditQueryGeneratorProperties(null);
                        break;

                    case "qrygenmnudelete":
                        m_oCore.QueryGeneratorDelete(null);
                        break;

                    //
                    // Freestyle Actions
                    //
                    case "freestylemnuproperties":
                        m_oCore.FreestyleProperties();
                        break;

                    case "freestylemnutranspose":
                        m_oCore.FreestyleTranspose();
                        break;

                    case "freestylemnurefresh":
                        m_oCore.RefreshSelectedFreestyleReport();
                        break;

                    case "freestylemnuwritebackoffline":
                        // This command toggles the writeback task pane, whereas
                        // grdmnuwritebackoffline opens the writeback manager for the selected
                        // grid.
                        m_oCore.ToggleWritebackTaskPane();
                        break;

                    case "freestylemnumemberpicker":
                        m_oCore.FreestyleMemberPicker();
                        break;

                    case "freestylemnudrillsubmenu":
                        m_oCore.FreestyleDrill();
                        break;

                    case "freestylemnudrilltodescendants":
                        m_oCore.FreestyleDrillToDescendants();
                        break;

                    case "freestylemnudrilltoleaves":
                        m_oCore.FreestyleDrillToLeaves();
                        break;

                    case "freestylemnudrilltolevelitems":
                        // strParm is split on underscores and the second piece is parsed as an
                        // invariant-culture integer, so x_3 drills to level 3. A parameter with no
                        // underscore throws IndexOutOfRangeException, and a non-numeric piece
                        // throws FormatException; the catch block reports both.
                        int nLevel = int.Parse(strParm.Split('_')[1], CultureInfo.InvariantCulture);
                        m_oCore.FreestyleDrillToLevel(nLevel);
                        break;

                    case "freestylemnudrilltoparent":
                        m_oCore.FreestyleDrillToParent();
                        break;

                    case "freestylemnudrilltoparentandsiblings":
                        m_oCore.FreestyleDrillToParentAndSiblings();
                        break;

                    case "freestylemnucellhistory":
                        m_oCore.FreestyleCellHistory();
                        break;

                    case "freestylemnudelete":
                        m_oCore.FreestyleDelete(false);
                        break;

                    case "freestylemnuundo":
                        m_oCore.FreestyleUndo();
                        break;

                    case "freestylemnuredo":
                        m_oCore.FreestyleRedo();
                        break;

                    //
                    // Writelist generation and maintainance
                    case "mnuwritelistitem":
                        m_oCore.AddDorriliaListItem();
                        break;

                    // Scripting (the hidden menu :)
                    //
                    case "mnuexecutescript":
                        m_oCore.ExecuteScript();
                        break;

                    case "mnubudget":
                        m_oCore.CreateBudgetCube();
                        break;

                    case "mnuinsertbusinessrules":
                        m_oCore.InsertBusinessRules();
                        break;

                    default:
                        // Commands that no case matches end here. Only two prefixes are
                        // recognised, and anything else, such as an ext command with no extension,
                        // is ignored without a message.
                        if (strOption.StartsWith("mnudesignframe"))
                        {
                            // Remove(0, 14) strips the 14-character mnudesignframe prefix, so
                            // mnudesignframe2 passes 2. The remainder is lower-case.
                            m_oCore.UpdateDesignFrame(strOption.Remove(0, 14));
                        }
                        else if (strOption.StartsWith("mnuinsertsmallmultiplebusiness"))
                        {
                            // Reads from strOptionOriginal because the Column test and the enum
                            // name use the caller's casing. The 30-character prefix is cut by
                            // length, so its own casing does not matter:
                            // mnuInsertSmallMultipleBusinessColumnX leaves ColumnX.
                            string strMenuOption = strOptionOriginal.Substring("mnuinsertsmallmultiplebusiness".Length);

                            SeriesChartType eChartTypeSmallMultiple;
                            // A suffix starting with Column selects SeriesChartType.Column and has
                            // those six characters removed, so ColumnX leaves X.
                            if (strMenuOption.StartsWith("Column"))
                            {
                                eChartTypeSmallMultiple = SeriesChartType.Column;
                                strMenuOption = strMenuOption.Substring("Column".Length);
                            }
                            else
                            {
                                // Any other suffix selects Bar and has its first three characters
                                // removed, so BarX leaves X. A suffix shorter than three
                                // characters makes Substring throw ArgumentOutOfRangeException,
                                // which the catch block reports.
                                eChartTypeSmallMultiple = SeriesChartType.Bar;
                                strMenuOption = strMenuOption.Substring("Bar".Length);
                            }

                            // The remaining text goes to ParseEnum for a BusinessChart.ChartDefs
                            // value, which is passed to the cube small-multiple insert together
                            // with the Column or Bar type.
                            BusinessChart.ChartDefs eBusinessChartType = Enum.ParseEnum<BusinessChart.ChartDefs>(strMenuOption);

                            m_oCore.InsertSmallMultipleBusinessChartForCube(eChartTypeSmallMultiple, eBusinessChartType);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the handlers, including the parse failures above, is logged
                // and then shown. The log records the current strOption, which is the lower-cased
                // or extension-supplied command. Control then continues to the finally block and
                // the favourites step.
                _logger.Error(ex, "{caller} ({option}) errored", _logger.CallerName("HandleMenuItem"), strOption);
                MessageBox.Show(ex);
            }
            finally
            {
                if (rngActive != null)
                {
                    // Runs on every path through the try, including early returns and caught
                    // exceptions. rngActive is the value after any replacement by the grid branch,
                    // so the flag is cleared on that cell's workbook.
                    rngActive.Worksheet.Workbook.IsNewWorkbook = false;
                }
            }

            // Each case sets refreshFavourites after its handler call, so a handler that throws
            // leaves the flag false and no refresh happens. The early returns inside the try also
            // skip this step.
            if (refreshFavourites)
            {
                UpdateFavourites(); //inserts added to favourites lists etc
            }
        }
    }
}
