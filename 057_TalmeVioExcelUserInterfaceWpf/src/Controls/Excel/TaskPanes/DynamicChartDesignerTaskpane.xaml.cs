using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ReportDefinition;
using XC = TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel.TaskPanes
{
    /// <summary>
    /// Task pane for the small multiple charts
    /// </summary>
    public partial class DynamicChartDesignerTaskpane : UserControl, IDynamicChartDesignerPane
    {
        #region Private Members

        private PropertyChangedBuffer _updateBuffer;

        private SmallMultipleChart _chartCopy;

        private SmallMultipleChartController _controller;

        /// <summary>
        /// Dimension being dragged was set to compare by
        /// </summary>
        private bool _dimensionDraggedToCompareBy;

        private object _mouseDownControl;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public DynamicChartDesignerTaskpane()
        {
            InitializeComponent();
            var ctxt = ServiceProvider.Current.GetInstance<ApplicationContext>();
            this.DataContext = new SmallMultipleTaskpaneViewModel(ctxt);
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            this.ViewModel.ShowDataRequested += ViewModel_ShowDataRequested;
            this.ViewModel.UpdateSmallMultiple += ViewModel_UpdateSmallMultiple;
            this.ViewModel.RedrawSmallMultiple += ViewModel_RedrawSmallMultiple;
            ViewModel.EditorPropertyChanged += this.ViewModel_EditorPropertyChanged;
            dimension.DataChanged += this.HostedControl_DataChanged;
            // The buffer is built with InvokeUpdateRequested as its callback and 50 as its last
            // argument. It is used once the copied chart has been pushed to the controller.
            _updateBuffer = new PropertyChangedBuffer(Dispatcher, this.InvokeUpdateRequested, 50);
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Handles the PropertyChanged event of the ViewModel
        /// </summary>
        /// <param name="sender">Object generating event</param>
        /// <param name="e">Arguments for this event</param>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a replacement of the whole editor refreshes the title and message. Edits inside
            // the editor arrive through EditorPropertyChanged.
            if (e.PropertyName == "SmallMultipleEditorViewModel")
            {
                UpdateMessageRichText();
                UpdateTitleRichText();
            }
        }
        private void ViewModel_EditorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SelectedHierarchy":
                    // Choosing a hierarchy switches to the dimension tab at index 1. Clearing the
                    // choice leaves the tab as it is.
                    if (this.ViewModel.SmallMultipleEditorViewModel.SelectedHierarchy != null)
                        tabControl.SelectedIndex = 1;
                    break;
                case "Message": UpdateMessageRichText(); break;
                case "Title":  UpdateTitleRichText(); break;
            }
        }

        /// <summary>
        /// Opens a form to show the chart data
        /// </summary>
        private void ViewModel_ShowDataRequested(object sender, EventArgs e)
        {
            // The table, title and format all come from the controller's chart, not the copy being
            // edited, so edits that have not been applied are not shown.
            var builder = new DataTableBuilder(ViewModel.DataEngine, _controller.Chart);
            var title = builder.GetTitle();
            var fmt = builder.GetNumberFormatString();

            DataTable dt = builder.BuildTable();

            FormExtensions.ShowDialog<IDataTableViewer>(f =>
            {
                f.WindowTitle = title;
                f.NumericFormatString = fmt;
                f.DataTable = dt;
            });
        }

        /// <summary>
        /// Handles the UpdateSmallMultiple event of the ViewModel control
        /// </summary>
        private void ViewModel_UpdateSmallMultiple(object sender, EventArgs e)
        {
            OnUpdateRequested();
        }

        /// <summary>
        /// Handles the RedrawSmallMultiple event of the ViewModel control
        /// </summary>
        private void ViewModel_RedrawSmallMultiple(object sender, PropertyChangedEventArgs e)
        {
            OnRedrawRequested(e);
        }

        /// <summary>
        /// Updates the description of the message
        /// </summary>
        private void UpdateMessageRichText()
        {
        }

        /// <summary>
        /// Updates the description of the title
        /// </summary>
        private void UpdateTitleRichText()
        {
        }

        /// <summary>
        /// Updates the rich text box with a new string. Title/Message have to be displayed in the task pane in the xaml
        /// as this is done differently and just unable to use terse and concise xaml,
        /// or probably not possible without another class / converter.
        /// </summary>
        private static void UpdateRichText(System.Windows.Controls.RichTextBox rtb, string txt)
        {
            rtb.Document.Blocks.Clear();

            // A null string leaves the box with its blocks cleared and keeps the old document
            // object.
            if (txt != null)
            {
                System.Windows.Documents.FlowDocument flowDoc = new System.Windows.Documents.FlowDocument();
                System.Windows.Documents.TextRange range = new System.Windows.Documents.TextRange(flowDoc.ContentStart, flowDoc.ContentEnd);

                // An empty string still replaces the document, but with an empty one.
                if (string.IsNullOrEmpty(txt) == false)
                {
                    // The text is encoded as UTF-8 bytes and parsed as RTF into the new document.
                    using (MemoryStream memStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(txt)))
                        range.Load(memStream, System.Windows.DataFormats.Rtf);
                }
                rtb.Document = flowDoc;
            }
        }
        #endregion

        public void ObjectSelected(object selected)
        {
            this.ViewModel?.SmallMultipleEditorViewModel?.ObjectSelected(selected);
        }

        public void ObjectUpdated(object changed)
        {
            this.ViewModel?.SmallMultipleEditorViewModel?.ObjectUpdated(changed);
        }

        public bool IgnoreUpdateRequest { get; set; } = false;

        public bool IsHorizontal { get; set; }

        /// <summary>
        /// Called from an event indicating the Hierarchies or values on axis in the ViewModel have changed
        /// </summary>
        private void SmallMultipleChanged(Dimension dim = null)
        {
            // Allow us to display everything if the user is updating
            FormExtensions.OnUserInteractionOccurred();

            if (dim != null)
            {
                // Drills on the edited dimension are cleared before any update is applied.
                dim.ClearDrills();
            }

            // Without ApplyImmediate the changes stay on the copy until an update is asked for
            // explicitly.
            if (this.ViewModel.ApplyImmediate)
                OnUpdateRequested();
        }

        /// <summary>
        /// Occurs when the user generates an arrangement that requires the SmallMultiple will be updated
        /// </summary>
        public event EventHandler UpdateRequested;

        /// <summary>
        /// Occurs when the visualization should be redrawn
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs> RedrawRequested;

        void OnRedrawRequested(PropertyChangedEventArgs e)
        {
            RedrawRequested?.Invoke(this, e);
        }

        /// <summary>
        /// Populates the axis sent into the method with all the hierarchies on the axis in the small multiple and report model
        /// </summary>
        /// <param name="axis">Axis you want to set the hierarchies of</param>
        /// <param name="report">Report model it's taking from</param>
        private void SetupSMCAxis(SmallMultipleChart.Axis axis, Report report)
        {
            // The axis gets a new list of the report axis's dimension names, in the report's
            // order, replacing whatever it held before.
            axis.Hierarchies = new List<string>(report.Axes[axis.LogicalAxis].Dimensions.Select(d => d.UniqueName));
        }

        /// <summary>
        /// Remove all Dimensions from Z-axis and add them back in one at a time ensuring
        /// at least one exists and the DynamicChartController knows the correct DataContainers are available for XYZ data
        /// </summary>
        private void OnUpdateRequested()
        {
            // If the user isn't assigning to the this small multiple, don't update the report
            // e.g. They've started editing a new small multiple but haven't used the asignTo dialog
            // this must mean the _chartCopy is null.
            if (this._chartCopy == null)
                return;

            // Every chart axis is refreshed from the report before the XYZ and series selections
            // are worked out.
            SetupSMCAxis(_chartCopy.ChartAreaRowAxis, _chartCopy.Report);
            SetupSMCAxis(_chartCopy.ChartAreaColumnAxis, _chartCopy.Report);
            SetupSMCAxis(_chartCopy.SeriesAxis, _chartCopy.Report);
            SetupSMCAxis(_chartCopy.CategoryAxis, _chartCopy.Report);
            SetupSMCAxis(_chartCopy.AnimationAxis, _chartCopy.Report);

            // Assumes that we should only ever have one XYZ dimensions
            var xyz = _chartCopy.Report.Axes[Axes.Z].Dimensions.FirstOrDefault();
            // With no dimension on Z, the XYZ hierarchy is cleared.
            if (xyz != null)
            {
                _chartCopy.XYZHierarchy = xyz.UniqueName;

                // To allow charts to detect shift-click, X/Y/Z selections are stored in two MemberSet objects within the Dimension,
                // so that values above Y are stored in the first MemberSet (known as Set 1, but displayed to the user as Set 2) and 
                // the first two values are stored in the second MemberSet (called Set 2 here, stays with the Dimension, but displayed
                // to the user as Set 1). This keeps Set 2 as the default MemberSet for all XYZ calculations, but still allows charts to spot the difference.
                // 
                // NB Assumes that we always have two MemberSets, one of which may be always be empty
                var firstXSet = xyz.MemberSets.Count > 1 ? xyz.MemberSets[1] : null;
                // The combination mode is read from the first set before the rebuild so it can be
                // restored on index 0 afterwards. With no sets it falls back to Concat.
                var combinationMode = xyz.MemberSets.FirstOrDefault()?.CombinationMode ?? SetFunctionCombinationModes.UnionAll;

                // A chart that needs fewer than three XYZ values but still has Z values gets two
                // selections, Y then Z, so the Z selection takes the place X would otherwise hold.
                if (_chartCopy.RequiredXYZMemberCount < 3 && _chartCopy.HasZValues)
                {
                    // If the chart doesn't use the 3rd Value, remove it
                    // (But only if they don't really want to compare the shapes in the series)
                    AddMembePickerSelections(xyz, 2, this.ViewModel.SmallMultipleEditorViewModel.YAxisSelection, this.ViewModel.SmallMultipleEditorViewModel.ZAxisSelection);
                }
                else
                {
                    // The order Y, X, Z decides which selections survive the count cap. For
                    // example, a required count of 2 keeps Y and X and drops Z.
                    AddMembePickerSelections(xyz, _chartCopy.RequiredXYZMemberCount, this.ViewModel.SmallMultipleEditorViewModel.YAxisSelection, this.ViewModel.SmallMultipleEditorViewModel.XAxisSelection, this.ViewModel.SmallMultipleEditorViewModel.ZAxisSelection);
                }

                if (firstXSet != null)
                {
                    // This re-appends the set captured above, after the picker selections have
                    // been rebuilt.
                    xyz.MemberSets.Add(firstXSet);
                    xyz.MemberSets[0].CombinationMode = combinationMode;
                }
            }
            else
            {
                // Setting this to null marks the chart as having no XYZ hierarchy at all.
                _chartCopy.XYZHierarchy = null;
            }

            // Now we need to calculate the Colour Shading Dimension requirement...
            if (_chartCopy.CustomChartType == SmallMultipleChart.CustomChartTypes.Business)
            {
                var sc = _chartCopy.Report.Axes[Axes.Columns].Dimensions.FirstOrDefault();
                if (sc != null)
                {
                    // Assume that the Calc cols are used by at most the members going through the colour shading dimension:
                    var colourShadingCount = _chartCopy.BusinessChart.Parts.SelectMany(part => part.Series, (part, ser) => new { part, ser }).SelectMany(a => a.ser.CalculationColumns, (a, calc) => calc).DefaultIfEmpty(-1).Max() + 1;
                    AddMembePickerSelections(sc, colourShadingCount, this.ViewModel.SmallMultipleEditorViewModel.FirstSeriesMemberSelection, this.ViewModel.SmallMultipleEditorViewModel.SecondSeriesMemberSelection);
                }
            }

            // Update the chart if it's considered valid
            if (ValidateChart())
            {
                try
                {
                    // We're going to update the report but... We do not want an updated requested from the thing we've just updated = loop
                    IgnoreUpdateRequest = true;

                    if (ViewModel.Workbook.IsValid)
                    {
                        // The copy is edited in the pane and only reaches the controller's chart
                        // here.
                        _controller.UpdateChart(this._chartCopy);
                        // The buffer calls InvokeUpdateRequested on the dispatcher rather than
                        // straight away. That call raises UpdateRequested, refreshes the custom
                        // selection links and clears IgnoreUpdateRequest.
                        _updateBuffer.PropertyChanged();
                    }
                    else
                    {
                        // If we've changed report, make sure the chart doesn't persist because of its selection state, so clear any selection
                        Clear();
                        IgnoreUpdateRequest = false;
                    }
                }
                catch
                {
                    IgnoreUpdateRequest = false;
                }
            }
        }

        private void InvokeUpdateRequested()
        {
            try
            {
                UpdateRequested?.Invoke(this, EventArgs.Empty);
                var lc = new ReportLinkController(ViewModel.Workbook);
                lc.UpdateCustomSelectionLinks(_controller.Chart);
            }
            finally
            {
                IgnoreUpdateRequest = false;
            }
        }

        /// <summary>
        /// Helper method that adds MemberPickerSelections to the Dimension (Z-Axis)
        /// </summary>
        /// <param name="xyz">The Z-axis Dimension</param>
        /// <param name="requiredxyz">The number of MemberSeelctions needed</param>
        /// <param name="selections">The MemberPickerViewModels </param>
        private void AddMembePickerSelections(Dimension xyz, int requiredxyz, params MemberPickerViewModel[] selections)
        {
            // The dimension's selections are cleared first, so this always rebuilds them from the
            // pickers rather than appending to earlier ones.
            xyz.ClearMemberSelections();
            foreach (var selection in selections)
            {
                // Selections beyond the required count are skipped, so the order of the params
                // array decides which ones are kept. A required count of 0 adds nothing after the
                // clear.
                if (xyz.MemberSelections.Count < requiredxyz)
                {
                    xyz.MemberSelections.Add(selection.GetMemberSelection());
                }
            }
        }

        /// <summary>
        /// Validates the chart's HasValidDDs/MemberPickerViewModels and links on the viewmodel chart to ensure that
        /// it has everything it needs for generating images etc
        /// </summary>
        /// <returns>True if everything was validated successfully, false otherwise</returns>
        private bool ValidateChart()
        {
            // Clear all the previous errors generated
            this.ViewModel.SmallMultipleEditorViewModel.ClearErrors();

            if (_chartCopy == null)
                return false;

            return this.ViewModel.SmallMultipleEditorViewModel.ValidateChart();
        }

        /// <summary>
        /// Clears the dynamic charts
        /// </summary>
        public void Clear()
        {
            SetContext(null, null, null, forceUpdate: true);
        }

        /// <summary>
        /// Dispose any hosted controls
        /// </summary>
        public void Dispose()
        {
            // Expect nothing to dispose...
        }

        /// <summary>
        /// Find a Child Control (for example, the Pane that associated with displaying a Subset)
        /// </summary>
        /// <param name="match">The Match Criteria</param>
        public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
        {
            return default(T);
        }

        /// <summary>
        /// Refreshes the task pane
        /// </summary>
        /// <param name="book">Workbook object that was updated</param>
        public void Refresh(Workbook book)
        {
            // SmallMultiples taskpane doesn't refreh
        }

        /// <summary>
        /// Sets the context of the task pane to the specified workbook and small multiple controller, forceUpdate bool indicates whether to update the context anyway
        /// </summary>
        /// <param name="wbs">WorkbookSet Object</param>
        /// <param name="wb">Workbook Object</param>
        /// <param name="controller">SmallMultipleController</param>
        /// <param name="forceUpdate">Bool indicating whether or not to update the context</param>
        public void SetContext(WorkbookSet wbs, Workbook wb, SmallMultipleChartController controller, bool forceUpdate)
        {
            // No context changed...
            if (controller == _controller && !forceUpdate)
                return;
            
            // Every context change starts on the first tab.
            tabControl.SelectedIndex = 0;

            // A null controller drops the copy and the editor and hides the pane. Clear depends on
            // this by passing null with forceUpdate.
            if (controller == null)
            {
                _controller = null;
                _chartCopy = null;
                this.ViewModel.SmallMultipleEditorViewModel = null;
                this.Visibility = Visibility.Collapsed;
                // As taskpane is bindable hiding the taskpane clears the context
                return;
            }

            this.Visibility = Visibility.Visible;

            _controller = controller;

            // Edits are made on a fresh copy of the controller's chart, so nothing changes in the
            // workbook until OnUpdateRequested pushes it back.
            _chartCopy = new XC.SmallMultipleChart();
            SmallMultipleTaskPane.CopyChart(controller, _controller.Chart, _chartCopy);

            var editor = new SmallMultipleEditorViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>(), _chartCopy);
            this.ViewModel.SmallMultipleEditorViewModel = editor;
        }

        private SmallMultipleTaskpaneViewModel ViewModel => this.DataContext as SmallMultipleTaskpaneViewModel;

        private void HostedControl_DataChanged(object sender, EventArgs<object[]> e)
        {
            if (e.Data == null) return;

            // Item 0 is the command name and item 1 its payload. Unknown commands are ignored.
            switch (e.Data[0] as string)
            {
                case "moveobjects":
                    ViewModel.SmallMultipleEditorViewModel.OnMoveHierarchies(e.Data[1] as AxisViewModel.MoveObjectsEventArgs);
                    SmallMultipleChanged();
                    break;
                case "edited":
                    // Only "edited" checks the length, so it may arrive with no dimension and then
                    // skips clearing the drills.
                    Dimension dim = e.Data.Length > 1
                        ? e.Data[1] as Dimension
                        : null;

                    SmallMultipleChanged(dim);
                    break;
                case "measuregroup":
                    MeasureGroupChanged(e.Data[1] as string[]);
                    break;
            }
        }
        
        private void axisView_MoveObjectsRequired(object sender, AxisViewModel.MoveObjectsEventArgs e)
        {
            // We have dragged/dropped something onto this control. Use the event data it generated on the viewModel to
            // invoke the relevant method of the report, that will update the things we want to have updated.
            this._dimensionDraggedToCompareBy = false;
            ViewModel.SmallMultipleEditorViewModel.OnMoveHierarchies(e);
            SmallMultipleChanged();

            // Spot if this is the Business charts Y-Index Value (The compare by Dimension) so I can move to the Series Tab
            // when rewriting the contents of the smc.XYZ collection
            if (ViewModel.SmallMultipleEditorViewModel.Chart.CustomChartType == XC.SmallMultipleChart.CustomChartTypes.Business &&
                e.TargetAxis == Axes.Columns)
            {
                this._dimensionDraggedToCompareBy = true;
            }
        }
        

        private void axisView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A release on a view other than the one pressed, as happens after a drag and drop, is
            // not treated as a selection.
            if (this._mouseDownControl != sender) return; // This prevents drag and drop from being treated as a selection change

            if (((sender as AxisView)?.ViewModel.SelectedItem) != null)
            {
                ViewModel.SmallMultipleEditorViewModel.DimensionSelected((sender as AxisView).ViewModel.SelectedItem);
            }
        }

        private void UserControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The pane's tunnelling preview handler runs before the one on a child AxisView. It
            // resets the control recorded for the press, so only a press that starts on an axis
            // view is remembered.
            _mouseDownControl = null;
            // Leaving Handled false lets the press carry on to the child controls.
            e.Handled = false;
        }

        private void AxisView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // This records which axis view the button went down on, so that MouseUp can tell a
            // click from a drag that ended on a different view.
            _mouseDownControl = sender;
            e.Handled = false;
        }

        private void dimension_DataChanged(object sender, EventArgs<object> e)
        {
        }

        private void DimensionDragged(List<string> list)
        {
            if (list != null && list.Count == 1)
            {
                ViewModel.SmallMultipleEditorViewModel.Report.ReportUpdated();
                ViewModel.SmallMultipleEditorViewModel.DimensionSelected((string)null);
                ViewModel.SmallMultipleEditorViewModel.UpdateSelectedHierarchies();
            }
        }

        private void MeasureGroupChanged(string[] measuregroups)
        {
            // The measure groups are stored on the report and also pushed to the hosted dimension
            // control, so the two stay in step.
            ViewModel.SmallMultipleEditorViewModel.Report.VisibleMeasureGroups = measuregroups;
            ((TalmeVio.ViewModel.HostedControls.IDimension)(object)dimension.Control).SetVisibleMeasureGroups(measuregroups);
        }
        private void SelectedHierarchy_AfterInit(object sender, EventArgs<TalmeVio.ViewModel.HostedControls.IDimension> args)
        {
            TalmeVio.ViewModel.HostedControls.IDimension control = args.Data as TalmeVio.ViewModel.HostedControls.IDimension;
            // These options are turned off on every hosted dimension control as soon as it
            // initialises.
            control.AllowKpiCharts = false;
            control.AllowMicroCharts = false;
            control.ShowDisplayTab = false;
            control.ShowMeasureNumberFormatting = false;
        }
        private void SmallMultipleOptions_UpdateRequested(object sender, EventArgs e)
        {
            OnUpdateRequested();
        }

        private void BusinessChartSeriesOptions_UpdateRequested(object sender, EventArgs e)
        {
            // A drop of the compare-by dimension sends the user back to the first tab once the
            // series options update.
            if (this._dimensionDraggedToCompareBy)
            {
                // Move the visualisation editor back to the charting pane
                tabControl.SelectedIndex = 0;
            }

            if (this.ViewModel.ApplyImmediate)
                OnUpdateRequested();

            // The flag is cleared after one use, so later series updates leave the tab alone.
            this._dimensionDraggedToCompareBy = false;
        }

        private void AvailableHierarchies_MeasureGroupSelected(object sender, EventArgs<string[]> e)
        {
            MeasureGroupChanged(e.Data);
        }
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any change of list selection opens the dimension tab.
            tabControl.SelectedIndex = 1;
        }

        private void VariableSelection_SelectionChanged(object sender, EventArgs e)
        {
            SmallMultipleChanged();
        }
    }
}
