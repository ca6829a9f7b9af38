/*
 * Edits the parent-child definition of a hierarchy: SetContext takes the definition from the
 * hierarchy view model and pairs it with the database view model in a new ParentChildDefViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.PivotDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for PivotViewParentChildDef.xaml
    /// </summary>
    public partial class PivotViewParentChildDef : Window, IPivotViewParentChildDef
    {
        private ApplicationContext _ctx;

        public PivotViewParentChildDef(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            WindowBase.InitialiseWindow(this, null);
        }

        /// <summary>
        /// Null whenever DataContext does not hold a ParentChildDefViewModel.
        /// </summary>
        public SerialisableObjectViewModelBase ViewModel => this.DataContext as ParentChildDefViewModel;

        public void SetContext(HierarchyViewModel hierarchy, DatabaseViewModel database)
        {
            // hierarchy must be non-null and must wrap a Hierarchy, because its ParentChildDef is
            // read here.
            var vm = new ParentChildDefViewModel(_ctx, hierarchy.Hierarchy.ParentChildDef, database);
            WindowBase.InitialiseViewModel(this, vm);
        }
    }
}
