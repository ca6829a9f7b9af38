/*
 * Builds the add-in's Office custom UI ribbon as XML and answers the ribbon's callbacks for tab
 * visibility, button visibility, enabled state and suggested cells. GetRibbon collects its tabs
 * from builder methods that each return null when their license or user-setting condition fails;
 * XElement drops null content, so only the matching tabs are emitted. At runtime the
 * tab-visibility getters and UpdateRibbon look up the grid, table, freestyle report and database
 * under the active cell and cache them in m_oRibbonGrid, m_oRibbonTable, m_oFreeStyleReport and
 * m_oRibbonDatabase. The button enabled/visible getters read those cached fields rather than
 * looking again, so a visibility getter or UpdateRibbon must have run for them to reflect the
 * current selection. UpdateRibbon invalidates only the tabs whose cached object has changed, which
 * makes the ribbon call the getters again.
 */
using ExcelDna.Integration.CustomUI;

using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Extensions;
using TalmeVio.Core;
using TalmeVio.Resources;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Model;
using TalmeVio.Model.DataModel;
using TalmeVio.Model.Freestyle;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Controller;
using TalmeVio.Features;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Xml.Linq;

using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using Range = TalmeVio.Excel.Model.Range;
using Table = TalmeVio.Model.Table;

namespace TalmeVio.Excel.Addin
{
    public partial class Menu : IDisposable
    {
        #region Ribbon

        /// <summary>
        /// Re-reads what lies under the active cell, compares each result with its cached field and
        /// invalidates only the ribbon parts whose object changed; nothing happens while m_oRibbon
        /// is null. Passing forceInvalidateGridRibbon rebuilds the grid group even when the same
        /// grid is still selected.
        /// </summary>
        internal void UpdateRibbon(bool forceInvalidateGridRibbon = false)
        {
            if (m_oRibbon != null)
            {
                _logger.Debug("{caller}", _logger.CallerName());
                var grid = m_oWorkbookSet.GetGrid(m_oWorkbookSet.ActiveCell);
                // The table and report stay null unless both an active sheet and an active cell
                // exist, so leaving a table or report also counts as a change and invalidates that
                // tab.
                Table table = null;
                FreestyleReport freestyleReport = null;
                if (m_oWorkbookSet.ActiveSheet != null && m_oWorkbookSet.ActiveCell != null)
                {
                    m_oWorkbookSet.ActiveSheet.TryGetTable(m_oWorkbookSet.ActiveCell.Location, out table);
                    m_oWorkbookSet.ActiveSheet.TryGetFreestyleReport(m_oWorkbookSet.ActiveCell.Location, out freestyleReport);
                }
                var database = m_oCore.GetActiveDatabase(m_oWorkbookSet.ActiveCell);
                // The menu creation context is cleared on every call, even when no cached object
                // changes.
                _menuCreationContext = null;
                if (m_oRibbonGrid != grid || forceInvalidateGridRibbon)
                {
                    m_oRibbonGrid = grid;
                    InvalidateGridRibbon();  // Function is creating a new grid group, indexing is dependent on created grid controls

                    // These controls are invalidated after the grid group so that their enabled
                    // callbacks are asked again against the newly cached grid.
                    foreach (var menuId in DynamicDisabledButtons)
                    {
                        m_oRibbon.InvalidateControl(menuId);
                    }
                }

                // The != comparison is made against the cached object, so any different result,
                // including null after leaving a table, invalidates the table tab.
                if (m_oRibbonTable != table)
                {
                    m_oRibbonTable = table;
                    InvalidateTableRibbon();
                }
                
                if (m_oFreeStyleReport != freestyleReport)
                {
                    m_oFreeStyleReport = freestyleReport;
                    InvalidateFreeformRibbon();
                }

                if (m_oRibbonDatabase != database)
                {
                    m_oRibbonDatabase = database;
                    InvalidateCubeBuilderRibbon();
                }

                // The format gallery is invalidated on every call because its enabled state comes
                // from the workbook's GridFormats (see GetGridRibbonButtonEnabled), not from any
                // of the cached objects compared above.
                m_oRibbon.InvalidateControl("mnuFormatGallery");
            }
        }

