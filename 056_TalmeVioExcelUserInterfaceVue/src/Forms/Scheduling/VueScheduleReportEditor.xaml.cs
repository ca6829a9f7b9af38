/*
 * Hosts a Vue-based editor for a report's schedule details in a WPF window. Init supplies the
 * report. The callback assigned to PostLoadAsync then connects a repository view model, builds a
 * controller around the current ReportDetails and sets up the Vue control with it. When the
 * controller raises CloseRequested, the edited report is copied back and the event's value becomes
 * the dialog result, so callers read ReportDetails after the window closes.
 */
using System.Threading.Tasks;
using System.Windows;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model.Scheduling;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Vue.Forms.Scheduling
{
    /// <summary>
    /// Interaction logic for VueScheduleReportEditor.xaml
    /// </summary>
    public partial class VueScheduleReportEditor : VueWindow, IVueScheduleReportEditor
    {
        #region Public Methods

        private readonly ApplicationContext _ctx;

        private ScheduleReportEditorVueController _ctrl;

        public VueScheduleReportEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            WindowBase.InitialiseWindow(this);

            PostLoadAsync = ReportEditor_Loaded;
        }

        private async Task ReportEditor_Loaded()
        {
            var vm = new RepositoryViewModel(_ctx);
            
            // Fudge the re-evaluation - Does the href evaluation
            vm.ServerAddress = vm.ServerAddress;
            await vm.DoConnectAsync(false);

            // The controller gets ReportDetails as it stands when this callback runs, so Init has
            // to have run before then for the editor to show the report being edited.
            _ctrl = new ScheduleReportEditorVueController(_ctx, vm, ReportDetails);
            _ctrl.CloseRequested += Ctrl_CloseRequested;

            await this._vuecontrol.Setup(_ctrl);
        }

        private void Ctrl_CloseRequested(object sender, EventArgs<bool?> e)
        {
            // Copies the controller's report back before closing so the caller finds the edited
            // version in ReportDetails.
            ReportDetails = _ctrl.Report;
            DialogResult = e.Data;
            Close();
        }
        #endregion

        #region Public Properties

        public string ServerAddress { get; set; }

        public ReportDetails ReportDetails { get; set; }

        #endregion
        public void Init(ReportDetails editingReport, string serverAddress)
        {
            this.ReportDetails = editingReport;
            this.ServerAddress = serverAddress;
        }
    }
}
