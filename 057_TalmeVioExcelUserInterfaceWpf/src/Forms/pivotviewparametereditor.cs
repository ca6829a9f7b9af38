/*
 * Edits the pivot view parameters for a SQL query. The window starts with no view model and gets
 * one only when SetContext is called with a query.
 */
using System.Windows;
using TalmeVio.Data.Relational;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.PivotDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for PivotViewParameterEditor.xaml
    /// </summary>
    public partial class PivotViewParameterEditor : Window, IPivotViewParameterEditor
    {
        private ApplicationContext _ctx;

        public PivotViewParameterEditor(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            WindowBase.InitialiseWindow(this, null);
        }

        /// <summary>
        /// Null whenever DataContext does not hold a PivotViewParameterEditorViewModel.
        /// </summary>
        public SerialisableObjectViewModelBase ViewModel => this.DataContext as PivotViewParameterEditorViewModel;

        public void SetContext(SqlQuery query)
        {
            // The context saved by the constructor is reused here, and each call builds a new view
            // model for the given query.
            var vm = new PivotViewParameterEditorViewModel(_ctx, query);
            WindowBase.InitialiseViewModel(this, vm);
        }
    }
}