        /// <summary>
        /// Shared gate for every tab and most buttons: false when the core, its application or the
        /// active workbook is missing, or when the active workbook reports itself as blacklisted.
        /// </summary>
        bool AreAnyRibbonTabsAllowed()
        {
            if (m_oCore == null || m_oCore.Application == null || m_oCore.Application.ActiveWorkbook == null)
            {
                return false;
            }

            if (m_oCore.Application.ActiveWorkbook.IsBlacklisted(out _))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The data entry tab needs the general gate and a workbook whose DataEntryOptions has
        /// EnableDataEntry set; with no workbook it stays hidden.
        /// </summary>
        public bool GetDataEntryRibbonTabVisible()
        {
            if (!AreAnyRibbonTabsAllowed())
            {
                return false;
            }

            Workbook oWorkbook = m_oWorkbookSet.GetWorkbook();

            return oWorkbook != null ? oWorkbook.DataEntryOptions.EnableDataEntry : false;
        }

        /// <summary>
        /// The dashboard tab appears only when the active sheet exists and is marked as a
        /// dashboard.
        /// </summary>
        public bool GetDashboardRibbonTabVisible()
        {
            if (!AreAnyRibbonTabsAllowed())
            {
                return false;
            }

            return m_oWorkbookSet.ActiveSheet != null && m_oWorkbookSet.ActiveSheet.IsDashboard;
        }

        /// <summary>
        /// Besides answering visibility, this getter caches the grid for the button callbacks and,
        /// when the worksheet asks for it, redraws the user control overlays. The result is true
        /// only when a grid lies under the active cell.
        /// </summary>
        public bool GetGridRibbonTabVisible()
        {
            if (!AreAnyRibbonTabsAllowed())
            {
                return false;
            }

            var grid = m_oWorkbookSet.GetGrid(m_oWorkbookSet.ActiveCell);
            m_oRibbonGrid = grid;

            // first, refresh user control visibility
            Workbook xlWorkbook = m_oWorkbookSet.GetWorkbook();
            Worksheet xlWorksheet = m_oWorkbookSet.GetWorksheet();
            // The flag is cleared before drawing, so the overlays are drawn once for each time the
            // flag is set, not on every ribbon query.
            if (xlWorksheet.RedrawUserControls)
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    // Drawing the overlays can mark the workbook as changed; the Saved flag is
                    // captured here and written back after drawing, inside the same locale scope.
                    var wasWorkbookSaved = xlWorkbook.ExcelWorkbook.Saved;

                    xlWorksheet.RedrawUserControls = false;
                    // start the painter
                    ExcelUserInterfaces.SetUserControlsVisibility(m_oWorkbookSet, xlWorksheet, true);  // Create and draw the overlays

                    xlWorkbook.ExcelWorkbook.Saved = wasWorkbookSaved;  // We don't want to saved flag to change
                }
            }

            return (grid != null);
        }

        public bool GetTableRibbonTabVisible()
        {
            if (!AreAnyRibbonTabsAllowed())
            {
                return false;
            }

            // The table is cached even when none is found, so the table button getters return
            // false after the selection moves off a table.
            Table table = null;
            var activeCell = m_oWorkbookSet.ActiveCell;
            var found = false;
            if (activeCell != null)
            {
                found = activeCell.Worksheet.TryGetTable(activeCell.Location, out table);
            }
            m_oRibbonTable = table;
            return found;
        }

        public bool GetFreeformRibbonTabVisible()
        {
            if (!AreAnyRibbonTabsAllowed())
            {
                return false;
            }

            // Works like the table getter: the report found under the active cell, or null,
            // replaces m_oFreeStyleReport, and the tab is visible only when one was found.
            FreestyleReport table = null;
            var activeCell = m_oWorkbookSet.ActiveCell;
            var found = false;
            if (activeCell != null)
            {
                found = activeCell.Worksheet.TryGetFreestyleReport(activeCell.Location, out table);
            }
            m_oFreeStyleReport = table;
            return found;
        }

        /// <summary>
        /// The cube builder tab follows the database that the core reports as active for the active
        /// cell; that database, or null, is cached for InvalidateCubeBuilderRibbon comparisons.
        /// </summary>
        public bool OnCubeBuilderRibbonVisible()
        {
            if (!AreAnyRibbonTabsAllowed())
            {
                return false;
            }

            var database = m_oCore.GetActiveDatabase(m_oWorkbookSet.ActiveCell);
            m_oRibbonDatabase = database;
            return (database != null);
        }

