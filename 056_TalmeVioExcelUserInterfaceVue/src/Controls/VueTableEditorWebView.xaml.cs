namespace TalmeVio.Excel.UserInterface.Vue.Controls;

using System;
using System.ComponentModel;
using System.Windows;

using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.ViewModel.Tabular;
using TalmeVio.ViewModel;

/// <summary>
/// Interaction logic for VueTableEditorWebView.xaml
/// </summary>
public partial class VueTableEditorWebView : System.Windows.Controls.UserControl
{
    #region Member Variables

    private TalmeVio.ViewModel.ApplicationContext _ctx;

    private TalmeVio.ViewModel.Tabular.TabularReportEditorViewModel _viewmodel;

    #endregion

    #region Constructor

    public VueTableEditorWebView()
    {
        // Bind the ApplicationContext as we will need it throughout
        TalmeVio.ServiceProvider.Current.TryGetInstance(out _ctx);

        this.InitializeComponent();
    }
        
        

    /// <summary>
    /// Gets or sets the embedding view model ie the report editor
    /// </summary>
    public TabularReportEditorViewModel ViewModel
    {
        get => _viewmodel;
        // Every assignment, including null, immediately re-runs SetUp against the browser.
        set
        {
            _viewmodel = value;
            SetUp();
        }
    }

    public bool IsTaskpane { get; set; } = false;

    /// <summary>
    /// The Excel workbook set the edited table belongs to; set by the designer or task pane before SetUp.
    /// </summary>
    public TalmeVio.Excel.Model.WorkbookSet WorkbookSet { get; set; }

    #endregion

    #region Public Members

    /// <summary>
    /// Populate the browser
    /// </summary>
    public async void SetUp()
    {
        //Clear if necessary
        if (this.ViewModel == null)
        {
            // Clearing is skipped while the browser is not yet loaded, since there is no page to
            // script.
            if (_vuebrowser.IsLoaded)
            { 
                await _vuebrowser.Browser.ExecuteScriptAsync("window.clearTaskPane()");
            }
        }
        else
        {
            // Already loaded?
            if (_vuebrowser.Interface is not null)
            {
                // Tell the control what the editor is
                ((TabularReportVueController)_vuebrowser.Interface.Controller).Editor = this.ViewModel;

                // Update the control
                await _vuebrowser.Browser.ExecuteScriptAsync("window.updateTaskPane()");
            }
            else
            {
                // The first non-null view model builds the controller and loads the browser; later
                // ones only swap the editor on the existing controller.
                var controller = new TabularReportVueController(_ctx, this.WorkbookSet, this.ViewModel);

                controller.TableChanged += Controller_TableChanged;

                await _vuebrowser.Setup(controller);
            }
        }
    }


    private async void Controller_TableChanged(object sender, EventArgs e)
    {
        // The busy image is updated on the UI thread because the table change may be raised from
        // another thread.
        await Application.Current.Dispatcher.InvokeAsync(_vuebrowser.UpdateBusyImage);

        _vuebrowser.UpdateBuffer.PropertyChanged();
    }
    #endregion


    public void Dispose()
    {
        _vuebrowser.Dispose();
    }
    }
