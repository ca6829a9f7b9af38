/*
 * Builds the Office ribbon markup and decides which grid, table and formula menu items are
 * available. It also maps ribbon control ids to command ids and image keys, loads and recolours
 * ribbon images, and routes clicks to HandleMenuItem. Ribbon clicks pass their tag through
 * ParseTagString, and command bar clicks pass the button's Tag and Parameter. Availability checks
 * combine per-item rules, the grid's layout and permissions, runtime-only settings and the
 * connection's database capabilities. The constructor creates the item collections and sets up the
 * right-click menus inside a safe-locale scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Office = Microsoft.Office.Core;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Controller;
using System.Reflection;
using System.Runtime.InteropServices;
using TalmeVio.Model;
using TalmeVio.Data;
using static TalmeVio.Model.DatabaseCapabilities;
using Microsoft.CSharp.RuntimeBinder;
using TalmeVio.View;
using TalmeVio.Resources;
using TalmeVio.Controller;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.Excel.Addin.Advanced;
using System.Windows.Media.Imaging;
using TalmeVio.WebServiceClient;
using Microsoft.Web.WebView2.Core;
using TalmeVio.Excel.Publication.Advanced;
using Range = TalmeVio.Excel.Model.Range;
using TalmeVio.Extensions.UI;
using extns = TalmeVio.Excel.Extensions;
using System.Reflection.Emit;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Path = System.IO.Path;

namespace TalmeVio.Excel.Addin
{
    public partial class Menu : IDisposable
    {
        /// <summary>
        /// Starts empty for each Menu instance.
        /// </summary>
        private List<string> _dynamicSmallMultipleRibbonItems = new List<string>();
        #region member variables

        /// <summary>
        /// Gets or sets the copies of core. 
        /// Currently kept up to date with workbook dataEngine.core when a workbook is tracked
        /// </summary>
        /// <value>The core.</value>
        public Core Core
        {
            get
            {
                return m_oCore;
            }
            set
            {
                m_oCore = value;
            }
        }

        #endregion

        #region private  members

        #region Setups

        /// <summary>
        /// Only a non-null grid with a member cell selected, where CheckGridMenuItem allows
        /// "gridmnuDrillAcross", gets as far as asking a MenuBuilder for the full drill-across
        /// menu.
        /// </summary>
        private void UpdateDrillAcrossMenu(Range targetRange, Grid oGrid, bool blnMember)
        {
            // Hidden first, so any failed condition below leaves the popup hidden.
            m_oGridDrillAcrossMenu.CommandBarPopup.Visible = false;
            if (oGrid != null && blnMember && CheckGridMenuItem("gridmnuDrillAcross", oGrid))
            {
                // The builder is bound to the workbook set's data engine and the current language
                // id.
                MenuBuilder oMb = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID);
                oMb.GetFullDrillAcrossMenu(oGrid);

            }
        }
        private void UpdateFlexExpandToMenu(Range targetRange)
        {
            // Nothing is done until the expand-to popup exists.
            if (m_oFlexExpandToMenu == null)
            {
                return;
            }
            Dictionary<string, SubMenuInfo> dim = new Dictionary<string, SubMenuInfo>();
            MenuBuilder oMb = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID);
            oMb.GetFlexMemberExpandToMenu(targetRange);

            // Removes only the button controls of the expand-to popup; nested popups remain.
            ClearMenuitems(m_oFlexExpandToMenu);

        }
        private void UpdateFlexDrillToMenu(Range targetRange)
        {
            // Nothing is done until the drill-to popup exists.
            if (m_oFlexDrillToMenu == null)
            {
                return;
            }
            MenuBuilder oMb = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID);
            oMb.GetFullFlexMemberDrillToMenu(targetRange);

        }

        /// <summary>
        /// Office command bar Controls collections are 1-based. Walking from Count down to 1 means
        /// deleting an item never shifts the indices still to be visited. For example, with
        /// [button, popup, button], index 3 is deleted, index 2 is kept and index 1 is deleted,
        /// leaving only the popup.
        /// </summary>
        private static void ClearMenuitems(SubMenuInfo menuItem)
        {
            for (int index = menuItem.CommandBarPopup.Controls.Count; index >= 1; index--)
            {
                if (menuItem.CommandBarPopup.Controls[index] is Microsoft.Office.Core.CommandBarButton)
                    menuItem.CommandBarPopup.Controls[index].Delete(Type.Missing);
            }
        }
        #endregion Setups

        #endregion private  members

        /// <summary>
        /// Returns an n×2 array of tag and value pairs in dictionary enumeration order. The array
        /// is sized to the full dictionary, so each skipped "gridmnuAction" entry leaves an empty
        /// row at the end. For example, 5 items with 2 actions fill rows 0–2 and leave rows 3–4
        /// null.
        /// </summary>
        internal string[,] GetRightClickGridMenuItems()
        {
            string[,] strTag = new string[m_oRightClickGridItems.Count, 2];
            int iPos = 0;
            foreach (KeyValuePair<string, string> oKVP in m_oRightClickGridItems)
            {
                // We don't want to refresh the formula on a right click (they're horribly slow and opening menu will flash)
                if (oKVP.Key.StartsWith("gridmnuAction"))
                {
                    continue;
                }
                strTag[iPos, 0] = oKVP.Key;
                // The row index advances only after both columns of the row are written.
                strTag[iPos++, 1] = oKVP.Value;
            }
            return strTag;
        }

        #region Special Menus

        /// <summary>
        /// GetCustomUiXml, returns the xml for the ribbon.
        /// </summary>
        public string GetCustomUiXml()
        {
            // The root customUI element names the ribbon callbacks OnRibbonLoad and GetImageByKey.
            // It binds the "x" prefix to the ExcelHooks GUID string and holds the ribbon and the
            // context menus. Any exception is shown to the user and null is returned instead of
            // markup.
            try
            {
                XNamespace ns = GetCustomUiNamespace();
                XElement ribbon = new XElement(ns + "customUI",
                    new XAttribute("xmlns", ns),
                    new XAttribute(XNamespace.Xmlns + "x", typeof(ExcelHooks).GUID.ToString()),
                    new XAttribute("onLoad", "OnRibbonLoad"),
                    new XAttribute("loadImage", "GetImageByKey"),
                    GetRibbon(),
                    GetContextMenus());
                _logger.Verbose("GetCustomUiXml is {$xml}", ribbon);
                return ribbon.ToString();
            }
            catch (Exception oEx)
            {
                TalmeVio.Excel.UserInterface.MessageBox.Show(oEx);
                return null;
            }
        }

        private XNamespace GetCustomUiNamespace()
        {
            // The Office 2009/07 customUI schema namespace, used both for the root element and its
            // xmlns attribute.
            return "http://schemas.microsoft.com/office/2009/07/customui";
        }

        /// <summary>
        /// Office menu labels treat a single "&amp;" as an accelerator marker, so ampersands are
        /// doubled to show literally. For example, "R&amp;D" becomes "R&amp;&amp;D". A null input
        /// is returned as null.
        /// </summary>
        private string PrepareStringForDisplay(string s)
        {
            if (s == null) return s;

            return s.Replace("&", "&&");
        }
        #endregion Special Menus

        #region Configuration
        /// <summary>
        /// Enabled state for table menu items. Insert-calculation is off for transposed tables,
        /// drill mode needs a business table template, and every other id is enabled. The table
        /// must be non-null for the two checked ids.
        /// </summary>
        public bool CheckTableMenuItem(string strMenuItem, Table oTbl)
        {

            switch (strMenuItem)
            {

                case "tblmnuInsertCalc":
                    return !oTbl.Transpose;
                case "tblmnuDrillMode":
                    return oTbl.HasBusinessTableTemplate;
                default:
                    return true;
            }
        }
        /// <summary>
        /// Visibility, unlike enabled state, also hides filter-zeros unless the table's query is a
        /// TabularReport.
        /// </summary>
        private bool CheckTableMenuItemVisible(string strMenuItem, Table oTbl) {
            switch(strMenuItem) {
                case "tblmnuDrillMode":
                    return oTbl.HasBusinessTableTemplate;
                case "tblmnuFilterZeros":
                    return oTbl.Query is TalmeVio.Data.TabularDefinition.TabularReport;
                default:
                    return true;
            }
        }
        /// <summary>
        /// The rules run in a fixed order. Custom MDX blocks its listed items, and list layout
        /// blocks its listed items. Grid properties are then allowed outright outside runtime-only
        /// mode. The per-item branches that return directly bypass the runtime-only and hidden-item
        /// checks further down. An empty id skips every rule after the layout checks and returns
        /// true.
        /// </summary>
        public bool CheckGridMenuItem(string strMenuItem, Grid oGrid)
        {
            // Rebuilt on every call. These items are refused for any grid with custom MDX.
            List<string> customMdxNotAllowedMenus = new List<string>
            {
                "gridmnuEditGrid",
                "gridmnuDrillAll",
                "gridmnuKeepOnly",
                "gridmnuDrillAcross",
                "gridmnuKeepOnlyExcept",
                "gridmnuRemoveOnly",
                "gridmnugroupApply",
                "gridmnugroupSubtotals",
                "gridmnuConvertFormula",
                "gridmnuConvertFormulaDBRW",
                "gridmnuPropagate",
                "gridmnuAddSlice"
            };

            
            // Refused when the grid uses list layout. Asymmetric drill can be dropped from this
            // list by the capability check below.
            List<string> notRelationalMenuItemIfGrid = new List<string>
            {
                "gridmnuConvertFormula",
                "gridmnuConvertFormulaDBRW",
                "gridmnuConvertFlexFormula",
                "grdmnuAsymetricDrill",
            };

            // Workaround :( mdx output doesn't support rl attribute syntax, so dont show the option for non asymetric
            if (DatabaseCapabilities.Enabled(m_oWorkbookSet.DataEngine, oGrid.Report.Connection, Capabilities.DrillAttributePaths) || oGrid.Report.UseDrillableAttributePaths)
                notRelationalMenuItemIfGrid.Remove("grdmnuAsymetricDrill");

            if (oGrid.HasCustomMdx && customMdxNotAllowedMenus.Contains(strMenuItem))
                return false;

            // List layout is treated as relational. The subtotals branch below reuses this flag.
            bool isRelational = oGrid.Layout == MultidimensionalLayouts.List;
            if (isRelational && notRelationalMenuItemIfGrid.Contains(strMenuItem))
                return false;

            // Checked before the restriction and capability rules, so outside runtime-only mode
            // these rules can no longer refuse grid properties.
            if (strMenuItem ==  "gridmnuGridProperties" && m_oWorkbookSet.UserSettings.RuntimeOnly == false)
                return true;

            if (strMenuItem != "" && !(strMenuItem == "gridmnuGridProperties" && m_oWorkbookSet.UserSettings.RuntimeOnly == false))
            {
                if (strMenuItem == "gridmnuUndoGrid" || strMenuItem == "gridmnuRedoGrid")
                {
                    bool blnUndo;
                    bool blnRedo;
                    ((UndoableController)UndoableGridControllerCollection.Instance[m_oWorkbookSet.DataEngine, m_oWorkbookSet.GetWorkbook(), oGrid]).GetCanDos(out blnUndo, out blnRedo);
                    if (strMenuItem == "gridmnuUndoGrid")
                        return blnUndo;
                    else
                        return blnRedo;
                }
                else if (strMenuItem == "gridmnuAddComment" || strMenuItem == "gridmnuEditComment" || strMenuItem == "gridmnuManageComments")
                {
                    // Comment items stay available if the grid either allows comments or shows
                    // them.
                    return (oGrid.AllowComments || oGrid.ShowComments);
                }
                else if (strMenuItem == "gridmnugroupSubtotals")
                {
                    return !isRelational;
                }
                else if (strMenuItem == "gridmnuChartManage")
                {
                    var workbook = m_oWorkbookSet.GetWorkbook();

                    // True only when at least one of the grid's charts is found as an Excel chart
                    // in the current workbook. A grid with no charts gives false.
                    return oGrid.Charts.Any(chart => workbook.FindExcelChart(oGrid, chart) != null);
                }
                else if (strMenuItem == "grdmnuCompactStyle" && oGrid.Report.UseDrillableAttributePaths)
                {
                    // Name Only & Singular don't work with compact style as it relies on member key
                    return false;
                }
                else if (oGrid.ApplyRestrictionsInExcel && !oGrid.Permissions.IsPermissionAllowed(GridPermissions.Deployed))
                {
                    return false;
                }
                else if (_requiredCapabilities.TryGetValue(strMenuItem, out Capabilities requiredCapabilities))
                {
                    // Items listed in _requiredCapabilities are refused when the grid's connection
                    // has any required capability disabled.
                    if (DatabaseCapabilities.Disabled(m_oWorkbookSet.DataEngine, oGrid.Report.Connection,
                        requiredCapabilities))
                        return false;
                }

                if (strMenuItem == "gridmnuNamedSet")
                {
                    // For example, "gridmnuNamedSet" on a connection type without
                    // session-calculation set support returns false here.
                    if (!oGrid.Report.Connection.Type.SessionCalcsSupportSets())
                        return false;
                }

                if (m_oWorkbookSet.UserSettings.RuntimeOnly)
                {
                    // Runtime-only mode refuses its disallowed items even when the grid itself
                    // would allow them.
                    if (_runtimeOnlyDisallowedItems.Contains(strMenuItem)) return false;
                }

                // A grid's hidden-item list only takes effect when the grid applies its
                // restrictions in Excel.
                if (oGrid.HideMenuItems.Contains(strMenuItem) && oGrid.ApplyRestrictionsInExcel)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Formula items depend only on database capabilities. With no connection there is nothing
        /// to test, so every item is enabled.
        /// </summary>
        public bool CheckFormulaMenuItem(string strMenuItem, Connection conn)
        {
            if (conn == null) return true;

            if (_requiredCapabilities.TryGetValue(strMenuItem, out Capabilities requiredCapabilities))
            {
                if (DatabaseCapabilities.Disabled(m_oWorkbookSet.DataEngine, conn, requiredCapabilities))
                    return false;
            }

            return true;
        }

        #endregion Configuration

        #region Menus


        /// <summary>
        /// Maps dashboard and freestyle ribbon control ids to their command ids. Unknown ids are
        /// returned unchanged. Here both freestyle NonZero ids map to the NonEmpty command ids,
        /// while the image mapping below sends them to the NonZero images.
        /// </summary>
        private string GetIdFromControlId(string controlId)
        {
            switch (controlId)
            {
                case "dashInsertWidget":
                    return "mnuInsertWidget";
                case "dashInsertGrid":
                    return "mnuInsertGrid";
                case "dashInsertTreemap":
                    return "mnuInsertTreemap";
                case "dashInsertMap":
                    return "mnuInsertMap";
                case "dashInsertViewport":
                    return "mnuInsertScollableViewport";
                case "dashInsertPagedViewport":
                    return "mnuInsertPagedViewport";
                case "dashInsertSmallMultiple":
                    return "mnuInsertSmallMultiple";
                case "dashInsertRepeater":
                    return "mnuRepeater";
                case "dashInsertComboBox":
                    return "mnugroupSlicers";
                
                //freestyle has completely different menu names
                case "freestylemnuNonEmptyCol":
                    return "grdmnuNonEmptyCol";
                case "freestylemnuNonEmptyRow":
                    return "grdmnuNonEmptyRow";
                case "freestylemnuNonZeroCol":
                    return "grdmnuNonEmptyCol";
                case "freestylemnuNonZeroRow":
                    return "grdmnuNonEmptyRow";
                case "freestylemnuTranspose":
                    return "grdmnuTranspose";

            }

            return controlId;
        }

        /// <summary>
        /// "_Norsano" variants in this list have the suffix removed before the lookup below, so
        /// they share images with the base id. Other "_Norsano" ids are only matched by their own
        /// explicit cases.
        /// </summary>
        private string GetImageKeyFromControlId(string controlId)
        {
            if (controlId == "mnuManageConnections_Norsano" || controlId == "gridmnuSearchComment_Norsano"
                || controlId == "mnugrpConnections_Norsano" || controlId == "mnuToggleTaskPane_Norsano"
                || controlId == "mnuRefreshFormula_Norsano"
                || controlId == "gridmnugroupApply_Norsano" 
                || controlId == "gridmnuAddComment_Norsano" || controlId == "mnuManageCalcs_Norsano"
                || controlId == "mnuToggleWorkbookSlicers_Norsano"
                || controlId == "gridmnuPlaceHolderManage_Norsano" || controlId == "mnuManageAspects_Norsano"
                || controlId == "mnuScheduleItems_Norsano" || controlId == "mnuRefreshSelection_Norsano"
                || controlId == "gridmnuGridActions_Norsano" || controlId == "dashInsertComboBox_Norsano"
                || controlId == "mnuManageWeb_Norsano"
                || controlId == "mnuPublishItems_Norsano" || controlId == "gridmnuUndoGrid_Norsano" || controlId == "gridmnuRedoGrid_Norsano"
                || controlId == "mnuInsertPagedViewport_Norsano" || controlId == "mnuInsertScollableViewportWithTrigger_Norsano" || controlId == "mnuInsertCommentFrame_Norsano" || controlId == "mnuPowerBI_Norsano"
                || controlId == "dashRibZoom_Norsano" || controlId == "dashInsertPagedViewport_Norsano")
                controlId = controlId.Substring(0, controlId.IndexOf("_"));

            // Aliases that share another control's image. "_Norsano" ids not stripped above, such
            // as "tblmnuEditTable_Norsano", need their own case here, which gives
            // "gridmnuEditGrid_Norsano". Any id not listed is its own image key.
            switch (controlId)
            {
                case "freestylemnuWritebackOffline":
                    return "grdmnuWritebackOffline";
                case "tblmnuEditTable":
                case "cubebuildRedesign":
                case "freestylemnuMemberPicker":
                    return "gridmnuEditGrid";                
                case "tblmnuEditTable_Norsano":
                    return "gridmnuEditGrid_Norsano";
                case "tblmnuRefreshTable":
                case "cubebuildRefresh":
                case "freestylemnuRefresh":
                    return "gridmnuRefreshGrid";
                case "freestylemnuTranspose":
                    return "grdmnuTranspose";
                case "tblmnuRefreshTable_Norsano":
                    return "gridmnuRefreshGrid_Norsano";
                case "freestylemnuProperties":
                case "tblmnuTableProperties":
                    return "gridmnuGridProperties";
                case "tblmnuTableProperties_Norsano":
                    return "gridmnuGridProperties_Norsano";
                case "tblmnuInsertCalc":
                    return "gridmnuPlaceHolderCol";
                case "tblmnuDrillMode":
                case "freestylemnuDrillSubMenu":
                    return "gridmnuDrillMode";
                case "tblmnuStandardDrill":  
                    return "grdmnuStandardDrill";
                case "tblmnuAsymetricDrill":
                    return "grdmnuAsymetricDrill";
                case "tblmnuReplaceDrill":
                    return "grdmnuReplaceDrill";
                case "tblmnuAsymetricAttributeDrill":
                    return "grdmnuAsymetricAttributeDrill";
                case "tblmnuInsertCalc_Norsano":
                    return "gridmnuPlaceHolderCol_Norsano";

                case "mnuToggleTaskPane":
                    return "mnuToggleSlicerPane";

                case "mnugrpGridOrTable":
                case "dashInsertGrid":                    
                    return "mnuInsertGrid";
                case "dashInsertGrid_Norsano":
                    return "mnuInsertGrid_Norsano";

                case "mnugrpConnections":
                    return "mnuManageConnections";
                case "mnuAllGridsAndTables":                
                case "mnuRefreshAllGridsAndTables":
                    return "mnuAllGrids";
                case "mnuRefreshAllPivotViews":
                    return "mnuAllPivotViews";
                case "mnuPublishedSqlQueries":
                    return "mnuInsertTableSQL";
                case "dashInsertTreemap":
                    return "mnuInsertTreemap";
                case "dashInsertTreemap_Norsano":
                    return "mnuInsertTreemap_Norsano";
                case "dashInsertMap":
                    return "mnuInsertMap";
                case "dashInsertMap_Norsano":
                    return "mnuInsertMap_Norsano";
                case "dashInsertWidget":
                    return "mnuInsertWidget";
                case "dashInsertWidget_Norsano":
                    return "mnuInsertWidget_Norsano";
                case "dashInsertSmallMultiple":
                    return "mnuInsertSmallMultiple";
                case "dashInsertSmallMultiple_Norsano":
                    return "mnuInsertSmallMultiple_Norsano";
                case "dashInsertComboBox":
                    return "mnuInsertComboBox";
                case "dashInsertViewport":
                    return "mnuInsertScollableViewport";
                case "dashInsertViewport_Norsano":
                    return "mnuInsertScollableViewport_Norsano";
                case "dashInsertPagedViewport":
                    return "mnuInsertPagedViewport";
                case "mnuSMCColorChartBack":
                case "mnuSMCColorChartAreaBack":
                    return "mnuSMCColorFill";
                case "mnuSMCColorBorder":
                case "mnuSMCColorAxis":
                case "mnuSMCColorGridline":
                    return "mnuSMCColorLine";
                case "mnuSMCUndo":
                    return "gridmnuUndoGrid";
                case "mnuSMCRedo":
                    return "gridmnuRedoGrid";
                case "freestylemnuNonEmptyCol":
                    return "grdmnuNonEmptyCol";
                case "freestylemnuNonEmptyRow":
                    return "grdmnuNonEmptyRow";
                case "freestylemnuNonZeroCol":
                    return "grdmnuNonZeroCol";
                case "freestylemnuNonZeroRow":
                    return "grdmnuNonZeroRow";
                case "freestylemnuUndo":
                    return "gridmnuUndoGrid";
                case "freestylemnuRedo":
                    return "gridmnuRedoGrid";
                case "tblmnuFilterZeros":
                    return "grdmnuNonZeroCol";
                default:
                    return controlId;
            }
        }

        

        #endregion Menus

        /// <summary>
        /// The logger is resolved before the safe-locale scope opens. Inside that scope, the
        /// collections are created before UpdateFavourites and the right-click setups run.
        /// </summary>
        public Menu(WorkbookSet workbookSet)
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            using (ExcelSafeLocale.BeginSafeLocale())
            {                
                m_oWorkbookSet = workbookSet;
                m_oAllMenuItems = new List<Office.CommandBarButton>();
                m_oPopupMenuItems = new List<SubMenuInfo>();
                m_oRightClickGridItems = new Dictionary<string, string>();
                m_strDynamicDisabledButtons = new List<string>();

                UpdateFavourites();
                SetupRightClickMenu();
                SetupChartRightClickMenu();

                // Extension menu items are copied into a list when the extension controller
                // provides them. When it reports null, _extensionMenuItems stays null.
                var extensionMenuItems = m_oWorkbookSet.ExtensionController.MenuItems;
                if (extensionMenuItems != null)
                    _extensionMenuItems = extensionMenuItems.ToList();
                else _extensionMenuItems = null;
            }
        }

        /// <summary>
        /// Reads and writes the user setting directly, so changing it changes which resource keys
        /// GetImageByKey tries next.
        /// </summary>
        public bool HighDpi { get => m_oWorkbookSet.UserSettings.HighDpi; set => m_oWorkbookSet.UserSettings.HighDpi = value; }

        /// <summary>
        /// The lookup falls back in stages. With HighDpi on, "mnuInsertGrid" tries
        /// "mnuInsertGrid_75", then "mnuInsertGrid", then GetImageFromUiLib. If none is found, the
        /// result is null.
        /// </summary>
        internal System.Drawing.Image GetImageByKey(String imageKey)
        {
            var key = imageKey + (HighDpi ? "_75" : "");
            var image = (System.Drawing.Image)Properties.Resources.ResourceManager.GetObject(key);
            if (image == null && HighDpi)
            {
                image = (System.Drawing.Image)Properties.Resources.ResourceManager.GetObject(imageKey);
            }
            if(image == null)
            {
                image = GetImageFromUiLib(imageKey);
            }
            // Every found image is recoloured except keys starting with
            // "mnuInsertSmallMultipleBusinessColumn", which keep their own colours.
            if (image != null && !imageKey.StartsWith("mnuInsertSmallMultipleBusinessColumn")) 
            {
                image = ChangeImageColorsToDorrilia(image);
            }

            return image;
        }

        /// <summary>
        /// GDI+ multiplies each pixel's row vector by the matrix. The result is R' = 0.673R +
        /// 0.327G, G' = 0.26R + 0.74G and B' = −R + 2G, with source blue ignored and alpha kept.
        /// Each output sums to 1 over R and G, so greys stay grey: white (1,1,1) stays white. Pure
        /// green (0,1,0) becomes (0.327, 0.74, 1) after clamping.
        /// </summary>
        private System.Drawing.Bitmap ChangeImageColorsToDorrilia(System.Drawing.Image image)
        {
            System.Drawing.Imaging.ImageAttributes imageAttributes = new System.Drawing.Imaging.ImageAttributes();
            
            var colorMatrix = new System.Drawing.Imaging.ColorMatrix(new float[][] {
                new float[]{0.673f, 0.26f, -1f, 0, 0},
                new float[]{0.327f, 0.74f, 2f, 0, 0},
                new float[]{0, 0, 0, 0, 0},
                new float[]{0, 0, 0, 1, 0},
                new float[]{0, 0, 0, 0, 1}});

            imageAttributes.SetColorMatrix(colorMatrix, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);

            // A new Bitmap(width, height) is 32bpp ARGB, so transparency survives. The source
            // image is not altered, and the caller owns the returned bitmap.
            var postImage = new System.Drawing.Bitmap(image.Width, image.Height);
            using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(postImage))
            {
                gr.DrawImage(image, new System.Drawing.Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
            }

            return postImage;
        }

        private System.Drawing.Image GetImageFromUiLib(string imageKey)
        {
            return null;
        }

        /// <summary>
        /// The wrapping bitmap is declared as 32bpp ARGB, so the source must be 32 bits per pixel
        /// for correct output.
        /// </summary>
        public static System.Drawing.Bitmap BitmapSourceToBitmap2(BitmapSource srs)
        {
            int width = srs.PixelWidth;
            int height = srs.PixelHeight;
            // The stride is the row size in bytes, with bits per pixel rounded up to whole bytes.
            // For example, 16 px at 32 bpp gives 16 × 4 = 64 bytes, and 16 rows need 1024 bytes.
            int stride = width * ((srs.Format.BitsPerPixel + 7) / 8);
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(height * stride);
                srs.CopyPixels(new System.Windows.Int32Rect(0, 0, width, height), ptr, height * stride, stride);
                using (var btm = new System.Drawing.Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, ptr))
                {
                    // A Bitmap built over a pointer does not own that memory, which is freed in
                    // finally. Copying into a new Bitmap gives the result its own pixel buffer.
                    return new System.Drawing.Bitmap(btm);
                }
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr);
            }
        }

        internal void HandleMenuItem(Office.IRibbonControl control)
        {
            // Ribbon controls carry the command and its parameter together in one tag string,
            // which is split before dispatch.
            ParseTagString(control.Tag, out string tag, out string parameter);
            HandleMenuItem(tag, parameter);
        }

        private void MenuItem_Click(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            HandleMenuItem(Ctrl.Tag, Ctrl.Parameter);
            // Setting CancelDefault stops Office from also running the control's built-in action.
            CancelDefault = true;
        }
        /// <summary>
        /// Static, so it is shared by every Menu instance. The handler below only clears it, so it
        /// must be set to true again elsewhere before the next dynamic click is handled.
        /// </summary>
        public static bool FirstDynamicMenuCall { get; set; }
        private void DynamicMenuItem_Click(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            // somehow Excel triggers the menu item click event twice when user clicks on the menu item.
            // Only the first invoke is handled, the rest are ignored until the flag is set again.
            if (FirstDynamicMenuCall)
            {
                FirstDynamicMenuCall = false;
                HandleMenuItem(Ctrl.Tag, Ctrl.Parameter);
            }
        }
    }
}
