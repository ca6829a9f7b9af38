/*
 * Options control for a small multiple editor that turns edits in its child controls into an
 * UpdateRequested event for its host. Member selections, gradient changes and axis moves each
 * request an update, and axis moves first let the editor view model move the hierarchies.
 * IsCubeBased and IsMaterialStyle are registered dependency properties without metadata, so both
 * default to false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel.TaskPanes {

    /// <summary>
    /// Interaction logic for SmallMultipleOptions.xaml
    /// </summary>
    public partial class SmallMultipleOptions : UserControl {

        public static readonly DependencyProperty IsCubeBasedProperty
            = DependencyProperty.Register("IsCubeBased", typeof(bool), typeof(SmallMultipleOptions));

        public bool IsCubeBased {
            get { return (bool)GetValue(IsCubeBasedProperty); }
            set { SetValue(IsCubeBasedProperty, value); }
        }

        public static readonly DependencyProperty IsMaterialStyleProperty
            = DependencyProperty.Register("IsMaterialStyle", typeof(bool), typeof(SmallMultipleOptions));

        public bool IsMaterialStyle {
            get { return (bool)GetValue(IsMaterialStyleProperty); }
            set { SetValue(IsMaterialStyleProperty, value); }
        }


        public SmallMultipleOptions() {
            InitializeComponent();
        }

        public event EventHandler UpdateRequested;

        private void OnUpdateRequested() {
            UpdateRequested(this, new EventArgs());
        }

        private void MemberPickerDropdown_MemberSelected(object sender, EventArgs e) {
            // Selections raised while the view model is itself updating the member selectors'
            // dimension are not forwarded, so rebuilding the selectors does not request an update.
            if (!ViewModel.UpdatingMemberSelectorsDimension) {
                OnUpdateRequested();
            }
        }

        private void Gradient_DataChanged(object sender, EventArgs<object[]> e) {
            OnUpdateRequested();
        }

        SmallMultipleEditorViewModel ViewModel => DataContext as SmallMultipleEditorViewModel;

        private void axisView_MoveObjectsRequired(object sender, AxisViewModel.MoveObjectsEventArgs e) {
            // The hierarchies are moved before the update is requested, so the host is notified
            // after the new axis layout is in the view model.
            ViewModel.OnMoveHierarchies(e);
            OnUpdateRequested();
        }
    }
}
