/*
 * Hosts a Vue page in a WebView2 browser and gives the page's script a VueInterface host object
 * named excelinterface. Setup must run first: it builds the update buffer, wraps the controller in
 * a VueInterface, then creates the browser and navigates. In debug mode the page loads from the
 * local dev server. Otherwise every request is answered from resources embedded in this assembly.
 * After navigation the host object is registered and window.onInitialised() is run. Buffered
 * change notifications first refresh a PNG snapshot of the page into _myImage and then raise
 * UpdateRequested.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Excel.UserInterface.Wpf.Convertors;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;
using System.Runtime.InteropServices;
using TalmeVio.ViewModel.Forms;
using Newtonsoft.Json;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Interfaces;


namespace TalmeVio.Excel.UserInterface.Vue.Controls
{
    /// <summary>
    /// Interaction logic for VueBrowser.xaml
    /// </summary>
    public partial class VueBrowser : WebViewControl
    {
        private ApplicationContext _ctx;

        /// <summary>
        /// Created in Setup with this control's Dispatcher and InvokeUpdateRequested as its
        /// callback. It is null until Setup has run, so callers such as the grid editor's change
        /// handler depend on Setup having started.
        /// </summary>
        internal PropertyChangedBuffer UpdateBuffer { get; private set; }

        /// <summary>
        /// Raised by InvokeUpdateRequested after the snapshot has been attempted, whether or not
        /// the snapshot succeeded.
        /// </summary>
        public event EventHandler UpdateRequested;
        public event EventHandler<EventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public string Path { get; set; }
        /// <summary>
        /// When true, InitializeAsync navigates to the bare dev-server root, ignores Path and
        /// installs no request interception.
        /// </summary>
        public bool IsDebug { get; set; }

        public Microsoft.Web.WebView2.Wpf.WebView2 Browser => _webView2;

        /// <summary>
        /// Null until Setup runs, and each handler that registers the host object checks it first.
        /// </summary>
        public VueInterface Interface { get; private set; }

        private bool _inUpdateRequest = false;
        /// <summary>
        /// Creates the browser inside mainLayout and hooks navigation completion. Once the control
        /// is unloaded, the base browser is disposed.
        /// </summary>
        public VueBrowser()
        {

            InitializeComponent();
            base.CreateBrowserControl(mainLayout);
            this.NavigationFinished += OnNavigationCompleted;
            

            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            base.Dispose();
        }

        /// <summary>
        /// Registers Interface under excelinterface again on each message before forwarding the
        /// event to subscribers such as VueGridEditorWebView.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (Interface!=null)
            {
                Browser.CoreWebView2.AddHostObjectToScript("excelinterface", Interface);
            }
            WebMessageReceived?.Invoke(sender, e);
        }
        /// <summary>
        /// Registers the host object before calling window.onInitialised(), so the script can
        /// already reach excelinterface when it starts. NavigationCompleted is raised only after
        /// that script call has finished, and it is raised even without an Interface.
        /// </summary>
        private async void OnNavigationCompleted(object sender, EventArgs e)
        {
            if (Interface!=null)
            {
                Browser.CoreWebView2.AddHostObjectToScript("excelinterface", Interface);
                using (_logger.WriteThreadInfo("ExecuteScriptAsync"))
                {
                    await Browser.ExecuteScriptAsync("window.onInitialised()");

                }
            }
            NavigationCompleted?.Invoke(sender, e);
        }

        /// <summary>
        /// Wraps the WPF element in a VueContextMenuHandler and passes it to the base overload.
        /// </summary>
        public async Task SetupContextMenu(FrameworkElement contextmenu)
        {
            await SetupContextMenu(new VueContextMenuHandler(contextmenu));
        }


        /// <summary>
        /// Order matters here: the buffer and Interface must exist before InitializeAsync
        /// navigates, because the navigation handler reads Interface. The busy-image handler is
        /// attached before any script can call updateBusyImage.
        /// </summary>
        public async Task Setup(VueController controller)
        {
            ServiceProvider.Current.TryGetInstance(out _ctx);
            UpdateBuffer = new PropertyChangedBuffer(Dispatcher, InvokeUpdateRequested);

            Interface = new VueInterface(controller);

            Interface.UpdateBusyImage += Interface_UpdateBusyImage;

            using (_logger.WriteThreadInfo(nameof(InitializeAsync)))
            {
                await InitializeAsync();
            }
        }

        /// <summary>
        /// The snapshot task is discarded and not awaited, so this handler returns at once.
        /// </summary>
        private void Interface_UpdateBusyImage(object sender, EventArgs e)
        {
            _ = UpdateBusyImage();
        }



        /// <summary>
        /// Adapts a WPF element's ContextMenu to the show and hide calls of
        /// IWebViewContextMenuHandler.
        /// </summary>
        class VueContextMenuHandler : IWebViewContextMenuHandler
        {
            private FrameworkElement _view;

            public VueContextMenuHandler(FrameworkElement view)
            {
                _view = view;
            }
            public void Hide()
            {
                _view.ContextMenu.IsOpen = false;
            }

            /// <summary>
            /// Copies the element's DataContext onto the menu before opening it, so the menu's
            /// bindings resolve against the same view model.
            /// </summary>
            public void Show(WebViewControl source)
            {
                _view.ContextMenu.DataContext = _view.DataContext;
                _view.ContextMenu.IsOpen = true;
            }
        }




        /// <summary>
        /// CreateBrowser must finish first, since both the resource filter and the navigation use
        /// its CoreWebView2.
        /// </summary>
        private async Task InitializeAsync()
        {
            _logger.Verbose("Running {caller} for {class}", _logger.CallerName(), nameof(VueBrowser));

            using (_logger.WriteThreadInfo(nameof(CreateBrowser)))
            {
                await CreateBrowser();
            }

            if (IsDebug)
            {
                _logger.Verbose("In {caller}, navigating with IsDebug", _logger.CallerName());
                Navigate("http://localhost:3001/");
            }
            else
            {
                //Intercept the web2 resource request for embedded resources
                _logger.Verbose("In {caller}, browser status {browser}, {webview}",
                    _logger.CallerName(),
                    Browser == null ? "null" : "ok",
                    Browser?.CoreWebView2 == null ? "null" : "ok");


                // The "*" filter with all resource contexts sends each request through
                // CoreWebView2_WebResourceRequested. The localhost host name only serves as a base
                // for the resource path.
                Browser.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                Browser.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;

                _logger.Verbose("In {caller}, navigating with {path}", _logger.CallerName(),Path);


                Navigate("http://localhost:3001/" + Path);
            }

            // Messages from the page reach OnWebMessageReceived in both debug and embedded mode.
            Browser.WebMessageReceived += OnWebMessageReceived;

        }

        /// <summary>
        /// The MIME type follows the resource context: stylesheets get text/css, scripts get
        /// text/javascript, and everything else is labelled text/html. Fonts return with no
        /// response set. For example, a stylesheet request for /css/app.css is served as text/css
        /// from Resources/css/app.css. Any exception while building the response, such as a
        /// resource that cannot be opened, produces a 404 instead.
        /// </summary>
        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                var uri = new Uri(e.Request.Uri);
                string mime = "text/html";
                switch(e.ResourceContext)
                {
                    case CoreWebView2WebResourceContext.Stylesheet:
                        mime = "text/css";
                        break;
                    case CoreWebView2WebResourceContext.Script:
                        mime = "text/javascript";
                        break;
                    case CoreWebView2WebResourceContext.Font:
                        return;
                }

                //Return the response from the embedded resources
                var response = Browser.CoreWebView2.Environment.CreateWebResourceResponse(GetEmbeddedResourceStream(uri.LocalPath), 200, "OK", $"Content-Type: {mime}");
                e.Response = response;
            }
            catch(Exception ex)
            {
                //Not found!
                e.Response = Browser.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "NotFound", "");
            }
        }

        /// <summary>
        /// file is the URI's LocalPath and keeps its leading "/". For example, ".../js/app.js" maps
        /// to "TalmeVio.Excel.UserInterface.Vue;component/Resources/js/app.js".
        /// </summary>
        private static Stream GetEmbeddedResourceStream(string file)
        {
            // The component syntax resolves against resources compiled into this assembly under a
            // Resources folder.
            var resourceStream = Application.GetResourceStream(new Uri("TalmeVio.Excel.UserInterface.Vue;component/Resources" + file, UriKind.Relative));
            return resourceStream.Stream;
        }


        /// <summary>
        /// Runs as the UpdateBuffer callback. Dispatcher.InvokeAsync(UpdateBusyImage) yields an
        /// operation whose result is itself a Task, so the double await waits first for the
        /// dispatch and then for the capture.
        /// </summary>
        private async void InvokeUpdateRequested()
        {
            try
            {
                _inUpdateRequest = true;
                try
                {
                    await await Application.Current.Dispatcher.InvokeAsync(UpdateBusyImage);
                }
                catch (Exception ex)
                {
                    // A failed snapshot must not stop the update.
                    _logger.Error(ex, "Error in UpdateBusyImage");
                }
                // Reached even when the snapshot failed, because the inner catch only logs.
                var ev = UpdateRequested;
                ev?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                // The finally block clears the flag even if a subscriber throws.
                _inUpdateRequest = false;
            }

        }

        /// <summary>
        /// Captures the page as PNG into a memory stream and shows it in _myImage through
        /// Imagesource.Convert. It returns true in every case, including when Browser is null and
        /// nothing is captured. Setting Source needs the UI thread, which is why callers dispatch
        /// it.
        /// </summary>
        internal async Task<bool> UpdateBusyImage()
        {
            if (Browser != null)
            {
                MemoryStream ms = new MemoryStream();

                await Browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);

                _myImage.Source = Imagesource.Convert(ms);
            }
            return true;
        }

        /// <summary>
        /// Deletion is always reported as allowed, and nothing else happens.
        /// </summary>
        public override bool DoDelete()
        {
            return true;
        }

        // The browser is hosted inside forms and task panes; it stands for no floating object on a sheet.
        public override IFloatingObject FloatingObject => null;

        /// <summary>
        /// Guid.Empty, in line with the null FloatingObject above.
        /// </summary>
        public override Guid Guid => Guid.Empty;
    }
}
