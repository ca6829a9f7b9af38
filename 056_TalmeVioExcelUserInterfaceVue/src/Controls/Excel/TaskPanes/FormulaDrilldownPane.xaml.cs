/*
 * Shows one formula drilldown result in a Vue-rendered task pane. Each SetContext call replaces
 * the controller's drilldowns with the given result. It then sets up the browser with the
 * controller on the dispatcher and runs the page's update script. Export requests from the
 * controller are raised again from this pane with the same event arguments. Clear and Refresh run
 * the same script with true or false, telling the page whether to clear.
 */
using System;
using Autofac;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Model;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.Data;

namespace TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes;

public partial class FormulaDrilldownPane : TaskPaneControl, IFormulaDrilldownPane
{
    private ApplicationContext _ctx;
    FormulaDrilldownVueController _ctrl;

    public FormulaDrilldownPane(ApplicationContext ctx)
    {
        InitializeComponent();
        _ctx = ctx;

        _ctrl = new FormulaDrilldownVueController(_ctx);
        _ctrl.ExportFormulaDrilldownRequested += _ctrl_ExportFormulaDrilldownRequested;        
    }

    public event EventHandler<EventArgs> ExportFormulaDrilldownRequested;

    private void _ctrl_ExportFormulaDrilldownRequested(object sender, FormulaDrilldownVueController.ExportFormulaDrilldownEventArgs e)
    {
        ExportFormulaDrilldownRequested?.Invoke(this, e);
    }

    public bool IsHorizontal { internal get; set; }

    public void Clear()
    {
        UpdateTaskpane(true);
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
        UpdateTaskpane(false);
    }
    public async void SetContext(FormulaDrilldownResult formulaDrilldown)
    {
        // Clearing first leaves the controller with only this one result.
        _ctrl.ClearFormulaDrilldowns();
        _ctrl.AddFormulaDrilldown(formulaDrilldown);

        await Dispatcher.InvokeAsync(async () =>
        {
            await _vuebrowser.Setup(_ctrl);
            UpdateTaskpane();
        });
    }
    private async void UpdateTaskpane(bool clear = false)
    {
        // The script is only sent once the browser has loaded a source.
        if (_vuebrowser.Browser.Source != null)
        {
            // bool.ToString gives "True" or "False", so it is lowered to form a JavaScript
            // literal, e.g. "window.updateTaskPane(true)".
            await _vuebrowser.Browser.ExecuteScriptAsync("window.updateTaskPane(" + (clear.ToString().ToLower()) + ")");
        }
    }
}
