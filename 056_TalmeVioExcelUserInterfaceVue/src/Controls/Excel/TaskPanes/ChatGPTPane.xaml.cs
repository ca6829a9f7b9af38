/*
 * Hosts a chat task pane whose content is rendered by a Vue browser control. The constructor
 * builds a controller from the application context, subscribes to its focus requests, joins the
 * browser to the shared task-pane click handling and then gives the controller to the browser. A
 * focus request from the page moves keyboard focus to a separate text element. The workbook-facing
 * members do nothing, and the child lookup returns the default value.
 */
using System;
using Autofac;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Model;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes;

public partial class ChatGPTPane : TaskPaneControl, IChatGPTPane
{
    private ApplicationContext _ctx;
    private ChatGPTVuewController _vueController;
    private bool _initialised;

    public ChatGPTPane(ApplicationContext ctx)
    {
        _ctx = ctx;
        InitializeComponent();
        // The handler is attached before Setup runs, so it is already in place when the browser
        // receives the controller.
        _vueController = new ChatGPTVuewController(ctx);
        _vueController.FixFocusRequested += _vueController_FixFocusRequested;
        SetupTaskPaneBrowser(_vuecontrol);
        _vuecontrol.Setup(_vueController);
    }

    private void _vueController_FixFocusRequested(object? sender, EventArgs e)
    {
        _textforFocus.Focus();
    }

    private void _vuecontrol_UpdateRequested(object? sender, EventArgs e)
    {
        UpdateRequested.Invoke(this, EventArgs.Empty);
    }

    public void SetContext(Grid grid)
    {
        // Nothing currently.
    }

    public bool IgnoreUpdateRequest { get; set; } = false;
    public bool IsHorizontal { get; set; } = false;

    public event EventHandler? UpdateRequested;
    public void Clear()
    {
        // Nothing currently.
    }

    public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
    {
        // Gives null for reference types and the zero value for value types.
        return default(T);
    }

    public void Refresh(Workbook book)
    {
        // Nothing currently.
    }

    public void Dispose()
    {
        _vuecontrol.Dispose();
    }
}
