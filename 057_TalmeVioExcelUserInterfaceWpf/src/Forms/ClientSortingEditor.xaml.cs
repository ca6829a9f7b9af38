/*
 * Hosts a client sorting editor window: the parameterless constructor prepares the window, and
 * SetContext then builds a ClientSortingEditorViewModel from the application context, the sort
 * definition and the report, handing it to the WindowBase helper.
 */
using System.Windows;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model.DataModel;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.AdvancedMemberSelections;
using static TalmeVio.Excel.UserInterface.Wpf.WindowBase;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ClientSortingEditor.xaml
    /// </summary>
    public partial class ClientSortingEditor : Window, IClientSortingEditor
    {
        public ClientSortingEditor()
        {
            InitializeComponent();
            this.InitialiseWindow();
        }

        public void SetContext(ApplicationContext ctx, IClientSorting sort, Report report)
        {
            this.InitialiseViewModel(new ClientSortingEditorViewModel(ctx, sort, report));
        }

        /// <summary>
        /// Null whenever DataContext holds another type.
        /// </summary>
        public ClientSortingEditorViewModel ViewModel
        {
            get { return DataContext as ClientSortingEditorViewModel; }
        }
    }
}
