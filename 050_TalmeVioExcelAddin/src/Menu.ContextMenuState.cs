/*
 * Decides, for one context-menu item at a time, whether it is visible, enabled and what caption
 * and parameter it shows, based on a snapshot of the clicked cell. GatherMenuCreationContext
 * builds that snapshot once from the target range (or the active cell): grid position, member or
 * data area, flex-member formula details, table areas, query generator, freestyle report and
 * in-cell chart. GetMenuCreationContext caches the snapshot in _menuCreationContext.
 * GetUpdatedMenuInfo reads it and routes each item by the prefix of its Tag to a group of rules. A
 * final pass can clear Enabled when the connection lacks a capability listed in
 * _requiredCapabilities.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Extensions;
using TalmeVio.Features;
using TalmeVio.Model;
using TalmeVio.View;

using Task = System.Threading.Tasks.Task;

namespace TalmeVio.Excel.Addin
{
    public partial class Menu : IDisposable
    {
        /// <summary>
        /// Sets Visible, Enabled, Caption and sometimes Parameter on menuItemInfo from the gathered
        /// context. Only the first matching Tag prefix branch runs, and the order matters because
        /// some prefixes overlap: "sparkchartgrid" items start with "sparkchart", not "grid", so
        /// they take the sparkchart branch. Tags matching no prefix keep the Visible value they
        /// came in with. The trailing Tag switch and the capability check then run for every item,
        /// whichever branch was taken.
        /// </summary>
        private void GetUpdatedMenuInfo(MenuCreationContext menuCreationInfo, MenuItemCreationInfo menuItemInfo)
        {
            // Resolved up front from the service locator, although only the flex-formula
            // conversion item reads a flag from it.
            var featureService = ServiceProvider.Current.GetInstance<LaunchDarklyFeatureService>();

            // Enabled starts from sheet protection, but later steps can overwrite it either way.
            // The spread, table pivot, add-column and breakout items assign Enabled directly, so
            // they can become enabled on a protected sheet.
            menuItemInfo.Enabled = !menuCreationInfo.TargetRange.Worksheet.IsProtected;

            if (menuItemInfo.Tag.StartsWith("incell", StringComparison.CurrentCultureIgnoreCase))
            {
                // In runtime-only mode every in-cell chart item is hidden. Otherwise it shows only
                // when the core found a chart for the target cell.
                if (m_oWorkbookSet.UserSettings.RuntimeOnly)
                    menuItemInfo.Visible = false;
                else
                    menuItemInfo.Visible = menuCreationInfo.InCellChart != null;
            }
            else if (menuItemInfo.Tag.StartsWith("grid", StringComparison.CurrentCultureIgnoreCase))
            {
                // Both values are null when the cell is outside a grid or the report has no
                // connection. The capability checks below then receive a null connection.
                ConnectionType? connType = menuCreationInfo.Grid?.Report.Connection?.Type;
                Connection connection = menuCreationInfo.Grid?.Report.Connection;
                // Each following line only narrows Visible. A line of the form "Parameter != X ||
                // condition" matters only for items whose Parameter is X. For example, an item
                // with Parameter "data" on a row-member cell has Data false, so it is hidden.
                // Because Visible is false whenever Grid is null, the later dereferences of Grid
                // short-circuit before they run.
                menuItemInfo.Visible = menuCreationInfo.Grid != null && CheckGridMenuItem(menuItemInfo.Tag, menuCreationInfo.Grid);
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "writeable" || menuCreationInfo.Grid.WritebackOptions.AllowWriteback);
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "member" || menuCreationInfo.Member);
                // Requires a Dimension, which GatherMenuCreationContext fills only for row or
                // column member cells, and that dimension's subtotal must use an aggregate
                // function.
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "subtotal" || (menuCreationInfo.Dimension != null && menuCreationInfo.Dimension.Subtotal.AggregateFunction != AggregateTypes.None));
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "realmember" || (menuCreationInfo.Member && !menuCreationInfo.IsNonMember));
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "filtermember" || menuCreationInfo.FilterMember);
                // Unlike "member", this also accepts filter (page axis) members.
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "anymember" || (menuCreationInfo.RowMember || menuCreationInfo.ColumnMember || menuCreationInfo.FilterMember));
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "data" || menuCreationInfo.Data);
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "realdata" || (menuCreationInfo.Data && !menuCreationInfo.IsNonMember));
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "memberordata" || (menuCreationInfo.Data || menuCreationInfo.Member));
                // Action items are dynamic. The digits after "gridmnuAction" are a row index into
                // the grid's ActionList; for example, "gridmnuAction3" reads row 3, column 0. The
                // Visible guard means an item already hidden is never parsed.
                if (menuItemInfo.Visible && menuItemInfo.Tag.StartsWith("gridmnuAction"))
                {
                    // Starts false so the item is hidden when the action row is missing or its
                    // first cell is empty.
                    var sMenuItemVisible = false;
                    int nActionIndex = int.Parse(menuItemInfo.Tag.Replace("gridmnuAction", ""), CultureInfo.InvariantCulture);
                    if (menuCreationInfo.Grid?.ActionList != null && menuCreationInfo.Grid.ActionList.RowCount > nActionIndex)
                    {
                        string actionItem = menuCreationInfo.Grid.ActionList[nActionIndex, 0].Value?.ToString();
                        if (!actionItem.IsNullOrEmpty())
                        {
                            // The caption is replaced by the text stored in the action list, so
                            // the menu shows the action's own name.
                            menuItemInfo.Caption = actionItem;
                            sMenuItemVisible = true;
                        }
                    }
                    menuItemInfo.Visible = sMenuItemVisible;
                }
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "realdataormember" || !menuCreationInfo.IsNonMember);
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "placeholder" || menuCreationInfo.IsClientCalculation);
                // Any grid item whose Parameter is "microchart" is always hidden here.
                menuItemInfo.Visible = menuItemInfo.Visible && menuItemInfo.Parameter != "microchart";
                // Offline items need writeback allowed and offline entry mode on the grid. Grid is
                // checked again because this line does not rely on the earlier short-circuit.
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "offline" || (menuCreationInfo.Grid != null && menuCreationInfo.Grid.WritebackOptions.AllowWriteback && menuCreationInfo.Grid.WritebackOptions.EntryMode == WritebackEntryMode.Offline));
                // Shown only on a row- or column-axis cell that is either a dimension label or an
                // axis member cell carrying an Excel comment.
                menuItemInfo.Visible = menuItemInfo.Visible && (menuItemInfo.Parameter != "axiscolumnrow" || ((menuCreationInfo.IsDimLabel || menuCreationInfo.IsAxisCommentCell) && (menuCreationInfo.Axis == Axes.Columns || menuCreationInfo.Axis == Axes.Rows)));

                // Tag-specific rules, applied after all the Parameter rules.
                switch (menuItemInfo.Tag)
                {
                    case "gridmnuConvertFlexFormula":
                        // The conversion item additionally depends on a boolean feature flag read
                        // from the feature service.
                        menuItemInfo.Visible &= featureService.GetBoolFeatureValue("xl3.feature.flexReporting");
                        break;

                    case "gridmnugroupApplySort":
                    case "gridmnugroupApplyRank":
                    case "gridmnugroupSubtotals":
                    case "gridmnugroupApplyFilter":
                    case "gridmnuApplyClear":
                        // Sort, rank, subtotal, filter and clear groups need the data source to
                        // support the MdxTables capability.
                        menuItemInfo.Visible = menuItemInfo.Visible && DatabaseCapabilities.Enabled(m_oWorkbookSet.DataEngine, connection, DatabaseCapabilities.Capabilities.MdxTables);
                        break;

                    case "gridmnuSortAscNoBrk":
                    case "gridmnuSortDescNoBrk":
                        menuItemInfo.Visible = menuItemInfo.Visible && DatabaseCapabilities.Enabled(m_oWorkbookSet.DataEngine, connection, DatabaseCapabilities.Capabilities.SUPPORT_NOBREAK_EXPRESSION);
                        break;

                    case "gridmnuGridComments":
                        // Unlike the other cases, this assigns Visible outright instead of
                        // narrowing it. The comments item shows whenever the grid shows or allows
                        // comments, regardless of the Parameter rules above.
                        menuItemInfo.Visible = (menuCreationInfo.Grid?.ShowComments ?? false) || menuCreationInfo.Grid?.AllowComments == true;
                        break;

                    case "gridmnugroupApplyPivotTable":
                        // Pivot-table actions show for sources without MdxTables. With MdxTables
                        // they show only if the grid explicitly allows pivot-table actions.
                        menuItemInfo.Visible = menuItemInfo.Visible & (!DatabaseCapabilities.Enabled(m_oWorkbookSet.DataEngine, connection, DatabaseCapabilities.Capabilities.MdxTables) || menuCreationInfo.Grid?.AllowPivotTableActions == true);
                        break;

                    case "gridmnuConvertFormulaDBRW":
                        menuItemInfo.Visible = menuItemInfo.Visible && menuCreationInfo.Grid?.Report?.Connection?.Type == ConnectionType.TM1;
                        break;

                    case "gridmnuGridSpread":
                        // For non-TM1 connections the spread item keeps the Enabled value set from
                        // sheet protection.
                        if (connType != ConnectionType.TM1)
                            break;

                        // On TM1, spreading is enabled only for the two named spread methods; any
                        // other SpreadMethod string, including null, disables it.
                        menuItemInfo.Enabled = menuCreationInfo.Grid.WritebackOptions.SpreadMethod == "TM1_CELLSET_SPREAD" ||
                                                menuCreationInfo.Grid.WritebackOptions.SpreadMethod == "TM1_CUBE_SPREAD";
                        break;
                }
            }
            else if (menuItemInfo.Tag.StartsWith("form", StringComparison.CurrentCultureIgnoreCase))
            {
                // Formula items are hidden in runtime-only mode. Otherwise they depend on the
                // lower-cased formula text of the target cell.
                if (m_oWorkbookSet.UserSettings.RuntimeOnly)
                {
                    menuItemInfo.Visible = false;
                }
                else if (menuItemInfo.Parameter == "xl3error")
                {
                    // Shown only when the cell's displayed value is exactly "#mem!"; an empty cell
                    // hides the item.
                    object oValue = menuCreationInfo.TargetRange.Value;
                    if (oValue != null)
                        menuItemInfo.Visible = oValue.ToString() == "#mem!";
                    else
                        menuItemInfo.Visible = false;
                }
                else
                {
                    // Formula was lower-cased when gathered, so these prefixes are lower-case. For
                    // a multi-cell selection Formula is an empty string, so every item whose
                    // Parameter names a formula type is hidden. The "xl3flexmember" test uses
                    // StartsWith on Parameter, so it covers every parameter beginning with that
                    // text. The exact "xl3flexmember" parameter additionally needs FlexMember from
                    // the argument sniffer.
                    menuItemInfo.Visible = (menuItemInfo.Parameter != "xl3lookup" || menuCreationInfo.Formula.StartsWith("=xlplookup") || menuCreationInfo.Formula.StartsWith("=xl3lookup")) &&
                        (menuItemInfo.Parameter != "xl3lookuprw" || menuCreationInfo.Formula.StartsWith("=xlplookuprw") || menuCreationInfo.Formula.StartsWith("=xl3lookuprw")) &&
                        (menuItemInfo.Parameter != "xl3member" || menuCreationInfo.Formula.StartsWith("=xl3member(") || menuCreationInfo.Formula.StartsWith("=xl3memberlookup")) &&
                        (!menuItemInfo.Parameter.StartsWith("xl3flexmember") || menuCreationInfo.Formula.StartsWith("=xl3flexmember")) &&
                        (menuItemInfo.Parameter != "xl3propertylookup" || menuCreationInfo.Formula.StartsWith("=xlppropertylookup") || menuCreationInfo.Formula.StartsWith("=xl3propertylookup")) &&
                        (menuItemInfo.Parameter != "xl3aliaslookup" || menuCreationInfo.Formula.StartsWith("=xlpaliaslookup")) &&
                        (menuItemInfo.Parameter != "xl3link" || menuCreationInfo.Formula.StartsWith("=xl3link") || menuCreationInfo.Formula.StartsWith("=tgklink")) &&
                        (menuItemInfo.Parameter != "xl3webreplink" || menuCreationInfo.Formula.StartsWith("=xl3webreportlink") || menuCreationInfo.Formula.StartsWith("=tgkwebreportlink")) &&
                        (menuItemInfo.Parameter != "xl3spark" || menuCreationInfo.Formula.StartsWith("=xl3spark") || menuCreationInfo.Formula.StartsWith("=tgkspark")) &&
                        (menuItemInfo.Parameter != "xl3rank" || menuCreationInfo.Formula.StartsWith("=xl3valueranklookup")) &&
                        (menuItemInfo.Parameter != "xl3querytable" || menuCreationInfo.Formula.StartsWith("=xl3querytablesetsql")) &&
                        (menuItemInfo.Parameter != "xl3flexfiltermember" || menuCreationInfo.FlexFilterMember) &&
                        (menuItemInfo.Parameter != "xl3flexmember" || menuCreationInfo.FlexMember) &&
                        (menuItemInfo.Parameter != "xl3cubecomment" || menuCreationInfo.Formula.StartsWith("=xl3cubecomment"));

                    // After the formula match, the item must also pass CheckFormulaMenuItem for
                    // the connection. Items are suppressed inside a freestyle report, which has
                    // its own menu group.
                    menuItemInfo.Visible = menuItemInfo.Visible && CheckFormulaMenuItem(menuItemInfo.Tag, menuCreationInfo.Connection);
                    menuItemInfo.Visible = menuItemInfo.Visible && !menuCreationInfo.InFreestyleReport;

                    if (menuItemInfo.Tag == "formSpreadXL3Lookup")
                    {
                        // Despite the variable name, the flag is set from the Spreading capability
                        // of the connection, not from the connection type.
                        var isTM1 = false;
                        var conn = menuCreationInfo.Connection;
                        if (conn != null && DatabaseCapabilities.Enabled(m_oWorkbookSet.DataEngine, conn, DatabaseCapabilities.Capabilities.Spreading))
                            isTM1 = true;

                        menuItemInfo.Visible &= isTM1;
                    }
                }
            }
            else if (menuItemInfo.Tag.StartsWith("cell", StringComparison.CurrentCultureIgnoreCase))
            {
                if (m_oWorkbookSet.UserSettings.RuntimeOnly)
                {
                    menuItemInfo.Visible = false;
                }
                else
                {
                    // Cell items apply only outside grids. The parameter items below narrow this
                    // further and never make a grid cell item visible.
                    menuItemInfo.Visible = (menuCreationInfo.Grid == null);

                    if (menuItemInfo.Tag.StartsWith("cellParameters", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Looks up the parameter for the active cell, not for TargetRange. Add
                        // shows only when none exists; Update and Delete show only when one does,
                        // so the two groups are mutually exclusive.
                        CellParameter oParam = m_oCore?.GetCellParameterForActiveCell();
                        switch (menuItemInfo.Tag)
                        {
                            case "cellParametersAdd":
                                if (menuItemInfo.Visible)
                                    menuItemInfo.Visible = oParam == null;
                                break;

                            case "cellParametersUpdate":
                                if (menuItemInfo.Visible)
                                    menuItemInfo.Visible = oParam != null;
                                break;

                            case "cellParametersDelete":
                                if (menuItemInfo.Visible)
                                    menuItemInfo.Visible = oParam != null;
                                break;
                        }
                    }
                }
            }
            else if (menuItemInfo.Tag.StartsWith("sparkchart", StringComparison.CurrentCultureIgnoreCase))
            {
                if (m_oWorkbookSet.UserSettings.RuntimeOnly)
                {
                    menuItemInfo.Visible = false;
                }
                else if (menuCreationInfo.Grid != null && menuCreationInfo.IsSparkChartMember)
                {
                    menuItemInfo.Visible = menuItemInfo.Tag.StartsWith("sparkchartgrid");
                }
                else if (menuItemInfo.Tag.StartsWith("sparkchartgrid") && menuCreationInfo.Grid == null)
                {
                    menuItemInfo.Visible = false;
                }
                else
                {
                    menuItemInfo.Visible = TalmeVio.Excel.Addin.Core.IsSparkChartChartCell(menuCreationInfo.TargetRange);
                }
            }
            else if (menuItemInfo.Tag.StartsWith("cubebuild", StringComparison.CurrentCultureIgnoreCase))
            {
                if (m_oWorkbookSet.UserSettings.RuntimeOnly)
                {
                    menuItemInfo.Visible = false;
                }
                else
                {
                    // Cube-build items follow whether the core found a database for the target
                    // range.
                    menuItemInfo.Visible = menuCreationInfo.InDatabaseWorksheetTable;
                }
            }
            else if (menuItemInfo.Tag.StartsWith("tablemnu", StringComparison.CurrentCultureIgnoreCase))
            {
                // Table items need the cell inside a table. Each sub-prefix then requires the
                // matching table area: where, header or data.
                if (!menuCreationInfo.InTable || m_oWorkbookSet.UserSettings.RuntimeOnly)
                {
                    menuItemInfo.Visible = false;
                }
                else if (menuItemInfo.Tag.StartsWith("tablemnuwhere", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (menuCreationInfo.InTableWhere)
                    {
                        if (string.Equals(menuItemInfo.Tag, "tablemnuwhereaddslicer", StringComparison.OrdinalIgnoreCase))
                        {
                            // The slicer item is offered only when the table's query is a
                            // TabularReport.
                            menuItemInfo.Visible = menuCreationInfo.Table.Query is TabularReport;
                        }
                        else
                        {
                            menuItemInfo.Visible = true;
                        }
                    }
                    else
                    {
                        menuItemInfo.Visible = false;
                    }
                }
                else if (menuItemInfo.Tag.StartsWith("tablemnuheader", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (menuCreationInfo.InTableHeader)
                    {
                        if (menuItemInfo.Tag.StartsWith("tablemnuheadercalc", StringComparison.CurrentCultureIgnoreCase))
                        {
                            try
                            {
                                // Any failure resolving the column hides the calculated-column
                                // items instead of letting the exception reach menu building.
                                RowsetColumn col = menuCreationInfo.Table.GetColumn(menuCreationInfo.TargetRange.Location);
                                menuItemInfo.Visible = col is TalmeVio.Model.Table.CalculatedRowsetColumn;
                            }
                            catch
                            {
                                menuItemInfo.Visible = false;
                            }
                        }
                        else if (string.Equals(menuItemInfo.Tag, "tablemnuheaderpivot", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                TalmeVio.Data.Access.RowsetColumn col = menuCreationInfo.Table.GetColumn(menuCreationInfo.TargetRange.Location);
                                // Pivot shows only while the table is not already pivoted. Its
                                // caption is formatted with the clicked column's caption.
                                menuItemInfo.Visible = menuCreationInfo.Table.PivotInfo.Enabled == false;
                                if (menuItemInfo.Visible)
                                {
                                    menuItemInfo.Caption = string.Format(TalmeVio.Resources.TextResources.GetString(menuItemInfo.Tag),
                                                                         menuCreationInfo.Table.GetColumn(menuCreationInfo.TargetRange.Location).Caption);
                                    // Enabled only for non-transposed tables, for non-calculated
                                    // columns, and only for an inner column. For example, with 5
                                    // spreadsheet columns only indexes 1 to 3 qualify.
                                    menuItemInfo.Enabled = menuCreationInfo.Table.Transpose == false && col.Index > 0 && col.Index < menuCreationInfo.Table.SpreadsheetColumns.Count - 1
                                                           && !(col is TalmeVio.Model.Table.CalculatedRowsetColumn);
                                }
                            }
                            catch
                            {
                                menuItemInfo.Visible = false;
                            }
                        }
                        else if (string.Equals(menuItemInfo.Tag, "tablemnuheaderunpivot", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // If reading PivotInfo throws, the unpivot item is shown.
                                menuItemInfo.Visible = menuCreationInfo.Table.PivotInfo.Enabled;
                            }
                            catch
                            {
                                menuItemInfo.Visible = true;
                            }
                        }
                        else if (string.Equals(menuItemInfo.Tag, "tablemnuheaderaddslicer", StringComparison.OrdinalIgnoreCase))
                        {
                            menuItemInfo.Visible = menuCreationInfo.Table.Query is TabularReport;
                        }
                        else if (string.Equals(menuItemInfo.Tag, "tablemnuheaderaddcolumn", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only Enabled is set here; Visible keeps the value it came in with.
                            // Adding a column is disabled for transposed tables.
                            menuItemInfo.Enabled = !menuCreationInfo.Table.Transpose;
                        }
                        else
                        {
                            menuItemInfo.Visible = true;
                        }
                    }
                    else
                    {
                        menuItemInfo.Visible = false;
                    }
                }
                else if (menuItemInfo.Tag.StartsWith("tablemnudata", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (menuCreationInfo.InTableData)
                    {
                        switch (menuItemInfo.Tag)
                        {
                            case "tablemnudataDrillDown":
                            case "tablemnudataDrillUp":
                                {
                                    TabularReport tabularReport = menuCreationInfo.Table.Query as TabularReport;
                                    // Drill items need a TabularReport query with at least one
                                    // hierarchy column among its selected columns.
                                    menuItemInfo.Visible = tabularReport != null && tabularReport.SelectColumns.Any(c => c is HierarchyColumn);
                                }
                                break;

                            default:
                                menuItemInfo.Visible = true;
                                break;
                        }
                    }
                    else
                    {
                        menuItemInfo.Visible = false;
                    }
                }
                else if (string.Equals(menuItemInfo.Tag, "tablemnubreakout", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Breakout is always visible for table cells. The controller decides
                        // whether the clicked cell can be broken out, and any exception hides the
                        // item.
                        TableController oTableController = new TableController(this.m_oWorkbookSet.DataEngine, menuCreationInfo.Table);
                        menuItemInfo.Visible = true;
                        menuItemInfo.Enabled = oTableController.CanBreakoutCell(menuCreationInfo.TargetRange.Worksheet,
                                                                                 menuCreationInfo.TargetRange.Location);
                    }
                    catch
                    {
                        menuItemInfo.Visible = false;
                    }
                }
                else if (menuItemInfo.Tag.StartsWith("tablemnusql", StringComparison.OrdinalIgnoreCase))
                {
                    menuItemInfo.Visible = menuCreationInfo.InSqlTable;
                }
                else
                {
                    menuItemInfo.Visible = true;
                }
            }
            else if (menuItemInfo.Tag.StartsWith("qrygenmnu", StringComparison.OrdinalIgnoreCase))
            {
                // Query-generator items are only ever hidden here. When shown, they keep their
                // incoming Visible value.
                if (!menuCreationInfo.InQueryGenerator || m_oWorkbookSet.UserSettings.RuntimeOnly)
                {
                    menuItemInfo.Visible = false;
                }
            }
            else if (menuItemInfo.Tag.StartsWith("freestylemnu", StringComparison.OrdinalIgnoreCase))
            {
                if (!menuCreationInfo.InFreestyleReport || m_oWorkbookSet.UserSettings.RuntimeOnly)
                {
                    menuItemInfo.Visible = false;
                }
                else
                {
                    // Member-picker and drill items need a member cell, and cell history needs a
                    // data cell. Other freestyle tags keep their incoming Visible value.
                    switch (menuItemInfo.Tag)
                    {
                        case "freestylemnuMemberPicker":
                        case "freestylemnuDrillSubMenu":
                        case "freestylemnuDrillToLevel":
                        case "freestylemnuDrillToLeaves":
                        case "freestylemnuDrillToParent":
                        case "freestylemnuDrillToDescendants":
                        case "freestylemnuDrillToParentAndSiblings":
                            menuItemInfo.Visible = menuCreationInfo.FreestyleReport.IsMemberCell(menuCreationInfo.TargetRange);
                            break;

                        case "freestylemnuCellHistory":
                            menuItemInfo.Visible = menuCreationInfo.FreestyleReport.IsDataCell(menuCreationInfo.TargetRange);
                            break;
                    }
                }
            }

            // Runs after the prefix branches, for every item.
            switch (menuItemInfo.Tag)
            {
                case "mnuEditPictureLink":
                    menuItemInfo.Visible = menuItemInfo.Visible && menuCreationInfo.PictureLink != null;
                    break;

                case "gridmnuApplySectionFormat":
                    // Caption and Parameter come from the cell's grid section. For example, a
                    // DimensionLabel section yields the resource key "mnuFormatDimensionLabel",
                    // and Parameter becomes "DimensionLabel".
                    menuItemInfo.Caption = TalmeVio.Resources.TextResources.GetString("mnuFormat" + menuCreationInfo.Section.ToString());
                    menuItemInfo.Parameter = menuCreationInfo.Section.ToString();
                    break;

                case "gridmnuApplySubSectionFormat":
                    // The sub-section item is hidden for DimensionLabel and None. Its caption and
                    // parameter are still set either way.
                    menuItemInfo.Visible = menuCreationInfo.SubSection != GridFormatType.DimensionLabel && menuCreationInfo.SubSection != GridFormatType.None;
                    menuItemInfo.Caption = TalmeVio.Resources.TextResources.GetString("mnuFormat" + menuCreationInfo.SubSection.ToString());
                    menuItemInfo.Parameter = menuCreationInfo.SubSection.ToString();
                    break;

                case "gridmnuFilterZeros":
                case "gridmnuFilterOther":
                case "gridmnuFormatMicrochart":
                case "sparkchartgridmnuFormat":
                case "gridmnuSortAsc":
                case "gridmnuSortDesc":
                case "gridmnuSortAscNoBrk":
                case "gridmnuRankTopOther":
                case "gridmnuRankBottom10":
                case "gridmnuSortDescNoBrk":
                case "gridmnuRankTop10":
                case "gridmnuRankBottomOther":
                case "gridmnuFilterNegative":
                case "gridmnuApplyClear":
                    // When the grid hides column members, these sort, rank, filter and format
                    // items are hidden as well. Outside a grid they are left unchanged.
                    if (menuCreationInfo.Grid != null)
                        menuItemInfo.Visible = menuItemInfo.Visible && !menuCreationInfo.Grid.HideColumnMembers;
                    break;
            }

            // Final gate: only an enabled item with a connection is checked. If
            // _requiredCapabilities maps its Tag to a capability the connection lacks, the item is
            // disabled but stays visible.
            if (menuItemInfo.Enabled && menuCreationInfo.Connection != null)
                if (_requiredCapabilities.TryGetValue(menuItemInfo.Tag, out DatabaseCapabilities.Capabilities capability))
                    if (DatabaseCapabilities.Disabled(m_oWorkbookSet.DataEngine, menuCreationInfo.Connection, capability))
                        menuItemInfo.Enabled = false;
        }

        /// <summary>
        /// Builds the context from the active cell on first use and reuses it afterwards. A null
        /// result (no active cell) is not stored, so the next call tries again.
        /// </summary>
        private MenuCreationContext GetMenuCreationContext()
        {
            if (this._menuCreationContext == null)
                this._menuCreationContext = this.GatherMenuCreationContext();

            return this._menuCreationContext;
        }

        /// <summary>
        /// Collects every fact GetUpdatedMenuInfo needs about the target range, defaulting to the
        /// active cell. It returns null when there is no cell at all. Flags not reached stay at
        /// their defaults, so a cell outside an executed grid has every grid flag false.
        /// </summary>
        private MenuCreationContext GatherMenuCreationContext(TalmeVio.Excel.Model.Range targetRange = null)
        {
            if (targetRange == null)
                targetRange = this.m_oWorkbookSet.ActiveCell;

            if (targetRange == null)
                return null;

            MenuCreationContext infoToReturn = new MenuCreationContext();
            infoToReturn.Workbook = targetRange.Worksheet.Workbook;
            infoToReturn.TargetRange = targetRange;

            Grid grid = this.m_oWorkbookSet.GetGrid(targetRange);
            infoToReturn.Grid = grid;
            // Formula is recorded only for a single cell, and it is lower-cased so later prefix
            // tests can use lower-case text.
            infoToReturn.Formula = targetRange.Count > 1 ? "" : targetRange.Formula.ToLower();

            // For a multi-cell selection whose top-left cell holds a flex-member formula, the rest
            // of this method works on that single cell. The stored TargetRange remains the
            // original selection.
            if (string.IsNullOrEmpty(infoToReturn.Formula) && targetRange.Count > 1)
            {
                if (targetRange[0, 0].Formula.ToLower().StartsWith("=xl3flexmember"))
                {
                    targetRange = (TalmeVio.Excel.Model.Range)targetRange[0, 0];
                    infoToReturn.Formula = targetRange.Formula.ToLower();
                }
            }

            if (infoToReturn.Formula.ToLower().StartsWith("=xl3flexmember"))
            {
                infoToReturn.IsFlexReport = true;

                TalmeVio.Model.Workbook.ArgumentSnifferInfo.FormulaSniffingTypes oArgType = default;
                int nArgPosition = default;
                string sName = default;
                string[] asNames = default;
                int? iCoordinateCount = default;
                int? iCoordinate = default;
                string sQuery = "";
                int? iRowOrCol = null;

                // The sniffer parses the flex-member formula. Only the query and the row/column
                // indicator are used here.
                targetRange.Worksheet.Workbook.ArgumentSniffer.EvaluateXL3MemberFormula(targetRange, out oArgType, out nArgPosition, out sName, out asNames,
                            out iCoordinateCount, out iCoordinate, out sQuery, out iRowOrCol);

                // Without a resolved query, the cell counts as neither a flex filter member nor a
                // flex member.
                if (sQuery == null)
                {
                    infoToReturn.FlexFilterMember = infoToReturn.FlexMember = false;
                }
                else
                {
                    // A row/column indicator of -1 marks a filter member; any other value, or
                    // none, makes it a regular flex member.
                    infoToReturn.FlexFilterMember = iRowOrCol != null && iRowOrCol.HasValue && iRowOrCol.Value == -1;
                    infoToReturn.FlexMember = !infoToReturn.FlexFilterMember;
                }
            }

            Point oPoint = targetRange.Location;
            // Table membership and the header, data and where areas are all tested at the same
            // cell location. Every area flag is false outside a table.
            infoToReturn.InTable = targetRange.Worksheet.TryGetTable(oPoint, out infoToReturn.Table);
            infoToReturn.InSqlTable = infoToReturn.InTable && infoToReturn.Table.Query is TalmeVio.Data.Relational.SqlQuery;
            infoToReturn.InTableHeader = infoToReturn.InTable && infoToReturn.Table.HeaderArea.Contains(oPoint);
            infoToReturn.InTableData = infoToReturn.InTable && infoToReturn.Table.DataArea.Contains(oPoint);
            infoToReturn.InTableWhere = infoToReturn.InTable && infoToReturn.Table.WhereArea.Contains(oPoint);
            infoToReturn.InQueryGenerator = targetRange.Worksheet.TryGetQueryGenerator(oPoint, out infoToReturn.QueryGenerator);
            // The freestyle report is fetched but no flag is stored; GetUpdatedMenuInfo relies on
            // InFreestyleReport.
            targetRange.Worksheet.TryGetFreestyleReport(oPoint, out infoToReturn.FreestyleReport);

            infoToReturn.InCellChart = this.m_oCore?.GetInCellChart(targetRange);
            // A grid that refreshes on load but has not run yet is swapped for the core's active
            // grid. Without this swap, the grid branch below would be skipped.
            if (grid != null && !grid.HasBeenExecuted && grid.RefreshOnLoad)
                grid = infoToReturn.Grid = this.m_oCore?.GetActiveGrid(targetRange);

            if (grid != null && grid.HasBeenExecuted)
            {
                MemberInfo.MemberTypes gridCellMemberType = MemberInfo.MemberTypes.Null;
                try
                {
                    // Any failure locating the cell in the grid is swallowed, leaving the member
                    // type as Null so the menu still builds.
                    gridCellMemberType = this.m_oCore == null ? MemberInfo.MemberTypes.Null : this.m_oCore.GetGridCellLocation(targetRange, out infoToReturn.Section, out infoToReturn.SubSection);
                }
                catch
                {
                }
                infoToReturn.IsClientCalculation = gridCellMemberType == MemberInfo.MemberTypes.ClientCalculation;

                if (infoToReturn.Section == GridFormatType.DimensionLabel)
                {
                    infoToReturn.IsDimLabel = true;
                    // Dimension-label cells record only their axis; member and data flags stay
                    // false.
                    infoToReturn.Axis = grid.GetAxisLabel(oPoint);
                }
                else
                {
                    grid.GetMemberPosition(oPoint, out infoToReturn.Axis, out infoToReturn.DimensionIndex, out infoToReturn.MemberIndex);

                    switch (infoToReturn.Axis)
                    {
                        case Axes.Pages:
                            infoToReturn.FilterMember = true;
                            break;

                        case Axes.Rows:
                            // A MemberIndex of -1 means the position holds no member of that axis.
                            infoToReturn.RowMember = infoToReturn.MemberIndex != -1;
                            if (infoToReturn.RowMember)
                            {
                                // Interop cell indexes are 1-based, so Cells[1, 1] is the first
                                // cell of the selection. The axis-comment flag reflects only that
                                // cell's Excel comment.
                                Microsoft.Office.Interop.Excel.Range firstCell = (Microsoft.Office.Interop.Excel.Range)targetRange.ExcelRange.Cells[1, 1];
                                infoToReturn.IsAxisCommentCell = firstCell.Comment != null;
                            }
                            break;

                        case Axes.Columns:
                            infoToReturn.ColumnMember = infoToReturn.MemberIndex != -1;
                            if (infoToReturn.ColumnMember)
                            {
                                Microsoft.Office.Interop.Excel.Range firstCell = (Microsoft.Office.Interop.Excel.Range)targetRange.ExcelRange.Cells[1, 1];
                                infoToReturn.IsAxisCommentCell = firstCell.Comment != null;
                            }
                            break;

                        default:
                            // Only cells on no member axis can count as data, and only if they lie
                            // in the grid's data area.
                            infoToReturn.Data = grid.GetDataArea().Contains(oPoint);
                            break;
                    }
                }

                // Only run these checks if the target range is a single cell.
                if (targetRange.Count == 1)
                {
                    // After the flex-member narrowing above, a multi-cell selection that started
                    // with a flex-member cell counts as one cell here.
                    if (infoToReturn.ColumnMember)
                        infoToReturn.IsNonMember = TalmeVio.Excel.Addin.Core.CheckColumnIsNonMember(grid, oPoint.X);
                    else if (infoToReturn.RowMember)
                        infoToReturn.IsNonMember = TalmeVio.Excel.Addin.Core.CheckRowIsNonMember(grid, oPoint.Y);
                    else if (infoToReturn.Data)
                    {
                        try
                        {
                            // A data cell is a non-member if either its column or its row is a
                            // non-member. Failures in these checks are swallowed and leave the
                            // flags false.
                            infoToReturn.IsNonMember = TalmeVio.Excel.Addin.Core.CheckColumnIsNonMember(grid, oPoint.X) ||
                                                       TalmeVio.Excel.Addin.Core.CheckRowIsNonMember(grid, oPoint.Y);

                            Point oMemberPoint;
                            infoToReturn.IsSparkChartMember = TalmeVio.Excel.Addin.Core.CheckPointIsSparkChartMember(grid, oPoint, out oMemberPoint);
                        }
                        catch { }
                    }
                }
            }
            // Derived after the grid checks, so Member is false whenever the grid was not
            // executed.
            infoToReturn.Member = infoToReturn.ColumnMember || infoToReturn.RowMember;
            infoToReturn.InDatabaseWorksheetTable = this.m_oCore != null && this.m_oCore.GetActiveDatabase(targetRange) != null;
            infoToReturn.Dimension = null;
            // The dimension is looked up only for member cells, which is why the "subtotal" rule
            // in GetUpdatedMenuInfo can only match a member cell.
            if (infoToReturn.Member)
                infoToReturn.Dimension = this.m_oCore == null ? null : this.m_oCore.GetGridDimension(infoToReturn.Grid, targetRange.ExcelRange);

            return infoToReturn;
        }
    }
}
