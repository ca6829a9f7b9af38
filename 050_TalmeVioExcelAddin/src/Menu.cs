using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using TalmeVio.Model.Menus;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Extensions;
using TalmeVio.Excel.Extensions;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Model;
using static TalmeVio.Model.DatabaseCapabilities;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model.Analysis;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using TalmeVio.View;
using System.Linq;
using TalmeVio.WebServiceClient;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model.CubeDefinition;
using ExcelDna.Integration;
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using MenuItem = TalmeVio.Model.Menus.MenuItem;

namespace TalmeVio.Excel.Addin
{
    public partial class Menu : IDisposable
    {
        /// <summary>
        /// Keyed on SubMenuInfo.MenuId (parent submenu) with a value of the SubMenuInfo.MenuId (containing submenu). Using this allows quick 
        /// navigation from a childMenu up its tree.
        /// Only for the Cell menu, as the drillAcrossMenu is shared with this
        /// </summary>
        private Dictionary<string, string> _menuSubMenuParents;

        /// <summary>
        /// Keyed on MenuItem.Key (item name) with a value of the MenuItem.Key (containing submenu). Using this allows quick 
        /// navigation from a childItem up its tree.
        /// Only for the Cell menu, as the drillAcrossMenu is shared with this
        /// </summary>
        private Dictionary<string, string> _menuItemParents;

        /// <summary>
        /// For each SubMenu, contains the SubMenu's parent (altered to be the Dynamic SubMenu's it is in)
        /// </summary>
        private Dictionary<string, string> _menuDynamicSubMenuParents;

        /// <summary>
        /// Caches a list of descendant tags for a given menu Key (the hierarchy's unique name for cell menu).
        /// </summary>
        private Dictionary<string, List<string>> _menuDescendantTagsCache;

        /// <summary>
        /// contains the instance specific details used when creating a menu
        /// </summary>
        private MenuCreationContext _menuCreationContext;

        /// <summary>
        /// this is a collection of the drill across SubMenus, generally there will be just one but if workbook linking is used there could be more than one
        /// </summary>
        private Dictionary<string, SubMenuInfo> _drillAcrossPopupMenus;

        /// <summary>
        /// this is a collection of the flex SubMenus, generally there will be just one but if workbook linking is used there could be more than one
        /// </summary>
        private Dictionary<string, SubMenuInfo> _flexPopupMenus;


        /// <summary>
        /// all of the capabilities that would need to be detected to make a button that should be disabled when the DB_Connection is invalid
        /// </summary>
        private static Dictionary<string, TalmeVio.Model.DatabaseCapabilities.Capabilities> _requiredCapabilities;

        /// <summary>
        /// The menu items that a runtime only user is not allowed to access
        /// </summary>
        private static HashSet<string> _runtimeOnlyDisallowedItems;


        /// <summary>
        /// This is the collection of buttons that have been used on tool ribbon.
        /// </summary>
        private List<Microsoft.Office.Core.CommandBarButton> m_oAllMenuItems;

        /// <summary>
        /// This is a collection of all of the top level popup menus that are added to the ribbon.
        /// </summary>
        private List<SubMenuInfo> m_oPopupMenuItems;

        /// <summary>
        /// popup menu that appears when you right click a spreadsheet table.
        /// </summary>
        private SubMenuInfo m_oRightClickExcelTableMenu;

        /// <summary>
        /// this is the submenu that displays the items that you can expand to
        /// </summary>
        private SubMenuInfo m_oFlexExpandToMenu;

        /// <summary>
        /// this is the submenu that displays the items that you can drill to, depending what the current seleciton is.
        /// </summary>
        private SubMenuInfo m_oFlexDrillToMenu;

        /// <summary>
        /// this is the sub menu that has the drillAcross options
        /// </summary>
        private SubMenuInfo m_oGridDrillAcrossMenu;

        /// <summary>
        /// This is a collection of menu items that are active and connected. The key is either a Workbook's Anonymous Id or the Workbook Full Name.
        /// Once a Publish File is selected from a popup menu, the collection is used to map from the popup menu item tag to a Publish File object
        /// </summary>
        private Dictionary<string, List<PublishedFile>> m_oAllFavourites;

        /// <summary>
        /// Stores the mapping between popup menu item tag and grid elements
        /// </summary>
        private Dictionary<string, string> m_oRightClickGridItems;


        /// <summary>
        /// this is a list of all of the buttons that are disabled because the workbook doesn't have an active connection.
        /// </summary>
        private List<string> m_strDynamicDisabledButtons;

        /// <summary>
        /// This is a list of all the menu items native extensions have registered
        /// </summary>
        private List<TalmeVio.Extensions.UI.MenuItem> _extensionMenuItems;

        private Core m_oCore;

        /// <summary>
        /// Context menus are skipped only for this one white label value. Every other value,
        /// including an empty one, gets the full set of menus.
        /// </summary>
        private bool CreateContextMenus => m_oWorkbookSet.UserSettings.WhiteLabel != "BRILEVAN";

        /// <summary>
        /// Gets a value indicating whether is runtime only.
        /// </summary>
        private bool IsRuntimeOnly => m_oWorkbookSet.UserSettings.RuntimeOnly;

        /// <summary>
        /// Gets a value indicating whether is norsano.
        /// </summary>
        private bool IsNorsano => m_oWorkbookSet.UserSettings.WhiteLabel == "AVEDOSRIBBON";

        /// <summary>
        /// Gets a value indicating whether this is lordanorBackend.
        /// </summary>
        private bool IsLordanorBackend => WhiteLabelController.IsLordanorBackend(m_oWorkbookSet.UserSettings.WhiteLabel);

