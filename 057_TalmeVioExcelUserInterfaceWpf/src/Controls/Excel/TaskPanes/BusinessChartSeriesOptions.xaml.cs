/*
 * Passes series member choices and axis moves from the child views into the
 * SmallMultipleEditorViewModel held as DataContext, then raises UpdateRequested so the host can
 * refresh. The two member handlers store the sending picker's MemberPickerViewModel as the first
 * or second series selection. They raise no update while the view model reports
 * UpdatingMemberSelectorsDimension. Axis moves go to OnMoveHierarchies before the update is
 * raised. IsMaterialStyle is a dependency property that XAML styling can bind to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel.TaskPanes
{
    /// <summary>
    /// Interaction logic for BusinessChartSeriesOptions.xaml
    /// </summary>
    public partial class BusinessChartSeriesOptions : UserControl
    {
        public BusinessChartSeriesOptions()
        {
            this.InitializeComponent();
        }

        #region Events
        public event System.EventHandler? UpdateRequested;
        private void OnUpdateRequested()
        {
            UpdateRequested(this, new System.EventArgs());
        }
        #endregion

        #region Event Handlers 
        private void MemberPickerDropdown_FirstSeriesMemberSelected(object sender, System.EventArgs e)
        {
            // The picker's DataContext is cast directly, so each dropdown wired to this handler
            // must be bound to a MemberPickerViewModel or the cast throws.
            this.ViewModel.FirstSeriesMemberSelection = (TalmeVio.ViewModel.MemberPickerViewModel)((MemberPickerDropdown)sender).DataContext;
            // While the view model is itself resetting the selectors for a new dimension, the
            // selection is stored but no update is requested.
            if (!this.ViewModel.UpdatingMemberSelectorsDimension)
                OnUpdateRequested();
        }

        private void MemberPickerDropdown_SecondSeriesMemberSelected(object sender, System.EventArgs e)
        {
            this.ViewModel.SecondSeriesMemberSelection = (TalmeVio.ViewModel.MemberPickerViewModel)((MemberPickerDropdown)sender).DataContext;
            if (!this.ViewModel.UpdatingMemberSelectorsDimension)
                OnUpdateRequested();
        }

        /// <summary>
        /// Yields null when DataContext is another type, and the handlers dereference it directly,
        /// so they need the XAML to supply a SmallMultipleEditorViewModel.
        /// </summary>
        private SmallMultipleEditorViewModel ViewModel
        {
            get
            {
                return this.DataContext as SmallMultipleEditorViewModel;
            }
        }

        private void axisView_MoveObjectsRequired(object sender, AxisViewModel.MoveObjectsEventArgs e)
        {
            // The hierarchies are moved before the update is raised, so the host refreshes against
            // the new axis layout.
            ViewModel.OnMoveHierarchies(e);
            OnUpdateRequested();
        }

        private void axisView_BusinessChartSplitMoveRequired(object sender, AxisViewModel.MoveObjectsEventArgs e)
        {
            //do nothing for now
        }
        #endregion

        #region UI event
        private void AxisView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            AxisView av = sender as AxisView;
            //force property refresh if same dimension selected. Bug mean whatever is shown isn't refreshed
            if (av != null && av.ViewModel.SelectedItem != null)
                ViewModel.DimensionSelected(av.ViewModel.SelectedItem);
        }
        #endregion UI event

        #region Dependency Properties

        /// <summary>
        /// Registered without metadata, so the default value is false.
        /// </summary>
        public static readonly DependencyProperty IsMaterialStyleProperty = DependencyProperty.Register(nameof(IsMaterialStyle), typeof(bool),
            typeof(BusinessChartSeriesOptions));

        public bool IsMaterialStyle
        {
            get { return (bool)GetValue(IsMaterialStyleProperty); }
            set { SetValue(IsMaterialStyleProperty, value); }
        }
        #endregion Dependency Properties
    }
}
