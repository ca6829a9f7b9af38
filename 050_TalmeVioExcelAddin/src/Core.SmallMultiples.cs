/*
 * Handles copying and inserting small multiple charts and repeaters, inserting Power BI tiles,
 * reports and dashboards, and refreshing viewports that cover a changed cell, all as part of the
 * Core class. Insert methods follow one pattern: build a model object, configure it through
 * controllers or dialogs, create its on-sheet control, and add the model to the worksheet's
 * collection. Copy handlers pass two callbacks to CopyControl_WinForms or CopyControls_WPF: one
 * builds the duplicate and returns its Guid, the other refreshes the workbook's reports. Most
 * methods read shared state from WorkbookSet, namely the active workbook, sheet and cell, the data
 * engine and the user settings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Core;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Data.Access;
using TalmeVio.Data.Readers;
using TalmeVio.Controller;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Forms.PowerBI;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Xml.Serialization;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using ExcelResizeableControl = TalmeVio.Excel.UserInterface.Controls.Excel.ExcelResizeableControl;

namespace TalmeVio.Excel.Addin
{
  public partial class Core : IDisposable, TalmeVio.Excel.Model.IClearDataEngineCacheProvider, TalmeVio.Excel.Model.IConnectionCallbacks
  {
    /// <summary>
    /// The sheet is the one the workbook reports as holding the repeater, not necessarily the
    /// active sheet. A sender that is not an IRepeater throws InvalidCastException.
    /// </summary>
    private void OnRepeaterCopy(object sender, EventArgs<Guid> e)
    {
      var wpfRepeater = (IRepeater)sender;
      var selectedRepeater = wpfRepeater.Repeater;
      var activeSheet = (Excel.Model.Worksheet)((Excel.Model.Workbook)WorkbookSet.GetWorkbook()).GetSheetForRepeater(selectedRepeater);

      // The first callback creates the duplicate on the target sheet at the given rectangle and
      // returns its Guid. The second runs afterwards and refreshes reports for that sheet's
      // workbook.
      CopyControls_WPF(wpfRepeater, activeSheet, (ctl, sheet, rect) =>
      {
        var newControl = CopyRepeater(selectedRepeater, sheet, rect);
        return newControl.Guid;
      }, (ctl, sheet) =>
      {
        RefreshRequiredReports(sheet.Workbook);
      }
      );
    }

    /// <summary>
    /// Duplicates a repeater by assigning the source Xml to a fresh instance. It then updates
    /// connections, applies controller fixes and registers the copy on the sheet before any control
    /// is built.
    /// </summary>
    private TalmeVio.Model.Repeater? CopyRepeater(TalmeVio.Model.Repeater repeater, Excel.Model.Worksheet ws, RectangleF rect)
    {
      var book = ws.Workbook;

      if (book == null)
      {
        // A worksheet without a workbook is reported as an explicit NullReferenceException rather
        // than failing later.
        throw new NullReferenceException("Workbook was null");
      }
      var newRepeater = new TalmeVio.Model.Repeater();
      // The Xml assignment happens while an UnknownElementReader built from book.ReadCustomXml is
      // in scope, and the reader is disposed right after it.
      using (new UnknownElementReader(book.ReadCustomXml))
      {
        newRepeater.Xml = repeater.Xml;
      }

      // The data sources iterated here are the ones deserialized from the copied Xml, so each
      // copied query is passed to UpdateConnection on the target book.
      foreach (var dataSource in newRepeater.DataSources)
      {
        book.UpdateConnection(dataSource.Query, true);
      }

      RepeaterController.UpdateNewDuplicatedRepeater(book, newRepeater);

      //Add to the worksheet first
      ws.Repeaters.Add(newRepeater);

      // Dashboard sheets receive the repeater through ExcelDashboardHelper and ignore rect. Other
      // sheets get a control at rect that is refreshed immediately.
      if (ws.IsDashboard)
      {
        ExcelDashboardHelper.Insert(newRepeater, ws, false);
      }
      else
      {
        var c = AddRepeaterControl(book, ws, newRepeater, rect);
        c.RefreshRepeater();
      }

      return newRepeater;
    }

    /// <summary>
    /// Scans every viewport on every worksheet and refreshes each one whose range contains the
    /// changed cell. For example, if a cell lies inside two viewports on different sheets,
    /// RefreshViewport runs twice but RefreshRequiredViewports runs once.
    /// </summary>
    private void CheckAndRefreshViewports(Excel.Model.Workbook book, TalmeVio.Model.Range changedCell)
    {
      bool refreshRequired = false;
      foreach (TalmeVio.Model.Worksheet sheet in book.Worksheets)
      {
        foreach (var viewport in sheet.AllViewports)
        {
          // IsValid is checked first, so ContainsPoint is only evaluated for valid ranges.
          if (viewport.Range.IsValid && viewport.Range.ContainsPoint(changedCell.Location))
          {
            book.RefreshViewport(viewport.Guid);
            refreshRequired = true;
          }
        }
      }

      if (refreshRequired)
      {
        RefreshRequiredViewports(book);
      }
    }

    /// <summary>
    /// When the pane is hidden it is opened first and the chart is loaded with true; an already
    /// visible pane is updated with false.
    /// </summary>
    private void OnShowSmallMultipleChartTaskPane(object? sender, EventArgs e)
    {
      var chart = (ISmallMultipleChart)sender!;
      if (!TaskPaneVisible)
      {
        ToggleTaskPane();
        UpdateSmallMultiplePane(chart, true);
      }
      else
      {
        UpdateSmallMultiplePane(chart, false);
      }
    }

    private void OnClearSmallMultipleChartTaskPane(object? sender, EventArgs e)
    {
      ClearTaskPane();
    }

    /// <summary>
    /// Replaces the chart's control after its control type changes: the existing OLE shape with the
    /// chart's Guid is deleted and a new control is added at the chart's stored rectangle.
    /// Dashboard sheets are left untouched.
    /// </summary>
    private void OnChartControlTypeChanged(object? sender, EventArgs e)
    {
      var book = WorkbookSet.GetWorkbook();
      // smc is null when the sender is not an ISmallMultipleChart or its Chart is not an
      // Excel.Model.SmallMultipleChart.
      var smc = (sender as ISmallMultipleChart)?.Chart as Excel.Model.SmallMultipleChart;
      var sheet = book.GetSheetForSmallMultipleChart(smc) as Excel.Model.Worksheet;

      if (book != null && sheet != null && smc != null && !sheet.IsDashboard)
      {
        var control = sheet.GetOleObject<ExcelResizeableControl>(c => c.Guid == smc.Guid);
        control?.DeleteShape();
        var rect = smc.GetRectangle();
        AddSmallMultipleControl(book, sheet, smc, rect);
      }
    }

    /// <summary>
    /// An ExcelSmallMultiple sender takes the WinForms copy path, and an INewSmallMultipleChart
    /// takes the WPF path through an IDataContainer cast. A sender that is neither is ignored.
    /// </summary>
    private void OnSmallMultipleChartCopy(object sender, EventArgs e)
    {
      var oChart = (ISmallMultipleChart)sender;
      var chart = (Excel.Model.SmallMultipleChart)oChart.Chart!;

      var oExcelSMC = oChart as ExcelSmallMultiple;

      var oExcelWpfSmc = oChart as INewSmallMultipleChart;

      if (oExcelSMC != null)
      {
        CopyControl_WinForms(oExcelSMC, (Excel.Model.Worksheet)((Excel.Model.Workbook)WorkbookSet.GetWorkbook()).GetSheetForSmallMultipleChart(chart), (ctl, sheet, rect) =>
        {
          var newChart = CopySMC(chart, sheet, rect);
          return newChart.Guid;
        }, (ctl, sheet) =>
        {
          RefreshRequiredReports(sheet.Workbook);
        });
      }
      else if (oExcelWpfSmc != null)
      {
        CopyControls_WPF((TalmeVio.ViewModel.Interfaces.IDataContainer)oExcelWpfSmc, (Excel.Model.Worksheet)((Excel.Model.Workbook)WorkbookSet.GetWorkbook()).GetSheetForSmallMultipleChart(chart), (ctl, sheet, rect) =>
        {
          var newChart = CopySMC(chart, sheet, rect);
          return newChart.Guid;
        }, (ctl, sheet) =>
        {
          RefreshRequiredReports(sheet.Workbook);
        });
      }
    }

    /// <summary>
    /// Clones the chart against the target workbook and checks the connection of its report, or of
    /// its query when there is no report. It then copies links from the old Guid to the new one and
    /// builds the control. Unlike CopyRepeater, the control is created before the model joins
    /// SmallMultipleCharts.
    /// </summary>
    private TalmeVio.Model.SmallMultipleChart CopySMC(Excel.Model.SmallMultipleChart chart, Excel.Model.Worksheet oWS, RectangleF rect)
    {

      var oBook = oWS.Workbook;
      var newChart = chart.Clone(WorkbookSet.DataEngine, oBook);

      if (chart.Report != null)
      {
        CheckConnectionIsInWorkbook(oBook, newChart.Report, chart.Report.Connection);
      }
      else if (chart.Query != null)
      {
        CheckConnectionIsInWorkbook(oBook, newChart.Query, chart.Query.Connection);
      }
      SmallMultipleChartController.UpdateNewDuplicatedChart(oBook, newChart);
      oBook.CopyLinks(chart.Guid, newChart.Guid);

      // An empty rectangle or a dashboard sheet uses the overload without a rectangle; otherwise
      // the copy is placed at rect.
      if (rect.IsEmpty || oWS.IsDashboard)
      {
        AddSmallMultipleControl(oBook, oWS, newChart);
      }
      else
      {
        AddSmallMultipleControl(oBook, oWS, newChart, rect);
      }

      oWS.SmallMultipleCharts.Add(newChart);

      return newChart;
    }

    /// <summary>
    /// configureSetup runs before InsertSmallMultipleChart, where InitSmallMultiple applies user
    /// defaults. configureAppearance runs after insertion, so its changes come after those
    /// defaults.
    /// </summary>
    internal void InsertSmallMultiplesForCube(Action<Excel.Model.SmallMultipleChart>? configureSetup = null, Action<Excel.Model.SmallMultipleChart>? configureAppearance = null)
    {
      var conn = CheckHasConnection(true, QueryTypes.Relational, TalmeVio.Model.DatabaseCapabilities.Capabilities.ChartShowSummary);
      if (WorkbookSet.ActiveCell == null)
      {
        return;
      }

      // A null connection from CheckHasConnection ends the insert without creating a chart.
      if (conn != null)
      {
        var chart = new Excel.Model.SmallMultipleChart();
        chart.SetNewChartDefaults();
        TalmeVio.Excel.Controller.ExcelSmallMultipleChartController.SetupNewCubeChart(WorkbookSet.DataEngine, conn, chart, WorkbookSet.UserSettings);
        configureSetup?.Invoke(chart);

        InsertSmallMultipleChart(chart);
        configureAppearance?.Invoke(chart);
      }
    }

    internal void InsertSmallMultiplesForRange(Action<Excel.Model.SmallMultipleChart>? configureSetup = null, Action<Excel.Model.SmallMultipleChart>? configureAppearance = null)
    {
      if (WorkbookSet.ActiveCell == null)
      {
        return;
      }

      // The form is disposed by the using block, and the chart is only built when the dialog
      // returns OK.
      using (var frm = new TalmeVio.Excel.UserInterface.Forms.InsertSmallMultipleChartFromRangeForm(WorkbookSet))
      {
        if (frm.ShowDialog() == DialogResult.OK)
        {
          //Create the chart
          var chart = frm.GetSmallMultipleChart();
          chart.SetNewChartDefaults();
          if ((chart != null))
          {
            //Add it to the worksheet

            configureSetup?.Invoke(chart);

            InsertSmallMultipleChart(chart);
            configureAppearance?.Invoke(chart);
          }
        }
      }
    }

    /// <summary>
    /// Returns without inserting when there is no active cell, the license disallows query tables,
    /// no connection is chosen, or the query picker returns null.
    /// </summary>
    internal void InsertSmallMultiplesForSql(Action<Excel.Model.SmallMultipleChart>? configureSetup = null, Action<Excel.Model.SmallMultipleChart>? configureAppearance = null)
    {
      if (WorkbookSet.ActiveCell == null)
      {
        return;
      }

      if (!WorkbookSet.LicenseCheck.CanUseQueryTables)
      {
        return;
      }

      var oBook = WorkbookSet.GetWorkbook();

      // The chart is created before the picker so that its Guid can be passed to NewQuery.
      var chart = new Excel.Model.SmallMultipleChart();
      chart.SetNewChartDefaults();

      if (!TryGetConnection(out var connection))
      {
        return;
      }

      var tableQuery = UserInterface.Forms.TableQueryTypePicker.NewQuery(WorkbookSet, oBook, connection, chartGuid: chart.Guid);
      if (tableQuery == null)
      {
        return;
      }

      // The query is executed once into a TableQueryReader so that its Columns can drive
      // SetupNewSqlChart.
      var rowValues = new TableQueryReader();
      WorkbookSet.DataEngine.ExecuteQueryReader(tableQuery, rowValues);
      SmallMultipleChartController.SetupNewSqlChart(chart, tableQuery, rowValues.Columns);

      configureSetup?.Invoke(chart);

      InsertSmallMultipleChart(chart);
      configureAppearance?.Invoke(chart);
    }

    internal void InsertSmallMultipleBusinessChartForCube(TalmeVio.Model.Charting.SeriesChartType type, TalmeVio.Model.BusinessChart.ChartDefs def)
    {
      // Waterfall and WaterfallCategoryComparison force the RangeColumn series type whatever type
      // was passed in; other definitions keep the caller's type.
      switch (def)
      {
        case TalmeVio.Model.BusinessChart.ChartDefs.Waterfall:
        case TalmeVio.Model.BusinessChart.ChartDefs.WaterfallCategoryComparison:
          type = TalmeVio.Model.Charting.SeriesChartType.RangeColumn;
          break;
      }

      // The setup callback marks the chart as Business, which stops InitSmallMultiple from
      // overwriting its type with the user defaults. The appearance callback runs after the
      // defaults are applied, so the definition's palette replaces any default series colors.
      InsertSmallMultiplesForCube(
          smc =>
          {
            var book = WorkbookSet.GetWorkbook();
            var chartController = new TalmeVio.Excel.Controller.SmallMultipleChartController(WorkbookSet, book, smc);

            chartController.SetChartType(TalmeVio.Model.SmallMultipleChart.CustomChartTypes.Business,
                type, TalmeVio.Model.Charting.MarkerStyle.None, TalmeVio.Model.Charting.MarkerStyleEx.None, TalmeVio.Model.Charting.AxisType.Primary,
                default, def);

            chartController.SetBusinessChartDefaultSelections();

          },
          smc =>
          {
            var colors = ChartBuilder.GetColorPalette(def);
            smc.Template.SeriesColors.Clear();
            smc.Template.SeriesColors.AddRange(colors);
          }
          );
    }

    /// <summary>
    /// Places a new chart on the active sheet: it makes sure the hidden definitions sheet and the
    /// format sheet exist, applies defaults, and registers the model before building its control.
    /// It then looks the control up by Guid to enable move and size, and loads it into the task
    /// pane.
    /// </summary>
    private void InsertSmallMultipleChart(Excel.Model.SmallMultipleChart smc)
    {
      var book = WorkbookSet.GetWorkbook();

      //Ensure format sheets
      book.CreateHiddenSheet("@@TALMEVIODEFS@@");
      // Both sheets are ensured before InitSmallMultiple and AddSmallMultipleControl run on this
      // workbook.
      WorkbookSet.EnsureFormatSheetExists(book);
      var activeSheet = WorkbookSet.ActiveSheet;

      // Add settings from defaults
      this.InitSmallMultiple(activeSheet, smc);

      activeSheet.SmallMultipleCharts.Add(smc);
      AddSmallMultipleControl(book, activeSheet, smc);

      // When no control with the chart's Guid is found, move and size stay off and the pane is
      // opened without loading the chart.
      var activeChart = activeSheet.GetOleObject<ISmallMultipleChart>(c => c.Guid == smc.Guid);
      if (activeChart != null)
      {
        activeChart.MoveAndSizeEnabled = true;
      }

      if (!TaskPaneVisible)
      {
        ToggleTaskPane();
      }

      if (activeChart != null)
      {
        UpdateSmallMultiplePane(activeChart, true);
      }
    }

    /// <summary>
    /// The default appearance uses the palette for the chart's current series type. User defaults,
    /// when present, then set the chart type unless the chart is Business, and CopySettings copies
    /// the remaining settings onto smc.
    /// </summary>
    private void InitSmallMultiple(Excel.Model.Worksheet sheet, Excel.Model.SmallMultipleChart smc)
    {
      var chartController = new TalmeVio.Excel.Controller.SmallMultipleChartController(WorkbookSet, WorkbookSet.GetWorkbook(), smc);
      chartController.SetupDefaultAppearance(ChartBuilder.GetColorPalette(smc.Template.ChartArea.AxisY.SeriesTemplate.Type), ChartBuilder.AxisLineColor, ChartBuilder.GridLineColor);

      //Take a copy of the default
      var defaults = WorkbookSet.UserSettings.SmallMultipleChartDefaults;
      if (defaults != null)
      {
        if (smc.CustomChartType != TalmeVio.Model.SmallMultipleChart.CustomChartTypes.Business)
        {
          chartController.SetChartType(
              defaults.CustomChartType,
              defaults.Template.ChartArea.AxisY.SeriesTemplate.Type,
              defaults.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyle,
              defaults.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx,
              TalmeVio.Model.Charting.AxisType.Primary,
              defaults.JsOptions.MapType);
        }

        SmallMultipleChartController.CopySettings(defaults, smc);
      }

      // Clear selection is shown only on dashboard sheets.
      smc.ShowClearSelection = sheet.IsDashboard;
    }

    internal void InsertBusinessRules()
    {
      // Opens the business rule dialog with no configure callback.
      FormExtensions.ShowDialog<IBusinessRuleInserter>(null);
    }

    /// <summary>
    /// Returns null after logging the error and showing it to the user if creating the controller
    /// or reading AccessToken throws.
    /// </summary>
    private string? GetPowerBIAccessToken()
    {
      try
      {
        var controller = new TalmeVio.Excel.Controller.PowerBIController();
        return controller.AccessToken;
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Error in GetPowerBIAccessToken");
        UserInterface.MessageBox.Show(ex);
        return null;
      }
    }

    /// <summary>
    /// Stops when the token is null or empty, when the picker is not confirmed (a null dialog
    /// result counts as not confirmed), or when no tile is selected. The tile then gets a fixed 500
    /// by 300 size at the active cell.
    /// </summary>
    internal void InsertPowerBITile()
    {
      var accessToken = this.GetPowerBIAccessToken();
      if (accessToken.IsNullOrEmpty())
      {
        return;
      }

      TalmeVio.Model.PowerBI.Tile? tile = null;

      // The second callback copies the picker's selection into the local tile before the dialog
      // result is tested.
      if (!FormExtensions.ShowDialog<IDashboardTilePicker>(f => f.AccessToken = accessToken, f => tile = f.SelectedTile?.Tile).GetValueOrDefault())
      {
        return;
      }

      if (tile == null)
      {
        return;
      }

      var size = new SizeF(500, 300);
      var cell = WorkbookSet.ActiveCell;

      // The null-forgiving operator assumes an active cell exists; this method does not check for
      // one.
      var rect = new RectangleF(cell!.Position, size);
      tile.Width = rect.Width;
      tile.Height = rect.Height;

      var book = WorkbookSet.GetWorkbook();
      var sheet = WorkbookSet.GetWorksheet();
      // The control is created before the tile joins PowerBITiles.
      AddPowerBITileControl(book, sheet, tile, rect);
      sheet.PowerBITiles.Add(tile);
    }

    /// <summary>
    /// Same flow as InsertPowerBITile, using the report picker and the sheet's PowerBIReports
    /// collection.
    /// </summary>
    internal void InsertPowerBIReport()
    {
      var accessToken = this.GetPowerBIAccessToken();
      if (accessToken.IsNullOrEmpty())
      {
        return;
      }

      TalmeVio.Model.PowerBI.Report? report = null;

      if (!FormExtensions.ShowDialog<IReportPicker>(f => f.AccessToken = accessToken, f => report = f.SelectedReport?.Report).GetValueOrDefault())
      {
        return;
      }

      if (report == null)
      {
        return;
      }

      var size = new SizeF(500, 300);
      var cell = WorkbookSet.ActiveCell;

      var rect = new RectangleF(cell!.Position, size);
      report.Width = rect.Width;
      report.Height = rect.Height;

      var book = WorkbookSet.GetWorkbook();
      var sheet = WorkbookSet.GetWorksheet();
      AddPowerBIReportControl(book, sheet, report, rect);
      sheet.PowerBIReports.Add(report);
    }

    /// <summary>
    /// Same flow as InsertPowerBITile, using the dashboard picker and the sheet's PowerBIDashboards
    /// collection.
    /// </summary>
    internal void InsertPowerBIDashboard()
    {
      var accessToken = this.GetPowerBIAccessToken();
      if (accessToken.IsNullOrEmpty())
      {
        return;
      }

      TalmeVio.Model.PowerBI.Dashboard? dash = null;

      if (!FormExtensions.ShowDialog<IDashboardPicker>(f => f.AccessToken = accessToken, f => dash = f.SelectedDashboard?.Dashboard).GetValueOrDefault())
      {
        return;
      }

      if (dash == null)
      {
        return;
      }

      var size = new SizeF(500, 300);
      var cell = WorkbookSet.ActiveCell;

      var rect = new RectangleF(cell!.Position, size);
      dash.Width = rect.Width;
      dash.Height = rect.Height;

      var book = WorkbookSet.GetWorkbook();
      var sheet = WorkbookSet.GetWorksheet();
      AddPowerBIDashboardControl(book, sheet, dash, rect);
      sheet.PowerBIDashboards.Add(dash);
    }

    /// <summary>
    /// Stops when no connection is chosen, the default data source cannot be set, or the editor is
    /// cancelled. Otherwise the control is created, the model is registered on the sheet, and the
    /// control is refreshed.
    /// </summary>
    internal void InsertRepeater()
    {
      if (!TryGetConnection(out var connection))
      {
        return;
      }

      var oBook = WorkbookSet.GetWorkbook();
      var activeSheet = WorkbookSet.GetWorksheet();
      var repeater = new TalmeVio.Model.Repeater();
      new RepeaterController(WorkbookSet.DataEngine, oBook, repeater).SetupDefaultAppearance();

      var ds = new TalmeVio.Model.Repeater.DataSource();
      //Need to set up a default datasource
      repeater.DataSources.Add(ds);

      // The empty data source must already be in DataSources because TrySetDataSource fills that
      // same instance.
      if (!RepeaterViewModel.TrySetDataSource(oBook, repeater, ds, WorkbookSet.DataEngine, connection))
      {
        return;
      }

      //Setup initial size.
      var size = new SizeF(500, 300);
      var cell = WorkbookSet.ActiveCell;

      var rect = new RectangleF(cell!.Position, size);
      repeater.Width = rect.Width;
      repeater.Height = rect.Height;

      //show repeater editor
      if (!FormExtensions.ShowDialog<IRepeaterEditor>(frm => frm.Repeater = repeater).GetValueOrDefault())
      {
        return;
      }

      AddRepeaterControl(oBook, activeSheet, repeater, rect);

      //Add to the worksheet
      activeSheet.Repeaters.Add(repeater);

      // The control is found again by Guid after registration, and no refresh happens if none
      // matches.
      var rctlControl = activeSheet.GetOleObject<IRepeater>(r => r.Guid == repeater.Guid);
      if (rctlControl != null)
      {
        rctlControl.RefreshRepeater();
      }
    }
  }
}
