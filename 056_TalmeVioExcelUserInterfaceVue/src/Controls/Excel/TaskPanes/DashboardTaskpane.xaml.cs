/*
 * Shows a dashboard task pane rendered by a Vue browser. The constructor does not give the browser
 * a controller. The first SetViewModel call creates the controller from that view model and loads
 * the browser. Later calls swap the controller's dashboard and redraw the page. Refresh and the
 * controller's item changes also run the page's redraw script.
 */
using System;
using Autofac;
using TalmeVio.Model;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes;

public partial class DashboardTaskpane : TaskPaneControl, IVueDashboardManager
{
    private ApplicationContext _ctx;
    DashboardVueController _ctrl = null;

    public DashboardTaskpane(ApplicationContext ctx)
    {
        InitializeComponent();
        _ctx = ctx;
        SetupTaskPaneBrowser(_vuebrowser);
    }

    public bool IsHorizontal { internal get; set; }

    public void Clear()
    {
    }

    public void Dispose()
    {
        _vuebrowser.Dispose();
    }

    public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
    {
        return default(T);
    }

    public void Refresh(Workbook book)
    {
        RefreshDashboard();
    }

    public void SetViewModel(DashboardViewModel vm)
    {
        // DataContext is set first because Setup reads the view model through the ViewModel
        // property.
        DataContext = vm;
        // If initial time setting context
        if (_ctrl == null)
        {
            Setup();
            return;
        }
        _ctrl.Dashboard = vm;
        
        RefreshDashboard();
    }

    public DashboardViewModel ViewModel => DataContext as DashboardViewModel;

    private async void Setup()
    {
        // The controller's ItemsChanged handler is attached before the browser is set up with it.
        _ctrl = new DashboardVueController(_ctx,ViewModel);
        _ctrl.ItemsChanged += Ctrl_ItemsChanged;
        await _vuebrowser.Setup(_ctrl);
    }

    private void Ctrl_ItemsChanged(object? sender, EventArgs e)
    {
        RefreshDashboard();
    }

    private async void RefreshDashboard()
    {
        // Until the browser has loaded a source the script is not sent, so calls made before setup
        // finishes do nothing.
        if (_vuebrowser.Browser?.Source != null)
        {
            await _vuebrowser.Browser.ExecuteScriptAsync("window.UpdateDashboardItems()");
        }
    }

}
