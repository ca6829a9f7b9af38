using System;
using System.Threading.Tasks;
using System.Windows;

using TalmeVio.Controller;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Model;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Vue.Controls;

using System.Windows.Controls;

/// <summary>
/// Interaction logic for VueDynamicChartEditorWebView.xaml
/// </summary>
public partial class VueDynamicChartEditorWebView : UserControl
{
    #region Member Variables

    private ApplicationContext _ctx;

    private SmallMultipleChart _chart;

    private SmallMultiplePropertiesViewModel ViewModel => this.DataContext as SmallMultiplePropertiesViewModel;

    #endregion

    #region Constructor

    /// <summary>
    /// Constructor
    /// </summary>
    public VueDynamicChartEditorWebView()
    {
        this.InitializeComponent();

        // Bind the ApplicationContext as we will need it throughout
        ServiceProvider.Current.TryGetInstance(out _ctx);
    }

    /// <summary>
    /// Get the controller
    /// </summary>
    public TalmeVio.ViewModel.VueControllers.DynamicChartVueController Controller => (TalmeVio.ViewModel.VueControllers.DynamicChartVueController)_vuebrowser.Interface.Controller;
    #endregion

    /// <summary>
    /// The browser is rebuilt or refreshed only when forced, when the chart differs from the one
    /// shown, or when nothing is bound yet. enableControls and dragToPan are taken as given: the
    /// editor's controls are always enabled and it does not pan the chart.
    /// </summary>
    public void SetContext(WorkbookSet wbs, Workbook book, SmallMultipleChartController controller, bool forceUpdate = false, bool isTaskpane = false, bool enableControls = true, bool dragToPan = false)
    {
        if (forceUpdate || (_chart != controller?.Chart) || (this.ViewModel == null))
        {
            if (controller == null)
            {
                // A null controller clears both the binding and the remembered chart, so the next
                // non-null controller always passes the change test.
                this.DataContext = null;
                _chart = null;
            }
            else
            {
                _chart = controller.Chart;

                // With no underlying chart the remembered chart is updated but the data context is
                // left as it was.
                if (_chart.Chart != null)
                {
                    this.SetupBrowser(wbs, controller, isTaskpane);
                    // On first use SetupBrowser returns at its first await, so Controller may
                    // still be unset here when the browser interface is created only during setup.
                    this.DataContext = this.Controller.Properties;
                }
            }
        }
    }

    /// <summary>
    /// The first call creates the controllers and loads the browser; later calls reuse the existing
    /// controller and just pass it the new chart controller.
    /// </summary>
    private async void SetupBrowser(WorkbookSet wbs, SmallMultipleChartController controller, bool isTaskpane)
    {
        if (_vuebrowser.Interface is not null)
        {
            this.Controller.SetContext(controller);

            // Update the control
            this.UpdateTaskpane();
        }
        else
        {
            // Create a connection controller
            var connection_ctrl = new ConnectionVueController(_ctx);

            // Create a hierarchy controller
            var hierarchy_ctrl = new HierarchyVueController(_ctx, null, connection_ctrl);

            // Create the editor control
            var chart_ctrl = new DynamicChartVueController(_ctx, wbs, connection_ctrl, hierarchy_ctrl, controller, isTaskpane);
            // Chart edits made in the web editor are forwarded as UpdateRequested to whoever hosts
            // this control.
            chart_ctrl.ChartChanged += this.ChartCtrl_ChartChanged;

            // Set up the controller
            await _vuebrowser.Setup(chart_ctrl);
            // Listeners are told only once the browser setup has finished, never on the reuse
            // path.
            await OnBrowserSetupComplete();
        }
    }

    /// <summary>
    /// Browser set up is complete
    /// </summary>
    public event EventHandler<EventArgsWithReturnValue<Task>> BrowserSetupComplete;

    /// <summary>
    /// Raise the event
    /// </summary>
    protected Task OnBrowserSetupComplete()
    {
        var args = new EventArgsWithReturnValue<Task>();

        BrowserSetupComplete?.Invoke(this, args);

        // A subscriber can hand back a task for the caller to await; with no subscriber, or none
        // set, an already completed task is returned.
        return args.Value ?? Task.CompletedTask;
    }

    #region Private Methods

    /// <summary>
    /// Update required
    /// </summary>
    public event EventHandler UpdateRequested;

    private void ChartCtrl_ChartChanged(object sender, EventArgs e)
    {
        this.UpdateRequested?.Invoke(this, EventArgs.Empty);
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Update the control
    /// </summary>
    public async void UpdateTaskpane()
    {
        // Scripts are sent only once the browser has navigated to a page; before that the call
        // does nothing.
        if (_vuebrowser.Browser?.Source != null)
        {
            await _vuebrowser.Browser.ExecuteScriptAsync("window.updateTaskPane()");
        }
    }

    /// <summary>
    /// Trigger a redraw of the components but retain their state
    /// </summary>
    public async void RefreshTaskpaneControls()
    {
        if (_vuebrowser.Browser?.Source != null)
        {
            await _vuebrowser.Browser.ExecuteScriptAsync("window.refreshTaskpaneControls()");
        }
    }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
        _vuebrowser.Dispose();
    }
    #endregion
}