        /// <summary>
        /// Decides visibility by menu id, checked in this order: the unblacklist button, the
        /// general gate, id prefixes, then single ids. Any id that matches no rule is visible.
        /// </summary>
        internal bool GetRibbonButtonVisible(string strMenuID)
        {
            var launchDarklyFeatureService = ServiceProvider.Current.GetInstance<LaunchDarklyFeatureService>();
            // This id is handled before AreAnyRibbonTabsAllowed because that gate returns false
            // for blacklisted workbooks and would otherwise hide the only button that lifts the
            // blacklist. The button shows only when the workbook is blacklisted and the user may
            // activate it.
            if (strMenuID == "mnuUnblacklistWorkbook")
            {
                var wb = m_oWorkbookSet.Application.ActiveWorkbook;
                return wb.IsBlacklisted(out _) && wb.UserCanActivate();
            }

            if (!AreAnyRibbonTabsAllowed())
            {
                return false;
            }

            // The prefix rules hand off whole families of ids: small multiple commands go to the
            // core and table commands to the cached table, which yields false when no table is
            // cached.
            if (strMenuID.StartsWith(@"mnuSMC")) // small multiple commands
            {
                return m_oCore.GetSmallMultipleRibbonItemVisible(strMenuID);
            }

            if (strMenuID.StartsWith(@"tblmnu")) // table commands
            {
                return GetTableRibbonButtonVisible(strMenuID);
            }

            if (strMenuID == "mnuExecuteScript") // script execution button
            {
                // Visible when the user setting asks for the script UI; otherwise both a
                // connection with script capability and the feature flag are needed. For example,
                // with the setting off, a capable connection and the flag off, the button is
                // hidden.
                return m_oWorkbookSet.UserSettings.ShowExecuteScriptUI || (GetExecuteScriptButtonEnabled() &&
                    launchDarklyFeatureService.GetBoolFeatureValue("xl3.ui.executeScriptsButton"));
            }

            if (strMenuID == "mnuWriteListItem") // list item writeback
            {
                // Needs a list-item writeback connection in the workbook and a writeback license
                // before the feature flag is even read; missing either one hides the button.
                bool canWb = m_oWorkbookSet.LicenseCheck.CanUseWriteback;
                if (m_oWorkbookSet.GetWorkbook().Connections.Any(c => c.Type == ConnectionType.ListItemWriteback) && canWb)
                {
                    return launchDarklyFeatureService.GetBoolFeatureValue("xl3.ui.addListItemButton");
                }
                return false;
            }
            if (strMenuID == "mnuManageFlexReporting")
            {
                return launchDarklyFeatureService.GetBoolFeatureValue("xl3.feature.flexReporting");
            }
            else if (strMenuID.StartsWith(@"freestylemnu"))
            {
                // Every freestylemnu id is hidden when no freestyle report lies under the active
                // cell. Of these ids, only the offline writeback one has an extra rule; the others
                // fall through to true.
                if (!m_oWorkbookSet.ActiveSheet.TryGetFreestyleReport(m_oWorkbookSet.ActiveCell.Location, out var report))
                {
                    return false;
                }

                if (strMenuID == @"freestylemnuWritebackOffline")
                {
                    // Shown only for reports that allow writeback in offline entry mode.
                    return report.WritebackOptions.AllowWriteback && report.WritebackOptions.EntryMode == WritebackEntryMode.Offline;
                }
            }
            return true;
        }

        /// <summary>
        /// The same answer is given for every group id: true only when a grid under the active cell
        /// allows writeback in offline entry mode. The grid is looked up here rather than taken
        /// from the cache.
        /// </summary>
        internal bool GetGridRibbonGroupVisible(string strMenuID)
        {
            var grid = m_oWorkbookSet.GetGrid(m_oWorkbookSet.ActiveCell);
            return (grid != null && grid.WritebackOptions.AllowWriteback && grid.WritebackOptions.EntryMode == WritebackEntryMode.Offline);
        }

        internal bool GetGridRibbonButtonEnabled(string strMenuID)
        {
            if (strMenuID == "mnuFormatGallery") // this is handled outside the 'if (m_oRibbonGrid != null)' branch: the format gallery must be (and is) enabled also when you don't have any selected grid
            {
                return m_oWorkbookSet.GetWorkbook().GridFormats.IsV9Formatting;
            }

            // Every other grid button is disabled when no grid is cached, and CheckGridMenuItem
            // decides for the cached grid.
            if (m_oRibbonGrid != null)
            {
                string strName = strMenuID;
                // The column and row placeholder buttons share one rule, so both ids are checked
                // under the common name.
                if (strName == "gridmnuPlaceHolderCol" || strName == "gridmnuPlaceHolderRow")
                {
                    strName = "gridmnuPlaceHolder";
                }
                return CheckGridMenuItem(strName, m_oRibbonGrid);
            }
            return false;
        }

        /// <summary>
        /// Disabled whenever no table is cached; otherwise CheckTableMenuItem decides for the
        /// cached table.
        /// </summary>
        internal Boolean GetTableRibbonButtonEnabled(String strMenuID)
        {
            if (m_oRibbonTable != null)
            {
                return CheckTableMenuItem(strMenuID, m_oRibbonTable);
            }
            return false;
        }

        /// <summary>
        /// Hidden whenever no table is cached; otherwise CheckTableMenuItemVisible decides for the
        /// cached table.
        /// </summary>
        internal Boolean GetTableRibbonButtonVisible(String strMenuID)
        {
            if (m_oRibbonTable != null)
            {
                return CheckTableMenuItemVisible(strMenuID, m_oRibbonTable);
            }
            return false;
        }

