/*
 * Builds six context menus once, when the class is first used, and returns that same list from
 * every GetMenus call. Each builder makes a Menu tree of three kinds of item: command items with a
 * label and an action string, separator items, and parent items whose action is null and whose
 * SubMenu holds the commands. Where a parent is needed, the builder adds the parent item first,
 * uses the index returned by Add to reach it, attaches an empty Menu as its SubMenu, and then
 * fills that Menu. The two chart-menu builders also derive their Legend Type items from an enum
 * rather than from fixed labels.
 */
using System.Collections.Generic;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Site.UserControl
{
    public static class AnalyticsbookMenu
    {
        /// <summary>
        /// Shared by every caller, and filled exactly once by the static constructor.
        /// </summary>
        private static List<Menu> menus;
        /// <summary>
        /// The runtime runs this once, before the first member access, so menus is already built
        /// when GetMenus runs. If a builder throws here, the type fails to initialise and every
        /// later use of the class fails as well.
        /// </summary>
        static AnalyticsbookMenu()
        {
            menus = InitialiseMenus();
        }

        public static List<Menu> GetMenus()
        {
            // Returns the shared list itself rather than a copy, so any change a caller makes to
            // it or to its menus is seen by every later caller.
            return menus;
        }

        private static List<Menu> InitialiseMenus()
        {
            // member selector menu
            Menu memberSelectorMenu = CreateMemberSelectorMenu();

            // sheet tab menu
            Menu menuShtTab = CreateSheetTabMenu();

            // grid menu
            Menu menuGrid = CreateGridMenu();

            // grid calc menu
            Menu menuGridCalc = CreateGridCalculationMenu();

            // Small Multiple Chart menu
            Menu menuSmallMultipleChart = CreateSmallMultipleChartMenu();

            // Small Multiple Chart menu for scatter charts
            Menu menuSmallMultipleChartScatter = CreateSmallMultipleChartScatterMenu();

            // The returned positions follow this order: 0 member selector, 1 sheet tab, 2 grid, 3
            // grid calculation, 4 small multiple chart, 5 scatter small multiple chart. Reordering
            // the list changes which menu sits at each index.
            return new List<Menu> { memberSelectorMenu, menuShtTab, menuGrid, menuGridCalc, menuSmallMultipleChart, menuSmallMultipleChartScatter };
        }

        private static Menu CreateSheetTabMenu()
        {
            // Four sheet-tab commands, with a separator placed between Properties and Delete.
            return new Menu
            {
                Items =
                    {
                        new MenuItem("Rename", "SheetTabRename"),
                        new MenuItem("Move", "SheetTabMove"),
                        new MenuItem("Properties", "SheetTabLayout"),
                        new MenuItem(MenuItem.MenuItemTypes.Seperator),
                        new MenuItem("Delete", "SheetTabDelete")
                    }
            };
        }

        /// <summary>
        /// The first four items come from the object initialiser. Everything after them is appended
        /// in order, so the final top level reads: three drill commands, separator, keep group,
        /// separator, Add Calculation, separator, Sort, Rank, Filter, Clear.
        /// </summary>
        private static Menu CreateGridMenu()
        {
            Menu menuGridMem = new Menu
            {
                // grid menu
                Items =
                        {
                            new MenuItem("Drill Down", "GridMemDrillDown"),
                            new MenuItem("Drill Up", "GridMemDrillUp"),
                            new MenuItem("Drill Across", "GridMemDrillAcross"),
                            new MenuItem(MenuItem.MenuItemTypes.Seperator),
                        }
            };

            // The parent's action is null because it only opens its submenu. Add returns the new
            // item's position, which is 4 here after the three drill commands and the separator.
            int idx = menuGridMem.Items.Add(new MenuItem("gridmnugroupKeep", null));
            {
                // keep only
                Menu menuGridKeep = new Menu();
                // The submenu is attached while still empty. It is the same object that is filled
                // on the next lines, so those items appear under the parent.
                menuGridMem.Items[idx].SubMenu = menuGridKeep;
                menuGridKeep.Items.Add(new MenuItem("gridmnuKeepOnly", "GridMemKeepOnly"));
                menuGridKeep.Items.Add(new MenuItem("gridmnuKeepOnlyExcept", "GridMemKeepOnlyExcept"));
            }

            // Separators on both sides set Add Calculation apart from the keep group above it and
            // the Sort, Rank and Filter parents below it.
            menuGridMem.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            menuGridMem.Items.Add(new MenuItem("Add Calculation", "GridMemAddCalc"));
            menuGridMem.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));

            // sort options
            idx = menuGridMem.Items.Add(new MenuItem("Sort", null));
            // Sort submenu in three groups split by separators: ascending and descending, the
            // NoBrk variants of those two, then Alpha.
            Menu menuGridSort = new Menu();
            menuGridMem.Items[idx].SubMenu = menuGridSort;
            menuGridSort.Items.Add(new MenuItem("gridmnuSortAsc", "GridMemSortAsc"));
            menuGridSort.Items.Add(new MenuItem("gridmnuSortDesc", "GridMemSortDesc"));
            menuGridSort.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            menuGridSort.Items.Add(new MenuItem("gridmnuSortAscNoBrk", "GridMemSortAscNoBrk"));
            menuGridSort.Items.Add(new MenuItem("gridmnuSortDescNoBrk", "GridMemSortDescNoBrk"));
            menuGridSort.Items.Add(new MenuItem(MenuItem.MenuItemTypes.Seperator));
            menuGridSort.Items.Add(new MenuItem("Alpha", "GridMemSortAlpha"));

            // rank options
            idx = menuGridMem.Items.Add(new MenuItem("Rank", null));
            // Rank submenu with four commands: fixed top 10, custom top, fixed bottom 10 and
            // custom bottom.
            var menuGridRank = new Menu();
            menuGridMem.Items[idx].SubMenu = menuGridRank;
            menuGridRank.Items.Add(new MenuItem("Top 10", "GridMemRankTop10"));
            menuGridRank.Items.Add(new MenuItem("Top Custom", "GridMemRankTopCust"));
            menuGridRank.Items.Add(new MenuItem("Bottom 10", "GridMemRankBottom10"));
            menuGridRank.Items.Add(new MenuItem("Bottom Custom", "GridMemRankBottomCust"));

            // filter options
            idx = menuGridMem.Items.Add(new MenuItem("Filter", null));
            // Filter submenu: two fixed exclusions plus a Custom entry.
            var menuGridFilter = new Menu();
            menuGridMem.Items[idx].SubMenu = menuGridFilter;
            menuGridFilter.Items.Add(new MenuItem("Exclude Negative", "GridMemFilterNegative"));
            menuGridFilter.Items.Add(new MenuItem("Exclude Zero", "GridMemFilterZero"));
            menuGridFilter.Items.Add(new MenuItem("Custom", "GridMemFilterCustom"));

            // Clear is a top-level command that comes after the three submenu parents.
            menuGridMem.Items.Add(new MenuItem("Clear", "GridMemClearAxisSetFuncs"));

            return menuGridMem;
        }

        /// <summary>
        /// Holds only the edit and remove commands for a calculation.
        /// </summary>
        private static Menu CreateGridCalculationMenu()
        {
            return new Menu
            {
                Items =
                    {
                        new MenuItem("Edit Calculation", "GridMemEditCalc"),
                        new MenuItem("Remove Calculation", "GridMemDeleteCalc")
                    }
            };
        }

        /// <summary>
        /// Two top-level parents. Chart Type carries eleven fixed chart commands whose actions
        /// start with SMCType_. Legend Type carries one item per legend type name.
        /// </summary>
        private static Menu CreateSmallMultipleChartMenu()
        {
            Menu menuSmallMultipleChart = new Menu();
            // chart type
            int idx = menuSmallMultipleChart.Items.Add(new MenuItem("Chart Type", null));
            var menuCharttypes = new Menu();
            menuSmallMultipleChart.Items[idx].SubMenu = menuCharttypes;
            menuCharttypes.Items.Add(new MenuItem("Area", "SMCType_Area"));
            menuCharttypes.Items.Add(new MenuItem("Stacked Area", "SMCType_StackedArea"));
            menuCharttypes.Items.Add(new MenuItem("Stacked Area 100%", "SMCType_StackedArea100"));
            menuCharttypes.Items.Add(new MenuItem("Bar", "SMCType_Bar"));
            menuCharttypes.Items.Add(new MenuItem("Stacked Bar", "SMCType_StackedBar"));
            menuCharttypes.Items.Add(new MenuItem("Stacked Bar 100%", "SMCType_StackedBar100"));
            menuCharttypes.Items.Add(new MenuItem("Column", "SMCType_Column"));
            menuCharttypes.Items.Add(new MenuItem("Stacked Column", "SMCType_StackedColumn"));
            menuCharttypes.Items.Add(new MenuItem("Stacked Column 100%", "SMCType_StackedColumn100"));
            menuCharttypes.Items.Add(new MenuItem("Line", "SMCType_Line"));
            menuCharttypes.Items.Add(new MenuItem("Curve Line", "SMCType_Spline"));

            // legend type
            idx = menuSmallMultipleChart.Items.Add(new MenuItem("Legend Type", null));
            var menuLegendTypes = new Menu();
            menuSmallMultipleChart.Items[idx].SubMenu = menuLegendTypes;
            // Produces one item per name of WebChart.LegendTypes, except the name Unset. The label
            // is the name itself and the action is "SMLType_" plus the name, so a name Foo gives
            // the action SMLType_Foo. Adding a name to the enum adds an item here with no change
            // to this code.
            foreach (var item in System.Enum.GetNames(typeof(WebChart.LegendTypes)))
            {
                if (item != "Unset")
                {
                    menuLegendTypes.Items.Add(new MenuItem(item, "SMLType_" + item));
                }
            }

            return menuSmallMultipleChart;
        }

        /// <summary>
        /// Same layout as the small multiple chart menu and the same enum-driven Legend Type
        /// submenu. The only difference is that Chart Type holds the four scatter chart commands.
        /// </summary>
        private static Menu CreateSmallMultipleChartScatterMenu()
        {
            Menu menuSmallMultipleChart = new Menu();
            // chart type
            int idx = menuSmallMultipleChart.Items.Add(new MenuItem("Chart Type", null));
            var menuCharttypes = new Menu();
            menuSmallMultipleChart.Items[idx].SubMenu = menuCharttypes;
            menuCharttypes.Items.Add(new MenuItem("chartTypeScatter", "SMCType_ScatterPoint"));
            menuCharttypes.Items.Add(new MenuItem("chartTypeDot", "SMCType_ScatterDot"));
            menuCharttypes.Items.Add(new MenuItem("chartTypeBubble", "SMCType_ScatterBubble"));
            menuCharttypes.Items.Add(new MenuItem("chartTypeBubbleRing", "SMCType_ScatterBubbleRing"));

            // legend type
            idx = menuSmallMultipleChart.Items.Add(new MenuItem("Legend Type", null));
            var menuLegendTypes = new Menu();
            menuSmallMultipleChart.Items[idx].SubMenu = menuLegendTypes;
            foreach (var item in System.Enum.GetNames(typeof(WebChart.LegendTypes)))
            {
                if (item != "Unset")
                {
                    menuLegendTypes.Items.Add(new MenuItem(item, "SMLType_" + item));
                }
            }

            return menuSmallMultipleChart;
        }

        /// <summary>
        /// A single top-level parent whose submenu holds only the DummyLevel item.
        /// </summary>
        private static Menu CreateMemberSelectorMenu()
        {
            Menu menuWksMemberSelector = new Menu();
            // dummy item to get the submenu to show
            int idx = menuWksMemberSelector.Items.Add(new MenuItem("wmsDescendants", null));
            Menu menuDescendants = new Menu();
            menuWksMemberSelector.Items[idx].SubMenu = menuDescendants;
            menuDescendants.Items.Add(new MenuItem("DummyLevel", "DummyLevel"));
            return menuWksMemberSelector;
        }
    }
}
