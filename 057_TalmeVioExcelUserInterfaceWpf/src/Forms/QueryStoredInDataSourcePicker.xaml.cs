/*
 * Window code-behind that binds an editor view model for a table's query; SetupForm must be called
 * after construction to fill the window.
 */
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for QueryStoredInDataSourcePicker.xaml
    /// </summary>
    public partial class QueryStoredInDataSourcePicker : IQueryStoredInDataSourcePicker
    {
        private ApplicationContext _ctx;

        public QueryStoredInDataSourcePicker(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            WindowBase.InitialiseWindow(this, null);
        }

        public void SetupForm(TalmeVio.Model.Table tbl)
        {
            // The cast throws InvalidCastException unless the table's query is a
            // QueryStoredInDataSource.
            WindowBase.InitialiseViewModel(this, new QueryStoredInDataSourceEditorViewModel(_ctx, (Data.QueryStoredInDataSource)tbl.Query));
        }
    }
}
