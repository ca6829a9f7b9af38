/*
 * Opens a window for managing a workbook's session calculations through a Vue page. Init builds a
 * SessionCalculationCollectionViewModel from the workbook's connections and session calculations,
 * hands it to the window, then sets up the browser with a controller built from that view model.
 * When the view model reports a failed calculation, the handler asks the page to select it.
 */
namespace TalmeVio.Excel.UserInterface.Vue.Forms.Calculations;

using System;
using System.Windows;

using Newtonsoft.Json;

using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.Calculations;
using TalmeVio.Model;

/// <summary>
/// Interaction logic for ManageSessionCalculations.xaml
/// </summary>
public partial class ManageSessionCalculations : VueWindow, IManageSessionCalculations
{
    private ApplicationContext _ctx;

    /// <summary>
    /// Create a session calculation manager
    /// </summary>
    public ManageSessionCalculations(ApplicationContext ctx)
    {
        _ctx = ctx;

        this.InitializeComponent();

        Wpf.WindowBase.InitialiseWindow(this, null);
    }

    /// <summary>
    /// Gets the view model used to decouple from the concrete view
    /// </summary>
    public SessionCalculationCollectionViewModel ViewModel => this.DataContext as SessionCalculationCollectionViewModel;

    /// <summary>
    /// Populate from the session calculations of the workbook
    /// </summary>
    public void Init(Workbook workbook)
    {
        var connections = workbook.Connections;
        var calculations = workbook.SessionCalculations;

        var vm = new SessionCalculationCollectionViewModel(connections, calculations);
        vm.CalculationFailed += Vm_CalculationFailed;
        Wpf.WindowBase.InitialiseViewModel(this, vm);

        // Setup builds its controller from ViewModel, which is read from DataContext, so it runs
        // only after the view model has been handed over.
        this.Setup();
    }

    private void Vm_CalculationFailed(object sender, CalculationFailedEventArgs e)
    {
        // The id becomes a string (null gives empty) and is then JSON-serialised, so it reaches
        // the script as a quoted, escaped literal: an id of abc becomes "abc".
        var id = JsonConvert.SerializeObject(Convert.ToString(e.Id) ?? string.Empty);
        // The script task is not awaited, so the handler returns before the page has run it.
        _vuecontrol.Browser.ExecuteScriptAsync($"window.selectFailedCalculation({e.Connection.Id}, {id})");
    }

    private async void Setup()
    {
        var controller = new SessionCalculationVueController(_ctx, this.ViewModel);
        await _vuecontrol.Setup(controller);
    }
}
