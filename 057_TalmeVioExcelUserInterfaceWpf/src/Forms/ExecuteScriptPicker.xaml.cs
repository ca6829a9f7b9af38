/*
 * Wraps a script-picking window around an ExecuteScriptViewModel created in "pick" mode and
 * exposes the chosen connection and script name from it. Every property reads the view model back
 * from DataContext with an `as` cast. If DataContext holds no ExecuteScriptViewModel, that cast
 * gives null and each property throws.
 */
using System.Windows;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;


namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ExecuteScriptPicker.xaml
    /// </summary>
    public partial class ExecuteScriptPicker : Window, IExecuteScriptPicker
    {
        private ApplicationContext _ctx;

        public ExecuteScriptPicker(ApplicationContext ctx)
        {
            InitializeComponent();

            _ctx = ctx;

            var vm = new ExecuteScriptViewModel(_ctx, "pick");

            WindowBase.InitialiseWindow(this, vm);
        }

        /// <summary>
        /// Unwraps the selected connection item; the result is null when the inner object is not a
        /// Connection.
        /// </summary>
        public Connection SelectedConnection => ViewModel.Connection.Connection as Connection;

        public string SelectedScriptName => ViewModel.SelectedScript.Name;

        public bool ShowExecuteButton
        {
            get { return ViewModel.ShowExecuteButton; }
            set { ViewModel.ShowExecuteButton = value; }
        }

        public ExecuteScriptViewModel ViewModel => DataContext as ExecuteScriptViewModel;
    }
}