        /// <summary>
        /// Suggests a cell for the drill down wizard from the clicked target. Only targets in a
        /// grid's data area are redirected; any other location, or a target outside a grid, returns
        /// oTarget unchanged.
        /// </summary>
        internal Range GetGridRibbonDefaultCell(string strOption, string strParm, Range oTarget)
        {
            var grid = m_oWorkbookSet.GetGrid(oTarget);
            if (grid != null)
            {
                // The location lookup sorts the target into a grid area, and only the Data area
                // has a rule; header or other areas fall through and return the target.
                m_oCore.GetGridCellLocation(oTarget, out var eGridType, out var eGridFormatType);
                switch (eGridType)
                {
                    case GridFormatType.Data:
                        {
                            // Points hold the column in X and the row in Y, while Cells takes the
                            // row first. Example: target at row 12, column 7 with the data origin
                            // at row 10, column 5 gives row 9, column 7 for column members, and
                            // row 12, column 4 for inner row members.
                            Point ptCellPos = oTarget.Location;
                            Point ptDataOrigin = grid.GetDataOrigin();

                            var worksheet = m_oWorkbookSet.GetWorksheet();
                            // depending on what is being click, suggest a cell to point them at in the drill down wizard
                            switch (strParm.ToLower())
                            {
                                case "innercolumnmember": // lowest level of column members
                                case "realmemberordata":
                                    return (Range)worksheet.Cells[ptDataOrigin.Y - 1, ptCellPos.X];

                                case "innerrowmember": // lowest level of row members
                                    return (Range)worksheet.Cells[ptCellPos.Y, ptDataOrigin.X - 1];

                                case "outerrowmember": // first row member
                                    // The outer row member keeps the clicked row and uses the
                                    // grid's own starting column, which is the first row-member
                                    // column.
                                    return (Range)worksheet.Cells[ptCellPos.Y, grid.Position.X];
                            }
                            break;
                        }
                }
            }
            return oTarget;
        }

        #region Ribbon creation
        /// <summary>
        /// Tabs are emitted in this order. The builders return null when their conditions fail, and
        /// null children are dropped, so the ribbon holds only the tabs that apply.
        /// </summary>
        private XElement GetRibbon()
        {
            return new XElement(GetCustomUiNamespace() + "ribbon",
                new XElement(GetCustomUiNamespace() + "tabs",
                    GetRibbonTalmeVioTab(),
                    GetRibbonInCellTab(),
                    GetTm1VisRibbon(),
                    GetRibbonNorvizaSimpleTab(),
                    GetRibbonWhiteLabelFullTab(),
                    GetGridRibbonXML(),
                    GetTableRibbonXML(),
                    GetCubeBuilderRibbonXML(),
                    GetDashboardRibbonXML(),
                    GetDesignerRibbonXML(),
                    GetSmallMultipleRibbonXML(),
                    GetDataEntryRibbonXML(),
                    GetFreeformRibbonXML()
                ));
        }

        /// <summary>
        /// Built only under the TM1Vis add-in license, with the same tab id as the in-cell tab and
        /// five fixed groups.
        /// </summary>
        private XElement GetTm1VisRibbon()
        {
            if (!m_oWorkbookSet.LicenseCheck.IsTM1VisAddin)
            {
                return null;
            }

            XElement ribbonTab = CreateTab("TalmeVio.Excel.Addin.InCell.Ribbon", TextResources.GetString("mnuAddinName"));
            ribbonTab.Add(GetRibbonTm1DynamicChartGroup());
            ribbonTab.Add(GetRibbonTm1IncellGroup());
            ribbonTab.Add(GetRibbonTm1SlicerGroup());
            ribbonTab.Add(GetRibbonTm1ManageGroup());
            ribbonTab.Add(GetRibbonTm1ToolsGroup());

            return ribbonTab;
        }

        private XElement GetRibbonInCellTab()
        {
            // The in-cell tab needs the in-cell-only setting and no white label; the main tab
            // below uses the opposite setting, so only one of the two can be built.
            if (!m_oWorkbookSet.UserSettings.IncellOnly || !string.IsNullOrEmpty(m_oWorkbookSet.UserSettings.WhiteLabel))
            {
                return null;
            }

            XElement ribbonTab = CreateTab("TalmeVio.Excel.Addin.InCell.Ribbon", TextResources.GetString("mnuInCellAddinName"));
            ribbonTab.Add(GetRibbonInCellInsertGroup());
            ribbonTab.Add(GetRibbonInCellInsertGeneralGroup());
            ribbonTab.Add(GetRibbonInCellWebGroup());
            ribbonTab.Add(GetRibbonInCellToolsGroup());

            return ribbonTab;
        }

        private XElement GetRibbonNorvizaSimpleTab()
        {
            // Built only for the simple white-label variant; its groups mix a custom insert group,
            // the in-cell insert and web groups and a reduced tools group.
            if (!WhiteLabelController.IsCydavanSimple(m_oWorkbookSet.UserSettings.WhiteLabel))
            {
                return null;
            }

            XElement mainTab = CreateTab("TalmeVio.Excel.Addin.Ribbon", "Cydavan Analytics");
            mainTab.Add(GetRibbonInsertGroupCydavanSimple());
            mainTab.Add(GetRibbonInCellInsertGroup());
            mainTab.Add(GetRibbonInCellWebGroup());
            mainTab.Add(GetRibbonToolsGroupCydavanSimple());

            return mainTab;
        }

