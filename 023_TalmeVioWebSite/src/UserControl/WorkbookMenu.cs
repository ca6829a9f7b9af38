/*
 * Builds a fixed set of context menus once and hands the same list to every caller. The static
 * constructor calls InitialiseMenus, which creates ten named menus: cell, grid, grid filter, grid
 * data, placeholder, member property, chart, small multiple, table and treemap. It fills the grid
 * and chart menus through helper methods and the rest inline, then returns them in a fixed order.
 * Each MenuItem pairs a caption string with an identifier string, and separators and submenus give
 * the lists their structure. AppSettings flags are read only while the menus are built, so later
 * changes to them do not reach the cached menus.
 */
using System;
using System.Collections.Generic;

using AppSettings = TalmeVio.Web.Core.AppSettings;

namespace TalmeVio.Web.Site.UserControl
{
    public static class WorkbookMenu
    {
        /// <summary>
        /// A shared list for the whole application domain, assigned once by the static constructor.
        /// </summary>
        private static List<Menu> menus = null;

        #region construction

        static WorkbookMenu()
        {
            // A static constructor runs once before the first member access; if it throws, the
            // type cannot be used afterwards.
            menus = InitialiseMenus();
        }

        #endregion construction

        #region public methods

        public static List<Menu> GetMenus()
        {
            // Returns the shared instance, not a copy, so a caller that changes it changes the
            // menus for everyone.
            return menus;
        }

        #endregion public methods

        #region private methods

        private static List<Menu> InitialiseMenus()
        {
            // Each top-level menu is created with a string name, e.g. "cell-menu"; submenus below
            // are created without one.
            Menu CellContextMenu = new Menu("cell-menu");
            Menu GridMenu = new Menu("grid-menu");
            Menu GridFilterMenu = new Menu("grid-filter-menu");
            Menu GridDataMenu = new Menu("grid-data-menu");
            Menu PlaceHolderMenu = new Menu("placeholder-menu");
            Menu MemPropMenu = new Menu("mem-prop-menu");
            Menu ChartContextMenu = new Menu("chart-menu");
            Menu SmallMultiContextMenu = new Menu("smallmult-menu");
            Menu TableContextMenu = new Menu("table-menu");
            Menu TreemapContextMenu = new Menu("treemap-menu");

            // The grid and chart menus are filled by the helpers first; the remaining menus are
            // filled inline below.
            CreateMenus_Grids(GridMenu, GridFilterMenu, GridDataMenu,
                PlaceHolderMenu, MemPropMenu);
            CreateMenus_Chart(ChartContextMenu);

            #region cell

            CellContextMenu.Items.Add(new MenuItem("Add Comment", "AddComment"));
            CellContextMenu.Items.Add(new MenuItem("Edit Comment", "EditComment"));
            CellContextMenu.Items.Add(new MenuItem("Delete Comment", "DeleteComment"));
            // The add, edit and delete comment items are always present; the Comments item appears
            // only when AllowComments is set.
            if (AppSettings.AllowComments)
            {
                CellContextMenu.Items.Add(new MenuItem("Comments", "CubeComment"));
            }
            CellContextMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            CellContextMenu.Items.Add(new MenuItem("Refresh Data", "QueryTableRefresh"));
            CellContextMenu.Items.Add(new MenuItem("Breakout", "FormulaBreakout"));
            CellContextMenu.Items.Add(new MenuItem("Drillthrough", "FormulaDrillthrough"));
            CellContextMenu.Items.Add(new MenuItem("CellHistory", "CellHistory"));

            // When formula editing is allowed, Edit is appended as the last cell menu item.
            if (AppSettings.AllowEditFormula)
            {
                CellContextMenu.Items.Add(new MenuItem("Edit", "FormulaEdit"));
            }

            #endregion cell


            #region smallmult

            SmallMultiContextMenu.Items.Add(new MenuItem("Drill Category", "SmallMult_DrillCategory"));
            SmallMultiContextMenu.Items.Add(new MenuItem("Drill Into", "SmallMult_DrillInto"));
            SmallMultiContextMenu.Items.Add(new MenuItem("repClearDrills", "SmallMult_ClearDrills"));
            SmallMultiContextMenu.Items.Add(new MenuItem("Keep Only", "SmallMult_KeepOnly"));
            SmallMultiContextMenu.Items.Add(new MenuItem("Keep All Except", "SmallMult_KeepAllExcept"));
            SmallMultiContextMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            SmallMultiContextMenu.Items.Add(new MenuItem("Design Chart", "SmallMult_Design"));
            SmallMultiContextMenu.Items.Add(new MenuItem("Select Members", "SmallMult_MemberSelector"));
            SmallMultiContextMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));

