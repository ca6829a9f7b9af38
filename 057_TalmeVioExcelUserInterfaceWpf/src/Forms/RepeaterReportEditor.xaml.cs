/*
 * Edits a repeater report definition. Repeater and DataSource can be set in either order; each
 * setter calls CreateViewModel, which builds a RepeaterEditorViewModel once both are set and
 * subscribes to its property changes. Axis and picker controls report drags and measure group
 * changes through handlers that forward to that view model, and closing with an accepted result is
 * blocked until the filters axis holds a dimension.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels.Repeater;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.ViewModel;
using TalmeVio.Resources;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Wpf.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for RepeaterReportEditor.xaml
    /// </summary>
    public partial class RepeaterReportEditor : Window, IRepeaterReportEditor
    {
        ApplicationContext _ctx;
        TalmeVio.Model.Repeater _repeater;
        TalmeVio.Model.Repeater.DataSource _ds;

        public RepeaterReportEditor(ApplicationContext ctx, TalmeVio.Excel.Model.WorkbookSet wbs)
        {
            _ctx = ctx;
            InitializeComponent();

            WindowBase.InitialiseWindow(this, null);
        }

        private RepeaterEditorViewModel ViewModel
        {
            get { return DataContext as RepeaterEditorViewModel; }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A true DialogResult with no dimension on the filters axis cancels the close and
            // shows the message under the slicerNoDim resource key; a false or unset DialogResult
            // closes without the check.
            if (DialogResult.GetValueOrDefault() && ViewModel.Report.Report.Axes[Axes.Filters].Dimensions.Count == 0)
            {
                e.Cancel = true;
                FormExtensions.MessageBox(TextResources.GetString("slicerNoDim"), null);
            }
            else
                base.OnClosing(e);
        }

        void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null property name means all properties changed, so the hosted controls re-read
            // their data context.
            if (e.PropertyName == null)
            {
                // Update all the hosted controls Datacontext

                axisUnused.UpdateDataContext();
                dimension.UpdateDataContext();
            }
        }

        void axisView_MoveObjectsRequired(object sender, AxisViewModel.MoveObjectsEventArgs e)
        {
            ViewModel.OnMoveHierarchies(e);
        }

        public TalmeVio.Model.Repeater Repeater
        {
            get { return _repeater; }
            set
            {
                _repeater = value;
                CreateViewModel();
            }
        }

        public TalmeVio.Model.Repeater.DataSource DataSource
        {
            get { return _ds; }
            set
            {
                _ds = value;
                CreateViewModel();
            }
        }

        void CreateViewModel()
        {
            // Returns until both values are present, so whichever setter runs second builds the
            // view model.
            if (Repeater == null || DataSource == null) return;

            // Unhooks the previous view model before replacing it, so its change events no longer
            // refresh this window's controls.
            if (ViewModel != null) ViewModel.PropertyChanged -= Vm_PropertyChanged;
            // Only the Cube case builds a view model.
            switch (DataSource.DataSourceType)
            {
                case DataSourceTypes.Cube:
                    var vm = new RepeaterEditorViewModel(_ctx, Repeater, DataSource);
                    WindowBase.InitialiseViewModel(this, vm);
                    vm.PropertyChanged += Vm_PropertyChanged;
                    break;
            }
        }

        private void axisView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The sender is cast with as, so a sender that is not an AxisView, or an empty
            // selection, passes a null name to DimensionSelected.
            var axis = (sender as AxisView);

            // Update the properties dock window with which dimension is selected
            ViewModel.DimensionSelected(axis?.ViewModel.SelectedItem?.UniqueName);
        }

        private void UnusedAxisControl_DataChanged(object sender, EventArgs<object[]> e)
        {
            // Data is a command array: element 0 names the action and element 1 carries its
            // payload, a MoveObjectsEventArgs for moveobjects or a string array of measure group
            // names for measuregroup; an unrecognised or non-string command is ignored.
            if (e.Data != null)
            {
                switch (e.Data[0] as string)
                {
                    case "moveobjects":
                        // Handle MoveObjectsRequired event
                        ViewModel.OnMoveHierarchies(e.Data[1] as AxisViewModel.MoveObjectsEventArgs);
                        break;

                    case "measuregroup":
                        MeasureGroupChanged(e.Data[1] as string[]);
                        break;
                }
            }
        }

        // pickercontrol has changed the measure groups visible on each axis
        void MeasureGroupChanged(string[] measuregroups)
        {
            // Update the VisibleMeasureGroups property in the report
            ViewModel.Report.VisibleMeasureGroups = measuregroups;

            // Update the dimension control with the new measure group list
            (dimension.Control as TalmeVio.ViewModel.HostedControls.IDimension).SetVisibleMeasureGroups(measuregroups);
        }
    }
}
