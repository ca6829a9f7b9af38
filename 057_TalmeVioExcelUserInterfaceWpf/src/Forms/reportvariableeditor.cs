/*
 * Lists and edits report variables for either a connection or a report. Each SetVariables overload
 * builds a VariablesOverviewViewModel from the stored context and the given source and installs it
 * on the window. A button on each row clears that variable's value.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ReportVariableEditor.xaml
    /// </summary>
    public partial class ReportVariableEditor : Window, IReportVariableEditor
    {
        private ApplicationContext _ctx;

        public ReportVariableEditor(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            WindowBase.InitialiseWindow(this, null);
        }

        /// <summary>
        /// Null whenever DataContext does not hold a VariablesOverviewViewModel.
        /// </summary>
        public VariablesOverviewViewModel ViewModel => this.DataContext as VariablesOverviewViewModel;

        public void SetVariables(Connection Conn)
        {
            var vm = new VariablesOverviewViewModel(_ctx, Conn);
            WindowBase.InitialiseViewModel(this, vm);
        }

        public void SetVariables(Report Report)
        {
            var vm = new VariablesOverviewViewModel(_ctx, Report);
            WindowBase.InitialiseViewModel(this, vm);
        }

        private void DeleteVariable(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the variable row it belongs to. If the sender is
            // not a Button or the row is not a VariableViewModel, nothing happens.
            var btn = sender as Button;
            var vm = btn?.DataContext as VariableViewModel;
            vm?.ClearValue();
        }
    }
}
