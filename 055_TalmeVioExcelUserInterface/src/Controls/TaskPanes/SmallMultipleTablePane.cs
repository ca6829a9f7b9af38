/*
 * Runs a task pane for editing a small-multiple chart's table layout. SetContext stores the
 * workbook set, workbook and controller, then UpdateControls deep-copies the controller's chart
 * into _chartCopy, reads the source columns from a worksheet range or a table query, and fills the
 * four axis lists, the value-hierarchy label and the X/Y/Z measure pickers. User edits (drag and
 * drop between lists, picker changes, chart type, check boxes and toolbar buttons) change only
 * _chartCopy and the controls. DoAutoApply then either validates or, with auto-apply on, syncs the
 * copy from the controls and hands it to the controller. UpdatingUI is the shared guard: code that
 * fills controls sets it, and handlers return early while it is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using TalmeVio.Model;
using TalmeVio.Excel.Model;
using TalmeVio.View;
using TalmeVio.Data.Access;
using TalmeVio.Data.Readers;
using TalmeVio.Resources;
using TalmeVio.Data.Relational;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Controller;
using TalmeVio.Excel.UserInterface.Interop;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.ViewModel.Interfaces;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Workbook = TalmeVio.Excel.Model.Workbook;
using SmallMultipleChart = TalmeVio.Excel.Model.SmallMultipleChart;
using Axis = TalmeVio.Model.SmallMultipleChart.Axis;
using BusinessChart = TalmeVio.Excel.Model.BusinessChart;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
	[ComVisible(true)]
	[Guid("3194792D-E48A-4601-A8F0-17EE8FB61A94")]
  [ProgId("TalmeVio.Excel.UserInterface.SmallMultipleTablePane")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(ISmallMultipleTablePane))]
  public partial class SmallMultipleTablePane : CustomTaskPaneBase, ISmallMultipleTablePane
  {
    /// <summary>
    /// Held true while code fills the controls, so that handlers raised by those changes return
    /// without editing _chartCopy or applying it; each setter resets it in a finally block.
    /// </summary>
    bool UpdatingUI = false;

    WorkbookSet _workbookset;
    Workbook _workbook;
    SmallMultipleChartController _controller;

    SmallMultipleChart _chartCopy;  // We can as the user for changes to be made, and then issue a cancel

    List<RowsetColumn> _columns;    // These are the underlying columns
    /// <summary>
    /// Measures used when the value hierarchy is not the measures item; UpdateChartFromListViews
    /// rebuilds MeasureColumns from this list, and it changes through the measure dialog and when a
    /// measure column is dropped onto an axis.
    /// </summary>
    List<RowsetColumn> _selectedMeasures;

    /// <summary>
    /// Command text of the last table query run, compared in UpdateControls to decide whether the
    /// query must be run again.
    /// </summary>
    string _query;


    #region Init

    public override void Initialise(int dockPosition)
    {
      // Base initialisation runs before InitializeComponent, so the controls exist only after this
      // call; the error-provider setup below depends on that order.
      base.Initialise(dockPosition);

      InitializeComponent();

      // ValidateChart sets errors with the same provider-to-list pairing, so a change to one
      // pairing must be made in both places.
      SetupInteriorErrorProvider(errCategories, _columnsList);
      SetupInteriorErrorProvider(errColumns, _pagesList);
      SetupInteriorErrorProvider(errSeries, _rowsList);
      SetupInteriorErrorProvider(errRows, _sectionsList);

      SetupExteriorErrorProvider(errXYZHierarchy, _xyzHierarchyPanel);
      SetupExteriorErrorProvider(errXMember, xAxisMember);
      SetupExteriorErrorProvider(errYMember, yAxisMember);
      SetupExteriorErrorProvider(errZMember, zAxisMember);
      
      TalmeVio.Excel.UserInterface.Forms.BaseForm.UpdateControls(Controls);
    }

    static void SetupInteriorErrorProvider(ErrorProvider err, ListView ctrl)
    {
      // The icon sits at the middle right with -20 padding, which places it over the inside of the
      // list view's right edge rather than beside it.
      err.SetIconAlignment(ctrl, ErrorIconAlignment.MiddleRight);
      err.SetIconPadding(ctrl, -20);
    }

    static void SetupExteriorErrorProvider(ErrorProvider err, Control ctrl)
    {
      // Exterior icons sit 2 pixels to the left of their control.
      err.SetIconAlignment(ctrl, ErrorIconAlignment.MiddleLeft);
      err.SetIconPadding(ctrl, 2);
    }

    #region Private Methods

    public void SetContext(TalmeVio.Model.WorkbookSet workbookset, TalmeVio.Model.Workbook workbook, SmallMultipleChartController controller, bool forceUpdate)
    {
      // Returns early when nothing is forced and both the workbook set and the controller are the
      // same ones already held, so reselecting the same chart keeps any unapplied edits in
      // _chartCopy.
      if ((forceUpdate == false) && (workbookset == _workbookset) && (controller == _controller))
      {
        // Just UI change for same object - don't update
        return;
      }

      _workbookset = (WorkbookSet)workbookset;
      _workbook = (Workbook)workbook;
      _controller = controller;
      // The auto-apply box is set under UpdatingUI so its handler neither applies the chart nor
      // writes the setting back.
      UpdatingUI = true;
      chkAutoApply.Checked = _workbookset.UserSettings.TaskPaneAutoApply;
      UpdatingUI = false;
      _applyButton.Enabled = !chkAutoApply.Checked;

      gradientPicker.Init(_workbookset);

      // Each range picker is set up against the workbook set only once; later contexts reuse it.
      if (xAxisMember.Initialised == false)
        xAxisMember.InitExcelRangePicker(_workbookset);

      if (yAxisMember.Initialised == false)
        yAxisMember.InitExcelRangePicker(_workbookset);

      if (zAxisMember.Initialised == false)
        zAxisMember.InitExcelRangePicker(_workbookset);

      UpdateControls();

      // Validation runs after the controls are filled so the error icons match the newly loaded
      // chart.
      ValidateChart();
    }

    public void UpdateControls()
    {
      UpdateControls(false);
    }

    /// <summary>
    /// With useOldChartCopy false, a fresh deep copy of the controller's chart replaces _chartCopy.
    /// With true, the current copy is kept, as the range and query dialogs do after they have
    /// changed it.
    /// </summary>
    private void UpdateControls(bool useOldChartCopy)
    {
      try
      {
        UpdatingUI = true;
        // Enabled is set before the null check; Clear then sets it back to false when there is no
        // workbook set or controller.
        Enabled = true;

        if (_workbookset == null || _controller == null)
        {
          // Now you have a chart with no source range
          Clear();
          return;
        }

        if (useOldChartCopy == false)
        {
          // deep copy chart and use clone for UI changes
          _chartCopy = new SmallMultipleChart();
          CopyChart((SmallMultipleChart)_controller.Chart, _chartCopy);
        }


        SetChartTypeComboFromChart();

        // Initialise stuff that doesn't change from the chart - needs doing every time we select a new smallmultiple object.
        if (_chartCopy.DataSourceType == DataSourceTypes.Range)
        {
          #region Select Range From Column List
          // Read just 6 rows for speed.
          MetadataRowsetReaderHandler handler = new MetadataRowsetReaderHandler();

          TalmeVio.Model.Range range = _chartCopy.DataRange;

          if (range.RowCount > 5)
            range = range.Worksheet.Cells[range.Row, range.Column, range.Row + 5, range.Column + range.ColumnCount - 1];

          TalmeVio.View.DataView.ExcelDataReader reader = new TalmeVio.View.DataView.ExcelDataReader(
            _chartCopy.DataRange,
            true,
            _chartCopy.DataRangeReadHiddenCells,
            System.Threading.Thread.CurrentThread.CurrentCulture,
            handler);

          reader.ReadAll();

          // Columns come from the metadata handler filled by the reader. _query is cleared, so a
          // later table query chart has no saved command text to compare against.
          _columns = handler.Columns;
          _query = null;
          _readDataInHiddenCellsButton.Checked = _chartCopy.DataRangeReadHiddenCells;

          _readDataInHiddenCellsButton.Visible = true;
          _selectRangeButton.Visible = true;
          _selectSqlQueryButton.Visible = false;
          #endregion
        }
        else if (_chartCopy.DataSourceType == DataSourceTypes.TableQuery)
        {
          #region Select IQuery
          string chartQuery = _workbookset.DataEngine.GetCommandText(_chartCopy.Query);

          // The query runs again only when no columns are held or the command text differs from
          // the last one run. When it does not run, the toolbar buttons keep their current
          // visibility.
          if (_columns == null || chartQuery != _query)
          {
            TableQueryReader reader = new TableQueryReader();
            _workbookset.DataEngine.ExecuteQueryReader(_chartCopy.Query, reader);
            _columns = reader.Columns;

            _query = chartQuery;      // Only need to run the query again if the IQuery (or its properties) changes
            _readDataInHiddenCellsButton.Visible = false;
            _selectRangeButton.Visible = false;
            _selectSqlQueryButton.Visible = true;
          }
          #endregion
        }

        _sortMembersButton.Checked = _chartCopy.SortITableQueryMembers;

        if (_columns != null)
        {
          // Pruning runs before the lists are refilled, so axes and measures never name a column
          // the source no longer has.
          CheckChartColumns(_chartCopy);

          InitAxisListView(_columnsList, _chartCopy, _chartCopy.CategoryAxis);
          InitAxisListView(_rowsList, _chartCopy, _chartCopy.SeriesAxis);
          InitAxisListView(_pagesList, _chartCopy, _chartCopy.ChartAreaColumnAxis);
          InitAxisListView(_sectionsList, _chartCopy, _chartCopy.ChartAreaRowAxis);

          PopulateAvailableColumnsList();

          // Setting Checked here does not update the chart, because UpdatingUI is true and the
          // handler returns early.
          chkUseZValue.Checked = _chartCopy.HasZValues;

          // This is normally set from the Insert/Edit Dialog, but we must set it based on the XYZ columns
          // because the new dialog doesn't allow users to select XYZ data.
          _selectedMeasures = GetSelectedMeasures();

          // The label is set before the pickers because EnableXYZMemberPickers and
          // PopulateXYZMeasuresCombos look at whether its item is the measures item.
          InitXyzPicker(_chartCopy.XYZHierarchy);
          SetupXYZMemberPickers();
          EnableZSelector();
        }

        chkWrapAreas.Checked = _chartCopy.WrapChartAreas;
        gradientPicker.Gradient = _chartCopy.ValueColorGradient;

        // With InSetup true HierarchiesMoved does nothing, so loading a chart never changes its
        // legend.
        HierarchiesMoved(true);
      }
      finally
      {
        UpdatingUI = false;
      }
    }

    List<RowsetColumn> GetSelectedMeasures()
    {
      // Each measure column is matched to a source column by field name. A measure with no match,
      // such as a kept range variable, adds a null entry.
      return _chartCopy.MeasureColumns.Select(col => _columns.Find(rc => rc.FieldName == col.FieldName.Value)).ToList();
    }

    void CheckChartColumns(SmallMultipleChart chart)
    {
      CheckAxisColumns(chart.CategoryAxis);
      CheckAxisColumns(chart.SeriesAxis);
      CheckAxisColumns(chart.ChartAreaColumnAxis);
      CheckAxisColumns(chart.ChartAreaRowAxis);
      CheckMeasureColumns(chart);
    }

    /// <summary>
    /// A null hierarchy list becomes empty, so later code can call Clear and AddRange on it without
    /// checks.
    /// </summary>
    void CheckAxisColumns(SmallMultipleChart.Axis axis)
    {
      // The loop runs backwards so RemoveAt does not shift entries still to be checked. The
      // measures placeholder name is always kept because it matches no source column.
      if (axis.Hierarchies == null)
      {
        axis.Hierarchies = new List<string>();
      }
      else
      {
        // If a hierarchy is no longer in the query, remove it
        for (int i = axis.Hierarchies.Count - 1; i >= 0; i--)
          if (axis.Hierarchies[i] != "__dummyxl3measureshierarchy__"
            && _columns.Any(col => col.FieldName == axis.Hierarchies[i]) == false)
            axis.Hierarchies.RemoveAt(i);
      }
    }

    void CheckMeasureColumns(SmallMultipleChart chart)
    {
      // Drops every measure that IsColumnSuitableMeasure rejects; range-variable measures are
      // never dropped.
      chart.MeasureColumns.RemoveAll(col => IsColumnSuitableMeasure(col) == false);
    }

    bool IsColumnSuitableMeasure(MeasureColumn testColumn)
    {
      // Cubed variables must be kept (might need unique name checking in the future)
      if (testColumn.FieldName is IRangeVariable)
        return true;

      RowsetColumn rsCol = _columns.Find(realCol => realCol.FieldName == testColumn.FieldName.Value);
      if (rsCol == null)
        return false;

      // Selection is judged against whatever the axis lists and value label hold at the moment of
      // the call; in UpdateControls this runs before they are refilled.
      return IsColumnUnselected(rsCol);
    }


    void PopulateAvailableColumnsList()
    {
      _availableColumnsList.Clear();

      // Only columns not on an axis or in the value label are listed, so each column shows in at
      // most one place.
      _availableColumnsList.Items.AddRange(_columns.Where(IsColumnUnselected).Select(c => new ColumnListViewItem(c)).ToArray());
    }

    bool IsColumnUnselected(RowsetColumn testColumn)
    {
      return IsColumnSelected(testColumn) == false;
    }

    /// <summary>
    /// Items are compared by RowsetColumn reference, so a column counts as selected only when the
    /// same object sits in an axis list or in the value label.
    /// </summary>
    bool IsColumnSelected(RowsetColumn testColumn)
    {
      foreach (ColumnListViewItem col in _columnsList.Items.OfType<ColumnListViewItem>())
        if (col.Column == testColumn)
          return true;

      foreach (ColumnListViewItem col in _rowsList.Items.OfType<ColumnListViewItem>())
        if (col.Column == testColumn)
          return true;

      foreach (ColumnListViewItem col in _pagesList.Items.OfType<ColumnListViewItem>())
        if (col.Column == testColumn)
          return true;

      foreach (ColumnListViewItem col in _sectionsList.Items.OfType<ColumnListViewItem>())
        if (col.Column == testColumn)
          return true;

      if (_xyzHierarchy.Column != null && _xyzHierarchy.Column.Column == testColumn)
        return true;

      return false;
    }

    void InitAxisListView(ListView listView, SmallMultipleChart chart, Axis axis)
    {
      listView.Items.Clear();
      // An undefined axis yields an empty array, so the list ends up empty instead of keeping old
      // items.
      listView.Items.AddRange(GetRowsetColumnItems(chart, axis));
    }

    ColumnListViewItem[] GetRowsetColumnItems(SmallMultipleChart chart, Axis axis)
    {
      if (SmallMultipleChart.AxisDefined(axis))
        return axis.Hierarchies.Select(hier => ColumnListViewItem.CreateColumnListViewItem(hier, _columns)).ToArray();

      return new ColumnListViewItem[0];
    }

    void InitXyzPicker(string xyzColumnName)
    {
      // A null or empty hierarchy name gives a null item, which leaves the label with no column.
      _xyzHierarchy.SetContext(ColumnListViewItem.CreateColumnListViewItem(xyzColumnName, _columns), TextResources.GetString("smXYZHierarchy"));
    }

    void SetupXYZMemberPickers()
    {
      EnableXYZMemberPickers();
      PopulateXYZMeasuresCombos();
      GatherXYZMembers();
    }

    void EnableXYZMemberPickers()
    {
      // The pickers work only when the measures item is in the value label. Then X is enabled for
      // XY charts, Y always, and Z only when the chart has Z values.
      if (_xyzHierarchy.Column != null && _xyzHierarchy.Column.IsMeasures)
      {
        xAxisMember.Enabled = lblXAxis.Enabled = _chartCopy.IsXYChart;
        yAxisMember.Enabled = lblYAxis.Enabled = true;
        zAxisMember.Enabled = _chartCopy.HasZValues;
      }
      else
      {
        xAxisMember.Enabled = lblXAxis.Enabled = false;
        yAxisMember.Enabled = lblYAxis.Enabled = false;
        zAxisMember.Enabled = false;
      }
    }

    void EnableZSelector()
    {
      // The gradient is usable only with Z values and when the series marker is not a bubble; for
      // bubbles the Z value gives the size.
      gradientPicker.Enabled = lblGradient.Enabled = _chartCopy.HasZValues && !(_chartCopy.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == TalmeVio.Model.Charting.MarkerStyleEx.Bubble);
    }

    void PopulateXYZMeasuresCombos()
    {
      if (_xyzHierarchy.Column != null && _xyzHierarchy.Column.IsMeasures)
      {
        // All three pickers get the same list of numeric columns; what each one shows is then
        // chosen from the chart's measure order.
        PopulateMeasuresCombo(yAxisMember);
        PopulateMeasuresCombo(xAxisMember);
        PopulateMeasuresCombo(zAxisMember);

        ExcelRangeComboPicker[] pickers = { yAxisMember, xAxisMember, zAxisMember };
        // Measures are handed out in Y, X, Z order, and the measure index moves on only when a
        // picker is enabled. Example: with two measures and X disabled, Y gets measure 0, X is
        // skipped, and Z gets measure 1 if it is enabled.
        for (int p = 0, m = 0; p < pickers.Length && m < _chartCopy.MeasureColumns.Count; p++)
        {
          if (SetXYZMember(_chartCopy.MeasureColumns[m], pickers[p]))
            m++;
        }
      }
      else
      {
        xAxisMember.Combo.Items.Clear();
        yAxisMember.Combo.Items.Clear();
        zAxisMember.Combo.Items.Clear();
      }
    }

    static bool SetXYZMember(MeasureColumn column, ExcelRangeComboPicker picker)
    {
      // A disabled picker takes no measure and returns false, so the caller gives that measure to
      // the next picker.
      if (picker.Enabled)
      {
        if (column.FieldName is IRangeVariable)
        {
          // Range-variable measures are shown as their worksheet range, not as a list entry.
          picker.SelectedItem = ((IRangeVariable)column.FieldName).Range;
        }
        else
        {
          // Matching is by field name against the combo's entries; when none matches the selection
          // stays as it was, and the method still returns true.
          for (int i = 0; i < picker.Combo.Items.Count; i++)
          {
            if (((MeasureComboItem)picker.Combo.Items[i]).Column.FieldName == column.FieldName.Value)
            {
              picker.Combo.SelectedIndex = i;
              break;
            }
          }
        }

        return true;
      }

      return false;
    }

    void PopulateMeasuresCombo(ExcelRangeComboPicker measureCombo)
    {
      measureCombo.Combo.Items.Clear();
      // Only numeric columns are offered as measures.
      measureCombo.Combo.Items.AddRange(_columns.Where(col => col.DataType == DataTypes.Numeric).Select(col => new MeasureComboItem(col)).ToArray());
    }

    void xyzAxisMember_SelectedIndexChanged(object sender, EventArgs e)
    {
      try
      {
        if (UpdatingUI || _chartCopy == null) //Suspend event handler on setup
          return;

        // Selections are acted on only when the chart has a value hierarchy set.
        if (!string.IsNullOrEmpty(_chartCopy.XYZHierarchy))
        {
          // Removes the new selection from the other pickers and axis lists first, so a column is
          // never both a measure and an axis member, and then rebuilds MeasureColumns from the
          // pickers.
          RemoveSelectionFromOther(sender as ComboBox);
          GatherXYZMembers();
          HierarchiesMoved(false);
          DoAutoApply();
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }

    void RemoveSelectionFromOther(ComboBox protectedAxisCombo)
    {
      // Nothing is removed when the sender is not a ComboBox or its selection is not a measure
      // entry.
      if (protectedAxisCombo == null)
        return;

      MeasureComboItem selectedItem = protectedAxisCombo.SelectedItem as MeasureComboItem;

      if (selectedItem == null)
        return;

      RemoveSelectionFromOther(selectedItem.Column.FieldName, protectedAxisCombo);
    }


    void RemoveSelectionFromOther(ListView protectedlistView)
    {
      // The available list never protects anything, so dropping onto it removes nothing elsewhere.
      if (protectedlistView == null || protectedlistView == _availableColumnsList)
        return;

      // Each item in the given list has its field name removed from every other axis list and
      // picker.
      foreach (ColumnListViewItem item in protectedlistView.Items.OfType<ColumnListViewItem>())
        RemoveSelectionFromOther(item.GetFieldName(), protectedlistView);
    }

    void RemoveSelectionFromOther(string removeFieldName, Control protectedControl)
    {
      // Every target except the protected control is checked: matching picker selections are
      // cleared and matching axis items go back to the available list.
      if (protectedControl != xAxisMember)
        RemoveSelectionFromXyzCombo(xAxisMember, removeFieldName);

      if (protectedControl != yAxisMember)
        RemoveSelectionFromXyzCombo(yAxisMember, removeFieldName);

      if (protectedControl != zAxisMember)
        RemoveSelectionFromXyzCombo(zAxisMember, removeFieldName);

      if (protectedControl != _columnsList)
        MoveColumnsToAvailableList(_columnsList, removeFieldName);

      if (protectedControl != _rowsList)
        MoveColumnsToAvailableList(_rowsList, removeFieldName);

      if (protectedControl != _pagesList)
        MoveColumnsToAvailableList(_pagesList, removeFieldName);

      if (protectedControl != _sectionsList)
        MoveColumnsToAvailableList(_sectionsList, removeFieldName);
    }

    void RemoveSelectionFromXyzCombo(ExcelRangeComboPicker axisCombo, string removeFieldName)
    {

      MeasureComboItem selectedItem = axisCombo.SelectedItem as MeasureComboItem;
      // The picker is cleared only when its selection is a measure entry with the same field name;
      // a selected range stays.
      if (selectedItem != null && selectedItem.Column.FieldName == removeFieldName)
        axisCombo.SelectedItem = null;
    }

    void MoveColumnsToAvailableList(ListView fromListView, string removeFieldName)
    {
      // Only the first matching item moves; by the time this runs each field name is expected to
      // appear at most once per list.
      ColumnListViewItem matched = fromListView.Items.OfType<ColumnListViewItem>().FirstOrDefault(col => col.GetFieldName() == removeFieldName);

      if (matched != null)
        MoveColumnsToAvailableList(matched);
    }

    void GatherXYZMembers()
    {
      // Measure columns are rebuilt from the pickers only when the value hierarchy is the measures
      // item; otherwise MeasureColumns stays as it is.
      if (_chartCopy.XYZHierarchy == "__dummyxl3measureshierarchy__")
      {
        _chartCopy.MeasureColumns.Clear();

        // Rebuilt in Y, X, Z order, the same order PopulateXYZMeasuresCombos uses to read them
        // back.
        AddSelectionItem(_chartCopy.MeasureColumns, yAxisMember);
        AddSelectionItem(_chartCopy.MeasureColumns, xAxisMember);
        AddSelectionItem(_chartCopy.MeasureColumns, zAxisMember);
      }
    }

    void AddSelectionItem(MeasureColumnCollection measuresCollection, ExcelRangeComboPicker memberCombo)
    {
      // Disabled pickers, and pickers with nothing selected, add no measure, so MeasureColumns can
      // hold fewer than three entries.
      if (memberCombo.Enabled)
      {
        object selectedItem = memberCombo.SelectedItem;

        if (selectedItem is MeasureComboItem)
        {
          measuresCollection.Add(new MeasureColumn(((MeasureComboItem)selectedItem).Column.FieldName, AggregateTypes.Sum));
        }
        else if (selectedItem is TalmeVio.Model.Range)
        {
          // A selected worksheet range is wrapped as a range-variable measure, which
          // IsColumnSuitableMeasure always keeps.
          measuresCollection.Add(new MeasureColumn(new StringRangeVariable((TalmeVio.Model.Range)selectedItem), AggregateTypes.Sum));
        }
      }
    }

    #endregion

    public override void Clear()
    {
      try
      {
        // Held during the reset so clearing the pickers does not set off the selection-change
        // handler.
        UpdatingUI = true;
        // The pane stays disabled until UpdateControls sets Enabled again with a workbook set and
        // controller.
        Enabled = false;

        _workbookset = null;
        _workbook = null;
        _controller = null;
        _chartCopy = null;
        _columns = null;
        _selectedMeasures = null;
        _query = null;

        _pagesList.Clear();
        _sectionsList.Clear();
        _rowsList.Clear();
        _columnsList.Clear();

        xAxisMember.SelectedItem = null;
        yAxisMember.SelectedItem = null;
        zAxisMember.SelectedItem = null;
        _availableColumnsList.Clear();
      }
      finally
      {
        UpdatingUI = false;
      }
    }

    #endregion

    private void _applyButton_Click(object sender, EventArgs e)
    {
      try
      {
        // Errors are logged rather than shown.
        ApplyChanges();
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "_applyButton_Click failed");
      }
    }

    public bool IgnoreUpdateRequest { get; set; }

    /// <summary>
    /// The value passed to this setter is ignored.
    /// </summary>
    public bool IsHorizontal { set { } }

    private void chkAutoApply_CheckedChanged(object sender, EventArgs e)
    {
      try
      {
        // Ignored during setup and when no chart is loaded; the setting is then not saved either.
        if (UpdatingUI || _chartCopy == null)
          return;

        // The Apply button is only needed when changes are not applied right away.
        _applyButton.Enabled = !chkAutoApply.Checked;

        // Turning auto-apply on applies any pending edits at once; turning it off only validates.
        DoAutoApply();

        _workbookset.UserSettings.TaskPaneAutoApply = chkAutoApply.Checked;
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }

    private void DoAutoApply()
    {
      // Does nothing while controls are being filled, so edits made by setup code are never
      // applied.
      if (UpdatingUI == false)
      {
        if (chkAutoApply.Checked)
        {
          ApplyChanges();
        }
        else
        {
          ValidateChart();
        }
      }
    }

    /// <summary>
    /// Validates the chart type and the axis hierarchies.
    /// </summary>
    /// <returns>True if validation passed for all chart types.</returns>
    private bool ValidateChart()
    {
      // The copy is synced from the lists first, so validation checks what the user sees rather
      // than what was loaded.
      if (_chartCopy != null)
        UpdateChartFromListViews();

      // Wrapping is allowed only when the pages axis is defined and the sections axis is not.
      chkWrapAreas.Enabled = _chartCopy != null && SmallMultipleChart.AxisDefined(_chartCopy.ChartAreaColumnAxis) && !(SmallMultipleChart.AxisDefined(_chartCopy.ChartAreaRowAxis));

      // All error icons are cleared before the checks, so only problems found in this pass are
      // shown.
      errCategories.SetError(_columnsList, null);
      errColumns.SetError(_pagesList, null);
      errSeries.SetError(_rowsList, null);
      errRows.SetError(_sectionsList, null);
      errXYZHierarchy.SetError(_xyzHierarchyPanel, null);
      errXMember.SetError(xAxisMember, null);
      errYMember.SetError(yAxisMember, null);
      errZMember.SetError(zAxisMember, null);

      // With no chart loaded, validation fails and no icons are shown.
      if (_chartCopy == null)
        return false;

      SmallMultipleChart.ValidationResults validationResults = _chartCopy.Validate();

      if (validationResults == SmallMultipleChart.ValidationResults.OK)
        return true;

      // The result is a set of flags, so several errors can show at once.
      if (validationResults.HasFlag(SmallMultipleChart.ValidationResults.NoCategoryHierarchy))
        errCategories.SetError(_columnsList, TextResources.GetString("SmallMultipleChart.ValidationResults.NoCategoryHierarchy"));

      if (validationResults.HasFlag(SmallMultipleChart.ValidationResults.NoXYZHierarchy))
        errXYZHierarchy.SetError(_xyzHierarchyPanel, TextResources.GetString("SmallMultipleChart.ValidationResults.NoXYZHierarchy"));

      if (validationResults.HasFlag(SmallMultipleChart.ValidationResults.InvalidXYZMembers))
      {
        // Only the pickers that fail IsDDLBOK are marked, not all three.
        if (!IsDDLBOK(xAxisMember))
          errXMember.SetError(xAxisMember, TextResources.GetString("SmallMultipleChart.ValidationResults.InvalidXYZMembers"));
        if (!IsDDLBOK(yAxisMember))
          errYMember.SetError(yAxisMember, TextResources.GetString("SmallMultipleChart.ValidationResults.InvalidXYZMembers"));
        if (!IsDDLBOK(zAxisMember))
          errZMember.SetError(zAxisMember, TextResources.GetString("SmallMultipleChart.ValidationResults.InvalidXYZMembers"));
      }

      if (validationResults.HasFlag(SmallMultipleChart.ValidationResults.NoMeasures))
      {
        // The no-measures error is shown on whichever axis list holds the measures item.
        CheckAxisMeasuresError(errCategories, _columnsList);
        CheckAxisMeasuresError(errColumns, _pagesList);
        CheckAxisMeasuresError(errSeries, _rowsList);
        CheckAxisMeasuresError(errRows, _sectionsList);
      }

      return false;
    }

    private void CheckAxisMeasuresError(ErrorProvider err, ListView axisListView)
    {
      if (ContainsMeasures(axisListView))
        err.SetError(axisListView, TextResources.GetString("SmallMultipleChart.ValidationResults.NoMeasures"));
    }

    /// <summary>
    /// Update the chart's axis hierarchies with the items in the GUI.
    /// </summary>
    private void UpdateChartFromListViews()
    {
      UpdateAxisFromListView(_columnsList, _chartCopy.CategoryAxis);
      UpdateAxisFromListView(_rowsList, _chartCopy.SeriesAxis);
      UpdateAxisFromListView(_pagesList, _chartCopy.ChartAreaColumnAxis);
      UpdateAxisFromListView(_sectionsList, _chartCopy.ChartAreaRowAxis);
      // An empty value label stores null; the measures item stores the placeholder name that
      // GetFieldName returns.
      _chartCopy.XYZHierarchy = _xyzHierarchy.Column == null ? null : _xyzHierarchy.Column.GetFieldName();

      if (_chartCopy.XYZHierarchy == "__dummyxl3measureshierarchy__")
      {
        GatherXYZMembers();
      }
      else
      {
        _chartCopy.MeasureColumns.Clear();

        if (_selectedMeasures != null)
        {
          // Update the chart from the initial selected measures and then delete any hierarchies the user has moved 
          _chartCopy.MeasureColumns.AddRange(_selectedMeasures.Select(col => new MeasureColumn(col.FieldName, AggregateTypes.Sum)));
        }
      }
    }

    private void UpdateAxisFromListView(ListView listView, Axis axis)
    {
      // The axis list is rebuilt from scratch, so its order matches the list view's current order.
      axis.Hierarchies.Clear();

      axis.Hierarchies.AddRange(listView.Items.OfType<ColumnListViewItem>().Select<ColumnListViewItem, string>(lvi => lvi.GetFieldName()));
    }

    private bool IsDDLBOK(ExcelRangeComboPicker picker)
    {
      // A disabled picker always passes. An enabled one fails when its selection is a
      // ColumnListViewItem or a Range; a measure entry or no selection passes.
      if (picker.Enabled)
      {
        object obj = picker.SelectedItem;
        if (obj is ColumnListViewItem || obj is TalmeVio.Model.Range)
        {
          return false;
        }
      }
      return true;
    }

    private void ApplyChanges()
    {
      // Nothing reaches the controller unless validation passes, and validation also syncs the
      // copy from the controls.
      if (ValidateChart())
      {
        try
        {
          // Held true while the controller updates and the event fires, and reset in finally even
          // if either throws.
          IgnoreUpdateRequest = true;

          // When the workbook is no longer valid the pane resets itself instead of applying the
          // copy.
          if (_workbook.IsValid == true)
          {
            _controller.UpdateChart(_chartCopy);
            OnUpdateRequested(EventArgs.Empty);
          }
          else
          {
            this.Clear();
          }
        }
        finally
        {
          IgnoreUpdateRequest = false;
        }
      }
    }

    #region Drag and Drop Columns

    private void _axisListView_ItemDrag(object sender, ItemDragEventArgs e)
    {
      ListView view = sender as ListView;
      ColumnListViewItem col = e.Item as ColumnListViewItem;

      if (view != null && col != null)
      {
        // Once we've started dragging we can't update the screen using ListBox.Items.Clear()
        // or you'll get a "pure abstract method call". This is something to do with COM, which
        // we're using here to do a quick'n'dirty drag and drop (using a simple COM IDataObject)
        // in order to keep the DragDrop code the same as the UserControl version.
        view.DoDragDrop(col, DragDropEffects.Move);
      }
    }

    private void _axisControl_DragOver(object sender, DragEventArgs e)
    {
      // Data of any other type gives null, and the drop is refused.
      ColumnListViewItem col = e.Data.GetData(typeof(ColumnListViewItem)) as ColumnListViewItem;

      // A drop is refused when the measures item would go to the available list, a non-measures
      // column would go to the value label, or a column from the available list would go to a
      // target that holds the measures item.
      if (col == null
        || (col.IsMeasures && sender == _availableColumnsList)
        || (!col.IsMeasures && sender == _xyzHierarchy)
        || (col.ListView == _availableColumnsList && ContainsMeasures(sender)))
      {
        e.Effect = DragDropEffects.None;
      }
      else
      {
        e.Effect = DragDropEffects.Move;
      }
    }

    bool ContainsMeasures(object control)
    {
      // Only list views and the value label can hold the measures item; any other control reports
      // false.
      ListView l = control as ListView;

      if (l != null)
        return l.Items.OfType<ColumnListViewItem>().Any(lvi => lvi.IsMeasures);
        
      if (control == _xyzHierarchy)
        return _xyzHierarchy.Column != null && _xyzHierarchy.Column.IsMeasures;

      return false;
    }

    private void _axisControl_DragDrop(object dropTarget, DragEventArgs e)
    {
      try
      {
        try
        {
          // Held while items move so that picker selections cleared during the move do not set off
          // their own handler.
          UpdatingUI = true;
          ColumnListViewItem draggedColumn = e.Data.GetData(typeof(ColumnListViewItem)) as ColumnListViewItem;

          if (draggedColumn != null)
          {
            ListView targetListView = dropTarget as ListView;

            // An item whose ListView is null came from the value label, which holds its item
            // outside any list view.
            if (targetListView != null && draggedColumn.ListView != null)
            {
              // Dropping onto the list it came from returns at once; the finally still resets
              // UpdatingUI, but DoAutoApply is skipped.
              if (targetListView == draggedColumn.ListView)
                return;

              if (draggedColumn.ListView != _availableColumnsList && targetListView != _availableColumnsList)
              {
                // Two axis (not available list) - just swap them over 
                SwapListViewsColumns(targetListView, draggedColumn.ListView);
              }
              else if (draggedColumn.ListView == _availableColumnsList)
              {
                // to/from available columns list - move dropped column to target list view
                MoveColumnsFromAvailableList(targetListView, draggedColumn);
              }
              else
              {
                // to/from available columns list - move dropped column to available columns list
                MoveColumnsToAvailableList(draggedColumn);
              }

              // Columns now in the target are removed from every other axis list and picker, which
              // keeps each column in one place.
              RemoveSelectionFromOther(targetListView);
            }
            else if (targetListView != null)
            {
              // To a listview
              if (targetListView != _availableColumnsList)
              {
                // Copy the other list back to available columns.
                foreach (ColumnListViewItem item in targetListView.Items.OfType<ColumnListViewItem>().ToArray())
                  MoveColumnsToAvailableList(item);

                SwapListViewsColumns(targetListView, _xyzHierarchy);
              }
              else
              {
                MoveColumnsToAvailableList(draggedColumn);
              }

            }
            else if (dropTarget == _xyzHierarchy)
            {
              // To a label
              if (draggedColumn.ListView == null)
                return;

              // From an axis list only that list's first item moves into the label; the list is
              // cleared and gets the label's previous column.
              if (draggedColumn.ListView == _availableColumnsList)
                MoveColumnsFromAvailableList(_xyzHierarchy, draggedColumn);
              else
                SwapListViewsColumns(draggedColumn.ListView, _xyzHierarchy);
            }

            HierarchiesMoved(false);
          }

        }
        finally
        {
          UpdatingUI = false;
        }

        // Runs after UpdatingUI is reset, since DoAutoApply does nothing while it is true.
        DoAutoApply();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }

    void MoveColumnsToAvailableList(ColumnListViewItem draggedColumn)
    {
      // A null ListView means the item sits in the value label, so the label is cleared instead.
      if (draggedColumn.ListView == null)
        _xyzHierarchy.Clear();
      else
        draggedColumn.ListView.Items.Remove(draggedColumn);

      _availableColumnsList.Items.Add(draggedColumn);
    }

    void MoveColumnsFromAvailableList(ListView targetListView, ColumnListViewItem draggedColumn)
    {
      // The target's existing items go back to the available list first, so a drop replaces the
      // target's contents instead of adding to them.
      ColumnListViewItem[] swapItems = targetListView.Items.OfType<ColumnListViewItem>().ToArray();
      targetListView.Items.Clear();
      _availableColumnsList.Items.AddRange(swapItems);

      _availableColumnsList.Items.Remove(draggedColumn);
      targetListView.Items.Add(draggedColumn);

      // A column placed on an axis stops being a selected measure.
      if (_selectedMeasures != null)
        _selectedMeasures.RemoveAll(col => col == draggedColumn.Column);
    }

    void MoveColumnsFromAvailableList(SingleColumnLabel targetSingleColLabel, ColumnListViewItem draggedColumn)
    {
      // The label holds at most one column; any previous one goes back to the available list.
      ColumnListViewItem swapItem = targetSingleColLabel.Column;

      targetSingleColLabel.Clear();

      if (swapItem != null)
        _availableColumnsList.Items.Add(swapItem);

      _availableColumnsList.Items.Remove(draggedColumn);
      targetSingleColLabel.SetContext(draggedColumn, TextResources.GetString("smXYZHierarchy"));

      if (_selectedMeasures != null)
        _selectedMeasures.RemoveAll(col => col == draggedColumn.Column);
    }

    void SwapListViewsColumns(ListView listView1, ListView listView2)
    {
      // Items are copied to arrays before clearing, because clearing a list would empty the live
      // collections.
      ColumnListViewItem[] listView1Items = listView1.Items.OfType<ColumnListViewItem>().ToArray();
      ColumnListViewItem[] listView2Items = listView2.Items.OfType<ColumnListViewItem>().ToArray();

      listView1.Items.Clear();
      listView2.Items.Clear();

      listView1.Items.AddRange(listView2Items);
      listView2.Items.AddRange(listView1Items);
    }

    void SwapListViewsColumns(ListView listView, SingleColumnLabel singleColLabel)
    {
      // Only the list's first item moves into the label; a null first item leaves the label with
      // no column.
      ColumnListViewItem listViewCol = listView.Items.OfType<ColumnListViewItem>().FirstOrDefault();
      ColumnListViewItem sglabelCol = singleColLabel.Column;
      listView.Items.Clear();

      if (sglabelCol != null)
        listView.Items.Add(sglabelCol);

      singleColLabel.SetContext(listViewCol, TextResources.GetString("smXYZHierarchy"));
    }

    private void HierarchiesMoved(bool InSetup)
    {
      if (InSetup == false)
      {
        // Turn the legend on if we have a series axis
        UpdateAxisFromListView(_rowsList, _chartCopy.SeriesAxis);
        // The legend is shown exactly when the series axis has a hierarchy; the series axis is
        // resynced from its list first so the check sees the current state.
        _chartCopy.Template.Legend.Enabled = SmallMultipleChart.AxisDefined(_chartCopy.SeriesAxis);
      }

    }

    #endregion

    private void SetChartTypeComboFromChart()
    {
      // Fills the picker from the copy's custom chart type and its Y-axis series template.
      smallMultipleChartTypePicker1.SetChartType(
            _chartCopy.CustomChartType,
            _chartCopy.Template.ChartArea.AxisY.SeriesTemplate.Type,
            _chartCopy.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyle,
            _chartCopy.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx);
    }

    private void SetChartTypeFromCombo()
    {
      SmallMultipleChart.CustomChartTypes cct;
      TalmeVio.Model.Charting.SeriesChartType sct;
      TalmeVio.Model.Charting.MarkerStyle ms;
      TalmeVio.Model.Charting.MarkerStyleEx msx;

      smallMultipleChartTypePicker1.GetChartType(out cct, out sct, out ms, out msx);

      // A temporary controller over the copy applies the chart type, so the chart the pane was
      // given is not changed before Apply.
      SmallMultipleChartController controller = new SmallMultipleChartController(_workbookset.DataEngine, _workbook, _chartCopy);
      controller.SetChartType(
        cct,
        sct,
        ms,
        msx,
        default(TalmeVio.Model.Charting.AxisType),
        default(SmallMultipleChart.JavascriptChartOptions.MapPlotTypes),
        BusinessChart.ChartDefs.None);

      if (_chartCopy.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == TalmeVio.Model.Charting.MarkerStyleEx.Bubble)
      {
        // On this path UpdatingUI is not set, so a change to Checked raises
        // chkUseZValue_CheckedChanged, which writes HasZValues and may apply.
        chkUseZValue.Checked = true;
        chkUseZValue.Enabled = false;
        gradientPicker.Enabled = false;
        // For bubbles the Z value sets marker size rather than colour, so the check box is locked
        // on and relabelled.
        chkUseZValue.Text = TextResources.GetString("size");
      }
      else
      {
        chkUseZValue.Checked = _chartCopy.HasZValues;
        chkUseZValue.Enabled = true;
        gradientPicker.Enabled = true;
        chkUseZValue.Text = TextResources.GetString("colour");
      }
    }

    [ComRegisterFunctionAttribute]
    static void ComRegister(Type t)
    {
      // Called on COM registration and unregistration of this type.
      Com.Register(t);
    }

    [ComUnregisterFunctionAttribute]
    static void ComUnregister(Type t)
    {
      Com.Unregister(t);
    }

    private void smallMultipleChartTypePicker1_AfterSelect(object sender, EventArgs e)
    {
      try
      {
        if (UpdatingUI == true)
          return;

        // The chart type is set before the pickers are re-enabled, because which pickers are
        // enabled depends on IsXYChart and HasZValues.
        SetChartTypeFromCombo();
        EnableXYZMemberPickers();
        GatherXYZMembers();
        EnableZSelector();
        DoAutoApply();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }

    private void chkUseZValue_CheckedChanged(object sender, EventArgs e)
    {
      try
      {
        if (UpdatingUI == true)
          return;

        // HasZValues is set before the pickers and gradient are re-enabled, since both checks read
        // it.
        _chartCopy.HasZValues = chkUseZValue.Checked;

        EnableXYZMemberPickers();
        EnableZSelector();
        // Measures are regathered after enabling, so a Z measure is added or dropped along with
        // its picker.
        GatherXYZMembers();
        DoAutoApply();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }

    private void gradientPicker_AfterSelect(Object sender, EventArgs e)
    {
      try
      {
        if (UpdatingUI == true)
          return;

        // The gradient itself is not copied into the chart here.
        DoAutoApply();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }

    private void chkWrapAreas_CheckedChanged(object sender, EventArgs e)
    {
      try
      {
        if (UpdatingUI == true)
          return;

        _chartCopy.WrapChartAreas = chkWrapAreas.Checked;

        DoAutoApply();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }

    private void _axisListView_MouseDoubleClick(object sender, MouseEventArgs e)
    {
      ListView listView = sender as ListView;
      if (listView == null)
        return;

      // we need the measures position to persist.
      ColumnListViewItem hitItem = listView.HitTest(e.Location).Item as ColumnListViewItem;

      // Only double-clicking the measures item opens the measure dialog; other items do nothing.
      if (hitItem == null || hitItem.IsMeasures == false)
        return;

      _selectedMeasures = TableMeasureSelectionForm.ShowDialog(_columns, _selectedMeasures);
      // Each chosen measure is taken off every axis list, so no column is both a measure and an
      // axis member.
      _selectedMeasures.ForEach(RemoveColumnFromAllAxes);
      DoAutoApply();
    }

    void RemoveColumnFromAllAxes(RowsetColumn column)
    {
      RemoveColumnFromAxis(column, _chartCopy.CategoryAxis, _columnsList);
      RemoveColumnFromAxis(column, _chartCopy.SeriesAxis, _rowsList);
      RemoveColumnFromAxis(column, _chartCopy.ChartAreaColumnAxis, _pagesList);
      RemoveColumnFromAxis(column, _chartCopy.ChartAreaRowAxis, _sectionsList);
    }

    void RemoveColumnFromAxis(RowsetColumn column, Axis axis, ListView axisListView)
    {
      // Matches are by RowsetColumn reference, so only items wrapping the same column object are
      // moved back.
      foreach (ColumnListViewItem item in axisListView.Items.OfType<ColumnListViewItem>().Where(lvi => lvi.Column == column))
      {
        MoveColumnsToAvailableList(item);
      }
    }

    private void _selectRangeButton_Click(object sender, EventArgs e)
    {
      try
      {
        using (InsertSmallMultipleChartFromRangeForm frm = new InsertSmallMultipleChartFromRangeForm(_workbookset, _chartCopy))
        {
          if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
          {
            // The form's chart replaces the copy, and UpdateControls(true) keeps it instead of
            // copying the controller's chart again.
            _chartCopy = frm.GetSmallMultipleChart();
            UpdateControls(true);
            DoAutoApply();
          }
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }

    private void _readDataInHiddenCellsButton_Click(object sender, EventArgs e)
    {

      if (UpdatingUI == true)
        return;

      try
      {
        // Toggles the flag on the copy and mirrors the new value on the button.
        _chartCopy.DataRangeReadHiddenCells = _readDataInHiddenCellsButton.Checked = !_chartCopy.DataRangeReadHiddenCells;
        DoAutoApply();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }

    private void _selectSqlQueryButton_Click(object sender, EventArgs e)
    {
      try
      {
        // When the query is edited, UpdateControls(true) keeps the copy, and the changed command
        // text makes the query run again.
        if (TableQueryTypePicker.EditQuery(_workbookset, _workbook, _chartCopy.Query, _chartCopy.Guid, -1, null, null))
        {
          UpdateControls(true);
          DoAutoApply();
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }

    private void _sortMembersButton_Click(object sender, EventArgs e)
    {
      if (UpdatingUI == true)
        return;

      try
      {
        // Toggles member sorting on the copy and mirrors the new value on the button.
        _chartCopy.SortITableQueryMembers = _sortMembersButton.Checked = !_chartCopy.SortITableQueryMembers;
        DoAutoApply();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex);
      }
    }


    #region Tertiary Edit Functions


    public void Refresh(TalmeVio.Model.Workbook book)
    {
    }

    public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
    {
      // Always returns the default value; this pane has no child controls to search.
      return default(T);
    }

    public void ObjectSelected(object selected)
    {
    }

    public void ObjectUpdated(object changed)
    {
    }
    #endregion

    /// <summary>
    /// Wraps a numeric column for the measure pickers; ToString gives the caption shown in the
    /// combo.
    /// </summary>
    class MeasureComboItem
    {
      public RowsetColumn Column { get; private set; }

      public MeasureComboItem(RowsetColumn col)
      {
        Column = col;
      }

      public override string ToString()
      {
        return Column.Caption;
      }
    }

    /// <summary>
    /// List item carrying a source column, or, when IsMeasures is true, the measures placeholder,
    /// which has no column.
    /// </summary>
    public class ColumnListViewItem : ListViewItem
    {
      public RowsetColumn Column { get; private set; }
      public bool IsMeasures { get; private set; }

      public ColumnListViewItem(RowsetColumn column) : this(column.Caption)
      {
        Column = column;
        IsMeasures = false;
      }

      private ColumnListViewItem(string caption) : base(caption)
      {
      }

      public static ColumnListViewItem CreateColumnListViewItem(string name, List<RowsetColumn> columns)
      {
        // A null or empty name gives null, which callers treat as no column.
        if (string.IsNullOrEmpty(name))
          return null;

        if (name == "__dummyxl3measureshierarchy__")
          return CreateMeasuresItem();

        // The name must match a column in the list, since the public constructor reads the
        // column's Caption.
        return new ColumnListViewItem(columns.Find(col => col.FieldName == name));
      }

      public static ColumnListViewItem CreateMeasuresItem()
      {
        // The measures item has a captioned text but a null Column, so code that reads Column
        // checks IsMeasures or null first.
        return new ColumnListViewItem(TextResources.GetString("smMeasuresColumnsCaption")) { IsMeasures = true };
      }

      public string GetFieldName()
      {
        // The measures item maps back to the placeholder name that CheckAxisColumns and
        // GatherXYZMembers look for.
        if (IsMeasures)
          return "__dummyxl3measureshierarchy__";

        return Column.FieldName;
      }
    }
  }
}