        private XElement GetRibbonWhiteLabelFullTab()
        {
            // Needs a non-empty white label that has the standard ribbon; the tab then gets the
            // same groups as the main tab under a title chosen from the license's white-label
            // type.
            if (string.IsNullOrEmpty(m_oWorkbookSet.UserSettings.WhiteLabel) || !WhiteLabelController.HasStandardRibbon(m_oWorkbookSet.UserSettings.WhiteLabel))
            {
                return null;
            }

            XElement mainTab = CreateTab("TalmeVio.Excel.Addin.Ribbon", WhiteLabelController.GetRibbonTitle(m_oWorkbookSet.LicenseCheck.WhiteLabelType));

            SetupStandardRibbon(mainTab);
            return mainTab;
        }

        /// <summary>
        /// Chooses exactly one group set: runtime-only wins over the IsNorsano set, and the full
        /// set is used when neither applies.
        /// </summary>
        private void SetupStandardRibbon(XElement mainTab)
        {
            if (IsRuntimeOnly)
            {
                mainTab.Add(GetRibbonRuntimeRefreshGroup());
                mainTab.Add(GetRibbonRuntimeOtherGroup());
            }
            else if (IsNorsano)
            {
                mainTab.Add(GetNorsanoConnectGroup());
                mainTab.Add(GetNorsanoInsertGroup());
                mainTab.Add(GetNorsanoVisualiseGroup());
                mainTab.Add(GetNorsanoWebGroup());
                mainTab.Add(GetNorsanoManageGroup());
                mainTab.Add(GetNorsanoRefreshGroup());
                mainTab.Add(GetNorsanoToolsGroup());
            }
            else
            {
                mainTab.Add(GetRibbonInsertDataGroup());
                mainTab.Add(GetRibbonInsertGroup());
                mainTab.Add(GetRibbonWebGroup());
                mainTab.Add(GetRibbonManageGroup());
                mainTab.Add(GetRibbonRefreshGroup());
                mainTab.Add(GetRibbonToolsGroup());
            }
        }

        private XElement GetRibbonTalmeVioTab()
        {
            // The main tab is the default: it is skipped in in-cell-only mode and whenever any
            // white label is set, where the white-label builders take over.
            if (m_oWorkbookSet.UserSettings.IncellOnly || !string.IsNullOrEmpty(m_oWorkbookSet.UserSettings.WhiteLabel))
            {
                return null;
            }

            XElement mainTab = CreateTab("TalmeVio.Excel.Addin.Ribbon", TextResources.GetString("mnuAddinName"));
            SetupStandardRibbon(mainTab);
            return mainTab;
        }

        private XElement GetRibbonTm1ToolsGroup()
        {
            // The TM1 tools group omits the script and list-item buttons of the standard tools
            // group and uses the shorter TM1 extras menu.
            XElement toolsGroup = CreateGroup("Tools", TextResources.GetString("mnugroupTools"));
            {
                toolsGroup.Add(AddRibbonButton("mnuUnblacklistWorkbook", "", "", true, true, true, false, true));
                toolsGroup.Add(AddRibbonButton("mnuToggleTaskPane", "", "", true, true));
                toolsGroup.Add(AddRibbonButton("mnuToggleWorkbookSlicers", "", "", true, true));
                toolsGroup.Add(GetRibbonOptionsMenu());

                toolsGroup.Add(GetRibbonTM1UnsortedMenu());
            }

            return toolsGroup;
        }

        private XElement GetRibbonToolsGroup()
        {
            XElement toolsGroup = CreateGroup("Tools", TextResources.GetString("mnugroupTools"));
            {
                toolsGroup.Add(AddRibbonButton("mnuUnblacklistWorkbook", "", "", true, true, true, false, true));
                toolsGroup.Add(AddRibbonButton("mnuToggleTaskPane", "", "", true, true));
                toolsGroup.Add(AddRibbonButton("mnuToggleWorkbookSlicers", "", "", true, true));
                toolsGroup.Add(GetRibbonScriptButton());

                // The list-item button is always built; whether it shows is decided at runtime by
                // GetRibbonButtonVisible, which checks connection type, license and feature flag.
                toolsGroup.Add(AddRibbonButton("mnuWriteListItem", "", "", true, true, true, false, true));
                toolsGroup.Add(GetRibbonOptionsMenu());

                toolsGroup.Add(GetRibbonUnsortedMenu());
            }

            return toolsGroup;
        }

        private XElement GetRibbonScriptButton()
        {
            // The script button is always built; GetRibbonButtonVisible and
            // GetExecuteScriptButtonEnabled decide at runtime whether it shows.
            return AddRibbonButton("mnuExecuteScript", "", "", true, true,false,true,true);
        }

