/*
 * Edits a separate copy of a small multiple chart and writes the edited copy back through the
 * chart's controller. SetContext clones the controller's chart into _chartCopy and wraps it in an
 * editor view model. Events from the hosted dimension control, the axis views, the option panels
 * and the view model all lead to OnUpdateRequested. That method rebuilds the copy's axis hierarchy
 * lists and member selections, validates the copy and passes it to the controller's UpdateChart.
 * It then signals _updateBuffer, whose callback InvokeUpdateRequested raises UpdateRequested,
 * refreshes report links and clears IgnoreUpdateRequest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.Excel.Controller;
using SmallMultipleChartController = TalmeVio.Controller.SmallMultipleChartController;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel.TaskPanes
{
    public partial class SmallMultipleTaskPane : UserControl, ISmallMultipleTaskPane
    {
        /// <summary>
        /// Built with the dispatcher, InvokeUpdateRequested as its callback and 50.
        /// OnUpdateRequested signals it after a successful UpdateChart, so the follow-up work runs
        /// through the buffer rather than inline.
        /// </summary>
        PropertyChangedBuffer _updateBuffer;

        /// <summary>
        /// The edited working copy; null while no controller is set. While it is null,
        /// OnUpdateRequested returns at once and ValidateChart returns false.
        /// </summary>
        SmallMultipleChart _chartCopy;
        SmallMultipleChartController _controller;

        /// <summary>
        /// Set when a dimension is dropped on the Filters axis of a combination chart.
        /// BusinessChartSeriesOptions_UpdateRequested reads it to go back to the first tab and then
        /// resets it.
        /// </summary>
        bool _dimensionDraggedToCompareBy = false;
        /// <summary>
        /// Preview events tunnel from the root, so a press resets this to null in the user
        /// control's handler and then an axis view's handler sets it. axisView_MouseUp compares
        /// against it.
        /// </summary>
        object _mouseDownControl = null;

        public SmallMultipleTaskPane(ApplicationContext ctx)
        {
            this.InitializeComponent();

            // No field holds the view model; the ViewModel property reads it back from
            // DataContext.
            this.DataContext = new SmallMultipleTaskpaneViewModel(ctx);

            this.ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            this.ViewModel.ShowDataRequested += ViewModel_ShowDataRequested;
            this.ViewModel.UpdateSmallMultiple += ViewModel_UpdateSmallMultiple;
            this.ViewModel.RedrawSmallMultiple += ViewModel_RedrawSmallMultiple;
            this.ViewModel.EditorPropertyChanged += ViewModel_EditorPropertyChanged;

            this.dimension.DataChanged += HostedControl_DataChanged;

            _updateBuffer = new PropertyChangedBuffer(Dispatcher, InvokeUpdateRequested, 50);
        }

		void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // When SetContext swaps the editor view model, both rich text boxes are reloaded from
            // the new editor.
            if (e.PropertyName == ("SmallMultipleEditorViewModel"))
            {
                UpdateMessageRichText();
                UpdateTitleRichText();
            }
        }

		void ViewModel_EditorPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SelectedHierarchy":
                    if (ViewModel.SmallMultipleEditorViewModel.SelectedHierarchy != null)
                    {
                        // A selected hierarchy moves to the second tab; a cleared selection leaves
                        // the current tab as it is.
                        tabControl.SelectedIndex = 1;
                    }
                    break;

                case "Message":
                    UpdateMessageRichText();
                    break;

                case "Title":
                    UpdateTitleRichText();
                    break;
            }
        }

        void ViewModel_ShowDataRequested(object sender, EventArgs e)
        {
            // The table is built from the controller's chart, not from _chartCopy, so edits that
            // have not been applied do not appear in the data view.
            var builder = new DataTableBuilder(ViewModel.DataEngine, _controller.Chart);

            string title = builder.GetTitle();

            string fmt = builder.GetNumberFormatString();

            DataTable dt = builder.BuildTable();

            // Copies the title, the number format and the built table onto the viewer that
            // ShowDialog hands to it.
            Action<IDataTableViewer> formInit = f =>
            {
                f.WindowTitle = title;
                f.NumericFormatString = fmt;
                f.DataTable = dt;
            };

            FormExtensions.ShowDialog(formInit);
        }

        public event EventHandler UpdateRequested;

        void ViewModel_UpdateSmallMultiple(object sender, EventArgs e)
        {
            OnUpdateRequested();
        }

        public event EventHandler<System.ComponentModel.PropertyChangedEventArgs> RedrawRequested;

        void OnRedrawRequested(System.ComponentModel.PropertyChangedEventArgs e)
        {
            RedrawRequested?.Invoke(this, e);
        }

        /// <summary>
        /// Makes the edited copy a full copy of the controller's chart, through the chart's XML.
        /// </summary>
        internal static void CopyChart(SmallMultipleChartController controller, TalmeVio.Model.SmallMultipleChart source, TalmeVio.Model.SmallMultipleChart copy)
        {
            copy.Xml = source.Xml;
        }

        void ViewModel_RedrawSmallMultiple(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnRedrawRequested(e);
        }

        void UpdateMessageRichText()
        {
        }

		void UpdateTitleRichText()
		{
			UpdateRichText(this.rtbTitle, ViewModel?.SmallMultipleEditorViewModel?.Title);
		}

		static void UpdateRichText(
			System.Windows.Controls.RichTextBox rtb,
			string txt)
		{
			// Clearing the blocks first means a null text leaves the existing document empty. An
			// empty string gives a new blank document, and any other text is loaded as RTF from
			// its UTF-8 bytes.
			rtb.Document.Blocks.Clear();
			if (txt != null)
			{
				FlowDocument flowDoc = new FlowDocument();
				TextRange range = new TextRange(flowDoc.ContentStart, flowDoc.ContentEnd);
				if (!string.IsNullOrEmpty(txt))
				{
					using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(txt)))
					{
						range.Load(stream, DataFormats.Rtf);
					}
				}

				rtb.Document = flowDoc;
			}
		}

		public void ObjectSelected(object selected)
        {
            ViewModel?.SmallMultipleEditorViewModel?.ObjectSelected(selected);
        }

        public void ObjectUpdated(System.Object changed)
        {
            ViewModel?.SmallMultipleEditorViewModel?.ObjectUpdated(changed);
        }

        /// <summary>
        /// The pane sets this just before UpdateChart and does not read it. It is cleared by
        /// InvokeUpdateRequested, by an invalid workbook, or by a failed update.
        /// </summary>
        public bool IgnoreUpdateRequest { get; set; }

        public bool IsHorizontal { get; set; }

		private void SmallMultipleChanged(TalmeVio.Data.ReportDefinition.Dimension dim = null)
		{
			FormExtensions.OnUserInteractionOccurred();

            // The dimension that was edited loses its drill state before any update. The default
            // of null skips this step, as for moves and variable selection.
            dim?.ClearDrills();

			// Without ApplyImmediate the edit stays on the copy until an options panel or the view
			// model requests an update.
			if (ViewModel.ApplyImmediate)
            {
                OnUpdateRequested();
            }
        }

        void SetupSMCAxis(SmallMultipleChart.Axis axis, Report report)
        {
            // Rebuilds the list in the report axis's dimension order. For example, a report row
            // axis holding dimensions A and B gives ["A","B"]; an axis with no dimensions gives an
            // empty list.
            axis.Hierarchies = new List<string>(from d in report.Axes[axis.LogicalAxis].Dimensions select d.UniqueName);
        }

        void OnUpdateRequested()
        {
            if (_chartCopy == null)
                return;

            // Syncs all five chart axes from the report before the XYZ and compare-by selections
            // are rebuilt.
            SetupSMCAxis(_chartCopy.ChartAreaRowAxis, _chartCopy.Report);
            SetupSMCAxis(_chartCopy.ChartAreaColumnAxis, _chartCopy.Report);
            SetupSMCAxis(_chartCopy.SeriesAxis, _chartCopy.Report);
            SetupSMCAxis(_chartCopy.CategoryAxis, _chartCopy.Report);
            SetupSMCAxis(_chartCopy.AnimationAxis, _chartCopy.Report);

            // The first dimension on the report's X axis acts as the XYZ hierarchy; an empty X
            // axis sets XYZHierarchy to null.
            var xyz = _chartCopy.Report.Axes[Axes.X].Dimensions.FirstOrDefault();
            if (xyz != null)
            {
                _chartCopy.XYZHierarchy = xyz.UniqueName;

                // The second member set and the first set's combination mode are captured before
                // the selections are rebuilt. The set is then added back and the mode restored;
                // the mode falls back to Union when there is no first set.
                var memberSet2 = xyz.MemberSets.Count > 1 ? xyz.MemberSets[1] : null;
                var comboMode = xyz.MemberSets.FirstOrDefault()?.CombinationMode ?? SetFunctionCombinationModes.Union;

                // With Z values and fewer than 3 required members, the pickers are taken as Y then
                // Z. Otherwise they are taken as Y, X, Z and cut to the required count: a count of
                // 2 gives Y and X, and 3 gives Y, X and Z.
                if (_chartCopy.RequiredXYZMemberCount < 3 && _chartCopy.HasZValues)
                {
                    AddMembePickerSelections(xyz, 2, ViewModel.SmallMultipleEditorViewModel.YAxisSelection, ViewModel.SmallMultipleEditorViewModel.ZAxisSelection);
                }
                else
                {
                    AddMembePickerSelections(xyz, _chartCopy.RequiredXYZMemberCount, ViewModel.SmallMultipleEditorViewModel.YAxisSelection, ViewModel.SmallMultipleEditorViewModel.XAxisSelection, ViewModel.SmallMultipleEditorViewModel.ZAxisSelection);
                }

                if (memberSet2 != null)
                {
                    xyz.MemberSets.Add(memberSet2);

                    xyz.MemberSets[0].CombinationMode = comboMode;
                }
            }
            else
            {
                _chartCopy.XYZHierarchy = null;
            }

            if (_chartCopy.CustomChartType == SmallMultipleChart.CustomChartTypes.Combination)
            {
                var compareBy = _chartCopy.Report.Axes[Axes.Filters].Dimensions.FirstOrDefault();
                if (compareBy != null)
                {
                    // Highest calculation column index over every series of every part, plus one.
                    // Columns 0 and 1 give 2, so both series pickers are used. No columns give -1
                    // + 1 = 0, so the selections are cleared and none are added.
                    int reqdSeries = _chartCopy.BusinessChart.Parts.SelectMany(part => part.Series, (part, ser) => new { part, ser }).SelectMany(a => a.ser.CalculationColumns, (a, calc) => calc).DefaultIfEmpty(-1).Max() + 1;
                    AddMembePickerSelections(compareBy, reqdSeries,  ViewModel.SmallMultipleEditorViewModel.FirstSeriesMemberSelection, ViewModel.SmallMultipleEditorViewModel.SecondSeriesMemberSelection);
                }
            }

            if (ValidateChart())
            {
                try
                {
                    // On the success path the flag stays true until the buffered
                    // InvokeUpdateRequested clears it.
                    IgnoreUpdateRequest = true;

                    if (ViewModel.Workbook.IsValid)
                    {
                        _controller.UpdateChart(_chartCopy);
                        _updateBuffer.PropertyChanged();
                    }
                    else
                    {
                        // Clear hides the pane and drops the controller and copy, because the
                        // workbook can no longer take the update.
                        Clear();
                        IgnoreUpdateRequest = false;
                    }
                }
                catch
                {
                    // A failed update resets the flag, and the exception is not rethrown.
                    IgnoreUpdateRequest = false;
                }
            }
        }

        void InvokeUpdateRequested()
        {
            try
            {
                UpdateRequested?.Invoke(this, EventArgs.Empty);

                // After the listeners run, custom selection links are refreshed against the
                // controller's chart. The finally block clears the flag even if a listener throws.
                var rlc = new ReportLinkController(ViewModel.Workbook);
                rlc.UpdateCustomSelectionLinks(_controller.Chart);
            }
            finally
            {
                IgnoreUpdateRequest = false;
            }
        }

        private void AddMembePickerSelections(TalmeVio.Data.ReportDefinition.Dimension xyz, int requiredxyz, params TalmeVio.ViewModel.MemberPickerViewModel[] selections)
        {
            // Existing selections are cleared first. Pickers are then added in the order given
            // until the count reaches requiredxyz, so extra pickers are ignored and a value of 0
            // or less adds none.
            xyz.ClearMemberSelections();

            foreach (var mpvm in selections)
            {
                if (xyz.MemberSelections.Count < requiredxyz)
                    xyz.MemberSelections.Add(mpvm.GetMemberSelection());
            }
        }

        bool ValidateChart()
        {
			// Errors are cleared before the null check, so old messages disappear even when there
			// is no chart to validate.
			this.ViewModel.SmallMultipleEditorViewModel.ClearErrors();

            if (_chartCopy == null)
            {
                return false;
            }

            return this.ViewModel.SmallMultipleEditorViewModel.ValidateChart();
        }

        public void Clear()
        {
            // forceUpdate is true so the early return in SetContext cannot skip the reset.
            SetContext(null, null, null, true);
        }

        public void Dispose()
        {
        }

        public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
        {
            return default(T);
        }

        public void Refresh(TalmeVio.Model.Workbook book)
        {
        }

        public void SetContext(WorkbookSet wbs, Workbook wb, SmallMultipleChartController controller, bool forceUpdate)
        {
            // Passing the same controller without forcing keeps any edits not yet applied and the
            // current tab.
            if (controller == _controller && !forceUpdate)
            {
                return;
            }

            // Every switch of context, including a reset to null, starts on the first tab.
            tabControl.SelectedIndex = 0;

            if (controller == null)
            {
                _controller = null;
                _chartCopy = null;

                this.ViewModel.SmallMultipleEditorViewModel = null;
                Visibility = Visibility.Hidden;
                return;
            }

            Visibility = Visibility.Visible;

            _controller = controller;

            // A fresh copy each time, so editing starts from the controller's current chart.
            _chartCopy = new TalmeVio.Excel.Model.SmallMultipleChart();
            CopyChart(controller, _controller.Chart, _chartCopy);

            // The editor gets its ApplicationContext from the service locator, not the one passed
            // to the constructor.
            var vm = new SmallMultipleEditorViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>(), _chartCopy);

            this.ViewModel.SmallMultipleEditorViewModel = vm;
        }

        private SmallMultipleTaskpaneViewModel ViewModel
        {
            get { return this.DataContext as SmallMultipleTaskpaneViewModel; }
        }

        void HostedControl_DataChanged(object sender, EventArgs<object[]> e)
        {
            // Data[0] names the command. For "moveobjects", Data[1] carries MoveObjectsEventArgs;
            // for "edited", it optionally carries a Dimension; for "measuregroup", it carries a
            // string array. Other commands are ignored.
            if (e.Data != null)
            {
                switch (e.Data[0] as string)
                {
                    case "moveobjects":
                        ViewModel.SmallMultipleEditorViewModel.OnMoveHierarchies(e.Data[1] as AxisViewModel.MoveObjectsEventArgs);
                        SmallMultipleChanged();
                        break;

                    case "edited":
                        SmallMultipleChanged(e.Data.Length > 1 ? e.Data[1] as TalmeVio.Data.ReportDefinition.Dimension : null);
                        break;

                    case "measuregroup":
                        MeasureGroupChanged(e.Data[1] as string[]);
                        break;
                }
            }

            return;
        }

        private void axisView_MoveObjectsRequired(object sender, TalmeVio.ViewModel.ReportDefinition.AxisViewModel.MoveObjectsEventArgs e)
        {
            // Reset on every move and set again only for a combination chart whose target is the
            // Filters axis, which OnUpdateRequested treats as the compare-by dimension.
            _dimensionDraggedToCompareBy = false;

            ViewModel.SmallMultipleEditorViewModel.OnMoveHierarchies(e);
            SmallMultipleChanged();

            if ((ViewModel.SmallMultipleEditorViewModel.Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.Combination) && (e.TargetAxis == Axes.Filters))
            {
                _dimensionDraggedToCompareBy = true;
            }
        }

        private void axisView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Selection acts only when press and release happen on the same axis view, so a drag
            // that ends on another view selects nothing.
            if (this._mouseDownControl == sender)
            {
                AxisView axisView = sender as AxisView;

                if ((axisView != null) && (axisView.ViewModel.SelectedItem != null))
                {
                    ViewModel.SmallMultipleEditorViewModel.DimensionSelected(axisView.ViewModel.SelectedItem);
                }
            }
        }

        private void UserControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _mouseDownControl = null;
            // Leaves the event unhandled so it keeps travelling to the axis views and other
            // controls.
            e.Handled = false;
        }

        private void AxisView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _mouseDownControl = sender;
            e.Handled = false;
        }

        private void dimension_DataChanged(object sender, EventArgs<object> e)
        {
        }

        private void DimensionDragged(List<string> list)
        {
            // Acts only when exactly one item was dragged. It refreshes the report, clears the
            // selected dimension and resyncs the hierarchy selections.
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
			// control, so both filter the same way.
			ViewModel.SmallMultipleEditorViewModel.Report.VisibleMeasureGroups = measuregroups;

			((TalmeVio.ViewModel.HostedControls.IDimension)dimension.Control).SetVisibleMeasureGroups(measuregroups);
        }

        private void SelectedHierarchy_AfterInit(object sender, EventArgs<TalmeVio.ViewModel.HostedControls.IDimension> args)
        {
            var du = args.Data;

            // Hides the KPI, micro chart, display tab and number formatting options for the
            // selected hierarchy's editor.
            du.AllowKpiCharts = false;
            du.AllowMicroCharts = false;
            du.ShowDisplayTab = false;
            du.ShowMeasureNumberFormatting = false;
        }

		private void SmallMultipleOptions_UpdateRequested(object sender, EventArgs e)
        {
            // An options panel's request updates even when ApplyImmediate is off.
            OnUpdateRequested();
        }

		private void BusinessChartSeriesOptions_UpdateRequested(object sender, EventArgs e)
        {
            // After a compare-by drop, goes back to the first tab. The flag is reset whether or
            // not an update runs.
            if (_dimensionDraggedToCompareBy)
            {
                tabControl.SelectedIndex = 0;
            }

            if (ViewModel.ApplyImmediate)
            {
                OnUpdateRequested();
            }

            _dimensionDraggedToCompareBy = false;
        }

		private void AvailableHierarchies_MeasureGroupSelected(object sender, EventArgs<string[]> e)
        {
            MeasureGroupChanged(e.Data);
        }

		private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any list view selection change moves to the second tab.
            tabControl.SelectedIndex = 1;
        }

		private void VariableSelection_SelectionChanged(object sender, EventArgs e)
        {
            // Goes through SmallMultipleChanged so the change follows ApplyImmediate.
            SmallMultipleChanged();
        }
    }
}
