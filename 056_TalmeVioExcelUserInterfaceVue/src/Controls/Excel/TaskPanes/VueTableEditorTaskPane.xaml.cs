using System;
using System.CodeDom.Compiler;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.Tabular;

namespace TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes;

/// <summary>
///     Table editor task pane
/// </summary>
public partial class VueTableEditorTaskPane : TaskPaneControl, IVueTableEditorTaskPane
{
    private readonly ApplicationContext _ctx;

    private bool _initialised;

    /// <summary>
    ///     Creates a new table editor task pane
    /// </summary>
    /// <param name="ctx">Application context</param>
    public VueTableEditorTaskPane(ApplicationContext ctx)
    {
        _ctx = ctx;
        InitializeComponent();
        // Subscribed before the browser is set up, so every update request from the editor is
        // raised again as this pane's UpdateRequested, with the pane as sender.
        _vuecontrol._vuebrowser.UpdateRequested += _vuecontrol_UpdateRequested;
        SetupTaskPaneBrowser(_vuecontrol._vuebrowser);
    }

    private void _vuecontrol_UpdateRequested(object sender, EventArgs e)
    {
        UpdateRequested.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    ///     Clears the editor.
    /// </summary>
    public void Clear()
    {
        // With no view model the editor stays empty until SetContext supplies a table again.
        _vuecontrol.ViewModel = null;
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
        _vuecontrol.Dispose();
    }
#pragma warning restore CA1033 // Interface methods should be callable by child types

    /// <summary>
    ///     Sets the table being edited.
    /// </summary>
    public void SetContext(WorkbookSet workbookSet, Workbook workbook, Table tbl)
    {
        // The workbook set must be the Excel model implementation; any other implementation fails
        // this cast with InvalidCastException.
        _vuecontrol.WorkbookSet = (TalmeVio.Excel.Model.WorkbookSet)workbookSet;
        // Each call builds a fresh view model for the given table, so no editing state from the
        // previous table is carried over.
        _vuecontrol.ViewModel = new TabularReportEditorViewModel(_ctx,tbl);
        ((TalmeVio.ViewModel.VueControllers.TabularReportVueController)_vuecontrol._vuebrowser.Interface.Controller).IsTaskpane = true;
    }

    // should we ignore a task pane update request
    public bool IgnoreUpdateRequest { get; set; }

    public event EventHandler UpdateRequested;
    public bool IsHorizontal { get; set; }
}