        /// <summary>
        /// Returns menu XML as a string for a dynamic menu. The xmlns attribute is set on the root
        /// element so the serialized string carries the customUI namespace on its own.
        /// </summary>
        public string GetScriptList()
        {
            var ns = GetCustomUiNamespace();
            var element = new XElement(ns + "menu",
                                new XAttribute("xmlns", ns));

            var workbook = m_oWorkbookSet.GetWorkbook();
            // First() throws InvalidOperationException when the workbook has no connections.
            var conn = workbook.Connections.First();
            var scripts = new ExecutableScript[] { new(){ Caption = "FixOne", Connection = conn, 
                Instruction = new ExecutableScriptInstruction{ Database = conn.Database.Value , Cube = conn.Cube.Value, ScriptName = "FixOne (Month from Range)" } }};
            scripts[0].Instruction.Variables.Add("FixMe",new StringRangeVariable(workbook.GetRange("Sheet1", 13, 0)));

            foreach (var oScript in scripts)
            {
                // Each script becomes a menu button with id "execscript_" plus its Guid, the Guid
                // text as the second argument, and its Caption as the visible label.
                var menuBtn = AddRibbonMenuButton($"execscript_{oScript.Guid}", oScript.Guid.ToString(), false);
                menuBtn.SetAttributeValue("label", oScript.Caption);
                element.Add(menuBtn);
            }

            return element.ToString();
        }

        /// <summary>
        /// Enabled when at least one workbook connection supports executable scripts under the
        /// current data engine; a workbook with no connections gives false.
        /// </summary>
        internal bool GetExecuteScriptButtonEnabled()
        {
            return m_oWorkbookSet.GetWorkbook().Connections.Any(c => DatabaseCapabilities.Enabled(m_oWorkbookSet.DataEngine, c, DatabaseCapabilities.Capabilities.ExecutableScripts));
        }

        private XElement GetRibbonToolsGroupCydavanSimple()
        {
            XElement toolsGroup = CreateGroup("Tools", TextResources.GetString("mnugroupTools"));
            toolsGroup.Add(GetRibbonUnsortedMenuCydavanSimple());
            return toolsGroup;
        }

        /// <summary>
        /// The popup menu is given its child ids as an array; here the in-cell options menu has a
        /// single application options entry.
        /// </summary>
        private XElement GetRibbonInCellOptionsMenu()
        {
            XElement menu = AddRibbonPopupMenu("mnuIncellOptions", TextResources.GetString("mnugroupOptions"), false, false, false, true, false, TextResources.GetString("mnugroupOptions"), true, null, false, 
        new string[] { "mnuInCellApplicationOptions" });
            return menu;
        }

        private XElement GetRibbonOptionsMenu()
        {
            // Shows workbook options and application options, both supplied as child ids.
            XElement menu = AddRibbonPopupMenu("mnuOptions", TextResources.GetString("mnugroupOptions"), false, false, false, true, false, TextResources.GetString("mnugroupOptions"), true, null, false, 
                new string[] { "mnuWorkbookOptions", "mnuApplicationOptions" });
            return menu;
        }

        private XElement GetRibbonInCellUnsortedMenu()
        {
            // No label is passed for the in-cell extras menu; its fixed entries are added below in
            // display order.
            XElement menu = AddRibbonPopupMenu("mnuInCellUnsorted", null, false, false, false, true, false, TextResources.GetString("mnugroupExtras"), true, null, false, null);

            menu.Add(AddRibbonMenuButton("mnuInCellConvertMicrocharts", "", false));
            menu.Add(AddRibbonMenuButton("mnuInCellHelp", "", false));
            menu.Add(AddRibbonMenuButton("mnuInCellYouTube", "", false));
            menu.Add(AddRibbonMenuButton("mnuInCellRegister", "", false));
            menu.Add(AddRibbonMenuButton("mnuInCellAboutTalmeVio", "", false));

            return menu;
        }

        private XElement GetRibbonUnsortedMenu()
        {
            // The extras menu is built in sections, each starting with a separator, and some
            // sections exist only when a user setting allows them.
            XElement oMenu = AddRibbonPopupMenu("mnuUnsorted", null, false, false, false, true, false, TextResources.GetString("mnugroupExtras"), true, null, false, null);

            // The geocode entry receives the CanMap setting as its extra flag, and the writeback
            // exceptions entry further down receives CanUseWriteback.
            oMenu.Add(AddRibbonMenuButton("mnuGeocodeRange", "", false, m_oWorkbookSet.UserSettings.CanMap));
            oMenu.Add(AddRibbonMenuButton("mnuRefreshDynamicPictures", "", false));
            oMenu.Add(AddRibbonMenuButton("mnuRoundCorners", "", false));
            oMenu.Add(AddRibbonMenuButton("mnuClearWorkbook", "", false));

            { // Exceptions

                oMenu.Add(AddRibbonMenuSeparator());
                oMenu.Add(AddRibbonMenuButton("mnuFunctionExceptions", "", false));
                oMenu.Add(AddRibbonMenuButton("mnuQueryExceptions", "", false));
                oMenu.Add(AddRibbonMenuButton("mnuWritebackExceptions", "", false, m_oWorkbookSet.UserSettings.CanUseWriteback));
            }

            { // inport menu

                oMenu.Add(AddRibbonMenuSeparator());
                oMenu.Add(
                    AddRibbonPopupMenu("mnuImport", false, @"mnuImport", false, 
                        new string[] { "mnuImportProclarity" })
                );
            }

            // The local cube section, including its separator, is added only when the user may
            // create local cubes, so no empty section is left behind.
            if (m_oWorkbookSet.UserSettings.CanCreateLocalCubes)
            {
                oMenu.Add(AddRibbonMenuSeparator());
                oMenu.Add(AddRibbonMenuButton("mnuBuildCube", "", false));
                oMenu.Add(AddRibbonMenuButton("mnuBuildCubeAndDoGrid", "", false));
            }

            // The repository export and import pair, with its separator, appears only for users
            // allowed to publish.
            if (m_oWorkbookSet.UserSettings.CanPublish)
            {
                oMenu.Add(AddRibbonMenuSeparator());
                oMenu.Add(AddRibbonMenuButton("mnuRepositoryExportItems", "", false));
                oMenu.Add(AddRibbonMenuButton("mnuRepositoryImportItems", "", false));
            }

            oMenu.Add(AddRibbonMenuSeparator());
            // The samples submenu takes its children as an id array; the null entry sits between
            // the tutorial items and the sample reports entry.
            oMenu.Add(AddRibbonPopupMenu("mnuSamples", false, @"mnuSamples", false,
                                new string[] { "mnuTutorial1", "mnuTutorial2", null, "mnuSampleReports" }));

            oMenu.Add(
                AddRibbonMenuButton("mnuYouTube", "", false),
                AddRibbonMenuButton("mnuHelp", "", false),
                AddRibbonMenuButton("mnuRegister", "", false),
                AddRibbonMenuButton("mnuAboutTalmeVio", "", false)
            );

            return oMenu;
        }

