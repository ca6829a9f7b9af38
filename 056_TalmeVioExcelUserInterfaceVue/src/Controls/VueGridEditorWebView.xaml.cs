/*
 * Shows a GridEditorViewModel in a hosted VueBrowser and keeps the page in step as the model
 * changes. The first non-null model creates a GridEditorVueController and sets up the browser.
 * Later models are swapped into that controller, after which window.updateTaskPane() is called. A
 * null model clears the page. Grid changes refresh the busy image and then queue an update through
 * the browser's UpdateBuffer.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ReportDefinition;
using Newtonsoft.Json;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.Controls
{
    /// <summary>
    /// Interaction logic for VueGridEditorWebView.xaml
    /// </summary>
    public partial class VueGridEditorWebView : UserControl
    {

        ApplicationContext _ctx;

        public VueGridEditorWebView()
        {
            InitializeComponent();

            ServiceProvider.Current.TryGetInstance(out _ctx);

            _vuebrowser.NavigationCompleted += OnNavigationCompleted;
            _vuebrowser.WebMessageReceived += OnWebMessageReceived;
        }


        GridEditorViewModel _gridEditorViewModel;
        /// <summary>
        /// The setter starts SetGridEditorViewModel without awaiting it, so the assignment returns
        /// before the page has been updated.
        /// </summary>
        public GridEditorViewModel GridEditorViewModel
        {
            get { return _gridEditorViewModel; }
            set { SetGridEditorViewModel (value); }
        }

        /// <summary>
        /// Read only when the controller is first created, so it must be set before the first
        /// non-null model is assigned.
        /// </summary>
        public bool IsTaskpane { get; set; }

       
        public async Task SetGridEditorViewModel(GridEditorViewModel vm)
        {
            _gridEditorViewModel = vm;
            await Setup();

        }

        

        private async Task Setup()
        {
            if (GridEditorViewModel==null)
            {
                // IsLoaded is the WPF Loaded state of the control, not whether the page has
                // finished loading.
                if (_vuebrowser.IsLoaded)
                {
                    await _vuebrowser.Browser.ExecuteScriptAsync("window.clearTaskPane()");
                }
                else
                {
                    //It will be set when the page is loaded.
                }
            }
            else if (_vuebrowser.Interface != null)
            {
                (_vuebrowser.Interface.Controller as GridEditorVueController).GridEditor = GridEditorViewModel;
                
                // The controller and page are kept as they are; only the model reference changes
                // before the script refreshes.
                await _vuebrowser.Browser.ExecuteScriptAsync("window.updateTaskPane()");
            }
            else
            {
                // Each first setup builds a connection controller alongside the grid controller,
                // both with the same context.
                var controller = new GridEditorVueController(_ctx, GridEditorViewModel,new ConnectionVueController(_ctx),  IsTaskpane);

                controller.GridChanged += _controller_GridChanged;

                await _vuebrowser.Setup(controller);
            }
        }

        /// <summary>
        /// VueBrowser raises this event only after its own call to window.onInitialised(). This
        /// handler therefore calls it a second time and then window.updateTaskPane(), so the page
        /// shows the current model.
        /// </summary>
        private async void OnNavigationCompleted(object sender, EventArgs e)
        {
            if (_vuebrowser.Interface!=null)
            {
                await _vuebrowser.Browser.ExecuteScriptAsync("window.onInitialised()");

                await _vuebrowser.Browser.ExecuteScriptAsync("window.updateTaskPane()");
            }
        }

        /// <summary>
        /// Each message from the page runs window.onInitialised() again.
        /// </summary>
        private async void OnWebMessageReceived(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (_vuebrowser.Interface != null)
            {
                await _vuebrowser.Browser.ExecuteScriptAsync("window.onInitialised()");
            }
        }

        /// <summary>
        /// The single await waits only for the dispatch, not for the capture task it returns. The
        /// update queued through UpdateBuffer later reaches InvokeUpdateRequested.
        /// </summary>
        private async void _controller_GridChanged(object sender, EventArgs e)
        {
            await Application.Current.Dispatcher.InvokeAsync(_vuebrowser.UpdateBusyImage);

            _vuebrowser.UpdateBuffer.PropertyChanged();
        }

        /// <summary>
        /// Disposes the hosted browser; owners have to call this themselves.
        /// </summary>
        public void Dispose()
        {
            _vuebrowser.Dispose();
        }
    }
}
