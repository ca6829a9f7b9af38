/*
 * Routes commands to the grid under Excel's active cell: managing and submitting writeback,
 * editing client calculations, creating and deleting grid charts, and turning a grid into a small
 * multiple. Most entry points resolve the grid with GetActiveGrid and stop when there is none, and
 * the writeback paths also stop unless WorkbookSet.LicenseCheck.CanUseWriteback is set. A dialog's
 * result decides whether the grid is refreshed and dependent reports are recalculated with
 * RefreshRequiredReports. The same class also prepares a workbook for saving, clears all reports
 * with functions forced offline, and rebuilds each kind of floating control from the worksheet
 * model when a sheet is shown.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Xml;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Publication.Advanced;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Interop;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Wpf.Forms;
using TalmeVio.Extensions;
using TalmeVio.Features;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.Widgets;
using TalmeVio.Security;
using TalmeVio.SpreadsheetFunctions;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using BusinessChart = TalmeVio.Excel.Model.BusinessChart;
using Map = TalmeVio.Model.Map;
using PagedViewport = TalmeVio.Excel.Model.PagedViewport;
using Viewport = TalmeVio.Excel.Model.Viewport;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.Addin
{
  public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
  {
    /// <summary>
    /// Needs a grid under the active cell but makes no licence check. The task pane is used only
    /// when the feature flag and UseVueUI are both true; otherwise a modal form opens with that
    /// grid preselected among all writeback grids of the active workbook.
    /// </summary>
    public void ShowManageWritebackFormForSelectedGrid()
    {
      var grid = GetActiveGrid(WorkbookSet.ActiveCell);
      if (grid == null)
      {
        return;
      }

      if (WritebackTaskpaneEnabled() && UseVueUI)
      {
        ToggleWritebackTaskPane();
      }
      else
      {
        // The `using var` declaration disposes the form when the else block ends, right after the
        // modal dialog returns.
        using var writebackForm = new ManageOfflineWritebackForm(WorkbookSet, GetWritebackGrids(WorkbookSet.GetWorkbook()), grid, LinkController);
        writebackForm.ShowDialog();
      }

    }

    /// <summary>
    /// Same choice between task pane and form as the selected-grid variant, but gated on the
    /// writeback licence instead of an active grid, and the form opens with no grid preselected.
    /// </summary>
    public void ShowManageWritebackForm()
    {
      if (!WorkbookSet.LicenseCheck.CanUseWriteback)
      {
        return;
      }

      if (WritebackTaskpaneEnabled() && UseVueUI)
      {
        ToggleWritebackTaskPane();
      }
      else
      {
        using var writebackForm = new ManageOfflineWritebackForm(WorkbookSet, GetWritebackGrids(WorkbookSet.GetWorkbook()), LinkController);
        writebackForm.ShowDialog();
      }
    }

    /// <summary>
    /// Reads the boolean flag from the feature service obtained through ServiceProvider.Current on
    /// every call, so a changed flag value takes effect the next time a writeback command runs.
    /// </summary>
    private bool WritebackTaskpaneEnabled()
    {
      var featureService = ServiceProvider.Current.GetInstance<LaunchDarklyFeatureService>();
      var isVariableSet = featureService.GetBoolFeatureValue("xl3.ui.writebackTaskpane");
      return isVariableSet;
    }

    private bool WritesPendingForWorkbook(Workbook Wb)
    {
      // True as soon as any grid on any worksheet has at least one queued offline write; a
      // workbook with no worksheets or no grids gives false.
      return Wb.Worksheets.Any(ws => ws.Grids.Any(grid => grid.OfflineWrites.Any()));
    }



    /// <summary>
    /// Visits every grid on every worksheet whether or not it has pending writes; SubmitWrites
    /// checks the licence again for each grid and lets the grid controller decide whether there is
    /// anything to commit.
    /// </summary>
    private void SubmitAllWritesForWorkbook(Workbook Wb)
    {
      if (!WorkbookSet.LicenseCheck.CanUseWriteback)
      {
        return;
      }

      foreach (TalmeVio.Model.Worksheet currWksht in Wb.Worksheets)
      {
        foreach (Grid currGrid in currWksht.Grids)
        {
          SubmitWrites(currGrid);
        }
      }
    }

    /// <summary>
    /// Licence check comes first, so without writeback rights the active grid is never looked up; a
    /// missing grid is ignored silently.
    /// </summary>
    public void SubmitWritebackForSelectedGrid()
    {
      if (!WorkbookSet.LicenseCheck.CanUseWriteback)
      {
        return;
      }

      var grid = GetActiveGrid(WorkbookSet.ActiveCell);
      if (grid != null)
      {
        SubmitWrites(grid);
      }
    }

    /// <summary>
    /// Opens the client-calculation editor for the active grid; the grid and the report's
    /// dependants are refreshed only when the dialog is confirmed.
    /// </summary>
    public void ManageClientCalculationsForSelectedGrid()
    {
      var grid = GetActiveGrid(WorkbookSet.ActiveCell);
      if (grid == null)
      {
        return;
      }

      if (UseVueUI)
      {
        // Invoke on Dispatcher.CurrentDispatcher runs the lambda synchronously on the calling
        // thread's dispatcher, so this method returns only after the dialog has closed.
        Dispatcher.CurrentDispatcher.Invoke(() =>
        {
          var dialogResult = ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.IManageGridCalculations>(f =>
            {
              f.Init(grid.Report.ClientCalculatedMembers, grid, WorkbookSet);
            }
          );

          // A null or false result both count as cancel; the return leaves only the lambda, and
          // the outer return below then ends the method.
          if (dialogResult != true)
          {
            return;
          }
          var wb = WorkbookSet.GetWorkbook();
          wb.RefreshGrid(grid);
          RefreshRequiredReports(wb);
        });

        return;
      }

      // WinForms path: the manager is built from the data engine and the report's own connection
      // and calculated-member collection, and is disposed whether or not the user confirms.
      using (var ccf = new ClientCalculationManager(WorkbookSet.DataEngine, grid.Report.Connection, grid.Report.ClientCalculatedMembers))
      {
        if (ccf.ShowDialog() != DialogResult.OK)
        {
          return;
        }

        var wb = WorkbookSet.GetWorkbook();
        wb.RefreshGrid(grid);
        RefreshRequiredReports(wb);
      }
    }

    /// <summary>
    /// The controller is looked up through the grid's own workbook rather than the active one; the
    /// grid is redrawn only when CommitWrites reports success, so a failed or empty commit leaves
    /// the sheet unchanged.
    /// </summary>
    private void SubmitWrites(Grid grid)
    {
      if (!WorkbookSet.LicenseCheck.CanUseWriteback)
      {
        return;
      }

      var gridController = GetGridController(grid.Location.Worksheet.Workbook, grid);
      if (gridController.CommitWrites())
      {
        RefreshGrid(grid.Location.Worksheet, grid, false);
      }
    }

    /// <summary>
    /// Order matters: controls are removed outright (JustHide false), every sheet is flagged to
    /// redraw its controls later and hidden, slicer pane settings are stored with the current
    /// horizontal point-to-pixel ratio, and only then are before-save handlers fired and the
    /// workbook XML prepared.
    /// </summary>
    internal void PrepareWorkbookForSave(Workbook oWB)
    {
      RemoveAllUserControls(oWB.ExcelWorkbook, false);
      foreach (Worksheet oSheet in oWB.Worksheets)
      {
        oSheet.RedrawUserControls = true;
        ExcelUserInterfaces.SetUserControlsVisibility(WorkbookSet, oSheet, false);
      }
      var xScale = WorkbookSet.PointToPixelRatioX;

      UpdateSlicerPaneSettings(oWB, xScale);

      {
        // This inner block disposes the ExcelHideUpdate as soon as FireBeforeSave returns, so
        // screen updating, events, calculation and interactivity are restored before the workbook
        // model writes its XML.
        using var _ = new ExcelHideUpdate(Application, SuspendItems.ScreenUpdating | SuspendItems.Events | SuspendItems.Calculation | SuspendItems.Interactive);
        ExcelUserControl.FireBeforeSave(Application, oWB);
      }

      // The XML update depends on a valid licence; with an invalid one the same message is logged
      // at warning level instead of information, and false is passed on.
      var updateXML = WorkbookSet.LicenseCheck.IsValid;
      _logger.Write((updateXML ? TalmeVioLogger.LogEventLevel.Information : TalmeVioLogger.LogEventLevel.Warning), "{caller} updating XML: {updateXml}", _logger.CallerName(), updateXML);
      oWB.PrepareWorkbookForSave(updateXML);
    }

    /// <summary>
    /// Runs under a safe locale with calculation suspended for the whole clear.
    /// </summary>
    public void ClearWorkbook()
    {
      using var _ = ExcelSafeLocale.BeginSafeLocale();
      using (new ExcelHideUpdate(Application, SuspendItems.Calculation))
      {
        Workbook oWB = WorkbookSet.GetWorkbook();
        try
        {
          // ForceOffline stays true while formulas are refreshed and each worksheet's reports are
          // cleared; the finally block resets it even if clearing throws, so spreadsheet functions
          // are not left offline.
          Functions.ForceOffline = true;
          RefreshFormula(true);
          foreach (Worksheet currWksht in oWB.Worksheets)
          {
            ExcelBookReportsSerialiser.ClearAllReports(WorkbookSet, oWB, currWksht, LinkController);
          }
        }
        finally
        {
          Functions.ForceOffline = false;
        }
      }
    }
    /// <summary>
    /// Rebuilds the UI controls for one sheet from its model collections, each placed at the
    /// rectangle stored in the model item (Left, Top, Width, Height). Every collection is
    /// null-checked, so a sheet that never held a given kind simply skips it.
    /// </summary>
    private void ShowUserControls(Worksheet oSheet, bool ActivatingNewWorkbook)
    {
      using (new ExcelHideUpdate(Application))
      {

        // Runs before any control is created so widget containers already carry their fetched
        // Widget when AddWidgetContainerControl runs further down.
        AttachWidgetsToContainers(oSheet);
        if (oSheet.IsDashboard)
        {
          //Don't do anything else if this is a dashboard, as the entire worksheet content is a dashboard
          ReloadDashboard(oSheet.Workbook, oSheet);
          return;
        }

        // Small multiples are added with the same rectangle the model stored, so a control
        // reappears exactly where it was saved.
        if (oSheet.SmallMultipleCharts != null)
        {
          foreach (TalmeVio.Model.SmallMultipleChart sm in oSheet.SmallMultipleCharts)
          {
            RectangleF rct = new RectangleF(sm.Left, sm.Top, sm.Width, sm.Height);
            AddSmallMultipleControl(oSheet.Workbook, oSheet, sm, rct);
          }
        }

        if (oSheet.DimensionSlicers != null)
        {
          foreach (TalmeVio.Model.DimensionSlicer dimSlicer in oSheet.DimensionSlicers)
          {
            RectangleF rct = new RectangleF(dimSlicer.Left, dimSlicer.Top, dimSlicer.Width, dimSlicer.Height);
            // Only dimension slicers receive ActivatingNewWorkbook; the other control kinds are
            // added the same way whether or not a new workbook is being activated.
            AddDimensionSlicerControl(oSheet.Workbook, oSheet, dimSlicer, rct, ActivatingNewWorkbook);
          }
        }

        if (oSheet.Maps != null)
        {
          foreach (Map map in oSheet.Maps)
          {
            RectangleF rct = new RectangleF(map.Left, map.Top, map.Width, map.Height);
            AddMapControl(oSheet.Workbook, oSheet, map, rct);
          }
        }

        if (oSheet.Treemaps != null)
        {
          foreach (Treemap treemap in oSheet.Treemaps)
          {
            RectangleF rct = new RectangleF(treemap.Left, treemap.Top, treemap.Width, treemap.Height);
            AddTreemapControl(oSheet.Workbook, oSheet, treemap, rct);
          }
        }

        if (oSheet.BusinessCharts != null)
        {
          foreach (BusinessChart map in oSheet.BusinessCharts)
          {
            RectangleF rct = new RectangleF(map.Left, map.Top, map.Width, map.Height);
            AddBusinessChartControl(oSheet.Workbook, oSheet, map, rct);
          }
        }

        if (oSheet.Repeaters != null)
        {
          foreach (TalmeVio.Model.Repeater repeater in oSheet.Repeaters)
          {
            RectangleF rct = new RectangleF(repeater.Left, repeater.Top, repeater.Width, repeater.Height);
            // Repeaters, scrollable viewports and paged viewports are redrawn immediately after
            // creation; the other control kinds are only added.
            var repeaterControl = AddRepeaterControl(oSheet.Workbook, oSheet, repeater, rct);
            //Set up the repeaters
            repeaterControl.RedrawRepeater();
          }
        }

        if (oSheet.Pagers != null)
        {
          foreach (TalmeVio.Model.Pager pager in oSheet.Pagers)
          {
            RectangleF rct = new RectangleF(pager.Left, pager.Top, pager.Width, pager.Height);
            AddPagerControl(oSheet.Workbook, oSheet, pager, rct);
          }
        }

        if (oSheet.CommentFrames != null)
        {
          foreach (CommentFrame commentFrame in oSheet.CommentFrames)
          {
            RectangleF rct = new RectangleF(commentFrame.Left, commentFrame.Top, commentFrame.Width, commentFrame.Height);
            AddCommentFrameControl(oSheet.Workbook, oSheet, commentFrame, rct);
          }
        }

        if (oSheet.DimensionSlicerLists != null)
        {
          foreach (TalmeVio.Model.DimensionSlicerList dimSlicerList in oSheet.DimensionSlicerLists)
          {
            RectangleF rct = new RectangleF(dimSlicerList.Left, dimSlicerList.Top, dimSlicerList.Width, dimSlicerList.Height);
            AddDimensionSlicerListControl(oSheet.Workbook, oSheet, dimSlicerList, rct);
          }
        }

        if (oSheet.PowerBIReports != null)
        {
          foreach (var report in oSheet.PowerBIReports)
          {
            var rct = new RectangleF(report.Left, report.Top, report.Width, report.Height);
            AddPowerBIReportControl(oSheet.Workbook, oSheet, report, rct);
          }
        }

        if (oSheet.PowerBIDashboards != null)
        {
          foreach (var dashboard in oSheet.PowerBIDashboards)
          {
            var rct = new RectangleF(dashboard.Left, dashboard.Top, dashboard.Width, dashboard.Height);
            AddPowerBIDashboardControl(oSheet.Workbook, oSheet, dashboard, rct);
          }
        }

        if (oSheet.PowerBITiles != null)
        {
          foreach (var tile in oSheet.PowerBITiles)
          {
            var rct = new RectangleF(tile.Left, tile.Top, tile.Width, tile.Height);
            AddPowerBITileControl(oSheet.Workbook, oSheet, tile, rct);
          }
        }

        if (oSheet.WidgetContainers != null)
        {
          foreach (WidgetContainer container in oSheet.WidgetContainers)
          {
            RectangleF rct = new RectangleF(container.Left, container.Top, container.Width, container.Height);
            AddWidgetContainerControl(oSheet.Workbook, oSheet, container, rct);
          }
        }

        if (oSheet.AnnotatedViewports != null)
        {
          foreach (AnnotatedViewport container in oSheet.AnnotatedViewports)
          {
            RectangleF rct = new RectangleF(container.Left, container.Top, container.Width, container.Height);
            AddAnnotatedViewportControl(oSheet.Workbook, oSheet, container, rct);
          }
        }

        if (oSheet.Viewports != null)
        {
          foreach (Viewport scrollableVP in oSheet.Viewports)
          {
            // Only Column, Row, Matrix and Body viewports get a scrollable control here; any other
            // type, such as ViewportGrid, falls through the switch with no control added.
            switch (scrollableVP.Type)
            {
              case Viewport.Types.Column:
              case Viewport.Types.Row:
              case Viewport.Types.Matrix:
              case Viewport.Types.Body:
                {
                  RectangleF rct = new RectangleF(scrollableVP.Left, scrollableVP.Top, scrollableVP.Width, scrollableVP.Height);
                  var scrollableVPControl = AddScrollableViewportControl(oSheet.Workbook, oSheet, scrollableVP, rct);
                  // The false argument is passed through to RefreshView unchanged; paged viewports
                  // below call RefreshView with no argument.
                  scrollableVPControl.RefreshView(false);
                  break;
                }
            }
          }
        }

        if (oSheet.PagedViewports != null)
        {
          foreach (PagedViewport scrollableVP in oSheet.PagedViewports)
          {
            RectangleF rct = new RectangleF(scrollableVP.Left, scrollableVP.Top, scrollableVP.Width, scrollableVP.Height);
            var pagedVPControl = AddPagedViewportControl(oSheet.Workbook, oSheet, scrollableVP, rct);
            pagedVPControl.RefreshView();
          }
        }
      }
    }

    /// <summary>
    /// For each container with a non-empty widget type GUID, fetches the widget XML from a
    /// repository client and wraps it in a DummyWidget. The server is the workbook's
    /// CommentsWebServer, or the user's WebServerAddress when that is null or empty.
    /// </summary>
    private void AttachWidgetsToContainers(Worksheet oSheet)
    {
      if (oSheet.WidgetContainers.Any())
      {
        var webServer = oSheet.Workbook.CommentsWebServer;
        if (string.IsNullOrEmpty(webServer))
        {
          webServer = WorkbookSet.UserSettings.WebServerAddress;
        }

        // One client is created per call, shared by every container on the sheet, and disposed
        // when the if block ends.
        using var widgetFactory = UserInterface.WebServiceClient.GetRepositoryClient(webServer);
        foreach (WidgetContainer container in oSheet.WidgetContainers)
        {
          if (container.WidgetTypeGuid != Guid.Empty)
          {
            try
            {
              string widget = widgetFactory.GetWidget(container.WidgetTypeGuid);
              container.Widget = new DummyWidget { Xml = widget };
            }
            catch
            {
              // Any failure fetching or wrapping a widget leaves that container with a null
              // Widget, and the loop moves on to the next container.
              container.Widget = null;
            }
          }
        }
      }
    }

    /// <summary>
    /// Refreshes UI viewports that already exist; nothing is created here. The first pass covers
    /// ViewportGrid viewports, the second covers paged viewports that have an active viewport; in
    /// both passes only items whose floating object type is Viewport or PagedViewport are
    /// considered.
    /// </summary>
    private void ShowViewports(Workbook oBook)
    {
      foreach (var vp in oBook.Worksheets.SelectMany(ws => ws.Viewports).Where(a => a.Type == Viewport.Types.ViewportGrid))
      {
        FloatingObjectTypes viewportType = vp.FloatingObjectType;
        switch (viewportType)
        {
          case FloatingObjectTypes.Viewport:
          case FloatingObjectTypes.PagedViewport:
            // The UI object is matched to the model item by Guid; if none is found, for example
            // because its control has not been created yet, it is skipped.
            var uiVP = oBook.GetOleObject<TalmeVio.ViewModel.Interfaces.IViewport>(x => x.Guid == vp.Guid);

            if (uiVP != null)
            {
              uiVP.RefreshView(false);
            }

            break;
          default:
            break;
        }
      }

      foreach (var pvp in oBook.Worksheets.SelectMany(ws => ws.PagedViewports).Where(a => a.ActiveViewport != null))
      {
        FloatingObjectTypes viewportType = pvp.ActiveViewport.FloatingObjectType;
        switch (viewportType)
        {
          case FloatingObjectTypes.Viewport:
          case FloatingObjectTypes.PagedViewport:
            // Looked up by the paged viewport's own Guid, while the type checked above comes from
            // its ActiveViewport.
            var uiVP = oBook.GetOleObject<TalmeVio.ViewModel.Interfaces.IPagedViewport>(x => x.Guid == pvp.Guid);

            if (uiVP != null)
            {
              uiVP.RefreshView();
            }

            break;
          default:
            break;
        }
      }
    }

    /// <summary>
    /// Removes all UserControls from the given workbook
    /// </summary>
    /// <param name="oExcelWorkbook">excel workbooks</param>
    /// <param name="JustHide">just hide the controls (don't defintley delete them)</param>
    public void RemoveAllUserControls(ExcelInterop.Workbook oExcelWorkbook, bool JustHide)
    {
      // Passes straight through to WorkbookSet, which does the removal or hiding.
      WorkbookSet.RemoveAllUserControls(oExcelWorkbook, JustHide);
    }

    /// <summary>
    /// Creates a new chart for the active grid. Each row and column dimension becomes a chart
    /// dimension at level 0; Union keeps one entry for dimensions that compare equal under the
    /// default comparer.
    /// </summary>
    internal void GridChart(GridChartAreaTypes areaType)
    {
      var oGrid = GetActiveGrid(WorkbookSet.ActiveCell);
      var oWB = WorkbookSet.GetWorkbook();
      var worksheet = WorkbookSet.GetWorksheet();

      if (oGrid != null)
      {
        using var hideUpdate = new ExcelHideUpdate(WorkbookSet.Application);
        var gc = new GridChart();
        gc.ChartAreaType = areaType;
        foreach (var dim in oGrid.Report.Axes[Axes.Rows].Dimensions.Union(oGrid.Report.Axes[Axes.Columns].Dimensions))
        {
          var chartDimension = new GridChartDimension();
          chartDimension.UniqueName = dim.UniqueName;
          chartDimension.Level = 0;
          gc.Dimensions.Add(chartDimension);
        }

        using (var oform = new GridChartForm(WorkbookSet, oGrid.Report.Connection, gc, worksheet))
        {
          var dialogResult = oform.ShowDialog();

          if (dialogResult == DialogResult.OK)
          {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
              var oldChart = oform.SelectedChart;

              var oChartObjs = worksheet.ExcelWorksheet.ChartObjects(System.Reflection.Missing.Value);
              var oOrigin = oGrid.GetDataOrigin();
              // The anchor cell is on the grid's top row, one column past the data area. Example:
              // data origin X 2 with DataWidth 5 gives column 2 + 5 + 1 = 8.
              var oRng = (TalmeVio.Excel.Model.Range)worksheet.Cells[oGrid.Position.Y, oOrigin.X + oGrid.DataWidth + 1];
              var initX = oRng.ExcelRange.Left;
              var initY = oRng.ExcelRange.Top;

              // The new chart object starts at the anchor cell with the size of the chart picked
              // in the form, and then receives a copy of that chart from the form's workbook.
              var oEco = oChartObjs.Add(initX, initY,
                oldChart.Width,
                oldChart.Height);

              ExcelChartHelper.CopyChart(oldChart.Chart, oEco.Chart, oform.GetWB(), oWB.ExcelWorkbook);

              var originalHeight = oEco.Height;
              // Each existing chart shifts the new one by 50 points: with 2 charts already on the
              // grid it moves 100 points down and, below, 100 points right. If Excel then reports
              // a height of 0, Top is reset to 0 and the earlier height restored; the width is
              // handled the same way.
              oEco.Top = initY + oGrid.Charts.Count * 50;
              if (oEco.Height == 0)
              {
                oEco.Top = 0;
                oEco.Height = originalHeight;
              }

              var originalWidth = oEco.Width;
              oEco.Left = initX + oGrid.Charts.Count * 50;
              if (oEco.Width == 0)
              {
                oEco.Left = 0;
                oEco.Width = originalWidth;
              }

              oEco.Name = gc.ChartName;

              // create a text field to hold the name
              var oTextBox = oEco.Chart.Shapes.AddLabel(Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationDownward, 0, 0, 0, 0);
              oTextBox.Name = gc.ChartName;

              // The form's workbook is closed on both the OK and cancel paths.
              oform.CloseWB();

              // The chart is added to grid.Charts only after the offsets above are computed, so it
              // never counts itself.
              oGrid.Charts.Add(gc);
              RefreshGrid(worksheet, oGrid, false);
              RefreshRequiredReports();
              // Scrolls Excel so the new chart's top-left cell is in view.
              oEco.TopLeftCell.Show();

            }
          }
          else
          {
            oform.CloseWB();
          }
        }

        // Activation is restored after the hide-update scope, then the original workbook and
        // worksheet are brought back to the front.
        WorkbookSet.Activate(hideUpdate);
        oWB.Activate();
        worksheet.Activate();
      }
    }

    /// <summary>
    /// Deletes every chart of the active grid from Excel and from the grid model, then redraws the
    /// grid once.
    /// </summary>
    public void DeleteGridCharts()
    {
      var workSheet = WorkbookSet.GetWorksheet();

      using var _ = new ExcelHideUpdate(WorkbookSet.Application);

      var grid = GetActiveGrid(WorkbookSet.ActiveCell);
      if (grid == null)
      {
        MessageBox.Show(SharedResources.UI_ERROR_CURRENT_CELL_NOT_ASSOCIATED_WITH_GRID);
        return;
      }

      // Iterating a copy keeps the loop valid while grid.Charts shrinks.
      foreach (var chart in grid.Charts.ToList()) //we're going to clear and reload the charts, so we clone them for safety
      {
        // A null Result counts as success; a false Result shows a warning, but that chart is still
        // deleted and removed.
        if (!(chart.Result ?? true))
        {
          MessageBox.Show(SharedResources.UI_ERROR_SOME_CHARTS_FAILED_ARE_YOU_SURE, SharedResources.UI_ERROR_CHART_NOT_CREATED_CORRECTLY, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        chart.DeleteExcelChart(workSheet.ExcelWorksheet, WorkbookSet.Hwnd);
        grid.Charts.Remove(chart);
      }
      RefreshGrid(workSheet, grid, false);
    }

    /// <summary>
    /// Edits existing charts of the active grid. The grid is refreshed only on OK, but the form's
    /// workbook is closed and dependent reports are refreshed whether the dialog was confirmed or
    /// cancelled.
    /// </summary>
    internal void ManageGridCharts()
    {
      var oGrid = GetActiveGrid(WorkbookSet.ActiveCell);
      var oBook = WorkbookSet.GetWorkbook();
      var oSheet = WorkbookSet.GetWorksheet();

      if (oGrid != null)
      {
        using var _ = new ExcelHideUpdate(Application);
        using (var oform = new GridChartForm(WorkbookSet, oGrid, oSheet))
        {
          if (oform.ShowDialog() == DialogResult.OK)
          {
            oBook.RefreshGrid(oGrid);
          }

          oform.CloseWB();
        }

        RefreshRequiredReports();
      }
    }

    /// <summary>
    /// Converts the active grid into a small multiple chart on the active sheet once the conversion
    /// dialog is confirmed.
    /// </summary>
    internal void GridToSmallMultiple()
    {
      var oGrid = GetActiveGrid(WorkbookSet.ActiveCell);
      var wb = WorkbookSet.GetWorkbook();
      var oSheet = WorkbookSet.GetWorksheet();

      if (oGrid != null)
      {
        using (var form = new SmallMultipleFromGrid(WorkbookSet, wb, oGrid))
        {
          if (form.ShowDialog() == DialogResult.OK)
          {
            // The chart is initialised for the sheet first, then configured from the form's
            // choices, and added to the sheet's model before its control is created.
            var sm = new TalmeVio.Excel.Model.SmallMultipleChart();
            InitSmallMultiple(oSheet, sm);
            form.SetupSmallMultiple(sm);
            oSheet.SmallMultipleCharts.Add(sm);
            //bring up the small multiple pane for instant setup
            var smallMultipleControl = AddSmallMultipleControl(wb, oSheet, sm);
            // Shows the task pane only when it is hidden, since ToggleTaskPane would otherwise
            // close it.
            if (!TaskPaneVisible)
            {
              //Show the task pane so that they can see the little multiple control in action
              ToggleTaskPane();
            }

            // Loads the new control into the small multiple pane so it can be set up straight
            // away.
            UpdateSmallMultiplePane(smallMultipleControl, true);
          }
        }
      }
    }
  }
}
