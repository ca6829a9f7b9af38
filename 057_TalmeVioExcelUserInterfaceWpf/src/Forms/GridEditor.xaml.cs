/*
 * Hosts the editing window for a grid. Assigning Grid builds a new GridEditorViewModel from the
 * stored application context, hands it to the window and subscribes to its change notifications.
 * Axis controls report hierarchy moves and measure-group choices through event handlers. Moves are
 * forwarded to the view model, and measure-group filters are applied both to the report and to the
 * dimension control. The context must be set before Grid is assigned, and the constructor sets it.
 */
using System;
using System.Windows;
using TalmeVio.Excel.Publication.Advanced;
using TalmeVio.ViewModel.HostedControls;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    public partial class GridEditor : System.Windows.Window, TalmeVio.ViewModel.Forms.IGridEditor
    {
        #region Properties
        /// <summary>
        /// Kept from the constructor because every Grid assignment creates its view model from this
        /// context.
        /// </summary>
        TalmeVio.ViewModel.ApplicationContext _ctx;

        GridEditorViewModel ViewModel
        {
            get { return this.DataContext as GridEditorViewModel; }
        }

        public TalmeVio.Model.Grid Grid
        {
            get { return ViewModel?.Grid; }
            set 
            { 
                 // The handler is removed from the outgoing view model first, so a replaced view
                 // model no longer refreshes this window; only then is the new one created,
                 // installed and subscribed.
                 if (ViewModel != null)
                {
                    ViewModel.PropertyChanged -= Vm_PropertyChanged;
                }

                GridEditorViewModel vm = new GridEditorViewModel(_ctx, value);
                this.InitialiseViewModel(vm);

                vm.PropertyChanged += Vm_PropertyChanged;
            }
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null property name means any property may have changed, so the whole dimension
            // control is rebound rather than a single value.
            if (e.PropertyName == null) // indication hierarchys have moved, might not have any impact on system
            {
                dimension.UpdateDataContext(); // refresh all
            }
        }
        #endregion

        #region Constructor
        public GridEditor(TalmeVio.ViewModel.ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            this.InitialiseWindow();
            
        }
        #endregion

        #region Axis
        /// <summary>
        /// Handle axis events
        /// What to do when the user:
        ///  - moves hierarche froma available to a selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>

        private void UnusedAxisControl_DataChanged(object sender, EventArgs<object[]> e)
        {
            if (e.Data == null)
            {
                return;
            }

            // Data[0] carries a command string and Data[1] its payload; any other command matches
            // no case and is ignored.
            switch (e.Data[0] as string)
            {
                case "moveobjects":
                    ViewModel.OnMoveHierarchies(e.Data[1] as AxisViewModel.MoveObjectsEventArgs);
                    break;

                case "measuregroup":
                    MeasureGroupChanged(e.Data[1] as string[]);
                    break;
            };
        }

       

        #endregion

        #region Event Handlers

        void MeasureGroupChanged(string[] measuregroups)
        {
            // The filter is stored on the report and also pushed to the dimension control, so both
            // hold the same set of visible measure groups.
            ViewModel.Report.VisibleMeasureGroups = measuregroups;

            (dimension.Control as IDimension).SetVisibleMeasureGroups(measuregroups);
        }

        private void axisView_MoveObjectsRequired(object sender, AxisViewModel.MoveObjectsEventArgs e)
        {
            // this method is called when axisview changes axis
            ViewModel.OnMoveHierarchies(e);
        }

        private void axisView_SelectedHierarchyChanged(object sender, EventArgs e)
        {
            var ac = sender as Controls.AxisView;
            // If the sender is not an AxisView, null is passed on as the selected item.
            ViewModel.DimensionSelected(ac?.ViewModel.SelectedItem);
        }
        private void UnusedAxisControl_DataChanged(object sender, EventArgs<object> e)
        {
        }

        #endregion

        
        private void AvailableHierarchies_MeasureGroupSelected(object sender, EventArgs<string[]> e)
        {
            MeasureGroupChanged(e.Data);
        }
    }
}