        /// <summary>
        /// Returns null rather than an empty element when context menus are switched off, so
        /// callers must allow for no contextMenus node at all. Otherwise the three menus go out in
        /// a fixed order: cell, worksheet tab, then linked picture.
        /// </summary>
        private XElement GetContextMenus()
        {
            if (!CreateContextMenus) // Don't create a context menu for BRILEVAN
            {
                return null;
            }

            return new XElement(GetCustomUiNamespace() + "contextMenus",
                                GetCellMenu().CustomUiElement,
                                GetWorksheetMenu().CustomUiElement,
                                GetPictureLinkMenu().CustomUiElement);
        }

        /// <summary>   Gets picture link menu. </summary>
        /// <returns>   The picture link menu. </returns>
        private SubMenuInfo GetPictureLinkMenu()
        {
            // The out parameter hands back the element that attaches to the built-in picture
            // context menu. The inner submenu only holds the items.
            AddPictureLinkMenuItems("ContextMenuPicture", out SubMenuInfo parent);
            return parent;
        }

        /// <summary>   Adds the picture link menu items. </summary>
        /// <param name="parentMenuId"> Identifier for the parent menu. </param>
        /// <param name="parent">       [out] The parent. </param>
        private void AddPictureLinkMenuItems(string parentMenuId, out SubMenuInfo parent)
        {
            SubMenuInfo picturelink_menu = AddMainSubMenu("talmevioPictureLink", parentMenuId, out parent, null);
            AddMenuItem("mnuEditPictureLink", picturelink_menu);
        }

        /// <summary>   Gets worksheet menu. </summary>
        /// <returns>   The worksheet menu. </returns>
        private SubMenuInfo GetWorksheetMenu()
        {
            // The worksheet tab menu is built the same way: the returned parent attaches to the
            // built-in sheet tab menu.
            AddWorksheetMenuItems("ContextMenuWorkbookPly", out SubMenuInfo parent);
            return parent;
        }

        /// <summary>   Adds the worksheet menu items. </summary>
        /// <param name="parentMenuId"> Identifier for the parent menu. </param>
        /// <param name="parent">       [out] The parent. </param>
        private void AddWorksheetMenuItems(string parentMenuId, out SubMenuInfo parent)
        {
            SubMenuInfo worksheet_menu = AddMainSubMenu("talmevioWorksheetMenu", parentMenuId, out parent, null);
            AddMenuItem("sheetCopySheet", worksheet_menu);
        }

        #region Set up Popup Menus

        /// <summary>
        /// this is used to construct the popup menu for the virtual 3D grid report
        /// </summary>
        private SubMenuInfo GetCellMenu()
        {
            // These lookups are rebuilt from scratch on every cell menu build. They must be reset
            // before AddContextMenuItems runs, so each build starts empty and no entries from an
            // earlier build remain.
            _menuSubMenuParents = new Dictionary<string, string>();
            _menuItemParents = new Dictionary<string, string>();
            _menuDynamicSubMenuParents = new Dictionary<string, string>();
            _menuDescendantTagsCache = new Dictionary<string, List<string>>();

            // The cell menu is attached to the built-in cell context menu. The parent built here
            // is what GetContextMenus serialises.
            AddContextMenuItems("ContextMenuCell", out SubMenuInfo parent);
            return parent;
        }

