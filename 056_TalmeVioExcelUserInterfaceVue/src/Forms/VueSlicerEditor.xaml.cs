namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    using System;
    using TalmeVio.Excel.Model;
    using TalmeVio.Excel.UserInterface.Vue.Controls;
    using TalmeVio.Excel.UserInterface.Vue.VueControllers;
    using TalmeVio.Excel.UserInterface.Wpf;
    using TalmeVio.Controller;
    using TalmeVio.Model;
    using TalmeVio.ViewModel;
    using TalmeVio.ViewModel.Forms;
    using TalmeVio.ViewModel.ReportDefinition;
    using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

    /// <summary>
    /// Interaction logic for VueSlicerEditor.xaml
    /// </summary>
    public partial class VueSlicerEditor : VueWindow, IVueDimensionSlicerEditor
    {
        private WorkbookSet _wbs;
        private readonly ApplicationContext _ctx;

        /// <summary>
        /// Initializes a new instance of the <see cref="VueSlicerEditor"/> class.
        /// </summary>
        /// <param name="ctx">The context.</param>
        /// <param name="wbs">The workbook set.</param>
        public VueSlicerEditor(ApplicationContext ctx, WorkbookSet wbs)
        {
            this._ctx = ctx;
            this._wbs = wbs;
            this.InitializeComponent();

            // No view model yet; it is created when Slicer is assigned.
            WindowBase.InitialiseWindow(this, null);
        }

        private DimensionSlicerEditorViewModel? ViewModel => this.DataContext as DimensionSlicerEditorViewModel;

        private DimensionSlicer? _slicer;

        /// <summary>
        /// Gets the slicer.
        /// </summary>
        public DimensionSlicer? Slicer
        {
            get
            {
                return _slicer;
            }

            set
            {
                this._slicer = value;
                // Only Cube and Excel sources get a view model and browser; for any other type the
                // field is stored but the window stays without content. Assigning null throws
                // here.
                if (this._slicer!.DataSourceType == DataSourceTypes.Cube
                    || this._slicer.DataSourceType == DataSourceTypes.Range)
                {
                    var vm = new DimensionSlicerEditorViewModel(this._ctx, value);

                    WindowBase.InitialiseViewModel(this, vm);
                    // Called without awaiting; the setter returns before navigation finishes.
                    this.Setup();
                }
            }
        }

        /// <summary>
        /// Called if this window is being launched as 'New Slicer'.
        /// </summary>
        /// <param name="conn">The connection.</param>
        /// <param name="allowDashboardDefaults">If set then apply defaults when in a design mode dashboard sheet.</param>
        public void NewSlicer(TalmeVio.Data.Connection conn, bool allowDashboardDefaults = true)
        {
            var report = this._ctx.DataEngine!.BuildReport(conn, false);
            DimensionSlicer dimSlicer = new (report, DimensionSlicer.DimensionSlicerType.Simple);
            // Report defaults are set after the slicer wraps the report, so the slicer sees them
            // through the shared report.
            ReportController.InitReportDefaults(report);
            new DimensionSlicerController(this._ctx.DataEngine, this._ctx.Workbook!).SetupDefaultAppearance(dimSlicer);

            // Set the defaults when this form is launched from Dashboard Design Mode
            if (allowDashboardDefaults && this._ctx.Workbook!.ActiveWorksheet.IsDashboard)
            {
                DashboardController.SetDefaults(dimSlicer);
            }

            // Get the background colour default
            DimensionSlicer.SetDefaults(dimSlicer, this._ctx.Settings.SlicerDefaults);

            // Store away
            this.Slicer = dimSlicer;

            // Runs after the Slicer setter so a view model exists; for a slicer type other than
            // Cube or Excel this dereference throws.
            this.ViewModel!.OnNew();
        }

        private async void Setup()
        {
            var ctrl = new SlicerEditorVueController(this._ctx, new VueController(this._ctx), this.ViewModel, new ConnectionVueController(this._ctx));

            // Set up and navigate
            await this._vuecontrol.Setup(ctrl);
        }

        /// <inheritdoc />
        public new bool? ShowDialog()
        {
            bool? result = base.ShowDialog();

            // Did the paste complete successfully?
            if (result == true)
            {
                // Hide to stop flicker
                using ExcelHideUpdate upd = new (this._wbs!.Application!, SuspendItems.ScreenUpdating);

                // Set up the refresh formula
                this._ctx.Workbook!.SetRefreshFormula(
                    "dimensionslicer",
                    this.Slicer!);
            }

            return result;
        }
    }
}