        private XElement GetRibbonTM1UnsortedMenu()
        {
            // A shorter extras menu for the TM1 tab: help, video, register and about only.
            XElement menu = AddRibbonPopupMenu("mnuUnsorted", null, false, false, false, true, false, TextResources.GetString("mnugroupExtras"), true, null, false, null);

            menu.Add(AddRibbonMenuButton("mnuHelp", "", false));
            menu.Add(AddRibbonMenuButton("mnuYouTube", "", false));
            menu.Add(AddRibbonMenuButton("mnuRegister", "", false));
            menu.Add(AddRibbonMenuButton("mnuAboutTalmeVio", "", false));

            return menu;
        }

        private XElement GetRibbonRuntimeRefreshGroup()
        {
            // The runtime-only refresh group offers plain refresh buttons for grids and tables,
            // formulas and the selection.
            XElement oRefreshGroup = CreateGroup("mnuGroupRefresh", TextResources.GetString("mnugroupRefresh"));

            oRefreshGroup.Add(AddRibbonButton("mnuRefreshAllGridsAndTables", "", "RG", true, true));
            oRefreshGroup.Add(AddRibbonButton("mnuRefreshFormula", "", "RF", true, true));
            oRefreshGroup.Add(AddRibbonButton("mnuRefreshSelection", "", "RS", true, true));

            return oRefreshGroup;
        }

        private XElement GetRibbonRuntimeOtherGroup()
        {
            XElement oOthersGroup = CreateGroup("mnuGroupOther", TextResources.AddinName);

            oOthersGroup.Add(AddRibbonButton("mnuAbout", "", "", true, true));
            return oOthersGroup;
        }

        private XElement GetRibbonRefreshGroup()
        {
            XElement oRefreshGroup = CreateGroup("Refresh", TextResources.GetString("mnugroupRefresh"));

            // The full refresh group uses dynamic menus for all grids and tables and for all pivot
            // views, followed by formula and selection buttons.
            oRefreshGroup.Add(AddRibbonDynamicMenu("mnuAllGridsAndTables", TextResources.GetString("mnuAllGridsAndTables_Ribbon"), true ));
            oRefreshGroup.Add(AddRibbonDynamicMenu("mnuAllPivotViews", TextResources.GetString("mnuAllPivotViews_Ribbon"), true ));
            oRefreshGroup.Add(AddRibbonButton("mnuRefreshFormula", "", "RF", true, true));
            oRefreshGroup.Add(AddRibbonButton("mnuRefreshSelection", "", "RS", true, true));

            return oRefreshGroup;
        }

        /// <summary>
        /// Returns the ids of extension menu items whose Section equals section exactly, each
        /// prefixed with "ext"; for example, an item named "Sync" in "connections" yields
        /// "extSync". The list is empty when no extension items are loaded.
        /// </summary>
        List<string> GetExtensionItems(string section)
        {
            List<string> items = new List<string>();
            if (_extensionMenuItems != null)
            {
                foreach (var item in _extensionMenuItems)
                {
                    if (item.Section == section)
                        items.Add("ext" + item.Name); // prefix id to not collide with other ids
                }
            }
            return items;
        }

