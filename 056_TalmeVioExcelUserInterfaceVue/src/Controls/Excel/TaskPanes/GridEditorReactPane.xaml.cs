using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ReportDefinition;
using System;

namespace TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes;


/// <summary>
/// Grid editor task pane hosted in a web view
/// </summary>
public partial class GridEditorReactPane : TaskPaneControl, IGridReactPane
{
    private ApplicationContext _ctx;

    private bool _initialised;

    /// <summary>
    ///     Creates a new editor placed on the task pane
    /// </summary>
    /// <param name="ctx">Application context</param>
    public GridEditorReactPane(ApplicationContext ctx)
    {
        _ctx = ctx;
        InitializeComponent();
        // Subscribed before browser setup so update requests from the editor are raised as this
        // pane's UpdateRequested.
        _vuecontrol._vuebrowser.UpdateRequested += _vuecontrol_UpdateRequested;
        SetupTaskPaneBrowser(_vuecontrol._vuebrowser);
    }

    private void _vuecontrol_UpdateRequested(object sender, EventArgs e)
    {
        UpdateRequested.Invoke(this, EventArgs.Empty);
    }

    public void SetContext(Grid grid)
    {
        // A new view model is built per grid, so switching grids discards the previous editor
        // state.
        _vuecontrol.GridEditorViewModel = new GridEditorViewModel(_ctx,grid);
    }

    // should we ignore a task pane update request
    public bool IgnoreUpdateRequest { get; set; }

    public bool IsHorizontal { get; set; }

    public event EventHandler UpdateRequested;
        


    /// <summary>
    ///     Clears the editor.
    /// </summary>
    public void Clear()
    {
        // Clearing leaves the editor empty until SetContext is called with a grid.
        _vuecontrol.GridEditorViewModel = null;
    }

    /// <summary>
    ///     Not supported by this pane.
    /// </summary>
    /// <param name="match">The match condition</param>
    /// <returns>Never returns</returns>
    public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
    {
        throw new NotSupportedException();
    }

    /// <summary>
    ///     Refresh; nothing to do for this pane.
    /// </summary>
    /// <param name="book">The workbook</param>
    public void Refresh(Workbook book)
    {
        
    }

 

#pragma warning disable CA1033 // Interface methods should be callable by child types
    /// <summary>
    ///     Cleans up the web browser
    /// </summary>
    public void Dispose()
    {
        // Disposes the hosted web view control along with the pane.
        _vuecontrol.Dispose();
    }
#pragma warning restore CA1033 // Interface methods should be callable by child types
}
