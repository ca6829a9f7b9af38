/*
 * Edits a REST query through a RestQueryViewModel that the constructor creates and installs as the
 * window's data context; Query reads and writes the query held by that view model.
 */
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for RestQueryEditor.xaml
    /// </summary>
    public partial class RestQueryEditor : Window, IRestQueryEditor
    {
        public RestQueryEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, new RestQueryViewModel(ctx));
        }

        public Data.Relational.RestQuery Query
        {
            get { return RestQueryViewModel.RestQuery; }
            set { RestQueryViewModel.RestQuery = value; }
        }

        public RestQueryViewModel RestQueryViewModel
        {
            // Null if DataContext holds nothing or some other SerialisableObjectViewModelBase, in
            // which case Query throws.
            get { return ViewModel as RestQueryViewModel; }
        }

        public SerialisableObjectViewModelBase ViewModel
        {
            get { return DataContext as SerialisableObjectViewModelBase; }
        }
    }
}