            // Items.Add returns the new item's index, which is used to attach a submenu to the
            // item just added.
            int i = SmallMultiContextMenu.Items.Add(new MenuItem("Breakout", "Breakout"));
            SmallMultiContextMenu.Items[i].SubMenu = new Menu();
            SmallMultiContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Quick", "SmallMultipleQuickBreakout"));
            SmallMultiContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Custom", "SmallMultipleBreakout"));
            SmallMultiContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Quick Properties", "SmallMultipleQuickBreakoutDef"));

            SmallMultiContextMenu.Items.Add(new MenuItem("View Data", "SmallMult_ViewData"));

            #endregion smallmult


            #region table

            TableContextMenu.Items.Add(new MenuItem("Pivot", "Table_Pivot"));
            TableContextMenu.Items.Add(new MenuItem("Unpivot", "Table_Unpivot"));

            // Keeps a reference to the item instead of an index; setting SubMenu after the Add
            // still takes effect because it is the same object.
            MenuItem sortMenuItem = new MenuItem("Sort", "Table_Sort");
            TableContextMenu.Items.Add(sortMenuItem);

            Menu sortSubmenu = new Menu();
            sortMenuItem.SubMenu = sortSubmenu;
            sortSubmenu.Items.Add(new MenuItem("Ascending", "Table_SortAsc"));
            sortSubmenu.Items.Add(new MenuItem("Descending", "Table_SortDesc"));
            sortSubmenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            sortSubmenu.Items.Add(new MenuItem("Clear", "Table_SortClear"));

            TableContextMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));

            TableContextMenu.Items.Add(new MenuItem("Add Calculation", "Table_AddCalculation"));
            TableContextMenu.Items.Add(new MenuItem("Edit Calculation", "Table_EditCalculation"));
            TableContextMenu.Items.Add(new MenuItem("Remove Calculation", "Table_RemoveCalculation"));

            #endregion table


            #region treemap

            TreemapContextMenu.Items.Add(new MenuItem("Drill", "Treemap_Drill"));

            #endregion treemap

            // The list order is fixed: cell, grid, grid filter, grid data, placeholder, member
            // property, chart, small multiple, table, treemap.
            return new List<Menu>() { 
                CellContextMenu, 
                GridMenu, GridFilterMenu, GridDataMenu, 
                PlaceHolderMenu, MemPropMenu, ChartContextMenu, SmallMultiContextMenu, TableContextMenu, TreemapContextMenu
            };
        }

        private static void CreateMenus_Grids(Menu GridMenu, Menu GridFilterMenu, Menu GridDataMenu, Menu PlaceHolderMenu, Menu MemPropMenu) 
        {
            // Reused both as the index returned by Items.Add and as the loop counter below.
            int i = 0; //subsidary menu item counter

            //Grid & t_DataHeader
            GridMenu.Items.Add(new MenuItem("Properties", "GridOptions"));
            // The Design Grid item goes straight after Properties, as it also does in the grid
            // filter and grid data menus.
            CreateMenus_AddResdesignOptions(GridMenu);
            GridMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            GridMenu.Items.Add(new MenuItem("Format Member", "FormatMember"));
            GridMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            GridMenu.Items.Add(new MenuItem("Drill All", "Drill"));
            GridMenu.Items.Add(new MenuItem("Keep Only", "KeepOnly"));
            GridMenu.Items.Add(new MenuItem("Keep All Except", "KeepAllExcept"));
            GridMenu.Items.Add(new MenuItem("Exclude From Display", "Exclude"));
            GridMenu.Items.Add(new MenuItem("Drill Across", "DrillAcross"));
            GridMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            GridMenu.Items.Add(new MenuItem("Add Calculation", "ClientCalculation"));
            GridMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            // Appends a new Apply submenu of its own.
            AddApplyMenuItems(GridMenu);

            // The item is added first and given its submenu afterwards; both refer to the same
            // object.
            MenuItem mi = new MenuItem("Subtotals", "GridSubtotals");
            Menu subtotalsmenu = new Menu();
            GridMenu.Items.Add(mi);
            mi.SubMenu = subtotalsmenu;
            subtotalsmenu.Items.Add(new MenuItem("Sum", "GridSubtotalSum"));
            subtotalsmenu.Items.Add(new MenuItem("Average", "GridSubtotalAvg"));
            subtotalsmenu.Items.Add(new MenuItem("Maximum", "GridSubtotalMax"));
            subtotalsmenu.Items.Add(new MenuItem("Minimum", "GridSubtotalMin"));
	        subtotalsmenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
	        subtotalsmenu.Items.Add(new MenuItem("Clear", "GridSubtotalNone"));

            GridMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            GridMenu.Items.Add(new MenuItem("Member properties", "MemberProperties"));
            GridMenu.Items.Add(new MenuItem("Actions", "Actions_Member_All"));

            //Grid & t_FilterDataHeader
            GridFilterMenu.Items.Add(new MenuItem("Properties", "GridOptions"));
            CreateMenus_AddResdesignOptions(GridFilterMenu);
            GridFilterMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            
            i = GridFilterMenu.Items.Add(new MenuItem("Move To", "MoveDimension"));
            GridFilterMenu.Items[i].SubMenu = new Menu();
            // Each identifier embeds the integer value of a DropTopAreaIndex member, e.g.
            // "MoveDimension_" followed by the number for Headers, not the enum name.
            GridFilterMenu.Items[i].SubMenu.Items.Add(new MenuItem("repHeaders", "MoveDimension_" + ((int)Web.Mvc.Model.WebGrid.DropTopAreaIndex.Headers).ToString()));
            GridFilterMenu.Items[i].SubMenu.Items.Add(new MenuItem("repColumns", "MoveDimension_" + ((int)Web.Mvc.Model.WebGrid.DropTopAreaIndex.Columns).ToString()));
            GridFilterMenu.Items[i].SubMenu.Items.Add(new MenuItem("repRows", "MoveDimension_" + ((int)Web.Mvc.Model.WebGrid.DropTopAreaIndex.Rows).ToString()));
            GridFilterMenu.Items[i].SubMenu.Items.Add(new MenuItem("repUnused", "MoveDimension_" + ((int)Web.Mvc.Model.WebGrid.DropTopAreaIndex.NoType).ToString()));
            GridFilterMenu.Items.Add(new MenuItem("Actions", "Actions_Hierarchy_All"));

            //t_OlapCellData
            for(i = 0; i < 10; i++)
            {
                // Ten fixed items, Action0 to Action9, with identifiers GridActionItem0 to
                // GridActionItem9.
                GridDataMenu.Items.Add(new MenuItem("Action" + i.ToString(), "GridActionItem" + i.ToString()));
            }

            GridDataMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));

            GridDataMenu.Items.Add(new MenuItem("Properties", "GridOptions"));
            CreateMenus_AddResdesignOptions(GridDataMenu);
            GridDataMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            GridDataMenu.Items.Add(new MenuItem("Format Data", "FormatData"));
            GridDataMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));

            // The Breakout submenu holds Quick, Custom and Quick Properties.
            i = GridDataMenu.Items.Add(new MenuItem("Breakout", "Breakout"));
            GridDataMenu.Items[i].SubMenu = new Menu();
            GridDataMenu.Items[i].SubMenu.Items.Add(new MenuItem("Quick", "QuickBreakout"));
            GridDataMenu.Items[i].SubMenu.Items.Add(new MenuItem("Custom", "GridBreakout"));
            GridDataMenu.Items[i].SubMenu.Items.Add(new MenuItem("Quick Properties", "QuickBreakoutDef"));

            i = GridDataMenu.Items.Add(new MenuItem("Drillthrough", "Drillthrough"));

            AddApplyMenuItems(GridDataMenu);
            
            GridDataMenu.Items.Add(new MenuItem("CellHistory", "CellHistory"));

            GridDataMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));

            i = GridDataMenu.Items.Add(new MenuItem("New Chart", "GridChart"));
            GridDataMenu.Items[i].SubMenu = new Menu();
            GridDataMenu.Items[i].SubMenu.Items.Add(new MenuItem("All", "GridChartAll"));
            GridDataMenu.Items[i].SubMenu.Items.Add(new MenuItem("Level", "GridChartLevel"));
            GridDataMenu.Items[i].SubMenu.Items.Add(new MenuItem("Lowest", "GridChartLowest"));
            GridDataMenu.Items[i].SubMenu.Items.Add(new MenuItem("Highest", "GridChartHighest"));
            GridDataMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));

            GridDataMenu.Items.Add(new MenuItem("Actions", "Actions_Cell_All"));

            GridDataMenu.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            if (AppSettings.AllowComments)
            {
                GridDataMenu.Items.Add(new MenuItem("Comments", "CubeComment"));
            }


            //OlapPlaceholderObject
            PlaceHolderMenu.Items.Add(new MenuItem("Edit Calculation", "UpdateClientCalculation"));
            PlaceHolderMenu.Items.Add(new MenuItem("Remove Calculation", "DeleteClientCalculation"));

            //OlapMemberProperty
            MemPropMenu.Items.Add(new MenuItem("Remove property", "MemberPropertyRemove"));
        }

        private static void AddApplyMenuItems(Menu ParentMenu) 
        {
            // Builds Apply with Sort, Rank and Filter submenus, then a separator and Clear. Each
            // call creates new item objects, so the grid and grid data menus do not share
            // instances.
            MenuItem applymenu = new MenuItem("Apply", "GridApply");
            ParentMenu.Items.Add(applymenu);
            Menu apply = new Menu();
            applymenu.SubMenu = apply;

            MenuItem sortSubmenu = new MenuItem("Sort", "GridSort");
            apply.Items.Add(sortSubmenu);
            Menu sort = new Menu();
            sortSubmenu.SubMenu = sort;

            // The first two sort items have identifiers ending in Brk; the NoBrk captions map to
            // the plain GridSortAsc and GridSortDesc identifiers.
            sort.Items.Add(new MenuItem("gridmnuSortAsc", "GridSortAscBrk"));
            sort.Items.Add(new MenuItem("gridmnuSortDesc", "GridSortDescBrk"));
            sort.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            sort.Items.Add(new MenuItem("gridmnuSortAscNoBrk", "GridSortAsc"));
            sort.Items.Add(new MenuItem("gridmnuSortDescNoBrk", "GridSortDesc"));

            //Ranks
            MenuItem rankmenu = new MenuItem("Rank", "GridRank");
            apply.Items.Add(rankmenu);
            Menu rank = new Menu();
            rankmenu.SubMenu = rank;

            rank.Items.Add(new MenuItem("Top 10", "GridRankTop10"));
            rank.Items.Add(new MenuItem("Top Custom", "GridRankTopCust"));
            rank.Items.Add(new MenuItem("Bottom 10", "GridRankBottom10"));
            rank.Items.Add(new MenuItem("Bottom Custom", "GridRankBottomCust"));

            //11_e On Screen Filters
            MenuItem filtermenu = new MenuItem("Filter", "GridFilter");
            apply.Items.Add(filtermenu);
            Menu filter = new Menu();
            filtermenu.SubMenu = filter;

            filter.Items.Add(new MenuItem("Exclude Negative", "GridFilterNegative"));
            filter.Items.Add(new MenuItem("Exclude Zero", "GridFilterZero"));
            filter.Items.Add(new MenuItem("Custom", "GridFilterCustom"));

            apply.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            apply.Items.Add(new MenuItem("Clear", "GridClearSetFunctions"));
        }

        private static void CreateMenus_Chart(Menu ChartContextMenu) 
        {
            ChartContextMenu.Items.Add(new MenuItem("Refresh Chart", "RefreshChart"));

            ChartContextMenu.Items.Add(new MenuItem("Delete Chart", "DeleteChart"));
            ChartContextMenu.Items.Add(new MenuItem("Toggle Value Labels", "ChartValueLabels"));

            // Parent items that only hold a submenu are given a null identifier.
            int i = ChartContextMenu.Items.Add(new MenuItem("Chart Type", null));
            ChartContextMenu.Items[i].SubMenu = new Menu();
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Area", "ChangeChartType_Area"));
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Stacked Area", "ChangeChartType_StackedArea"));
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Stacked Area 100%", "ChangeChartType_StackedArea100"));
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Bar", "ChangeChartType_Bar"));
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Stacked Bar", "ChangeChartType_StackedBar"));
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Stacked Bar 100%", "ChangeChartType_StackedBar100"));
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Column", "ChangeChartType_Column"));
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Stacked Column", "ChangeChartType_StackedColumn"));
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Stacked Column 100%", "ChangeChartType_StackedColumn100"));
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Line", "ChangeChartType_Line"));
            ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem("Pie", "ChangeChartType_Pie"));

            i = ChartContextMenu.Items.Add(new MenuItem("Legend Type", null));
            ChartContextMenu.Items[i].SubMenu = new Menu();

            // Legend types come from the enum names, skipping Unset, so a new enum member adds an
            // item "ChangeLegendType_" plus its name with no change here.
            foreach (string m in System.Enum.GetNames(typeof(Web.Mvc.Model.WebChart.LegendTypes)))
            {
                if (m != "Unset")
                {
                    ChartContextMenu.Items[i].SubMenu.Items.Add(new MenuItem(m, "ChangeLegendType_" + m));
                }
            }
        }

        private static void CreateMenus_AddResdesignOptions(Menu ParentMenu)
        {
            // A single-item helper shared by the three grid menus.
            ParentMenu.Items.Add(new MenuItem("Design Grid", "Redesign_Grid"));
        }

        #endregion private methods

    }
}
