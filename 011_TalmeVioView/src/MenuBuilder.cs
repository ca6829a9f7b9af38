/*
 * Builds MenuItem trees for the expand-to, drill-to and drill-across commands, either eagerly from
 * every level of the cube or lazily one step at a time (dimensions, then hierarchies, then
 * levels). The flex-member methods first parse the target cell's member formula through the
 * workbook's ArgumentSniffer. They then find the FlexPath by its path name, or else by the flex
 * report area that contains the cell, and query metadata through the DataEngine for the resolved
 * connection. Hierarchies that are already in use, read from a neighbouring xl3lookup cell or from
 * the grid's axes, are shown disabled. Each lazy call repeats the drill-to checks on its own, so
 * callers may request the sub-levels in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.FlexReporting;
using TalmeVio.Model.Menus;
using static TalmeVio.Model.Workbook;
using TalmeVio.Resources;

namespace TalmeVio.View
{
    /// <summary>
    /// Shared base function to construct menu's available from the Excel ribbon Flex Member and the Flex Report
    /// </summary>
    public class MenuBuilder
    {
        /// <summary>
        /// Every metadata query in this class goes through this engine, using the connection that
        /// the caller passes in or resolves.
        /// </summary>
        private DataEngine _dataEngine;
        /// <summary>
        /// Used for localised menu captions; the leave-selections caption in
        /// GetLazyDrillAcrossMenu_Levels is fetched without it.
        /// </summary>
        private int _langid;

        /// <summary>
        /// GetImageKey attaches each of these keys only to the first item of its group, so a group
        /// shows one icon at its head and the items after it get null.
        /// </summary>
        private const string DimensionImageKey = "Dimension_Cube";
        private const string UserHierarchyImageKey = "Hierarchy_User";
        private const string AttributeHierarchyImageKey = "Hierarchy_Attribute";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataEngine"></param>
        /// <param name="LangID"></param>
        public MenuBuilder(DataEngine dataEngine, int LangID)
        {
            _dataEngine = dataEngine;
            _langid = LangID;

        }


        /// <summary>
        /// Construct the list of members that can be used for an expand to menu
        /// </summary>
        /// <param name="targetRange">Range in Excel containing the selected member</param>
        public MenuItem GetFlexMemberExpandToMenu(Range targetRange)
        {
            // The root item is always returned with its caption and key set, even when no child
            // items can be built.
            Workbook wb = targetRange.Worksheet.Workbook;
            MenuItem result = new MenuItem();
            result.Caption = TextResources.GetString("formgroupExpandTo", _langid);
            result.Enabled = true;
            result.Key = "flexexpand";

            Workbook.ArgumentSnifferInfo.FormulaSniffingTypes sniffType;
            int connectionId;
            string formulaName;
            string[] arguments;
            int? dimLoc;
            int? measLoc;
            string path;
            int? setIndex;
            // If the cell does not hold a recognised member formula, the menu is returned with no
            // children.
            if (wb.ArgumentSniffer.EvaluateXL3MemberFormula(targetRange, out sniffType, out connectionId, out formulaName, out arguments, out dimLoc, out measLoc, out path, out setIndex))
            {
                // The lookup by path name comes first; the search by report area is the fallback
                // when the formula's path is not registered by name.
                FlexPath pth = wb.FlexPaths[path];
                if (pth == null)
                {
                    //check to see if target range is contained in a flex report
                    pth = wb.FlexPaths.FirstOrDefault(pth2 => (pth2.Target != null && pth2.Target.IsValid && pth2.Target.ContainsPoint(targetRange.Location)));
                }
                if (pth != null)
                {
                    //expand to member menu
                    for (int iSet = setIndex.HasValue ? Math.Max(setIndex.Value, 0) : 0; iSet < pth.FlexSets.Count; iSet++)
                    {
                        MenuItem flexset = new MenuItem();
                        result.ChildItems.Add(flexset);
                        flexset.Key = iSet.ToString();
                        flexset.Caption = (pth.FlexSets[iSet]).Name;
                        flexset.Enabled = true;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Returns the popup cached under strKey, or creates it, takes its caption from the
        /// hierarchy or dimension properties, caches it and appends it to parent. Dimension popups
        /// are keyed by the dimension name and hierarchy popups by "dim_hier", so one dictionary
        /// holds both kinds without clashing. Because popups are created on first use, their order
        /// follows the sorted level sequence.
        /// </summary>
        private MenuItem GetDynamicPopup(string uniqueName, Connection connection, MenuItem parent, Dictionary<string, MenuItem> existingPopups, bool blnHierarchy, string strKey)
        {
            MenuItem result;
            if (existingPopups.ContainsKey(strKey))
            {
                result = existingPopups[strKey];
            }
            else
            {
                result = new MenuItem();
                result.Key = strKey;
                if (blnHierarchy)
                    result.Caption = _dataEngine.GetHierProp(connection, uniqueName, "HIERARCHY_CAPTION");
                else
                    result.Caption = _dataEngine.GetDimProp(connection, uniqueName, "DIMENSION_CAPTION");
                existingPopups.Add(strKey, result);
                parent.ChildItems.Add(result);
            }
            return result;
        }


        /// <summary>
        /// Construct a menu of the possible drill targets of a flex member
        /// </summary>
        /// <param name="result">Menu item to populate with child members</param>
        /// <param name="connection">Connection to use to retrieve dimensionality</param>
        /// <param name="existingHierarchies">Hierarchies already included in dimensionality that are to be disabled</param>
        private void GetDimensionsHierarchiesAndAttributes(MenuItem result, Connection connection, string[] existingHierarchies)
        {
            // Holds every dimension and hierarchy popup created below; the final loop uses it to
            // disable the popups that ended up empty.
            Dictionary<string, MenuItem> dictDims = new Dictionary<string, MenuItem>();

            // Sorts by dimension caption, then user hierarchies before attribute hierarchies
            // (false sorts before true), then hierarchy caption, then level number. As a result,
            // inside each dimension the user-hierarchy popups come before the attribute levels.
            // int.Parse throws if LEVEL_NUMBER is not an integer.
            var levels = _dataEngine.GetLevels(connection)
                .Select(l => new
                {
                    level = l,
                    dim = _dataEngine.GetDimProps(connection, l["DIMENSION_UNIQUE_NAME"]),
                    hier = _dataEngine.GetHierProps(connection, l["HIERARCHY_UNIQUE_NAME"]),
                    origin = _dataEngine.GetHierOrigin(connection, l["HIERARCHY_UNIQUE_NAME"])
                })
                .OrderBy(lvl => lvl.dim["DIMENSION_CAPTION"])
                .ThenBy(lvl => lvl.origin.IsAttributeHierarchy)
                .ThenBy(lvl => lvl.hier["HIERARCHY_CAPTION"])
                .ThenBy(lvl => int.Parse(lvl.level["LEVEL_NUMBER"]));

            // lastDim and isFirstDim detect the first non-All attribute level of each dimension,
            // so that exactly one separator goes in front of that dimension's attribute levels.
            string lastDim = null;
            bool isFirstDim = true;

            // Finds the dimension that owns the measures hierarchy named by a cube property;
            // levels of that dimension are skipped entirely.
            string measuresDim = _dataEngine.GetHierProp(connection, _dataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"), "DIMENSION_UNIQUE_NAME");

            foreach (var lvl in levels)
            {
                Dictionary<string, string> level = lvl.level;
                string dimName = level["DIMENSION_UNIQUE_NAME"];

                if (dimName != lastDim)
                {
                    isFirstDim = true;
                }

                if (dimName != measuresDim)
                {
                    string hierName = level["HIERARCHY_UNIQUE_NAME"];
                    bool isAttributeHier = lvl.origin.IsAttributeHierarchy;
                    // LEVEL_TYPE 1 is the OLE DB for OLAP value for an All level.
                    bool isAll = int.Parse(level["LEVEL_TYPE"]) == 1;

                    bool addSeparator = false;

                    MenuItem popupLevel = GetDynamicPopup(dimName, connection, result, dictDims, false, dimName);
                    popupLevel.Enabled = true;

                    MenuItem popupHier = null;

                    // User hierarchies get their own sub-popup, and all their levels are listed in
                    // it, the All level included. For attribute hierarchies the All level is
                    // dropped and the other levels go straight under the dimension popup.
                    if (!isAttributeHier)
                    {
                        popupHier = GetDynamicPopup(hierName, connection, popupLevel, dictDims, true, dimName + "_" + hierName);
                        // A null list disables nothing; otherwise any hierarchy already used in
                        // the report is shown but disabled.
                        popupHier.Enabled = existingHierarchies == null || existingHierarchies.Contains(hierName) == false;
                    }
                    else if (isAll == false) //remove the PDA "ALL" levels!
                    {
                        popupHier = popupLevel;
                        // The separator is added even when the dimension has no user hierarchy, in
                        // which case it becomes the first child of the dimension popup.
                        addSeparator = isFirstDim;
                        isFirstDim = false;
                    }

                    if (popupHier != null)
                    {
                        if (addSeparator)
                            popupHier.ChildItems.Add(new MenuItem() { IsSeparator = true });

                        MenuItem child = new MenuItem();
                        popupHier.ChildItems.Add(child);

                        child.Caption = level["LEVEL_CAPTION"];
                        child.Key = level["LEVEL_UNIQUE_NAME"];
                        // The leaf level uses the same rule, so levels of a hierarchy that is
                        // already in use cannot be picked.
                        child.Enabled = existingHierarchies == null || existingHierarchies.Contains(hierName) == false;
                    }
                }

                lastDim = dimName;
            }

            // A dimension popup is created before its levels are filtered, so it can stay empty,
            // for example when its only levels are attribute All levels; such popups are disabled.
            foreach (MenuItem mnu in dictDims.Values)
            {
                if (mnu.ChildItems.Count == 0)
                {
                    mnu.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Construct the list of possible drill targets for a flex member
        /// </summary>
        /// <param name="targetRange">Range in Excel containing the selected member</param>
        public MenuItem GetFullFlexMemberDrillToMenu(Range targetRange)
        {
            Workbook wb = targetRange.Worksheet.Workbook;
            MenuItem result = new MenuItem();
            result.Caption = TextResources.GetString("formgroupDrillTo", _langid);
            result.Enabled = true;
            result.Key = "flexdrill";

            Workbook.ArgumentSnifferInfo.FormulaSniffingTypes sniffType;
            int connectionId;
            string formulaName;
            string[] arguments;
            int? dimLoc;
            int? measLoc;
            string path;
            int? setIndex;
            if (wb.ArgumentSniffer.EvaluateXL3MemberFormula(targetRange, out sniffType, out connectionId, out formulaName, out arguments, out dimLoc, out measLoc, out path, out setIndex))
            {
                // A negative setIndex marks a forced member, and no drill targets are offered for
                // it; a null or non-negative index means an ordinary member.
                if (!setIndex.HasValue || setIndex.Value >= 0)
                {
                    //not a forced member, so have to drill to member or hierarchy
                    FlexPath pth = wb.FlexPaths[path];
                    if (pth == null)
                    {
                        //check to see if target range is contained in a flex report
                        pth = wb.FlexPaths.FirstOrDefault(pth2 => (pth2.Target != null && pth2.Target.IsValid && pth2.Target.ContainsPoint(targetRange.Location)));
                    }

                    if (pth != null && !pth.DisableDrillTo)
                    {
                        Connection connection = wb.Connections[connectionId];
                        FormulaController fctrl = new FormulaController(_dataEngine, wb);
                        // Looks for the nearest xl3lookup cell, first horizontally and then
                        // vertically. If none is found, existingHiers stays an empty array and no
                        // hierarchy is disabled.
                        Range xl3Lookup = fctrl.FindCellsWithFormula(targetRange, "xl3lookup", Directions.Horizontal, 1).FirstOrDefault();
                        if (xl3Lookup == null)
                        {
                            xl3Lookup = fctrl.FindCellsWithFormula(targetRange, "xl3lookup", Directions.Vertical, 1).FirstOrDefault();
                        }
                        string[] existingHiers = new string[0];
                        if (xl3Lookup != null)
                        {
                            wb.ArgumentSniffer.EvaluateXL3LookupArguments(xl3Lookup, out int connId, out existingHiers, out string[] xl3Args);
                        }
                        GetDimensionsHierarchiesAndAttributes(result, connection, existingHiers);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Construct the menu of possible drill across targets
        /// </summary>
        /// <param name="oGrid">grid to sample to determine which dimensions and hierarchies to exclude from the menu</param>
        public MenuItem GetFullDrillAcrossMenu(Grid oGrid)
        {
            MenuItem result = new MenuItem();
            // A null grid yields an empty root item.
            if (oGrid != null)
            {
                List<string> existingHiers = new List<string>();
                // Collects the unique names of the dimensions on rows, columns and filters without
                // duplicates. They are passed as the hierarchy names to disable.
                foreach (Dimension d in oGrid.Report.Axes[Axes.Rows].Dimensions.Union(oGrid.Report.Axes[Axes.Columns].Dimensions).Union(oGrid.Report.Axes[Axes.Filters].Dimensions))
                {
                    if (!existingHiers.Contains(d.UniqueName))
                    {
                        existingHiers.Add(d.UniqueName);
                    }
                }
                GetDimensionsHierarchiesAndAttributes(result, oGrid.Report.Connection, existingHiers.ToArray());
            }

            return result;
        }

        /// <summary>
        /// Top level of the lazy menus: one submenu entry per dimension except the measures
        /// dimension, each keyed by the dimension's unique name so the caller can request its
        /// hierarchies next.
        /// </summary>
        public MenuItem GetLazyDimensionsMenu(Connection connection, SortOrder order)
        {
            string measureDimName = _dataEngine.GetHierProp(connection, _dataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"), "DIMENSION_UNIQUE_NAME");

            bool isFirstItem = true;

            // The lambda shares isFirstItem, so only the first dimension enumerated gets the
            // dimension image.
            return new MenuItem(MetadataSorting.GetSortedDimensions(_dataEngine, connection, order, null)
                .Where(d => d.UniqueName != measureDimName)
                .Select(dimension => new MenuItem()
                {
                    Caption = dimension.Caption,
                    Enabled = true,
                    ImageKey = GetImageKey(ref isFirstItem, DimensionImageKey),
                    IsMenu = true,
                    Key = dimension.UniqueName
                }));
        }

        /// <summary>
        /// Lists a dimension's hierarchies in the requested order. The stable OrderBy then moves
        /// attribute hierarchies (1) after user hierarchies (0), keeping the requested order inside
        /// each group.
        /// </summary>
        private MenuItem GetLazyHierarchiesMenu(Connection connection, string dimensionUniqueName, SortOrder order, IEnumerable<string> existingHierarchies)
        {
            bool isFirstUserHierarchy = true;
            bool isFirstAttributeHierarchy = true;

            List<MenuItem> items = new List<MenuItem>();

            foreach (HierarchyMetadata hierarchy in MetadataSorting.GetSortedDimensionHierarchies(_dataEngine, connection, dimensionUniqueName, order).OrderBy(hm => _dataEngine.GetHierOrigin(connection, hm.UniqueName).IsAttributeHierarchy ? 1 : 0))
            {
                // A separator goes in where isFirstAttributeHierarchy flips, meaning at the first
                // attribute hierarchy, but only if items already holds something. Example: user A,
                // B and attribute C, D give A (image), B, separator, C (image), D.
                bool previousIsFirstAttributeHierarchy = isFirstAttributeHierarchy;
                MenuItem item = GetMenuItemForHierarchy(connection, hierarchy, existingHierarchies, ref isFirstUserHierarchy, ref isFirstAttributeHierarchy);

                if (previousIsFirstAttributeHierarchy != isFirstAttributeHierarchy && items.Any())
                {
                    items.Add(new MenuItem() { IsSeparator = true });
                }

                items.Add(item);
            }

            return new MenuItem(items);
        }

        /// <summary>
        /// Lists a hierarchy's levels as enabled leaf items keyed by the level's unique name.
        /// </summary>
        private MenuItem GetLazyLevelsMenu(Connection connection, string hierarchyUniqueName, SortOrder order)
        {
            return new MenuItem
            (
                MetadataSorting.GetSortedHierarchyLevels(_dataEngine, connection, hierarchyUniqueName, order)
                .Select(level => new MenuItem()
                    {
                        Caption = level.Caption,
                        Enabled = true,
                        Key = level.UniqueName
                    })
            );
        }

        /// <summary>
        /// User hierarchies become submenus (IsMenu) whose levels are fetched later. Attribute
        /// hierarchies are leaf items keyed by the hierarchy name. An item is disabled when its
        /// hierarchy is already included; a null list disables none.
        /// </summary>
        private MenuItem GetMenuItemForHierarchy(Connection connection, HierarchyMetadata hierarchy, IEnumerable<string> alreadyIncludedHierarchies, ref bool isFirstUserHierarchy, ref bool isFirstAttributeHierarchy)
        {
            HierOrigin origin = _dataEngine.GetHierOrigin(connection, hierarchy.UniqueName);
            bool isAttributeHierarchy = origin.IsAttributeHierarchy;

            return new MenuItem()
            {
                Caption = hierarchy.Caption,
                Enabled = alreadyIncludedHierarchies == null || !alreadyIncludedHierarchies.Contains(hierarchy.UniqueName),
                ImageKey = isAttributeHierarchy ? GetImageKey(ref isFirstAttributeHierarchy, AttributeHierarchyImageKey) : GetImageKey(ref isFirstUserHierarchy, UserHierarchyImageKey),
                IsMenu = !isAttributeHierarchy,
                Key = hierarchy.UniqueName
            };
        }

        /// <summary>
        /// Returns imageKey the first time for a given flag and clears the flag through ref; every
        /// later call with the same flag returns null.
        /// </summary>
        private string GetImageKey(ref bool isFirstItem, string imageKey)
        {
            if (isFirstItem)
            {
                isFirstItem = false;
                return imageKey;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Shared gate for the three lazy flex drill-to menus. It fails when the cell holds no
        /// member formula, when the member is forced, when no flex path is found, when that path
        /// disables drill-to, or when the connection id does not resolve. On failure, connection
        /// may be null.
        /// </summary>
        private bool IsDrillToAllowed(Range targetRange, out Connection connection)
        {
            connection = null;

            Workbook wb = targetRange.Worksheet.Workbook;
            Workbook.ArgumentSnifferInfo.FormulaSniffingTypes sniffType;
            int connectionId;
            string formulaName;
            string[] arguments;
            int? dimLoc;
            int? measLoc;
            string path;
            int? setIndex;
            if (!wb.ArgumentSniffer.EvaluateXL3MemberFormula(targetRange, out sniffType, out connectionId, out formulaName, out arguments, out dimLoc, out measLoc, out path, out setIndex))
            {
                return false;
            }

            // A missing setIndex counts as 0 here, so only a negative index blocks the drill.
            if (setIndex.GetValueOrDefault(0) < 0)
            {
                // No drill to forced members
                return false;
            }

            FlexPath pth = wb.FlexPaths[path];
            if (pth == null)
            {
                //check to see if target range is contained in a flex report
                pth = wb.FlexPaths.FirstOrDefault(pth2 => (pth2.Target != null && pth2.Target.IsValid && pth2.Target.ContainsPoint(targetRange.Location)));
            }

            if (pth == null || pth.DisableDrillTo)
            {
                return false;
            }

            connection = wb.Connections[connectionId];
            if (connection == null)
            {
                return false;
            }

            return true;
        }

        public MenuItem GetLazyFlexMemberDrillToMenu(Range targetRange, SortOrder order)
        {
            Connection connection;
            if (!IsDrillToAllowed(targetRange, out connection))
            {
                // A blocked drill returns an empty root item rather than null.
                return new MenuItem();
            }

            return GetLazyDimensionsMenu(connection, order);
        }

        public MenuItem GetLazyFlexMemberDrillToMenu_Hierarchies(Range targetRange, string dimensionUniqueName, SortOrder order)
        {
            Connection connection;
            if (!IsDrillToAllowed(targetRange, out connection))
            {
                return new MenuItem();
            }

            Workbook wb = targetRange.Worksheet.Workbook;
            FormulaController fctrl = new FormulaController(_dataEngine, wb);
            Range xl3Lookup = fctrl.FindCellsWithFormula(targetRange, "xl3lookup", Directions.Horizontal, 1).FirstOrDefault();
            if (xl3Lookup == null)
            {
                xl3Lookup = fctrl.FindCellsWithFormula(targetRange, "xl3lookup", Directions.Vertical, 1).FirstOrDefault();
            }
            // Stays null when no xl3lookup cell is found, and GetMenuItemForHierarchy treats null
            // as "nothing already included".
            string[] existingHiers = null;
            if (xl3Lookup != null)
            {
                wb.ArgumentSniffer.EvaluateXL3LookupArguments(xl3Lookup, out int connId, out existingHiers, out string[] xl3Args);
            }

            return GetLazyHierarchiesMenu(connection, dimensionUniqueName, order, existingHiers);
        }

        public MenuItem GetLazyFlexMemberDrillToMenu_Levels(Range targetRange, string hierarchyUniqueName, SortOrder order)
        {
            Connection connection;
            if (!IsDrillToAllowed(targetRange, out connection))
            {
                return new MenuItem();
            }

            return GetLazyLevelsMenu(connection, hierarchyUniqueName, order);
        }

        /// <summary>
        /// Drill-across skips the flex-member checks and uses the given connection directly.
        /// </summary>
        public MenuItem GetLazyDrillAcrossMenu(Connection connection, SortOrder order)
        {
            return GetLazyDimensionsMenu(connection, order);
        }

        public MenuItem GetLazyDrillAcrossMenu_Hierarchies(Connection connection, string dimensionUniqueName, SortOrder order, List<string> existingHierarchies)
        {
            return GetLazyHierarchiesMenu(connection, dimensionUniqueName, order, existingHierarchies);
        }

        public MenuItem GetLazyDrillAcrossMenu_Levels(Connection connection, string hierarchyUniqueName, SortOrder order)
        {
            // Adds a separator and a final item whose key is "NO_DRILL:" followed by the
            // hierarchy's unique name, so the caller can tell it apart from the level keys.
            MenuItem result = GetLazyLevelsMenu(connection, hierarchyUniqueName, order);

            result.ChildItems.Add(new MenuItem() { IsSeparator = true });

            result.ChildItems.Add(new MenuItem()
            {
                Caption = TextResources.GetString("gridmnuDrillAcrossLeaveSelections"),
                Enabled = true,
                Key = "NO_DRILL:" + hierarchyUniqueName
            });

            return result;
        }
    }
}
