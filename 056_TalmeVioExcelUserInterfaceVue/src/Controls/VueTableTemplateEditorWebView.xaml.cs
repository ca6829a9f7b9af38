/*
 * Hosts a web-based editor for a table's template inside a WPF control. SetContext builds a new
 * BusinessTableTemplateViewModel only when the table differs from the one last given. On first use
 * it creates the controller, hooks its events and sets up the browser; after that it hands the
 * view model to the existing controller and asks the page to update. The controller's TableChanged
 * is passed on as this control's TableChanged event, and its Invalidate waits for setup to finish
 * before telling the page the template is invalid.
 */
namespace TalmeVio.Excel.UserInterface.Vue.Controls;

using System;
using System.Windows;

using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Tabular;





/// <summary>
/// Interaction logic for VueTableTemplateEditorWebView.xaml
/// </summary>
public partial class VueTableTemplateEditorWebView : System.Windows.Controls.UserControl
{
    #region Member Variables

    private TalmeVio.ViewModel.ApplicationContext _ctx;
    private Table _table;

    #endregion

    #region Constructor

    public VueTableTemplateEditorWebView()
    {
        // Bind the ApplicationContext as we will need it throughout
        TalmeVio.ServiceProvider.Current.TryGetInstance(out _ctx);

        this.InitializeComponent();
    }

    /// <summary>
    /// Gets the view model once populated
    /// </summary>
    public BusinessTableTemplateViewModel ViewModel { get; private set; }

    public bool IsTaskpane { get; set; } = false;

    #endregion

    #region Public Members

    /// <summary>
    /// Populate from the tabular report in the dynamic table
    /// </summary>
    public async void SetContext(Table table)
    {
        if (table != null)
        {
            // Passing the same table again keeps the current view model instance rather than
            // rebuilding it.
            if ((_table == null) || (table != _table))
            {
                this.ViewModel = new(_ctx, table);
            }

            _table = table;

            // Already loaded?
            if (_vuecontrol.Interface is not null)
            {
                // Update the properties
                if (((BusinessTableTemplateVueController)_vuecontrol.Interface.Controller) is BusinessTableTemplateVueController controller)
                {
                    controller.SetContext(this.ViewModel);
                }

                // Update the control
                this.UpdateTaskpane();
            }
            else
            {
                // Create a connection controller
                var connection_ctrl = new ConnectionVueController(_ctx);

                // Create the editor control
                var str_ctrl = new BusinessTableTemplateVueController(_ctx, this.ViewModel, this.IsTaskpane);
                // On a freshly created controller these removals find no handler and change
                // nothing; the additions below then attach each handler once.
                str_ctrl.Invalidate -= Ctrl_Invalidate;
                str_ctrl.TableChanged -= Ctrl_TableChanged;

                str_ctrl.Invalidate += Ctrl_Invalidate;
                str_ctrl.TableChanged += Ctrl_TableChanged;

                // Set up the controller
                await _vuecontrol.Setup(str_ctrl);
            }
        }
        else
        {
            // A null table clears only the view model and the remembered table; the browser and
            // its controller stay, so the next non-null table takes the already-loaded branch.
            this.ViewModel = null;
            _table = null;
        }
    }

    public event EventHandler TableChanged;

    private void Ctrl_TableChanged(object sender, EventArgs e)
    {
        TableChanged?.Invoke(this, EventArgs.Empty);
    }

    private async void Ctrl_Invalidate(object sender, EventArgs e)
    {
        // The script call waits until CompleteSetup's task has finished, so an Invalidate raised
        // during setup is not lost to an unready page.
        await _vuecontrol.CompleteSetup();

        await _vuecontrol.Browser.ExecuteScriptAsync("window.templateInvalid()");
    }

    #endregion

    public void Dispose()
    {
        _vuecontrol.Dispose();
    }

    public async void UpdateTaskpane()
    {
        // With no Source the page has not been loaded, so the script call is skipped.
        if (_vuecontrol.Browser?.Source != null)
        {
            await _vuecontrol.Browser.ExecuteScriptAsync("window.updateTaskPane()");
        }
    }
}
