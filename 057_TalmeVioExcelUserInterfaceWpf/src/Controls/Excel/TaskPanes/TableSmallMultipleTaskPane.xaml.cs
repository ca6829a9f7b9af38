/*
 * Task pane that edits a table-based small multiple chart on a private copy and pushes the copy
 * back to the chart's controller. SetContext attaches a controller, copies its chart and wraps the
 * copy in an editor view model. View model events, option changes and popup closes all go through
 * OnUpdateRequested. That method rebuilds the copy's measure columns from the X/Y/Z pickers or
 * refreshes measures, validates, writes the copy to the controller and signals the buffer, whose
 * callback raises UpdateRequested. IgnoreUpdateRequest stays set from the controller write until
 * that callback finishes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ReportDefinition;
using Workbook = TalmeVio.Model.Workbook;
using WorkbookSet = TalmeVio.Model.WorkbookSet;


namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel.TaskPanes {
    /// <summary>
    /// Interaction logic for TableSmallMultipleTaskPane.xaml
    /// </summary>
    public partial class TableSmallMultipleTaskPane : System.Windows.Controls.UserControl, ITableSmallMultipleTaskPane {
        readonly PropertyChangedBuffer _updateBuffer;
        /// <summary>
        /// Working copy that all edits change. It is null while no controller is attached, which
        /// makes OnUpdateRequested and ValidateChart return early.
        /// </summary>
        TalmeVio.Model.SmallMultipleChart _chartCopy;
        SmallMultipleChartController _controller;
        TableSmallMultipleEditorViewModel _tableEditorVM;

 

        public TableSmallMultipleTaskPane(ApplicationContext ctx) {
            InitializeComponent();

            DataContext = new SmallMultipleTaskpaneViewModel(ctx);
            ViewModel.ShowDataRequested += ViewModel_ShowDataRequested;
            ViewModel.UpdateSmallMultiple += ViewModel_UpdateSmallMultiple;
            _updateBuffer = new PropertyChangedBuffer(Dispatcher, InvokeUpdateRequested, 50);

        }


        private void ViewModel_ShowDataRequested(object sender, EventArgs e) {
            // The table is built from the controller's chart, not from the working copy.
            var builder = new DataTableBuilder( ViewModel.DataEngine, _controller.Chart);
            var title = builder.GetTitle();
            var fmt = builder.GetNumberFormatString();
            var dt = builder.BuildTable();

            FormExtensions.ShowDialog<IDataTableViewer>(
                f => {
                    f.WindowTitle = title;
                    f.NumericFormatString = fmt;
                    f.DataTable = dt;
                });
        }

        private void ViewModel_UpdateSmallMultiple(object sender, EventArgs e) {
            OnUpdateRequested();
        }

        /// <summary>
        /// Selectively stop short-circuiting during update... some may cause undo, so
        /// set to prevent refresh
        /// </summary>
        public bool IgnoreUpdateRequest { get; set; }



        public bool IsHorizontal { get; set; }

        public event EventHandler UpdateRequested;

        public event EventHandler<PropertyChangedEventArgs> RedrawRequested;


        void SmallMultipleChanged(TalmeVio.Data.ReportDefinition.Dimension dim = null) {

            // Records the interaction and clears drills on the changed dimension if one is given.
            // It requests an update only when the view model applies changes immediately.
            FormExtensions.OnUserInteractionOccurred();

            dim?.ClearDrills();

            if (ViewModel.ApplyImmediate) {
                OnUpdateRequested();
            }
        }


        void OnUpdateRequested() {
            if (_chartCopy == null) return;

            // With an XYZ hierarchy the measure columns come from the pickers. Otherwise the table
            // editor refreshes its measures only when it uses them.
            if (!string.IsNullOrEmpty(_chartCopy.XYZHierarchy)) {
                // Example: a chart needing 2 members with Z values gets columns from Y, then Z.
                // One needing 3 gets Y, X, Z in that order. One needing 2 without Z values gets Y
                // and X only.
                if (_chartCopy.RequiredXYZMemberCount < 3 && _chartCopy.HasZValues) {
                    AddXYZSelection(2, ViewModel.SmallMultipleEditorViewModel.YAxisSelection, ViewModel.SmallMultipleEditorViewModel.ZAxisSelection);
                } else {
                    AddXYZSelection(_chartCopy.RequiredXYZMemberCount, ViewModel.SmallMultipleEditorViewModel.YAxisSelection, ViewModel.SmallMultipleEditorViewModel.XAxisSelection, ViewModel.SmallMultipleEditorViewModel.ZAxisSelection);
                }
            } else {
                if(_tableEditorVM.UsingMeasures) _tableEditorVM.UpdateMeasures();
            }

            if (ValidateChart()) {

                try {
                    // Set before writing to the controller. On success it stays set until the
                    // buffered InvokeUpdateRequested clears it. If an exception occurs, it is
                    // swallowed and the flag is reset here.
                    IgnoreUpdateRequest = true;
                    if(ViewModel.Workbook.IsValid) {
                        _controller.UpdateChart(_chartCopy);    // to the controller's chart

                        _updateBuffer.PropertyChanged();
                    } else {
                        Clear();
                    }
                } catch { 
                    IgnoreUpdateRequest = false;
                }
            }
        }

        void InvokeUpdateRequested() {
            try {
                UpdateRequested?.Invoke(this, EventArgs.Empty);
                (new ReportLinkController(ViewModel.Workbook)).UpdateCustomSelectionLinks(_controller.Chart);
            } finally {
                // Runs in finally so the flag is cleared even if a handler or the link update
                // throws.
                IgnoreUpdateRequest = false;
            }
        }

        /// <summary>
        /// Columns are rebuilt from scratch on each call. A range picker takes priority over a
        /// named member. Null pickers, and pickers with neither a range nor a selected name, are
        /// skipped without using a slot. So with 2 required and a null Y picker, X and Z fill the
        /// two columns.
        /// </summary>
        void AddXYZSelection(int requiredxyz, params MemberPickerViewModel[] selections) {
            _chartCopy.MeasureColumns.Clear();
            foreach (var sel in selections) {
                if (_chartCopy.MeasureColumns.Count < requiredxyz && sel != null) {

                    MeasureColumn col = null;
                    if (sel.UseRange) {
                        col = new MeasureColumn(new StringRangeVariable(sel.Range), AggregateTypes.Last);
                    } else if (!string.IsNullOrEmpty(sel.SelectedUniqueName)) {
                        col = new MeasureColumn(sel.SelectedUniqueName, AggregateTypes.Last);
                    }

                    if (col != null) {
                        _chartCopy.MeasureColumns.Add(col);
                    }
                }
            }

        }

        bool ValidateChart() {

            // Errors are cleared first so messages from an earlier failed validation do not
            // remain. An invalid setup reported by the chart builder is shown to the user and
            // fails validation.
            ViewModel.SmallMultipleEditorViewModel.ClearErrors();

            if (_chartCopy == null) return false;

            if (!ViewModel.SmallMultipleEditorViewModel.ValidateChart()) {
                return false;
            }

            try {
                var chartCopy = ViewModel.SmallMultipleEditorViewModel.Chart as TalmeVio.Excel.Model.SmallMultipleChart;

                ServiceProvider.Current.GetInstance<SmallMultipleChartBuilder>(new ServiceProvider.TypedParameter(typeof(TalmeVio.Model.SmallMultipleChart), chartCopy))
                .Validate();

            } catch (RowsetToQueryReaderConvertor.InvalidSetupException e) {
                FormExtensions.MessageBox(e);
                return false;
            }

            return true;

        }


        /// <summary>
        /// forceUpdate makes SetContext run even when no controller is attached, so the pane ends
        /// collapsed with its controller, copy and editor view model released.
        /// </summary>
        public void Clear() { SetContext(null, null, null, true); }

        public void Dispose() { }

        public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer {
            return default;
        }

        public void Refresh(Workbook book) { }

        /// <summary>
        /// Allow external access to controller.
        /// </summary>
        /// <param name="wbs"></param>
        /// <param name="wb"></param>
        /// <param name="controller"></param>
        public void SetContext(WorkbookSet wbs, Workbook wb, SmallMultipleChartController controller, bool forceUpdate) {

            // Re-attaching the same controller does nothing unless forced.
            if (controller == _controller && !forceUpdate) return;

            if (controller == null) {
                _controller = null;
                _chartCopy = null;
                ViewModel.SmallMultipleEditorViewModel = null;

                Visibility = Visibility.Collapsed;

                return;
            }

            Visibility = Visibility.Visible;
            _controller = controller;

            // The controller's chart is copied so edits stay off it until OnUpdateRequested writes
            // them back through the controller.
            _chartCopy = new TalmeVio.Excel.Model.SmallMultipleChart();
     
            SmallMultipleTaskPane.CopyChart(controller, _controller.Chart, _chartCopy);

            // A new editor view model is built for each copy. It is also kept in _tableEditorVM
            // for measure updates.
            _tableEditorVM = new TableSmallMultipleEditorViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>(), _chartCopy);
            ViewModel.SmallMultipleEditorViewModel = _tableEditorVM;
       
        }

        SmallMultipleTaskpaneViewModel ViewModel => DataContext as SmallMultipleTaskpaneViewModel;


        void SmallMultipleOptions_UpdateRequested(object sender, EventArgs e) {
            OnUpdateRequested();
        }

        private void Popup_Closed(object sender, EventArgs e) {
            OnUpdateRequested();
        }

        public void ObjectSelected(object selected) { }

        public void ObjectUpdated(object changed) { }
    }
}
