/*
 * A WPF window for editing a table's business template. It starts without a view model, and
 * SetContext must be called with the target Table to build a BusinessTableTemplateViewModel from
 * the stored context and install it.
 */
using System.Windows;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	/// <summary>
	/// Interaction logic for BusinessTableTemplateEditor.xaml
	/// </summary>
	public partial class BusinessTableTemplateEditor : Window, IBusinessTableTemplateEditor
    {
        private readonly ApplicationContext _ctx;

        public BusinessTableTemplateEditor(ApplicationContext ctx)
        {
            _ctx = ctx;

            InitializeComponent();

            this.InitialiseWindow(null);
        }

        public BusinessTableTemplateViewModel ViewModel
        {
            get { return DataContext as BusinessTableTemplateViewModel; }
        }

        public void SetContext(Table table)
        {
            // Each call replaces any previous view model with a new one for the given table.
            BusinessTableTemplateViewModel viewModel = new BusinessTableTemplateViewModel(_ctx, table);
            this.InitialiseViewModel(viewModel);
        }
    }
}