        /// <summary>   Adds the context menu items. </summary>
        /// <param name="parentMenuId"> Identifier for the parent menu. </param>
        /// <param name="parent">       [out] The parent. </param>
        private void AddContextMenuItems(string parentMenuId, out SubMenuInfo parent)
        {
            // The top-level caption comes from the licence's white label type, so the menu title
            // follows the licence rather than the user settings.
            SubMenuInfo mnuMenu = AddMainSubMenu("mnuAddinName", parentMenuId, out parent, WhiteLabelController.GetRibbonTitle(m_oWorkbookSet.LicenseCheck.WhiteLabelType));

            // Exactly ten action slots are created, gridmnuAction0 to gridmnuAction9. The count is
            // fixed here, so an eleventh action has no slot to appear in.
            for (int i = 0; i < 10; i++)
            {

                AddMenuItem($"gridmnuAction{i}", mnuMenu, false, "realdata", true);
            }
            AddMenuItem("gridmnuGridProperties", mnuMenu, true);
            AddMenuItem("gridmnuEditGrid", mnuMenu);
            AddMenuItem("gridmnuRefreshGrid", mnuMenu);
            AddMenuItem("gridmnuUpdateData", mnuMenu, false , "writeable");
            AddMenuItem("gridmnuDrillAll", mnuMenu, true, "realmember");

            SubMenuInfo menu_gridmnugroupKeep = AddSubMenu("gridmnugroupKeep", mnuMenu);
            AddMenuItem("gridmnuKeepOnly", menu_gridmnugroupKeep, false, "realmember");
            AddMenuItem("gridmnuKeepOnlyExcept", menu_gridmnugroupKeep, false, "realmember");
            AddMenuItem("gridmnuRemoveOnly", menu_gridmnugroupKeep, false, "realmember");
            AddMenuItem("gridmnuZoomOut", menu_gridmnugroupKeep, true, "realmember");
            AddMenuItem("gridmnuZoomOutWithChildren", menu_gridmnugroupKeep, false, "realmember");

            // The getContent callback is given with nameof, so renaming
            // GetCellMenu_DrillAcrossDimensions keeps this reference in step. The callbacks for
            // the deeper levels are passed as plain strings inside the callbacks themselves, so a
            // rename there must also update those literals.
            AddDynamicMenu_Xml(
                "gridmnuDrillAcross",
                mnuMenu,
                false,
                Resources.TextResources.GetString("gridmnuDrillAcross"),
                "xl3flexmember",
                true,
                true,
                true,
                true,
                null,
                nameof(GetCellMenu_DrillAcrossDimensions));

            AddMenuItem("gridmnuPlaceHolder", mnuMenu, true, "member");
            AddMenuItem("gridmnuGridBreakout", mnuMenu, false, "realdata");

            AddMenuItem("gridmnuGridDrillthrough", mnuMenu, false, "realdata");

            SubMenuInfo menu_gridmnugroupApply = AddSubMenu("gridmnugroupApply", mnuMenu);
            // ----- Apply Sort -----
            SubMenuInfo menu_gridmnugroupApplySort = AddSubMenu("gridmnugroupApplySort", menu_gridmnugroupApply);
            AddMenuItem("gridmnuSortAsc", menu_gridmnugroupApplySort, false, "realmemberordata");
            AddMenuItem("gridmnuSortDesc", menu_gridmnugroupApplySort, false, "realmemberordata");
            AddMenuItem("gridmnuSortAscNoBrk", menu_gridmnugroupApplySort, true, "realmemberordata");
            AddMenuItem("gridmnuSortDescNoBrk", menu_gridmnugroupApplySort, false, "realmemberordata");
            // ----- Apply Rank -----
            SubMenuInfo menu_gridmnugroupApplyRank = AddSubMenu("gridmnugroupApplyRank", menu_gridmnugroupApply);
            AddMenuItem("gridmnuRankTop10", menu_gridmnugroupApplyRank, false, "realmemberordata");
            AddMenuItem("gridmnuRankTopOther", menu_gridmnugroupApplyRank, false, "realmemberordata");
            AddMenuItem("gridmnuRankBottom10", menu_gridmnugroupApplyRank, true, "realmemberordata");
            AddMenuItem("gridmnuRankBottomOther", menu_gridmnugroupApplyRank, false, "realmemberordata");
            // ----- Apply Filters -----
            SubMenuInfo menu_gridmnugroupApplyFilter = AddSubMenu("gridmnugroupApplyFilter", menu_gridmnugroupApply);
            AddMenuItem("gridmnuFilterNegative", menu_gridmnugroupApplyFilter, false, "realmemberordata");
            AddMenuItem("gridmnuFilterZeros", menu_gridmnugroupApplyFilter, false, "realmemberordata");
            AddMenuItem("gridmnuFilterOther", menu_gridmnugroupApplyFilter, false, "realmemberordata");
            // ----- Clear
            AddMenuItem("gridmnuApplyClear", menu_gridmnugroupApply, true, "realmemberordata");
            // ----- Subtotals -----
            SubMenuInfo menu_gridmnugroupSubtotals = AddSubMenu("gridmnugroupSubtotals", menu_gridmnugroupApply, true);
            AddMenuItem("gridmnuSubtotalsSum", menu_gridmnugroupSubtotals, false, "member");
            AddMenuItem("gridmnuSubtotalsAvg", menu_gridmnugroupSubtotals, false, "member");
            AddMenuItem("gridmnuSubtotalsMax", menu_gridmnugroupSubtotals, false, "member");
            AddMenuItem("gridmnuSubtotalsMin", menu_gridmnugroupSubtotals, false, "member");
            AddMenuItem("gridmnuSubtotalsCount", menu_gridmnugroupSubtotals, false, "member");
            AddMenuItem("gridmnuSubtotalsNone", menu_gridmnugroupSubtotals, true, "subtotal");
            AddMenuItem("gridmnuSubtotalsToggle", menu_gridmnugroupSubtotals, false, "subtotal");

            // PivotTable
            SubMenuInfo menu_gridmnugroupApplyPivotTable = AddSubMenu("gridmnugroupApplyPivotTable", mnuMenu);

            SubMenuInfo menu_gridmnugroupApplyPivotTableSort = AddSubMenu("gridmnugroupApplyPivotTableSort", menu_gridmnugroupApplyPivotTable);            
            AddMenuItem("gridmnuApplyPivotTableSortLevelAlphaAsc", menu_gridmnugroupApplyPivotTableSort, true, "realmember");
            AddMenuItem("gridmnuApplyPivotTableSortLevelAlphaDesc", menu_gridmnugroupApplyPivotTableSort, false, "realmember");
            AddMenuItem("gridmnuApplyPivotTableSortLevelValueAsc", menu_gridmnugroupApplyPivotTableSort, true, "realdata");
            AddMenuItem("gridmnuApplyPivotTableSortLevelValueDesc", menu_gridmnugroupApplyPivotTableSort, false, "realdata");
            AddMenuItem("gridmnuApplyPivotTableSortValueAsc", menu_gridmnugroupApplyPivotTableSort, true, "realdata");
            AddMenuItem("gridmnuApplyPivotTableSortValueDesc", menu_gridmnugroupApplyPivotTableSort, false, "realdata");

            AddMenuItem("gridmnugroupApplyPivotTableLabel", menu_gridmnugroupApplyPivotTable, false, "realmember");
            AddMenuItem("gridmnugroupApplyPivotTableValue", menu_gridmnugroupApplyPivotTable, false, "realmember");

            SubMenuInfo menu_gridmnugroupApplyPivotTableFilt = AddSubMenu("gridmnugroupApplyPivotTableFilt", menu_gridmnugroupApplyPivotTable);
            AddMenuItem("gridmnuApplyPivotTableFiltLevelValue", menu_gridmnugroupApplyPivotTableFilt, true, "realdata");
            AddMenuItem("gridmnuApplyPivotTableFiltValue", menu_gridmnugroupApplyPivotTableFilt, false, "realdata");

            AddMenuItem("gridmnuRankPivotTableValueTopOther", menu_gridmnugroupApplyPivotTable, false, "realmember");

            SubMenuInfo menu_gridmnugroupApplyPivotTableRank = AddSubMenu("gridmnugroupApplyPivotTableRank", menu_gridmnugroupApplyPivotTable);
            AddMenuItem("gridmnuApplyPivotTableRankLevelValue", menu_gridmnugroupApplyPivotTableRank, true, "realdata");
            AddMenuItem("gridmnuApplyPivotTableRankValue", menu_gridmnugroupApplyPivotTableRank, false, "realdata");

            AddMenuItem("gridmnuPivotTableClearAll", menu_gridmnugroupApplyPivotTable, true, "realmemberordata");
            AddMenuItem("gridmnuPivotTableLevelClear", menu_gridmnugroupApplyPivotTable, false, "realmember");
            AddMenuItem("gridmnuPivotTableDataClear", menu_gridmnugroupApplyPivotTable, false, "realdata");

            AddMenuItem("gridmnuGridActions", mnuMenu, false);
            AddMenuItem("gridmnuGridComments", mnuMenu, false, "realdata");
            AddMenuItem("gridmnuGridSpread", mnuMenu, false, "realdata");

            AddMenuItem("gridmnuGridCopyData", mnuMenu, false, "realmemberordata");

            SubMenuInfo menu_gridmnugroupOfflineWriteback = AddSubMenu("gridmnugroupOfflineWriteback", mnuMenu, true);
            AddMenuItem("gridmnuManageWritebacks", menu_gridmnugroupOfflineWriteback, false, "offline");
            AddMenuItem("gridmnuSendWritebacks", menu_gridmnugroupOfflineWriteback, false, "offline");

            AddMenuItem("gridmnuCellHistory", mnuMenu, false, "realdataormember");
            AddMenuItem("gridmnuCellFormulaDrilldown", mnuMenu, false, "realdataormember");

            SubMenuInfo menu_gridmnugroupPlaceHolders = AddSubMenu("gridmnugroupPlaceHolders", mnuMenu, true);
            AddMenuItem("gridmnuEditPlaceHolder", menu_gridmnugroupPlaceHolders, false, "placeholder");
            AddMenuItem("gridmnuDeletePlaceHolder", menu_gridmnugroupPlaceHolders, false, "placeholder");
            AddMenuItem("gridmnuManagePlaceHolder", menu_gridmnugroupPlaceHolders, false, "placeholder");

            SubMenuInfo menu_gridmnugroupMicrocharts = AddSubMenu("gridmnugroupMicrocharts", mnuMenu, true);
            AddMenuItem("gridmnuDeleteMicrochart", menu_gridmnugroupMicrocharts, false, "microchart");
            AddMenuItem("gridmnuFormatMicrochart", menu_gridmnugroupMicrocharts, false, "microchart");

            SubMenuInfo menu_gridmnugroupFormatting = AddSubMenu("gridmnugroupFormatting", mnuMenu, true);
            AddMenuItem("gridmnuApplyMemberFormat", menu_gridmnugroupFormatting, true, "member");
            AddMenuItem("gridmnuApplyLevelFormat", menu_gridmnugroupFormatting, false, "member");
            AddMenuItem("gridmnuApplyMemberConditionalFormat", menu_gridmnugroupFormatting, false, "member");
            AddMenuItem("gridmnuApplyLevelConditionalFormat", menu_gridmnugroupFormatting, false, "member");
            AddMenuItem("gridmnuApplySingleCellFormat", menu_gridmnugroupFormatting, false, "data");
            AddMenuItem("gridmnuApplyGridConditionalFormat", menu_gridmnugroupFormatting, false, "memberordata");
            AddMenuItem("sparkchartgridmnuFormat", mnuMenu, false);

            AddMenuItem("gridmnuCopyGrid", mnuMenu, true);
            SubMenuInfo menu_gridmnugroupConvert = AddSubMenu("gridmnugroupConvert", mnuMenu);
            AddMenuItem("gridmnuConvertFormula", menu_gridmnugroupConvert);
            AddMenuItem("gridmnuConvertFormulaDBRW", menu_gridmnugroupConvert);
            AddMenuItem("gridmnuConvertFlexFormula", menu_gridmnugroupConvert);
            AddMenuItem("gridmnuConvertFreestyleReport", menu_gridmnugroupConvert);
            AddMenuItem("gridmnuConvertValues", menu_gridmnugroupConvert);

            AddMenuItem("gridmnuPropagate", mnuMenu, false, "anymember");
            AddMenuItem("gridmnuAddSlice", mnuMenu, false, "filtermember");

            SubMenuInfo menu_gridmnugroupGridCharts = AddSubMenu("gridmnugroupGridCharts", mnuMenu);
            AddMenuItem("gridmnuChartLowestMembers", menu_gridmnugroupGridCharts);
            AddMenuItem("gridmnuChartHighestMembers", menu_gridmnugroupGridCharts);
            AddMenuItem("gridmnuChartAllMembers", menu_gridmnugroupGridCharts);
            AddMenuItem("gridmnuChartLevel", menu_gridmnugroupGridCharts);
            AddMenuItem("gridmnuChartManage", menu_gridmnugroupGridCharts, true);
            AddMenuItem("gridmnuPareto", menu_gridmnugroupGridCharts, true, "realmember");

            SubMenuInfo menu_gridmnugroupAxis = AddSubMenu("gridmnugroupAxis", mnuMenu, true);
            AddMenuItem("gridmnuAxisSetFunctions", menu_gridmnugroupAxis, false, "axiscolumnrow");
            AddMenuItem("gridmnuAxisClear", menu_gridmnugroupAxis, false, "axiscolumnrow");
            AddMenuItem("gridmnuAxisCreateSet", menu_gridmnugroupAxis, true, "axiscolumnrow");

            AddMenuItem("gridmnuDeleteGrid", mnuMenu, true);

            SubMenuInfo incellMenu = AddSubMenu("incellmnugroupIncell", mnuMenu, true);
            AddMenuItem("incellmnuEdit", incellMenu);
            AddMenuItem("incellmnuDelete", incellMenu);
            AddMenuItem("sparkchartmnuGoToFormula", mnuMenu);
            AddMenuItem("sparkchartmnuFormat", mnuMenu);

            AddMenuItem("formAddComment", mnuMenu, false, "xl3cubecomment");
            AddMenuItem("formSpreadXL3Lookup", mnuMenu, false, "xl3lookuprw");
            AddMenuItem("formEditXL3Lookup", mnuMenu, false, "xl3lookup");
            AddMenuItem("formBreakout", mnuMenu, false, "xl3lookup");
            AddMenuItem("formBreakoutRanking", mnuMenu, false, "xl3rank");
            AddMenuItem("formDrillthrough", mnuMenu, false, "xl3lookup");
            AddMenuItem("formCellHistory", mnuMenu, false, "xl3lookup");
            AddMenuItem("formActions", mnuMenu, false, "xl3lookup");
            AddMenuItem("formEditXL3MemberLookup", mnuMenu, false, "xl3member");
            AddMenuItem("formPropagate", mnuMenu, false, "xl3member");
            AddMenuItem("formEditXL3PropertyLookup", mnuMenu, false, "xl3propertylookup");
            AddMenuItem("formEditXL3AliasLookup", mnuMenu, false, "xl3aliaslookup");

            AddMenuItem("formEditXL3Link", mnuMenu, false, "xl3link");
            AddMenuItem("formEditXL3WebReportLink", mnuMenu, false, "xl3webreplink");

            AddMenuItem("formEditQueryTable", mnuMenu, false, "xl3querytable");

            AddMenuItem("formChangeSparkChartType", mnuMenu, false, "xl3spark");
            AddMenuItem("formFormatSparkChart", mnuMenu, false, "xl3spark");

            // The content callback here is the literal "OnGetContent", not a method of this class.
            // Renaming GetCellMenu_ExpandTo therefore does not touch this registration.
            AddDynamicMenu_Xml(
                "formgroupExpandTo",
                mnuMenu,
                true,
                Resources.TextResources.GetString("formgroupExpandTo"),
                "xl3flexmember",
                true,
                true,
                true,
                true,
                null,
                "OnGetContent");

            AddDynamicMenu_Xml(
                "formgroupDrillTo",
                mnuMenu,
                true,
                Resources.TextResources.GetString("formgroupDrillTo"),
                "xl3flexmember",
                true,
                true,
                true,
                true,
                null,
                nameof(GetCellMenu_DrillToDimensions));

            AddMenuItem("formflexEditMember", mnuMenu, true, "xl3flexfiltermember");
            AddMenuItem("formFlexAddSlicer", mnuMenu, true, "xl3flexfiltermember");
            AddMenuItem("formErrorAnalyser", mnuMenu, true, "xl3error");

            // The cube builder items are added only when the user may create local cubes. Because
            // this is checked while the menu is being built, the result is fixed for that build.
            if(m_oWorkbookSet.UserSettings.CanCreateLocalCubes)
            {
                AddMenuItem("cubebuildRefresh", mnuMenu, true);
                AddMenuItem("cubebuildRedesign", mnuMenu);
                AddMenuItem("cubebuildExportFile", mnuMenu);
            }

            AddMenuItem("tablemnuProperties", mnuMenu, true);
            AddMenuItem("tablemnuEdit", mnuMenu);
            AddMenuItem("tablemnuRefresh", mnuMenu);

            // The SQL parameter item exists only for users who can design SQL. As with the cube
            // items, this is decided when the menu is built.
            if (m_oWorkbookSet.UserSettings.CanDesignSQL)
            {
                AddMenuItem("tablemnuSqlEditParameters", mnuMenu);
            }

            AddMenuItem("tablemnuwhereAddSlicer", mnuMenu, true);

            AddMenuItem("tablemnuheaderAddColumn", mnuMenu);
            AddMenuItem("tablemnuheadercalcEditColumn", mnuMenu);
            AddMenuItem("tablemnuheadercalcRemoveColumn", mnuMenu);
            // This item passes an empty string where other items pass a condition name, and a
            // trailing true, matching the action slots above.
            AddMenuItem("tablemnuheaderPivot", mnuMenu, false, "", true);
            AddMenuItem("tablemnuheaderUnpivot", mnuMenu);

            AddMenuItem("tablemnudataDrillDown", mnuMenu, true);
            AddMenuItem("tablemnudataDrillUp", mnuMenu);

            SubMenuInfo tablemnuFormatSubMenu = AddSubMenu("tablemnuFormat", mnuMenu, true);
            AddMenuItem("tablemnuheaderFormat", tablemnuFormatSubMenu);
            AddMenuItem("tablemnudataFormat", tablemnuFormatSubMenu);
            AddMenuItem("tablemnudataConditionalFormatColumn", tablemnuFormatSubMenu);
            AddMenuItem("tablemnudataConditionalFormatTable", tablemnuFormatSubMenu);
            AddMenuItem("tablemnuAddPager", mnuMenu);

            SubMenuInfo tablemnuAddChart = AddSubMenu("tablemnuAddChart", mnuMenu);
            AddMenuItem("tablemnuAddChartAuto", tablemnuAddChart);
            AddMenuItem("tablemnuAddChartManual", tablemnuAddChart);

            SubMenuInfo tablemnuheaderSorting = AddSubMenu("tablemnuheaderSorting", mnuMenu);
            AddMenuItem("tablemnuheaderSortingAsc", tablemnuheaderSorting, true);
            AddMenuItem("tablemnuheaderSortingDesc", tablemnuheaderSorting);
            AddMenuItem("tablemnuheaderSortingClear", tablemnuheaderSorting, true);

            AddMenuItem("tablemnuCopyTable", mnuMenu, true);
            AddMenuItem("tablemnuConvertValues", mnuMenu);
            AddMenuItem("tablemnuBreakout", mnuMenu);
            AddMenuItem("tablemnuDelete", mnuMenu, true);


            AddMenuItem("qrygenmnuRefresh", mnuMenu);
            AddMenuItem("qrygenmnuDesign", mnuMenu);
            AddMenuItem("qrygenmnuProperties", mnuMenu);
            AddMenuItem("qrygenmnuDelete", mnuMenu, true);

            AddMenuItem("freestylemnuProperties", mnuMenu, true);
            AddMenuItem("freestylemnuRefresh", mnuMenu);
            SubMenuInfo menu_freestylemnuDrillSubMenu = AddSubMenu("freestylemnuDrillSubMenu", mnuMenu);
            // This dynamic menu passes no tag condition (null), unlike the drill across and drill
            // to menus. Its content comes from GetCellMenu_FreestyleDrillToLevel.
            AddDynamicMenu_Xml(
                "freestylemnuDrillToLevel",
                menu_freestylemnuDrillSubMenu,
                false,
                Resources.TextResources.GetString("freestylemnuDrillToLevel"),
                null,
                false,
                true,
                true,
                true,
                null,
                nameof(GetCellMenu_FreestyleDrillToLevel));

            AddMenuItem("freestylemnuDrillToLeaves", menu_freestylemnuDrillSubMenu);
            AddMenuItem("freestylemnuDrillToDescendants", menu_freestylemnuDrillSubMenu);
            AddMenuItem("freestylemnuDrillToParent", menu_freestylemnuDrillSubMenu, true);
            AddMenuItem("freestylemnuDrillToParentAndSiblings", menu_freestylemnuDrillSubMenu);

            AddMenuItem("freestylemnuMemberPicker", mnuMenu);            
            AddMenuItem("freestylemnuCellHistory", mnuMenu);
            AddMenuItem("freestylemnuDelete", mnuMenu, true);
        }

