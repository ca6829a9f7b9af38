/*
 * Runs an analysis-services script instruction in a window and shows its progress in an embedded
 * browser page. Execute first selects the matching connection and script on the view model, then
 * builds a controller around that view model and hands it to the browser control. Each message the
 * controller raises is serialized to JSON and passed to a page function on the UI thread.
 */
namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    using System.Linq;
    using TalmeVio.Excel.UserInterface.Vue.Controls;
    using TalmeVio.Excel.UserInterface.Vue.VueControllers;
    using TalmeVio.Excel.UserInterface.Wpf;
    using TalmeVio.Data;
    using TalmeVio.ViewModel;
    using TalmeVio.ViewModel.Forms;

    /// <summary>
    /// Interaction logic for VueExecuteScriptProgress.xaml
    /// </summary>
    public partial class VueExecuteScriptProgress : VueWindow, IVueExecuteScriptProgress
    {
        private readonly ApplicationContext? _ctx;

        /// <summary>
        /// Initializes a new instance of the <see cref="VueExecuteScriptProgress"/> class.
        /// </summary>
        /// <param name="ctx">The context.</param>
        public VueExecuteScriptProgress(ApplicationContext ctx)
        {
            this.InitializeComponent();
            this._ctx = ctx;

            WindowBase.InitialiseWindow(this, new ExecuteScriptViewModel(ctx, "execute"));
        }

        /// <summary>
        /// Yields null if the DataContext holds anything other than the view model bound in the
        /// constructor.
        /// </summary>
        private TalmeVio.ViewModel.ExecuteScriptViewModel? ViewModel => this.DataContext as TalmeVio.ViewModel.ExecuteScriptViewModel;

        /// <summary>
        /// Execute the specified connection.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="instr">The instruction to execute.</param>
        public async System.Threading.Tasks.Task Execute(TalmeVio.Data.Connection connection, TalmeVio.Data.AnalysisServices.ExecutableScriptInstruction instr)
        {
            // Selection happens first so the controller, which shares this view model, is built
            // with the chosen connection and script already set.
            this.SetScript(connection, instr);

            var ctrl = new ExecuteScriptVueController(this._ctx, this.ViewModel, instr);
            ctrl.SetMessage += this.Ctrl_SetMessage;

            // Set up and navigate
            await this._vuecontrol.Setup(ctrl);
        }

        private void SetScript(TalmeVio.Data.Connection connection, TalmeVio.Data.AnalysisServices.ExecutableScriptInstruction instr)
        {
            var connVM = this.ViewModel.Connections.FirstOrDefault(c => c.ConnectionID == connection.Id);

            // An unmatched connection id leaves the current connection unchanged, while an
            // unmatched script name sets SelectedScript to null.
            if (connVM != null)
            {
                this.ViewModel.Connection = connVM;
            }

            this.ViewModel.SelectedScript = this.ViewModel.Scripts.FirstOrDefault(s => s.Name == instr.ScriptName);
        }

        private async void Ctrl_SetMessage(object? sender, TalmeVio.EventArgs<object?> e)
        {
            // The dispatcher puts the browser call on the UI thread, whichever thread raised the
            // event.
            await this.Dispatcher.InvokeAsync(async () =>
            {
                // JSON serialization makes the data a valid script argument: the text hello
                // arrives as "hello", and null as null.
                await this._vuecontrol.Browser.ExecuteScriptAsync($"setScriptProgressMessage({Newtonsoft.Json.JsonConvert.SerializeObject(e.Data)})");
            });
        }
    }
}
