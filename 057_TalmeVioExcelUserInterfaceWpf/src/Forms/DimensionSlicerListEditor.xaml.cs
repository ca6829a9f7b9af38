/*
 * Edits a list of dimension slicers and answers the view model's requests to delete one by asking
 * a UI hook. SetContext or the set-only property installs the view model, and the
 * DataContextChanged handler moves the delete subscription to whichever view model is current.
 */
using System.Windows;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Model;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for DimensionSlicerListEditor.xaml
    /// </summary>
    public partial class DimensionSlicerListEditor : Window, IDimensionSlicerListEditor
    {
        public DimensionSlicerListEditor()
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, null);
            DataContextChanged += DimensionSlicerListEditor_DataContextChanged;
        }

        private void DimensionSlicerListEditor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the outgoing view model stops it from still routing delete requests
            // to this window.
            if (e.OldValue is DimensionSlicerListViewModel oldValue)
                oldValue.RequestDeleteSlicer -= Vm_RequestDeleteSlicer;

            if (e.NewValue is DimensionSlicerListViewModel newValue)
                newValue.RequestDeleteSlicer += Vm_RequestDeleteSlicer;
        }

        private void Vm_RequestDeleteSlicer(object sender, EventArgsWithReturnValue<TalmeVio.Model.DimensionSlicer, bool> e)
        {
            // The hook's answer is unboxed to bool, so it must return a boxed bool; null or any
            // other type throws here.
            e.Value = (bool)(DependencyInjection.OnUiHookEvent(this, "DeleteObject", new object[] { e.Data }));
        }

        public DimensionSlicerListViewModel DimensionSlicerListViewModel
        {
            set { WindowBase.InitialiseViewModel(this, value); }
        }

        public void SetContext(DimensionSlicerList list)
        {
            DimensionSlicerListViewModel = new TalmeVio.ViewModel.DimensionSlicerListViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>(), list);
        }
    }
}
