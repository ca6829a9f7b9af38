/*
 * Manages dashboard worksheets in an Excel workbook set. It creates a dashboard sheet, hosts an
 * IDashboardSheet view in a WPF container sized to the window's usable area, and keeps that
 * container sized as the window changes. It also inserts items and refreshes their links, and
 * routes ribbon commands. Most operations find the dashboard through GetDashboard, which takes the
 * IDashboardSheet OLE object on a worksheet, and act on the active sheet of the stored workbook
 * set. Importing an item detaches it from wherever it lives in the workbook before attaching it to
 * the target sheet and inserting it with its existing settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Resources;
using TalmeVio.Excel.Publication;
using Image = System.Drawing.Image;
using LinkController = TalmeVio.Excel.Controller.LinkController;

namespace TalmeVio.Excel.UserInterface
{
    public class ExcelDashboardHelper
    {
        #region Fields

        /// <summary>
        /// Static, so every constructor call overwrites it and all instances, as well as the static
        /// DeleteControl, use the set passed to the most recent constructor. It stays null until
        /// the first construction.
        /// </summary>
        static WorkbookSet _wbs;

        /// <summary>
        /// Read by GetStyleLabel and GetStyleImage, which treat a null list as having no styles.
        /// </summary>
        List<string> _styleCaptions;
        List<System.Drawing.Image> _styleImages;
        #endregion

        #region Contructors
        public ExcelDashboardHelper(WorkbookSet wbs)
        {
            _wbs = wbs;
        }

        #endregion
        /// <summary>
        /// This function resizes all controls on a worksheet. This function is called on window resize.
        /// </summary>
        public void HandleWindowResize(Microsoft.Office.Interop.Excel.Window Wn)
        {
            Worksheet sh = _wbs.ActiveSheet;
            if (sh.IsDashboard)
            {
                // The usable size is pushed to each hosted WPF container and then stored as
                // CurrentSize, which HandlePossibleWindowResize compares against later.
                var excelSize = new SizeF(Wn.UsableWidth, Wn.UsableHeight);
                var excelControls = sh.GetOleObjects<ExcelWPFContainer>();

                foreach (var c in excelControls)
                  c.ExcelResized(excelSize);
                sh.Dashboard.CurrentSize = excelSize;
            }
        }

        /// <summary>
        /// There is no window resize event. As the user may change the window size without us knowing, we crosscheck the
        /// size before we do our stuff but not every time (too slow).
        /// </summary>
        public void HandlePossibleWindowResize(Microsoft.Office.Interop.Excel.Window Wn)
        {
            // if we need to call handle window resize (assume this is called frequently)
            Worksheet sh = _wbs.ActiveSheet;
            if (sh.IsDashboard)
            {
                var excelSize = new SizeF(Wn.UsableWidth, Wn.UsableHeight);

                // SizeF equality compares width and height exactly. For example, a stored 800x600
                // against a current 800x590 triggers a full resize, while equal sizes do nothing.
                if (sh.Dashboard.CurrentSize != excelSize)
                  HandleWindowResize(Wn);
            }
        }

        /// <summary>
        /// Records the window's usable size as current without resizing any control, so the next
        /// possible-resize check treats that size as already handled.
        /// </summary>
        public void SetCurrentSize(Worksheet sh, Microsoft.Office.Interop.Excel.Window Wn)
        {
            var excelSize = new SizeF(Wn.UsableWidth, Wn.UsableHeight);
            sh.Dashboard.CurrentSize = excelSize;
        }

        public Range SetupDashboardGrid(Workbook book, Worksheet sheet, TalmeVio.Model.Grid oGrid, out TalmeVio.Model.Viewport viewport)
        {
            // Create a new sheet
            string strSheetName = book.GetUserFriendlySheetName("DashboardGrid");
            string strPreviousSheetName = "";
            var charsToReplace = new char[]  { ' ', '(', ')' };

            // Spaces and parentheses are replaced with underscores, and the book is asked again
            // because the adjusted name may itself clash. A name such as "Dashboard Grid (2)"
            // becomes "Dashboard_Grid__2_" before the next check. The loop ends once the book
            // returns the name unchanged.
            while (strSheetName != strPreviousSheetName)
            {
                strPreviousSheetName = strSheetName;
                foreach (var c in charsToReplace)
                    strSheetName = strSheetName.Replace(c, (char)'_');
                strSheetName = book.GetUserFriendlySheetName(strSheetName);
            }

            var xSheet = book.CreateSheet(strSheetName) as Worksheet;

            // Create a viewport for it

            viewport = new Viewport() {  Type = TalmeVio.Model.Viewport.Types.Dynamic };

            // The viewport is added to the sheet passed in, not to the newly created sheet, and
            // the grid gets its defaults before its named range is attached.
            DashboardController.SetDefaults(oGrid);
            sheet.Viewports.Add(viewport);

            // Create a named area for it
            var nr = new TalmeVio.Model.LinkedNamedRange<TalmeVio.Model.Grid.NamedRangeTypes>()
            {
                Scope = TalmeVio.Model.Name.Scopes.Grid,
                Type = TalmeVio.Model.Grid.NamedRangeTypes.MembersDataAndLabels,
                Name = xSheet.Name + "Area"
            };

            // The range is named after the new sheet plus "Area". The viewport's Range below
            // refers to that same name on the new sheet, which ties the grid's members, data and
            // labels to the viewport.
            oGrid.NamedRanges.Add(nr);

            // name it appropriatly
            viewport.Range = new TalmeVio.Model.NamedRange(xSheet, nr.Name, TalmeVio.Model.Name.Scopes.Grid);

            return (Range)xSheet.Cells["a1"];
        }
        /// <summary>
        /// When true, Insert returns at once, so no defaults are applied, nothing is inserted and
        /// links are not refreshed.
        /// </summary>
        public bool IgnoreInsertions { get; set; }

        /// <summary>
        /// fromImport skips SetDefaults so an imported item keeps its settings. In both cases the
        /// item goes to the sheet's dashboard view and the sheet's links are then refreshed.
        /// </summary>
        public void Insert(IGuidObject item, Worksheet sheet, bool fromImport = false)
        {
            if (IgnoreInsertions)
                return;
            
            if (!fromImport)
                DashboardController.SetDefaults(item);

            var dashSheet = GetDashboard(sheet);

            dashSheet.Insert(item, fromImport);

            UpdateLinks(sheet);
        }

          

        public IDashboardSheet InsertDashboardSheet(LinkController linkController)
        {
            var book = _wbs.GetWorkbook();
            string caption = book.GetUserFriendlySheetName("TalmeVioDashboard");
            var xSheet = book.CreateSheet(caption) as Worksheet;
         
            // A new dashboard is moved relative to the first hidden worksheet that is not itself a
            // dashboard. When there is none it stays where CreateSheet put it.
            var firstHiddenSheet = (Worksheet)book.Worksheets.FirstOrDefault(ws => ws.Visible == TalmeVio.Model.Worksheet.Visibility.Hidden && ! ws.IsDashboard);
            if (firstHiddenSheet != null)
                xSheet.Move(firstHiddenSheet);

            // This must be set before CreateDashboardSheet, which hands sh.Dashboard to the new
            // view.
            xSheet.Dashboard = new TalmeVio.Model.Dashboard();

           return CreateDashboardSheet( linkController, book, xSheet);
        }

        public IDashboardSheet CreateDashboardSheet(LinkController linkController, Workbook book, Worksheet sh)
        {
            // Locking the scroll area to A1 and turning off cell selection, pivot tables and
            // autofilter leaves the sheet as a fixed surface for the hosted control.
            sh.ExcelWorksheet.ScrollArea = "$A$1";
            sh.ExcelWorksheet.EnableSelection = Microsoft.Office.Interop.Excel.XlEnableSelection.xlNoSelection;
            sh.ExcelWorksheet.EnablePivotTable = false;
            sh.ExcelWorksheet.EnableAutoFilter = false;
                          
            // Activation comes first because the display settings below are made on the
            // application's active window, which must be showing this sheet.
            sh.Activate();
           
            var Wn = _wbs.Application.ActiveWindow;

            Wn.DisplayGridlines = false;
            Wn.DisplayHeadings = false;
            Wn.DisplayWorkbookTabs = true;
            Wn.DisplayFormulas = false;

            var dashSheet = ServiceProvider.Current.GetInstance<IDashboardSheet>();
            dashSheet.Dashboard = sh.Dashboard;

            // The container covers the window's usable area from the top-left corner, and
            // ExcelResized is then called with that same size.
            var excelWpfContainer = ExcelResizeableControl.InsertWpf(dashSheet, new System.Drawing.RectangleF(0, 0, Wn.UsableWidth, Wn.UsableHeight), sh, null);
            excelWpfContainer.SetObjects(_wbs, book); // pass along the objects. They can't be passed in the constructor as they're late bound to the Excel object model.
            excelWpfContainer.ExcelResized(new SizeF(Wn.UsableWidth, Wn.UsableHeight));

            return dashSheet;
        }

        public static IDashboardSheet GetDashboard(Guid guid, Workbook book)
        {
            // The worksheet holding the dashboard is found by comparing each sheet's Dashboard
            // with the one matched by guid. Null is returned when no sheet holds it.
            var d = book.FindDashboard(guid);
            foreach (var ws in book.Worksheets)
            {
                if (ws.Dashboard == d)
                  return GetDashboard((Worksheet)ws);
            }

            return null;
        }

        public static IDashboardSheet GetDashboard(Worksheet sh)
        {
            // The predicate accepts everything, so the first IDashboardSheet object on the sheet
            // is returned.
            return sh.GetOleObject<IDashboardSheet>(f => true);
        }     

        /// <summary>
        /// Follows ActiveControl down through nested container controls and returns the first
        /// control that is not a container. A control that is not a container is returned
        /// unchanged, and a container with no active control yields null.
        /// </summary>
        private Control FindFocusedControl(Control control)
        {
            var container = control as IContainerControl;
            while (container != null)
            {
                control = container.ActiveControl;
                container = control as IContainerControl;
            }
            return control;
        }

        public void HandleZoom()
        {
            var sheet = GetDashboard(_wbs.ActiveSheet);
            if (sheet != null)
                sheet.Zoom();
        }
            
        public void ToggleDesignMode(bool designmode)
        {
            var sheet = GetDashboard(_wbs.ActiveSheet);
            if (sheet != null)
                sheet.DesignMode = designmode;
        }

        public bool IsDesignMode ()
        {
            var sheet = GetDashboard(_wbs.ActiveSheet);

            // Reports false when the active sheet has no dashboard view.
            return sheet?.DesignMode ?? false;
        }    

        public bool AutoAssignCategories
        {
            get
            {
                var sheet = GetDashboard(_wbs.ActiveSheet);
                return sheet?.Dashboard.AutoAssignCategories ?? false;
            }
            set
            {
                var sheet = GetDashboard(_wbs.ActiveSheet);
                // With no dashboard view on the active sheet, the assignment is silently dropped.
                if (sheet != null)
                    sheet.Dashboard.AutoAssignCategories = value;
            }
        }

        /// <summary>
        /// This function updates links to an item on a dashboard sheet if the user changes the data source
        /// </summary>
        public static void UpdateLinks(Worksheet sh)
        {          
            var sheet = GetDashboard(sh);
            // The controller is built on the sheet's Dashboard model and its workbook, not on the
            // hosted view.
            var controller = new DashboardController(sh.Dashboard, sh.Workbook);
            controller.UpdateLinks();
        }

        public bool GetRibbonGroupVisible(string groupID)
        {
            Worksheet sh = _wbs.ActiveSheet;
            var sheet = GetDashboard(sh);
            return false;
        }

        public DashboardViewModel GetViewModel(Worksheet sheet)
        {
            var dashboard = GetDashboard(sheet);
            return dashboard.ViewModel;
        }

        /// <summary>
        /// Stretches the whole image to the requested size without keeping its aspect ratio, so
        /// 200x100 drawn into 50x50 is squashed horizontally. The Graphics object is disposed here,
        /// while the returned Bitmap belongs to the caller.
        /// </summary>
        public static System.Drawing.Bitmap ResizeBitmap(Image img, int nWidth, int nHeight)
        {
            Bitmap result = new Bitmap(nWidth, nHeight);

            using (var g = System.Drawing.Graphics.FromImage(result))
                g.DrawImage(img, 0, 0, nWidth, nHeight);

            return result;
        }

        private System.Windows.Forms.DataVisualization.Charting.Chart SetupSampleChart()
        {
            // setup Chart
            System.Windows.Forms.DataVisualization.Charting.Chart chart = new System.Windows.Forms.DataVisualization.Charting.Chart();
            var chartArea = chart.ChartAreas.Add("Sample");

            chartArea.AxisX.MajorGrid.LineWidth = 0;
            chartArea.AxisY.MajorGrid.LineWidth = 0;
            chart.Series.Clear();

            var series1 = new System.Windows.Forms.DataVisualization.Charting.Series
            {
                Name = "Series1",
                Color = Color.LightBlue,
                IsVisibleInLegend = false,
                IsXValueIndexed = true,
                ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line
            };
            chart.Series.Add(series1);

            // In C#, ^ is bitwise XOR, so for i from 0 to 9 the y values are 2, 3, 0, 1, 6, 7, 4,
            // 5, 10, 11.
            for (int i = 0; i < 10; i++)
                series1.Points.AddXY(i, i ^ 2);

            var series2 = new System.Windows.Forms.DataVisualization.Charting.Series
            {
                Name = "Series2",
                Color = Color.LightPink,
                IsVisibleInLegend = false,
                IsXValueIndexed = true,
                ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line
            };
            chart.Series.Add(series2);

            // Subtraction binds tighter than XOR, so this is (10 - i) ^ 2. For example, i = 0
            // gives 8, i = 1 gives 11 and i = 2 gives 10.
            for (int i = 0; i < 10; i++)
                series2.Points.AddXY(i, 10 - i ^ 2);

            chart.Invalidate();

            return chart;
        }

        public int GetStyleCount(System.String id)
        {
            var sheet = GetDashboard(_wbs.ActiveSheet);
            var book = _wbs.GetWorkbook();

            return 0;
        }

        public System.Drawing.Image GetStyleImage(System.String id, System.Int32 index)
        {
            // Returns null when no images are loaded or the index is at or past the end of the
            // list.
            if (_styleImages != null && index < _styleImages.Count)
            {
                return _styleImages[index];
            }
            return null;
        }

        public String GetStyleLabel(System.String id, System.Int32 index)
        {
            // Returns an empty string when no captions are loaded or the index is at or past the
            // end of the list.
            if (_styleCaptions != null && index < _styleCaptions.Count)
            {
                return _styleCaptions[index];
            }
            return "";
        }

        public void HandleDashRibbon(String strOption)
        {
            // Ribbon option ids map to dashboard actions, and an unrecognised id returns without
            // doing anything.
            switch (strOption)
            {
                case "dashribhorizontal":
                    HandleSplit(System.Windows.Forms.Orientation.Horizontal);
                    break;
                case "dashribvertical":
                    HandleSplit(System.Windows.Forms.Orientation.Vertical);
                    break;
                case "dashribsplittoggle":
                    HandleSplitToggle();
                    break;
                case "dashribsplitswap":
                    HandleSplitSwap();
                    break;
                case "dashribzoom":
                    HandleZoom();
                    break;
                case "dashribinserttextbox":
                    AddTextBox();
                    break;
                case "dashribmove":
                    ToggleMove();
                    break;
                case "dashribviewdata":
                    ViewData();
                    break;
                case "dashribedit":
                    UpdateLinks(_wbs.ActiveSheet);
                    break;
                case "dashribinsertexisting":
                    ImportDashboardItem();
                    break;
                default:
                    return;
            }
        }

        private void ViewData()
        {
            var sheet = GetDashboard(_wbs.ActiveSheet);
        }

        private void ToggleMove()
        {
            var sheet = GetDashboard(_wbs.ActiveSheet);
        }

        private void AddTextBox()
        {
            var sheet = GetDashboard(_wbs.ActiveSheet);
            if (sheet != null)
            {
                var label = new TalmeVio.Model.DashboardLabel();
                // ShowDialog returns a nullable bool, and null counts as cancel. The lambda hands
                // the new label to the editor, and the label is inserted only when the dialog
                // returns true.
                if (TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<IDashboardLabelEditor>(f => f.Label = label) ?? false)
                    sheet.Insert(label);
            }
        }
        private void HandleSplitSwap()
        {
            var sheet = GetDashboard(_wbs.ActiveSheet);
        }

        private void HandleSplitToggle()
        {
            var sheet = GetDashboard(_wbs.ActiveSheet);         
        }

        private void HandleSplit(System.Windows.Forms.Orientation orientation )
        {
            var sheet = GetDashboard(_wbs.ActiveSheet);
        }


        public bool GetDashboardButtonEnabled(String control, Worksheet sheet)
        {
            var dashboardSheet = GetDashboard(sheet);

            // Any control id is enabled only while the sheet's dashboard view is in design mode.
            if (dashboardSheet != null && dashboardSheet.DesignMode)
                return true;

            return false;
        }

        internal static void DeleteControl(ExcelUserControl control)
        {
            // Being static, this depends on the workbook set from the last constructed helper and
            // returns when none has been constructed.
            if (_wbs == null)
                return;

            var activeSheet = _wbs.ActiveSheet;

            var dashboardSheet = GetDashboard(activeSheet);
        }

        public void ImportDashboardItem()
        {
            var wb = _wbs.GetWorkbook();
            var sh = wb.ActiveWorksheet;

            ListItemViewModelBase pickedItem = null;
            // The picked item comes back through the callback. Nothing is imported if the dialog
            // returns null or false, no item was picked, or the user answers No.
            if (TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<IWorkbookItemPicker>(null, p => pickedItem = p.SelectedItem) ?? false)
            {
                if (pickedItem != null)
                {
                    // The resource text receives the picked item's caption as its format argument.
                    if (MessageBox.Show(string.Format(Resources.TextResources.GetString("dashImportConfirm"), pickedItem.Caption), MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        ImportItem(wb, sh, pickedItem);
                    }
                }
            }
        }

        private void ImportItem(Workbook book, TalmeVio.Model.Worksheet sheet, ListItemViewModelBase item)
        {
            // Container items are imported by recursing into each child, and item types not listed
            // below are ignored.
            if (item is ListItemWithChildrenViewModelBase)
            {
                foreach (var child in ((ListItemWithChildrenViewModelBase)item).Children)
                {
                    ImportItem(book, sheet, child);
                }
            } 
            else if (item is DimensionSlicerViewModel)
            {
                ImportSlicer(book, sheet, ((DimensionSlicerViewModel)item).Slicer);
            }
            else if (item is ViewportViewModel)
            {
                ImportViewport(book, sheet, ((ViewportViewModel)item).Viewport);
            }
            else if (item is PagedViewportViewModel)
            {
                ImportPagedViewport(book, sheet, ((PagedViewportViewModel)item).PagedViewport);
            }
            else if (item is TreemapViewModel)
            {
                ImportTreemap(book, sheet, ((TreemapViewModel)item).Treemap);
            }
            else if (item is SmallMultipleViewModel)
            {
                ImportSmc(book, sheet, ((SmallMultipleViewModel)item).SmallMultipleChart);
            }
            else if (item is MapViewModel)
            {
                ImportMap(book, sheet, ((MapViewModel)item).Map);
            }
        }

        private void ImportMap(Workbook book, TalmeVio.Model.Worksheet dash, TalmeVio.Model.Map map)
        {
            // Each import first deletes any hosted control with the item's guid anywhere in the
            // book, then removes the model from every worksheet's collection. Only after that is
            // it added to the target sheet, because DeleteItem also scans the target and would
            // otherwise remove it again.
            DeleteHostedControl(book, map.Guid);
            DeleteItem(book, map, sh => sh.Maps);
            dash.Maps.Add(map);
            this.Insert(map, (Worksheet)dash, true);
        }

        private void ImportSmc(Workbook book, TalmeVio.Model.Worksheet dash, TalmeVio.Model.SmallMultipleChart smc)
        {
            // Small multiples also own a separate shape, which is deleted before the shared
            // removal steps.
            var smcShape = book.GetOleObject<IExcelSmallMultiple>(c => c.Guid == smc.Guid);
            if (smcShape != null)
            {
                smcShape.DeleteShape();
            }

            DeleteHostedControl(book, smc.Guid);
            DeleteItem(book, smc, sh => sh.SmallMultipleCharts);
            dash.SmallMultipleCharts.Add(smc);
            this.Insert(smc, (Worksheet)dash, true);
        }

        private void ImportTreemap(Workbook book, TalmeVio.Model.Worksheet dash, TalmeVio.Model.Treemap tm)
        {
            DeleteHostedControl(book, tm.Guid);
            DeleteItem(book, tm, sh => sh.Treemaps);
            dash.Treemaps.Add(tm);
            this.Insert(tm, (Worksheet)dash, true);
        }

        private void ImportPagedViewport(Workbook book, TalmeVio.Model.Worksheet dash, TalmeVio.Model.PagedViewport viewport)
        {
            DeleteHostedControl(book, viewport.Guid);
            DeleteItem(book, viewport, sh => sh.PagedViewports);
            dash.PagedViewports.Add(viewport);
            this.Insert(viewport, (Worksheet)dash,  true);
        }

        private void ImportViewport(Workbook book, TalmeVio.Model.Worksheet dash, TalmeVio.Model.Viewport viewport)
        {
            DeleteHostedControl(book, viewport.Guid);
            DeleteItem(book, viewport, sh => sh.Viewports);
            dash.Viewports.Add(viewport);
            this.Insert(viewport, (Worksheet)dash, true);
        }

        private void ImportSlicer(Workbook book, TalmeVio.Model.Worksheet dash, TalmeVio.Model.DimensionSlicer slicer)
        {
            DeleteHostedControl(book, slicer.Guid);
            DeleteItem(book, slicer, sh => sh.DimensionSlicers);
            dash.DimensionSlicers.Add(slicer);
            this.Insert(slicer, (Worksheet)dash,  true);
        }

        /// <summary>
        /// For each worksheet, the item is removed once from the collection chosen by the selector
        /// if that collection contains it. Matching uses the collection's own equality.
        /// </summary>
        private void DeleteItem<T>(Workbook book, T item, Func<Worksheet,System.Collections.Generic.IList<T>> getItemCollection)
        {
            foreach (var sh in book.Worksheets)
            {
                var items = getItemCollection((Worksheet)sh);
                if (items.Contains(item))
                {
                    items.Remove(item);
                }
            }
        }

        private static void DeleteHostedControl(Workbook book, Guid guid)
        {
            // Only the first WPF container in the book with a matching guid is deleted, and
            // nothing happens when none is found.
            IWPFContainer wpf = book.GetOleObject<IWPFContainer>(s => s.Guid == guid);
            if (wpf != null)
            {
                wpf.DeleteShape();
            }
        }

    }
}
