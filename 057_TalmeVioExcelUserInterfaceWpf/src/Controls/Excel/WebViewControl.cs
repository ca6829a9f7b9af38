/*
 * Hosts a WebView2 browser inside a resizable Excel control. CompleteSetup picks or creates a
 * shared CoreWebView2Environment, initializes the browser and raises BrowserSetupComplete, and
 * navigation, HTML loading, proxy registration and context-menu setup all await it first. HTML
 * that is too long for a string load goes through a temporary file. NavigationCompleted deletes
 * that file and re-adds the registered host object. Page script posts contextmenu messages that
 * open the handler's menu, opening a WPF menu pushes a nested dispatcher frame that closing it
 * ends, and unloading or disposing releases the WebView2.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TalmeVio.ViewModel;
using Image = System.Drawing.Image;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Derived controls must call CreateBrowserControl before any member that touches _webView2,
    /// since CompleteSetup calls EnsureCoreWebView2Async on it.
    /// </summary>
    public abstract class WebViewControl : ExcelResizeableControl, IDisposable
    {
        #region Private Member Variables
        private ApplicationContext _ctx;
        /// <summary>
        /// File URIs of temp HTML pages written by LoadHtml; the navigation-completed handler
        /// deletes each file and drops its entry once the browser has loaded it.
        /// </summary>
        private HashSet<string> _tempHtmlFiles = new HashSet<string>();
        protected IWebViewContextMenuHandler _menuHandler;
        protected WebView2 _webView2;
        /// <summary>
        /// Name and object are kept so the navigation-completed handler can re-register the host
        /// object after each navigation.
        /// </summary>
        private string _proxyName = null;
        private object _proxy = null;
        /// <summary>
        /// Static, so every instance of a given kind shares one environment and user data folder:
        /// _env is the default, _smenv serves Wpf Excel controls and _tpenv serves Vue task-pane
        /// controls.
        /// </summary>
        private static CoreWebView2Environment _env;
        private static CoreWebView2Environment _smenv;
        private static CoreWebView2Environment _tpenv;

        /// <summary>
        /// Nested dispatcher frame pushed while a context menu is open; null when none is running.
        /// </summary>
        protected DispatcherFrame _frame;
        protected ContextMenu _ctxmenu;
        #endregion

        public WebViewControl()
        {
            this._ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();

            this.Unloaded += OnUnloaded;
        }
        protected void SetupSharedControls(ContextMenu menu)
        {
            _ctxmenu = menu;
        }
        public FrameworkElement BrowserView
        {
            get { return this._webView2; }
        }
        /// <summary>
        /// Callers cannot await this; it returns before Source is set, and logs a failed setup.
        /// </summary>
        protected async void Navigate(string url)
        {
            try
            {
                using (_logger.WriteThreadInfo("CompleteSetup"))
                    await CompleteSetup();

                _webView2.Source = new Uri(url);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in Navigate()");
            }
        }
        protected async Task LoadHtml(string html)
        {
            await CompleteSetup();

            // NavigateToString can only handle html that is < 2^31 - 2 characters long
            // NavigateToString(String)	
            // type: System.ArgumentException Thrown when:
            // htmlContent is of length greater than 2 ^ 31 - 2
            // The page at the resulted URI when the URI is on an unsupported scheme.
            // The CoreWebView2 was closed.
            // 
            // https://docs.microsoft.com/en-us/dotnet/api/microsoft.web.webview2.core.corewebview2.navigatetostring?view=webview2-dotnet-1.0.774.44#exceptions
            try
            {
                _webView2.NavigateToString(html);
            }
            catch (ArgumentException)
            {
                // Fallback: writes the HTML to a temp file named by a dash-free GUID (32 hex
                // characters plus .html) and navigates to its file URI.
                var tmpfile_path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString().Replace("-", "") + ".html");
                var tmpfile = new Uri(tmpfile_path);
                File.WriteAllText(tmpfile_path, html);
                var tmpfile_uri = tmpfile.AbsoluteUri;
                // Recorded before navigating so the completion handler can recognize the page by
                // Source.AbsoluteUri.
                _tempHtmlFiles.Add(tmpfile_uri);
                _webView2.CoreWebView2.Navigate(tmpfile_uri);
            }
        }

        protected async Task SetupContextMenu(IWebViewContextMenuHandler menuHandler)
        {
            _menuHandler = menuHandler;

            // Injected into every new document: forwards contextmenu and mousedown events as
            // messages shaped {Key, Value: {X, Y}} with screen coordinates.
            string js = @"document.addEventListener('contextmenu', function (event)
{
    let jsonObject =
    {
        Key: 'contextmenu',
        Value:
        {
            X: event.screenX,
            Y: event.screenY
        }
    };
    window.chrome.webview.postMessage(jsonObject);
});

document.addEventListener('mousedown', function (event)
{
    let jsonObject =
    {
        Key: 'mousedown',
        Value:
        {
            X: event.screenX,
            Y: event.screenY
        }
    };
    window.chrome.webview.postMessage(jsonObject);
});";
            await CompleteSetup();

            // The browser's own menu is turned off so only the handler's menu appears.
            _webView2.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            await _webView2.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(js);
            _webView2.WebMessageReceived += _webView2_WebMessageReceived;
        }

        private void _webView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only Key is read: contextmenu shows the handler's menu and mousedown does nothing.
            dynamic jsonObj = JObject.Parse(e.WebMessageAsJson);
            string eventType = jsonObj.Key;
            if (eventType == "contextmenu")
                this._menuHandler.Show(this);

            if (eventType == "mousedown")
                return; // ignore this.
        }

        /// <summary>
        /// Creates the WebView2 and adds it to parent; CompleteSetup depends on this having run.
        /// </summary>
        protected void CreateBrowserControl(Panel parent)
        {
            this._webView2 = new WebView2();
            parent.Children.Add(this.BrowserView);
        }

        protected async Task CreateBrowser()
        {
            this._logger.Verbose("Running {caller} for {class}", nameof(CreateBrowser), nameof(WebViewControl));

            using (this._logger.WriteThreadInfo("CompleteSetup"))
                await CompleteSetup();

            // NavigationCompleted is hooked only here, so temp-file cleanup, proxy re-registration
            // and NavigationFinished depend on CreateBrowser having been called.
            this._webView2.NavigationCompleted += _webView2_NavigationCompleted;
        }

        protected event EventHandler NavigationFinished;
        void OnNavigationFinished()
        {
            this.NavigationFinished?.Invoke(this, EventArgs.Empty);
        }

        private void _webView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (this._proxy != null)
            {
                // Host objects are added again after every completed navigation.
                this._webView2.CoreWebView2.AddHostObjectToScript(this._proxyName, this._proxy);
            }

            // Deletes the file only when the loaded page is one LoadHtml wrote; LocalPath turns
            // the file URI back into a disk path.
            if (this._webView2.Source != null && this._tempHtmlFiles.Contains(this._webView2.Source.AbsoluteUri))
            {
                File.Delete(this._webView2.Source.LocalPath);
                this._tempHtmlFiles.Remove(this._webView2.Source.AbsoluteUri);
            }
            this.OnNavigationFinished();
        }

        protected async Task RegisterJavascriptProxy(string name, object proxy)
        {
            // Stored before setup, so a navigation that completes afterwards also registers the
            // proxy.
            this._proxyName = name;
            this._proxy = proxy;
            using (this._logger.WriteThreadInfo("CompleteSetup"))
                await CompleteSetup();

            this._webView2.CoreWebView2.AddHostObjectToScript(name, proxy);
        }
        /// <summary>
        /// Walks up the Parent chain starting at this control. The first type whose full name is in
        /// the Vue Excel namespace selects the task-pane environment, and the first in the Wpf
        /// Excel namespace selects the ExcelControl one. If neither matches, the unsuffixed default
        /// is used, and the chosen environment is cached in its static field.
        /// </summary>
        public async Task<bool> CompleteSetup()
        {
            // pick the shared environment by the namespace of the first matching parent
            FrameworkElement s = this;
            while (s != null)
            {
                if (s.GetType().FullName.StartsWith("TalmeVio.Excel.UserInterface.Vue.Controls.Excel."))
                {
                    // The environment is stored even when setup failed, so later calls reuse it
                    // instead of creating another.
                    var result = await CompleteSetup(_tpenv, "ExcelTaskPane");
                    _tpenv = result.environment;
                    return result.good;
                }
                if (s.GetType().FullName.StartsWith("TalmeVio.Excel.UserInterface.Wpf.Controls.Excel."))
                {
                    var result = await CompleteSetup(_smenv, "ExcelControl");
                    _smenv = result.environment;
                    return result.good;
                }
                s = s.Parent as FrameworkElement;
            }
            var res = await CompleteSetup(_env, null);
            _env = res.environment;
            return res.good;
        }

        /// <summary>
        /// Creates an environment only when env is null, with user data under ChromiumPath\Edge,
        /// plus \suffix when given (for example Edge\ExcelTaskPane). CreateAsync is outside the
        /// try, so its errors reach the caller. Failures during initialization return good=false.
        /// </summary>
        private async Task<(bool good, CoreWebView2Environment environment)> CompleteSetup(CoreWebView2Environment env, string suffix)
        {
            if (env == null)
            {
                var dataPath = Path.Combine(ServiceProvider.Current.GetInstance<string>("ChromiumPath"), "Edge");
                if (suffix != null)
                    dataPath += @"\" + suffix;
                var options = ServiceProvider.Current.GetInstance<CoreWebView2EnvironmentOptions>();

                using (this._logger.WriteThreadInfo("CreateAsync"))
                    env = await CoreWebView2Environment.CreateAsync(null, dataPath, options);
            }

            try
            {
                using (this._logger.WriteThreadInfo($"EnsureCoreWebView2Async"))
                {
                    // ConfigureAwait(true) keeps the continuation on the UI thread, where the
                    // WebView2 and the completion handlers run.
                    await this._webView2.EnsureCoreWebView2Async(env).ConfigureAwait(true);
                    TalmeVio.Excel.UserInterface.Wpf.Utility.WebViewUtils.OnAfterEnsureCoreWebView2Async(_webView2.CoreWebView2);

                    // Setup is not finished until any Task a subscriber hands back through the
                    // event args completes.
                    await OnBrowserSetupComplete();
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in CompleteSetup()");
                return (false, env);
            }
            return (true, env);
        }

        public event EventHandler<EventArgsWithReturnValue<Task>> BrowserSetupComplete;
        /// <summary>
        /// All subscribers share one args object, so only the Task set last is awaited; if none is
        /// set, a completed task is returned.
        /// </summary>
        protected Task OnBrowserSetupComplete()
        {
            EventHandler<EventArgsWithReturnValue<Task>> browserSetupComplete = this.BrowserSetupComplete;
            if (browserSetupComplete != null)
            {
                EventArgsWithReturnValue<Task> e = new EventArgsWithReturnValue<Task>();
                browserSetupComplete(this, e);
                if (e.Value != null)
                    return e.Value;
            }
            return Task.CompletedTask;
        }
        protected void devtools_Click(object sender, RoutedEventArgs e)
        {
            OpenDevToolsWindow();
        }
        public void OpenDevToolsWindow()
        {
            // Does nothing before the browser exists or after it is disposed.
            this._webView2?.CoreWebView2?.OpenDevToolsWindow();
        }
        protected virtual void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (this._webView2 != null)
            {
                // Nulling the field after disposing makes OpenDevToolsWindow and Dispose skip it
                // later.
                this._webView2.Dispose();
                this._webView2 = null;
            }
        }
        protected void ContextMenu_LostFocus(object sender, RoutedEventArgs e)
        {
        }
        protected void _menu_Opened(object sender, RoutedEventArgs e)
        {
            if(this._frame == null)
            {
                // BeginInvoke lets the Opened handler return first; PushFrame then keeps the
                // dispatcher pumping until _menu_Closed sets Continue to false.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DispatcherOperationCallback((unused) => 
                {
                    _frame = new DispatcherFrame();
                    Dispatcher.PushFrame(_frame);
                    return null;
                }), null);
            }
        }
        protected void _menu_Closed(object sender, RoutedEventArgs e)
        {
            // Clearing _frame lets the next Opened push a fresh frame.
            if(_frame != null)
            {
                _frame.Continue = false;
                _frame = null;
            }
        }
        internal Image _lastImage;
        internal async Task<bool> UpdateWebView2Bitmap()
        {
            try
            {
                // The previous snapshot is released first; dispose errors are ignored and
                // _lastImage is cleared either way.
                this._lastImage?.Dispose();
            }
            catch
            {
            }
            this._lastImage = null;
            try
            {
                using (var stream = new System.IO.MemoryStream())
                {
                    await this._webView2.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);

                    // The stream is rewound so decoding starts at the PNG header.
                    stream.Position = 0;
                    using (var captured = Image.FromStream(stream))
                        this._lastImage = new Bitmap(captured);
                    this.OnDataChanged();
                }
                // Any capture or decode failure returns false and leaves _lastImage null.
                return true;
            }
            catch
            {
            }
            return false;
        }

        protected async Task<Image> GetBrowserImageAsync(int factor)
        {
            // The script result arrives as JSON text such as "data:image/png;base64,AAAA". The
            // regex takes everything after the first comma, and the trailing quote is trimmed
            // before base64 decoding.
            var result = await this._webView2.ExecuteScriptAsync("GetImageForPrinting(" + factor + ")");
            var match = System.Text.RegularExpressions.Regex.Match(result, "data:image/(?<type>.+?),(?<data>.+)");
            var inputBytes = Convert.FromBase64String(match.Groups["data"].Value.TrimEnd('"'));
            using (MemoryStream ms = new MemoryStream(inputBytes))
            using (Image loaded = Image.FromStream(ms))
            {
                return new Bitmap(loaded);
            }
        }
        protected Image GetBrowserImage(int factor)
        {
            // Returns the last snapshot from UpdateWebView2Bitmap, or null if none succeeded.
            return this._lastImage;
        }
        internal async Task<string> ExecuteJavaScript(string javaScript)
        {
            // Returns an empty string before the browser is set up.
            if (this._webView2.CoreWebView2 == null)
                return "";

            string result = await _webView2.ExecuteScriptAsync(javaScript);
            // ExecuteScriptAsync returns JSON, so a script returning the string abc yields "abc"
            // with quotes, which this unwraps to abc.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(result);
        }

        /// <summary>
        /// Implemented by derived controls to show or hide their menu; Show is called when the page
        /// posts a contextmenu message.
        /// </summary>
        protected interface IWebViewContextMenuHandler
        {
            void Show(WebViewControl source);
            void Hide();
        }

        #region IDisposable Support
        // Flag: Has Dispose already been called?
        private bool _disposed = false;

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            if (!_disposed)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                _disposed = true;
            }
        }
        ~WebViewControl()
        {
            Dispose(false);
        }
        /// <summary>
        /// Disposes the WebView2 on both the Dispose and finalizer paths and swallows any
        /// exception.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                this._webView2?.Dispose();
            }
            catch { }
        }
        #endregion
    }
}
