/*
 * Picker window that lets the user choose a workbook object from a tree. The view model is created
 * in the constructor but bound only when Init runs, so the Show flags, which forward straight to
 * it, can be set first. Each change of the tree's selection then records the chosen object, which
 * SelectedObject reports.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    using TalmeVio.ViewModel;
    using TalmeVio.ViewModel.Forms;
    using TalmeVio.ViewModel.WorkbookObjects;

    /// <summary>
    /// Interaction logic for WorkbookDependenciesObjectPicker.xaml
    /// </summary>
    public partial class WorkbookDependenciesObjectPicker : Window, IWorkbookDependenciesObjectPicker
    {
        private WorkbookObjectExplorerViewModel _vm;
        private object _selectedObject;

        public WorkbookDependenciesObjectPicker(ApplicationContext ctx)
        {
            this.InitializeComponent();
            _vm = new WorkbookObjectExplorerViewModel(ctx);
            this.InitialiseWindow(null);
        }

        /// <summary>
        /// Until this runs, the window has no view model from this class, since the constructor
        /// passed null to InitialiseWindow.
        /// </summary>
        public void Init()
        {
            this.InitialiseViewModel(_vm);
        }

        public bool ShowSlicers { get => _vm.ShowSlicers; set => _vm.ShowSlicers = value; }

        public bool ShowWorksheets { get => _vm.ShowWorksheets; set => _vm.ShowWorksheets = value; }

        public bool ShowGrids { get => _vm.ShowGrids; set => _vm.ShowGrids = value; }

        public bool ShowTables { get => _vm.ShowTables; set => _vm.ShowTables = value; }

        public bool ShowQueryGenerators { get => _vm.ShowQueryGenerators; set => _vm.ShowQueryGenerators = value; }

        public bool ShowEmptyCollections { get => _vm.ShowEmptyCollections; set => _vm.ShowEmptyCollections = value; }

        public object SelectedObject => _selectedObject;

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var selectedItem = e.NewValue;
            // Cleared on every change, so selecting a node that is not a DepObjViewModel leaves
            // SelectedObject null rather than holding the previous choice.
            _selectedObject = null;
            if (selectedItem is WorkbookObjectExplorerViewModel.DepObjViewModel depObjVm)
            {
                _selectedObject = depObjVm.GuidObject;
            }
        }
    }
}
