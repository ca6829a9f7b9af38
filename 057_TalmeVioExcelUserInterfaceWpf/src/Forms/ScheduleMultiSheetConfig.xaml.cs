/*
 * Lets the user pick slicer selections for a multi-sheet schedule in an embedded WebView2 page and
 * returns them through Selections. SetContext must run first: it binds the view model, creates the
 * interop object and builds the page address. On load the browser is initialised and the startup
 * scripts are registered, and only then is the page opened. The page reports back by calling
 * window.external.SlicerSelection, which the interop object turns into an event that closes the
 * window.
 */
using Autofac;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows;
using TalmeVio.Excel.UserInterface.Wpf.Utility;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ScheduleMultiSheetConfig.xaml
    /// </summary>
    public partial class ScheduleMultiSheetConfig : Window, IScheduleMultiSheet
    {
        ApplicationContext _ctx;
        private TalmeVioLogger _logger;
        private Uri _uri;
        private string _initialSelections;
        private HtmlInteropClass _htmlInterop;

        public ScheduleMultiSheetConfig(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            WindowBase.InitialiseWindow(this, null);
        }

        public void SetContext(string reportPath, string webServer, string initialSelections, bool useNewUI = false)
        {
            WindowBase.InitialiseViewModel(this, new ScheduleMultiSheetViewModel(_ctx, webServer, reportPath, ""));
            _htmlInterop = new HtmlInteropClass();
            _htmlInterop.SlicersSelected += _htmlInterop_SlicersSelected;

            // The report path is URL encoded before it is placed into the query string.
            string accessstring = $"{webServer}/WebForm/Scheduling/MultiSheetSlicerSelection.aspx?path={HttpUtility.UrlEncode(reportPath)}&newui={useNewUI.ToString()}";

            _initialSelections = initialSelections;

            // Uri throws UriFormatException unless webServer yields an absolute address; for a
            // report path of /Sales/Q1 Report the query string carries
            // path=%2fSales%2fQ1+Report&newui=False.
            _uri = new Uri(accessstring);
        }

        public string Selections { get; private set; }

        private void _htmlInterop_SlicersSelected(object sender, EventArgs<string> e)
        {
            Selections = e.Data;
            // A null value from the page gives a false dialog result, which reads as cancelled,
            // while any non-null string, even an empty one, counts as confirmed.
            this.DialogResult = e.Data != null;
            this.Close();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {

            string userDataFolder = Path.Combine(ServiceProvider.Current.GetInstance<string>("ChromiumPath"), "Edge");
            CoreWebView2EnvironmentOptions options = ServiceProvider.Current.GetInstance<CoreWebView2EnvironmentOptions>();
            CoreWebView2Environment coreWebView2Environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);

            try
            {
                await _browser.EnsureCoreWebView2Async(coreWebView2Environment);
                WebViewUtils.OnAfterEnsureCoreWebView2Async(_browser.CoreWebView2);
            }
            catch (Exception ex)
            {
                // If initialisation fails, the error is logged and the page is never opened, so
                // the window stays blank.
                _logger.Error(ex, "Error in ScheduleMultiSheetConfig_Loaded");
                return;
            }
            // This script is registered before navigation so that every new document maps
            // window.external.SlicerSelection onto the host object, which NavigationCompleted
            // adds.
            await _browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($"window.external.SlicerSelection = (data) => chrome.webview.hostObjects.csharpinterface.SlicerSelection(data);");
            if (_initialSelections != null)
            {
                // JavaScriptStringEncode escapes quotes and backslashes so the selections stay
                // inside the single-quoted string that the page reads through
                // window.InitialSelections.
                string command = $@"window.InitialSelections = () => {{ return '{HttpUtility.JavaScriptStringEncode(_initialSelections)}'}}";
                await _browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(command);
            }

            _browser.Source = _uri;

        }

        private void _browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Runs after each completed navigation and exposes the interop object under the name
            // the startup script calls.
            _browser.CoreWebView2.AddHostObjectToScript("csharpinterface", _htmlInterop);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _browser.Dispose();
        }
    }

    [ComVisible(true)]
    public class HtmlInteropClass
    {
        public event EventHandler<EventArgs<string>> SlicersSelected;

        public void SlicerSelection(string SomeValue)
        {
            SlicersSelected?.Invoke(this, new EventArgs<string>(SomeValue));
        }
    }
}
