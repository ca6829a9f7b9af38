namespace TalmeVio.Excel.UserInterface.Vue.Forms.Calculations;

using System;
using System.Windows;

using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.Calculations;
using TalmeVio.Model;

/// <summary>
/// Interaction logic for TableCalculationEditor.xaml
/// </summary>
public partial class TableCalculationEditor : VueWindow, ITableCalculationEditor
{
    private ApplicationContext _ctx;

    /// <summary>
    /// Create a table calculation editor
    /// </summary>
    public TableCalculationEditor(ApplicationContext ctx)
    {
        _ctx = ctx;

        this.InitializeComponent();

        Wpf.WindowBase.InitialiseWindow(this, null);
    }

    /// <summary>
    /// Gets the view model used to decouple from the concrete view
    /// </summary>
    public TableCalculationViewModel ViewModel => this.DataContext as TableCalculationViewModel;

    /// <summary>
    /// Populate from the tabular report in the dynamic table
    /// </summary>
    public void Init(WorkbookSet wbs, Table table, Table.ClientCalculation calc)
    {
        // The view model must be installed as data context before Setup, which reads it back
        // through ViewModel.
        var vm = new TableCalculationViewModel(table, calc);
        Wpf.WindowBase.InitialiseViewModel(this, vm);

        // The cast yields null when the set is not the Excel model type, and the controller then
        // receives null.
        Setup(wbs as Excel.Model.WorkbookSet);
    }

    /// <summary>
    /// Async void: Init returns before the browser finishes loading, and errors are not returned to
    /// the caller.
    /// </summary>
    private async void Setup(Excel.Model.WorkbookSet wbs)
    {
        var controller = new TableCalculationVueController(_ctx, this.ViewModel, wbs);
        await _vuecontrol.Setup(controller);
    }
}