        /// <summary>
        /// Only dimension and hierarchy lists follow this user preference. The drill across levels
        /// list always asks for SortOrder.None.
        /// </summary>
        private SortOrder GetDimensionSortOrder()
        {
            return m_oWorkbookSet.UserSettings.SortDimensionsAlphabetically ? SortOrder.Alphabetical : SortOrder.CubeDefined;
        }

        #region Dynamic Menu callbacks

        /// <summary>
        /// This is the first level of the lazy drill across tree. It lists dimensions, and each
        /// dimension's submenu is filled later by GetCellMenu_DrillAcrossHierarchies, named by
        /// string below.
        /// </summary>
        internal string GetCellMenu_DrillAcrossDimensions()
        {
            // Any exception while building returns null, so a failing connection shows an empty
            // submenu instead of raising out of the ribbon callback. Only this level of the drill
            // across tree is wrapped this way.
            try
            {
                MenuCreationContext mcContext = GetMenuCreationContext();
                // Nothing is offered unless a grid is under the cursor, the selection is a member,
                // and the grid allows gridmnuDrillAcross. The same three checks are repeated at
                // every drill across level.
                if (mcContext.Grid == null || !mcContext.Member || !CheckGridMenuItem("gridmnuDrillAcross", mcContext.Grid))
                {
                    return null;
                }

                MenuBuilder menuBuilder = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID);
                MenuItem mnuLazyItems = menuBuilder.GetLazyDrillAcrossMenu(mcContext.Grid.Report.Connection, GetDimensionSortOrder());
                return GetDynamicCellMenu(mnuLazyItems, "GetCellMenu_DrillAcrossHierarchies", "griddrillacross_dimension");
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The tag carries the dimension unique name chosen one level up. When that name is missing
        /// or empty, the callback returns null and no submenu is built.
        /// </summary>
        internal string GetCellMenu_DrillAcrossHierarchies(string tagString)
        {
            string dimUniqueName;
            string tag;
            ParseTagString(tagString, out tag, out dimUniqueName);

            if (string.IsNullOrEmpty(dimUniqueName))
            {
                return null;
            }

            MenuCreationContext mcContext = GetMenuCreationContext();
            if (mcContext.Grid == null || !mcContext.Member || !CheckGridMenuItem("gridmnuDrillAcross", mcContext.Grid))
            {
                return null;
            }

            // The unique names from the row and column axes are merged without duplicates. The
            // builder receives this list together with the chosen dimension.
            List<string> rowAndColumnDimNames = mcContext.Grid.Report.Axes[Axes.Rows].Dimensions
                .Concat(mcContext.Grid.Report.Axes[Axes.Columns].Dimensions)
                .Select(hier => hier.UniqueName).Distinct().ToList();
            
            MenuBuilder menuBuilder = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID);
            MenuItem mnuLazyItems = menuBuilder.GetLazyDrillAcrossMenu_Hierarchies(mcContext.Grid.Report.Connection, dimUniqueName, GetDimensionSortOrder(), rowAndColumnDimNames); // as we don't need the parent at this stage just use the dimUniqueName as the parent
            return GetDynamicCellMenu(mnuLazyItems, "GetCellMenu_DrillAcrossLevels", "griddrillacross_hierarchy");
        }

