/*
 * Hosts a writeback page in a web view and relays its controller's refresh events to listeners.
 * The constructor creates one WritebackVueController for the pane's lifetime and forwards its grid
 * and freestyle refresh events as the pane's own events. SetContext gives the controller the
 * workbook set, calls GetWrites, then sets up the browser with that controller. Later refreshes
 * call GetWrites again and run page functions through script, which happens only once the browser
 * has a source.
 */
using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using WritebackVueController = TalmeVio.Excel.UserInterface.Vue.VueControllers.WritebackVueController;

namespace TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes;

/// <summary>
///     Interaction logic for WritebackPane.xaml
/// </summary>
public partial class WritebackPane : TaskPaneControl, IWritebackPane
{
    private ApplicationContext _ctx;
    private WritebackVueController _ctrl;

    public WritebackPane(ApplicationContext ctx)
    {
        InitializeComponent();
        _ctx = ctx;
        // The controller is created once and kept, so the workbook set and active cell given to it
        // persist across every later refresh.
        _ctrl = new(_ctx);
        _ctrl.RefreshGrid += _ctrl_RefreshGrid;
        _ctrl.RefreshFreestyle += _ctrl_RefreshFreestyle;
        SetupTaskPaneBrowser(_vuebrowser);
    }

    private void _ctrl_RefreshFreestyle(object sender, EventArgs<FreestyleReport> e)
    {
        RefreshFreestyle?.Invoke(this, e);
    }

    private void _ctrl_RefreshGrid(object sender, WritebackRefreshGridArgs e)
    {
        RefreshGrid?.Invoke(this, e);
    }

    public event EventHandler<EventArgs> RefreshGrid;
    public event EventHandler<EventArgs<FreestyleReport>> RefreshFreestyle;

    public void Clear()
    {
    }

    public void Dispose()
    {
        _vuebrowser.Dispose();
    }

    public bool IsHorizontal { internal get; set; }

    /// <summary>
    ///     Not supported by this pane.
    /// </summary>
    /// <param name="match">The match condition</param>
    /// <returns>Never returns</returns>
    public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
    {
        throw new NotSupportedException();
    }

    public void Refresh(Workbook book)
    {
        // GetWrites is called with null here, as in SetContext, before the page is told to update.
        _ctrl.GetWrites(null);
        UpdateTaskpane();
    }

    public void Refresh(Workbook book, Range activeCell)
    {
        // The two-argument overload always does a full refresh.
        Refresh(book, activeCell, true);
    }

    public void Refresh(Workbook book, Range activeCell, bool fullRefresh)
    {
        // The active cell is stored before the refresh, so the reload sees the new cell. A partial
        // refresh keeps the writes already read and only tells the page to update its highlight.
        _ctrl.ActiveCell = activeCell;
        if (fullRefresh)
            Refresh(book);
        else
            UpdateTaskpane();
    }

    public async void SetContext(WorkbookSet wbs)
    {
        _ctrl.WorkbookSet = (TalmeVio.Excel.Model.WorkbookSet)wbs;
        _ctrl.GetWrites(null);
        // Browser setup is queued on the control's dispatcher, after the controller already holds
        // the workbook set.
        await Dispatcher.InvokeAsync(async () => { await _vuebrowser.Setup(_ctrl); });
    }

    private async void UpdateTaskpane()
    {
        // Source is null until the browser has navigated, so update calls made before that are
        // dropped, not queued.
        if (_vuebrowser.Browser.Source != null)
        {
            await _vuebrowser.Browser.ExecuteScriptAsync("window.updateTaskPane()");
        }
    }

    public async void HighlightErroredWrites(Grid grid, int[] updatedWriteIndexes, WritebackException wbex)
    {
        if (_vuebrowser.Browser.Source != null)
        {
            // For example, writes 2 and 5 on one grid give that grid's Guid mapped to [2,5],
            // serialised as {"message":"…","data":{"<guid>":[2,5]}} and passed as a script
            // literal.
            var options = new Dictionary<Guid, IEnumerable<int>> { { grid.Guid, updatedWriteIndexes } };
            var serialised = JsonConvert.SerializeObject(new { message = wbex.Message, data = options });

            await _vuebrowser.Browser.ExecuteScriptAsync($"window.highlightUpdatedWrites({serialised})");
        }
    }
}