        private XElement GetRibbonTm1ManageGroup()
        {
            XElement manageGroup = CreateGroup("Manage", TextResources.GetString("mnugroupManage"));


            // The connections split button lists the two built-in entries first, then any
            // extension items registered for the "connections" section.
            List<string> menuChildItems = new List<string>(new string[]
                        {
                            @"mnuManageConnections", 
                            @"mnuClearDataEngineCache"
                        });
            menuChildItems.AddRange(GetExtensionItems("connections"));

            manageGroup.Add(
                        AddRibbonSplitButton("btngrpConnections", true, @"mnugrpConnections", true, true, null,
                            menuChildItems.ToArray()),
                        AddRibbonButton("mnuManageCalcs", "", "MA", true, true));

            // The "more" popup of the TM1 manage group holds a reduced set of entries compared
            // with the standard manage group.
            XElement ribbonMenu = AddRibbonPopupMenu("mnugroupManage", TextResources.GetString("mnugroupManage"), false, true, true, true, false, TextResources.GetString("mnugroupMore"), true, null, false, null);
            manageGroup.Add(ribbonMenu);

            ribbonMenu.Add(AddRibbonMenuButton("mnuAuditWorkbook", "", false, true, false, false));
            ribbonMenu.Add(AddRibbonMenuButton("mnuBulkEdit", "", false, true, false, false));
            ribbonMenu.Add(AddRibbonMenuSeparator());

            ribbonMenu.Add(AddRibbonMenuButton("mnuEnterDesign", "", false, true, false, false));
            ribbonMenu.Add(AddRibbonMenuSeparator());

            // The publish entry is the only one in this menu built with the first flag set to
            // false.
            ribbonMenu.Add(AddRibbonMenuButton("mnuPublishSubItem", "", false, false, false, false));

            return manageGroup;
        }

        private XElement GetRibbonManageGroup()
        {
            XElement manageGroup = CreateGroup("Manage", TextResources.GetString("mnugroupManage"));
            // Built the same way as in the TM1 manage group: the built-in connection entries come
            // first, then the extension items.
            List<string> menuChildItems = new List<string>(new string[]
                        {
                            @"mnuManageConnections", 
                            @"mnuClearDataEngineCache"
                        });
            menuChildItems.AddRange(GetExtensionItems("connections"));

            manageGroup.Add(
                        AddRibbonSplitButton("btngrpConnections", true, @"mnugrpConnections", true, true, null,
                            menuChildItems.ToArray()),
                        AddRibbonButton("mnuManageCalcs", "", "MA", true, true));

            XElement ribbonMenu = AddRibbonPopupMenu("mnugroupManage", TextResources.GetString("mnugroupManage"), false, true, true, true, false, TextResources.GetString("mnugroupMore"), true, null, false, null);
            manageGroup.Add(ribbonMenu);

            // Grrr. I hate legacy... stupid ribbon menus with stupid getVisible that overrides whether a button is disabled
            ribbonMenu.Add(AddRibbonMenuButton("mnuManageGridLinks", "", true, true, false, false));
            // The writeback entry receives CanUseWriteback as its flag instead of a fixed true.
            ribbonMenu.Add(AddRibbonMenuButton("mnuManageWriteback", "", true, m_oWorkbookSet.UserSettings.CanUseWriteback, false, false));
            ribbonMenu.Add(AddRibbonMenuButton("mnuManageFavs", "", true, true, false, false));
            // This is the only entry here with its last flag set to true; GetRibbonButtonVisible
            // answers for this id from the flex-reporting feature flag.
            ribbonMenu.Add(AddRibbonMenuButton("mnuManageFlexReporting", "", true, true, false, true));
            ribbonMenu.Add(AddRibbonMenuButton("mnuManageCubeAliases", "", false, true, false, false));
            ribbonMenu.Add(AddRibbonMenuButton("mnuAuditWorkbook", "", false, true, false, false));
            ribbonMenu.Add(AddRibbonMenuButton("mnuWebDepends", "", false, true, false, false));
            ribbonMenu.Add(AddRibbonMenuButton("mnuBulkEdit", "", false, true, false, false));
            ribbonMenu.Add(AddRibbonMenuSeparator());

            ribbonMenu.Add(AddRibbonMenuButton("mnuEnterDesign", "", false, true, false, false));


            // The logging entry is added only when the license is internal.
            if (m_oWorkbookSet.LicenseCheck.IsInternal)
            {
                ribbonMenu.Add(AddRibbonMenuButton("mnuLordanorLogging", "", false, true, false, false));
            }

            XNamespace customUINamespace = GetCustomUiNamespace();

            // formatting gallery
            manageGroup.Add(new XElement(customUINamespace + "gallery",
                                    new XAttribute("id", "mnuFormatGallery"),
                                    new XAttribute("label", TextResources.GetString("mnuFormatGallery")),
                                    new XAttribute("image", "mnuFormatGallery"),
                                    new XAttribute("size", "large"),
                                    new XAttribute("columns", "2"),
                                    new XAttribute("onAction", "OnRibbonBookStyleAction"),
                                    new XAttribute("getEnabled", "OnRibbonButtonGetEnabled"),
                                    new XAttribute("getItemCount", "OnRibbonBookStyleItemCount"),
                                    new XAttribute("getItemImage", "OnRibbonBookStyleItemImage"),
                                    new XAttribute("getItemLabel", "OnRibbonBookStyleItemLabel")
                                    )
            );

            return manageGroup;
        }
        #endregion
        #endregion
    }
}