        /// <summary>
        /// This is the last drill across level. Passing a null callback makes the level items leaf
        /// entries, with no further submenus.
        /// </summary>
        internal string GetCellMenu_DrillAcrossLevels(string tagString)
        {
            string hierUniqueName;
            string tag;
            ParseTagString(tagString, out tag, out hierUniqueName);

            if (string.IsNullOrEmpty(hierUniqueName))
            {
                return null;
            }

            MenuCreationContext mcContext = GetMenuCreationContext();
            if (mcContext.Grid == null || !mcContext.Member || !CheckGridMenuItem("gridmnuDrillAcross", mcContext.Grid))
            {
                return null;
            }

            MenuBuilder menuBuilder = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID);
            // Levels are always requested with SortOrder.None, whatever the user's alphabetical
            // preference is.
            MenuItem mnuLazyItems = menuBuilder.GetLazyDrillAcrossMenu_Levels(mcContext.Grid.Report.Connection, hierUniqueName, SortOrder.CubeDefined);
            return GetDynamicCellMenu(mnuLazyItems, null, "griddrillacross_level");
        }

        /// <summary>
        /// Unlike drill across, this callback has no grid or member guard and no exception
        /// handling. It works from the active cell alone.
        /// </summary>
        internal string GetCellMenu_DrillToDimensions()
        {
            MenuBuilder menuBuilder = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID);
            MenuItem mnuLazyItems = menuBuilder.GetLazyFlexMemberDrillToMenu(m_oWorkbookSet.ActiveCell, GetDimensionSortOrder());
            return GetDynamicCellMenu(mnuLazyItems, "GetCellMenu_DrillToHierarchies", "flexdrillto_dimension");
        }

        /// <summary>
        /// The tag carries the dimension unique name from GetCellMenu_DrillToDimensions. An empty
        /// name returns null.
        /// </summary>
        internal string GetCellMenu_DrillToHierarchies(string tagString)
        {
            string dimUniqueName;
            string tag;
            ParseTagString(tagString, out tag, out dimUniqueName);

            if (string.IsNullOrEmpty(dimUniqueName))
            {
                return null;
            }

            MenuBuilder menuBuilder = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID);
            MenuItem mnuLazyItems = menuBuilder.GetLazyFlexMemberDrillToMenu_Hierarchies(m_oWorkbookSet.ActiveCell, dimUniqueName, GetDimensionSortOrder()); // as we don't need the parent at this stage just use the dimUniqueName as the parent
            return GetDynamicCellMenu(mnuLazyItems, "GetCellMenu_DrillToLevels", "flexdrillto_hierarchy");
        }

        /// <summary>
        /// This is the final drill to level, so a null callback leaves the level entries without
        /// submenus.
        /// </summary>
        internal string GetCellMenu_DrillToLevels(string tagString)
        {
            string hierUniqueName;
            string tag;
            ParseTagString(tagString, out tag, out hierUniqueName);

            if (string.IsNullOrEmpty(hierUniqueName))
            {
                return null;
            }

            MenuBuilder menuBuilder = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID);
            MenuItem mnuLazyItems = menuBuilder.GetLazyFlexMemberDrillToMenu_Levels(m_oWorkbookSet.ActiveCell, hierUniqueName, GetDimensionSortOrder());
            return GetDynamicCellMenu(mnuLazyItems, null, "flexdrillto_level");
        }

        /// <summary>
        /// This callback builds a single, flat level of items, with no further content callback.
        /// </summary>
        internal string GetCellMenu_ExpandTo()
        {
            MenuBuilder menuBuilder = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID);
            MenuItem mnuLazyItems = menuBuilder.GetFlexMemberExpandToMenu(m_oWorkbookSet.ActiveCell);
            return GetDynamicCellMenu(mnuLazyItems, null, "flexexpandto");
        }

        /// <summary>
        /// When there is no active workbook the result is an empty string. When there is no grid or
        /// the selection is not data, the result is null.
        /// </summary>
        internal string GetCellMenu_GridAnalyse()
        {
            Excel.Model.Workbook oWorkbook = m_oWorkbookSet?.ActiveSheet?.Workbook;
            if (oWorkbook == null)
            {
                return "";
            }

            MenuCreationContext mcContext = GetMenuCreationContext();
            if (mcContext.Grid == null || !mcContext.Data)
            {
                return null;
            }

            AnalysisController analysisController = new AnalysisController(oWorkbook);
            List<AnalysisSettings> analysisSettings = analysisController.GetSettings(mcContext.Grid.Report.Connection);

            // Saved analysis settings come first, keyed by their Guid. A separator follows only
            // when at least one setting exists, so an empty list never leaves a separator at the
            // top. The Auto and Custom entries are always added last.
            MenuItem mainMenu = new MenuItem();
            if (analysisSettings.Any())
            {
                foreach (var resultsVisualizerSetting in analysisSettings)
                {
                    mainMenu.ChildItems.Add(new MenuItem() { Key = "gridmnuAnalyse_"+ resultsVisualizerSetting.Guid.ToString(), Caption = resultsVisualizerSetting.Caption, Enabled = true });
                }

                mainMenu.ChildItems.Add(new MenuItem() {IsSeparator = true});
            }

            mainMenu.ChildItems.Add(new MenuItem() { Key = "gridmnuAnalyse_Auto", Caption = "gridmnuAnalyseAuto", Enabled = true });
            mainMenu.ChildItems.Add(new MenuItem() { Key = "gridmnuAnalyse_Custom", Caption = "gridmnuAnalyseCustom", Enabled = true });
            
            return GetDynamicCellMenu(mainMenu, null, "gridmnuAnalyse");
        }

        /// <summary>
        /// Offers the levels below the selected member's level in a freestyle report. Returns null
        /// when there is no freestyle report or when the member information cannot be read from the
        /// target range.
        /// </summary>
        internal string GetCellMenu_FreestyleDrillToLevel()
        {
            MenuCreationContext mcContext = GetMenuCreationContext();
            if (mcContext.FreestyleReport == null)
            {
                return null;
            }

            string hierUniqueName;
            string memberUniqueName;
            Axes axis;
            int pos;

            if (!FreestyleReportControllerCollection.Get(m_oWorkbookSet.DataEngine, mcContext.Workbook, mcContext.FreestyleReport)
                    .GetMemberInfo(mcContext.TargetRange, out axis, out pos, out hierUniqueName,
                        out memberUniqueName))
            {
                return null;
            }

            var levels = m_oWorkbookSet.DataEngine.GetHierLevelsOrdered(mcContext.Connection, hierUniqueName);

            // LEVEL_NUMBER is parsed with the invariant culture, so the decimal format is the same
            // in every locale. A value that is not numeric throws here, and this callback has no
            // catch.
            var currentMemberLevel =
                int.Parse(m_oWorkbookSet.DataEngine.GetMemberProp(mcContext.Connection, memberUniqueName, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);

            var levelMenu = new MenuItem();
            // The loop starts one past the member's level, so only deeper levels are listed. For
            // example, a member at level 1 in a four-level hierarchy gives keys
            // freestylemnuDrillToLevel_2 and freestylemnuDrillToLevel_3. The numeric suffix is the
            // index into the ordered level list.
            for (int i = currentMemberLevel + 1; i < levels.Count; i++)
            {
                var level = levels[i];
                levelMenu.ChildItems.Add(new MenuItem
                {
                    Key =
                        "freestylemnuDrillToLevel_" +
                        i,
                    Caption = level["LEVEL_CAPTION"],
                    Enabled = true
                });
            }

            // When the member is already at the deepest level, a single disabled "None" entry is
            // added. This keeps the submenu from being empty.
            if (levelMenu.ChildItems.Count == 0)
            {
                levelMenu.ChildItems.Add(new MenuItem
                {
                    Key =
                        "freestylemnuDrillToLevel_Disabled",
                    Caption = TextResources.GetString("None"),
                    Enabled = false
                });
            }

            return GetDynamicCellMenu(levelMenu, null, "freestylemnuDrillToLevelItems");
        }

        #endregion Dynamic Menu callbacks

        /// <summary>
        /// Builds a detached submenu with no id and no parent, fills it from baseItem, and returns
        /// its XML as a string, which is the form a dynamic menu's getContent expects. Each item is
        /// tagged with menuItemTag. When subMenuGetContentCallback is set, it becomes the callback
        /// for child submenus.
        /// </summary>
        private string GetDynamicCellMenu(MenuItem baseItem, string subMenuGetContentCallback, string menuItemTag)
        {

            SubMenuInfo dynamic_menu = AddSubMenu(null, null, false);
            AddMenuItems_Xml(baseItem, dynamic_menu, subMenuGetContentCallback, menuItemTag);
            _logger.Debug("GetDynamicCellMenu for {CustomUiElement}", dynamic_menu.CustomUiElement);
            return dynamic_menu.CustomUiElement.ToString();
        }


        /// <summary>
        /// Works from the control's Tag alone, by passing it on to the tag-based overload.
        /// </summary>
        internal bool DynamicCellMenuHasChildren(Microsoft.Office.Core.IRibbonControl control)
        {
            return DynamicCellMenuHasChildren(control.Tag);
        }

        #endregion Set up Popup Menus

        /// <summary>   The workbook set. </summary>
        private WorkbookSet m_oWorkbookSet;

        #region Toolbar Items

        #region Tabs

        /// <summary>   Identifier for the ribbon design mode tab. </summary>
        private const string RibbonDesignModeTabId = "TalmeVio.Ribbon.Designer";

        /// <summary>   Identifier for the ribbon data entry tab. </summary>
        private const string RibbonDataEntryTabId = "TalmeVio.Ribbon.DataEntry";
        private const string RibbonDashboardTabId = "TalmeVio.Ribbon.Dashboard";
        private const string RibbonSmallMultipleTabId = "TalmeVio.Ribbon.SmallMultiple";

        /// <summary>   Identifier for the ribbon 3DGrid tab. </summary>
        private const string RibbonGridTabId = "TalmeVio.Ribbon.Grid";

        /// <summary>   Identifier for the ribbon table tab. </summary>
        private const string RibbonTableTabId = "TalmeVio.Ribbon.Table";

        /// <summary>   Identifier for the ribbon freeform tab. </summary>
        private const string RibbonFreeformTabId = "TalmeVio.Ribbon.Freeform";

        /// <summary>   Identifier for the ribbon cube builder tab. </summary>
        private const string RibbonCubeBuilderTabId = "TalmeVio.Ribbon.CubeBuilder";
        #endregion Tabs



        private ExcelDna.Integration.CustomUI.IRibbonUI m_oRibbon;

        #endregion Toolbar Items


        #region Last used
        /// <summary>
        /// this is a reference to the active grid, populated just before the active grid popup menu
        /// </summary>
        private TalmeVio.Model.Grid m_oRibbonGrid;

        /// <summary>
        /// this is a reference to the active table, populated just before the active table popup menu
        /// </summary>
        private TalmeVio.Model.Table m_oRibbonTable;

        /// <summary>
        /// this is a reference to the active database, populated just before the active database popup menu
        /// </summary>
        private TalmeVio.Model.CubeDefinition.Database m_oRibbonDatabase;

        /// <summary>
        /// this is a reference to the active freestyle report, populated just before the active freestyle report popup menu
        /// </summary>
        private FreestyleReport m_oFreeStyleReport;
        #endregion


        protected TalmeVioLogger _logger;

        /// <summary>
        /// This counter is static, so its value is shared by every Menu instance rather than reset
        /// for each one.
        /// </summary>
        private static int _separatorId;



}
}
