/*
 * Hosts a map page inside a WebView2 browser and keeps it in step with the Map model of the bound
 * MapViewModel. On Loaded, the control creates the browser and checks that the license allows
 * maps. It then registers a context menu, a mouse-leave script, a request interceptor and a
 * script-callable proxy, and navigates to the map page. The interceptor answers requests to the
 * map host from bundled resources, or from a PNG rendered in memory for the shape page. Refreshes
 * asked for before the first navigation finishes are parked in _triggerRefresh and replayed once.
 * Clicks and selections the page reports back through the proxy are written into the workbook's
 * output cells.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Controller;
using Map = TalmeVio.Model.Map;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for MapView.xaml
    /// </summary>
    public partial class MapView : WebViewControl, IMap
    {
        /// <summary> The application context. </summary>
        private ApplicationContext _ctx;

        /// <summary> True once the page is ready for data updates </summary>
        private bool _pageReady = false;
        /// <summary> If true then the map should be refreshed as soon as the page is ready  </summary>
        private bool _triggerRefresh = false;
        /// <summary>
        /// If we are in the middle of setting the refresh formula then we need to ignore the results of SetMapSize
        /// </summary>
        private bool SettingRefreshFormula = false;

        /// <summary>
        /// Target range kept by WritePlaceCodes and read later by PlaceSetCallback, because the
        /// page answers asynchronously. It stays null until WritePlaceCodes has been called at
        /// least once.
        /// </summary>
        private TalmeVio.Model.Range _outputarea;

        /// <summary>
        /// Raised by OnCopy so that a listener can copy the map. The control does no copying
        /// itself.
        /// </summary>
        public event EventHandler<EventArgs> MapCopy;

        /// <summary>
        /// Default Constructor required for the xaml compiler for instantiating controls in dashboards.
        /// Uses service provider to create a new ApplicationContext.
        /// </summary>
        public MapView()
        {
            // InitializeComponent must run before CreateBrowserControl, because the XAML is what
            // creates mainLayout.
            InitializeComponent();
            CreateBrowserControl(mainLayout);

            // The parameterless path cannot receive the context and workbook set as arguments, so
            // it takes them from the service provider.
            _ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
            _wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
            // Only this constructor registers the control with DashboardItemView; the two-argument
            // constructor skips that step.
            DashboardItemView.OnNewDashboardControl(this);

            AttachBrowserEvents();
        }

        /// <summary>
        /// Used by code that already holds the context and workbook set, so nothing is resolved
        /// from the service provider.
        /// </summary>
        public MapView(ApplicationContext ctx, WorkbookSet wbs)
        {
            _ctx = ctx;
            _wbs = wbs;
            InitializeComponent();
            CreateBrowserControl(mainLayout);

            AttachBrowserEvents();
        }

        /// <summary>
        /// Only WPF-level hooks are attached here. Core browser events need CoreWebView2, which
        /// exists only after CreateBrowser has run in SetupBrowser.
        /// </summary>
        private void AttachBrowserEvents()
        {
            ///Called when the control's(page) DataContext changes.
            this.DataContextChanged += MapView_DataContextChanged;
            this.Loaded += MapView_Loaded;
        }

        private void AttachBrowserCoreEvents()
        {
            // The "*" filter sends every request through WebResourceRequested. The handler sets no
            // response for URIs outside the map host, so those requests go through WebView2's
            // normal loading.
            _webView2.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            _webView2.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
        }

        /// <summary>
        /// Maps the request path onto a bundled resource path and answers with a stream. By default
        /// "/Js/map.js" becomes "talmeviomapping/Js/map.js". A failed load is logged and leaves
        /// e.Response unset.
        /// </summary>
        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (e.Request.Uri.StartsWith("https://www.mapping.example"))
            {
                Uri uri = new Uri(e.Request.Uri);

                // By default a request path is mapped under the talmeviomapping resource folder.
                // The cases below send shared scripts and images to other bundled folders instead.
                string requestPath = "talmeviomapping" + uri.LocalPath;
                // The switch compares the raw LocalPath, so each case must match the path exactly,
                // including its leading slash.
                switch (uri.LocalPath)
                {
                    case "favicon.ico":
                        requestPath = "Icons/dorrilia.ico";
                        break;
                    case "/Images/selectall.png":
                        requestPath = "NewSmallMultiples/selectall.png";
                        break;
                    case "/Js/JQuery/jquery-3.6.1.min.js":
                    case "/Js/JQuery/jquery-migrate-3.4.0.min.js":
                    case "/Js/JQuery/jquery.talmevioextensions.js":
                    case "/Js/JQuery/jquery-migrate-talmevio.min.js":
                        // Example: "/Js/JQuery/jquery-3.6.1.min.js" first becomes
                        // "talmeviomapping/Js/JQuery/jquery-3.6.1.min.js", and the replace turns
                        // it into "NewSmallMultiples/jquery-3.6.1.min.js".
                        requestPath = requestPath.Replace("talmeviomapping/Js/JQuery/", "NewSmallMultiples/");
                        break;
                    case "/Js/TalmeVio.Web.js":
                        // "/Js/TalmeVio.Web.js" ends up as "NewSmallMultiples/TalmeVio.Web.js".
                        requestPath = requestPath.Replace("talmeviomapping/Js/", "NewSmallMultiples/");
                        break;
                    default:
                        // The pattern is not anchored, so any path containing, for example,
                        // "Resources/Res12.js" matches. "/Js/Resources/Res12.js" is then rewritten
                        // to "NewSmallMultiples/TextResources/Res12.js". The prefix replace
                        // ignores case, but the regex test itself does not.
                        if (Regex.IsMatch(uri.LocalPath, @"Resources/Res[0-9]+\.js"))
                        {
                            requestPath = requestPath.Replace("talmeviomapping/Js/Resources/", "NewSmallMultiples/TextResources/", StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

                // Only stylesheet, script, document and image requests get a content type.
                // Requests of any other kind get no response here. Every image is labelled
                // image/png whatever its file type.
                string resourceContentType = null;
                switch (e.ResourceContext)
                {
                    case CoreWebView2WebResourceContext.Stylesheet:
                        resourceContentType = "text/css";
                        break;
                    case CoreWebView2WebResourceContext.Script:
                        resourceContentType = "text/javascript";
                        break;
                    case CoreWebView2WebResourceContext.Document:
                        resourceContentType = "text/html";
                        break;
                    case CoreWebView2WebResourceContext.Image:
                        resourceContentType = "image/png";
                        break;
                }
                if (resourceContentType != null)
                {
                    try
                    {
                        Stream content;
                        // The shape page is not a bundled file. ShapeImageRenderer is configured
                        // from the request's query string and drawn into an in-memory PNG.
                        if (requestPath == "talmeviomapping/WebForm/Shape.aspx")
                        {
                            var cfg = new ShapeImageRenderer();
                            cfg.ConfigureFromQuery(HttpUtility.ParseQueryString(uri.Query));
                            var ms = new MemoryStream();
                            // The bitmap is disposed once it has been saved. The memory stream
                            // stays open because the response reads from it afterwards.
                            using (Bitmap bitmap = cfg.Render())
                            {
                                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            }
                            // Saving leaves the position at the end of the stream. Without this
                            // rewind the response body would be empty.
                            ms.Position = 0;
                            content = ms;
                        }
                        else
                        {
                            // Resource lookup goes through a pack-style component URI into this
                            // assembly. If the resource is missing, the call ends in the catch
                            // below, which logs requestPath.
                            content = System.Windows.Application.GetResourceStream(new Uri($"TalmeVio.Excel.UserInterface.Wpf;component/Resources/{requestPath}", UriKind.Relative)).Stream;
                        }

                        // Each answered request gets status 200, with one header line carrying the
                        // chosen content type.
                        CoreWebView2WebResourceResponse response = _webView2.CoreWebView2.Environment.CreateWebResourceResponse(content, 200, "OK", $"Content-Type: {resourceContentType}");
                        e.Response = response;
                    }
                    catch
                    {
                        _logger.Error<string>("MapView.CoreWebView2_WebResourceRequested failed to load {path},", requestPath);
                    }
                }
            }
        }

        /// <summary>
        /// Browser setup is deferred to Loaded, so the control can be built and given a DataContext
        /// before any WebView2 work starts.
        /// </summary>
        private async void MapView_Loaded(object sender, RoutedEventArgs e)
        {
            await SetupBrowser();
        }

        private void MapView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Handlers are detached from the outgoing view model, so a replaced model can no
            // longer start edits or refreshes on this control.
            if (e.OldValue is MapViewModel oldValue)
            {
                oldValue.EditRequested -= VM_EditRequested;
                oldValue.RefreshRequested -= VM_RefreshRequested;
            }
            MapViewModel newValue = e.NewValue as MapViewModel;

            ///Attach all events to view model and refresh map on new datacontext.
            if (newValue != null)
            {
                newValue.EditRequested += VM_EditRequested;
                newValue.RefreshRequested += VM_RefreshRequested;

                // If the page is not ready yet, this refresh is parked and replayed after
                // navigation.
                RefreshMap();
            }
        }

        private void VM_RefreshRequested(object sender, EventArgs e)
        {
            RefreshMap();
        }

        private void VM_EditRequested(object sender, EventArgs e)
        {
            // The dialog receives this control as its context. The map is refreshed only when the
            // dialog returns true; false or null leaves the display untouched.
            if (FormExtensions.ShowDialog<IMapEditor>((frm) =>
            {
                frm.SetContext(this);
            }) == true)
            {
                RefreshMap();
            }
        }

        protected override void OnCopy()
        {
            MapCopy?.Invoke(this, EventArgs.Empty);
        }

        #region IMap

        /// <summary>
        /// Returns the map of the attached view model.
        /// </summary>
        public Map Map => ViewModel?.Map;

        /// <summary>
        /// Returns the view model attached to this control.
        /// </summary>
        public MapViewModel ViewModel => DataContext as MapViewModel;

        #endregion


        private async Task SetupBrowser()
        {
            // CreateBrowser must finish before anything below can touch _webView2.CoreWebView2.
            await CreateBrowser();

            // check map enabled
            if (!_ctx.LicenseCheck.CanMap)
                throw new Exception("Maps not enabled.");

            await SetupContextMenu(new MapContextMenuHandler(this));

            // Registered before navigation, so the first document already reports mouseleave to
            // the proxy's mouseleave method. That method then runs OnMouseLeave.
            await _webView2.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                   document.addEventListener('mouseleave', function(event){
                        window.chrome.webview.hostObjects.xl3excel.mouseleave();
                    });
                ");

            // Handlers and the request filter are attached before Navigate, so the first page load
            // and its requests are already intercepted.
            NavigationFinished += NewSmallmultipleView_NavigationFinished;
            AttachBrowserCoreEvents();

            // haskey is "1" when a general map API key is set and "0" when it is null or empty.
            // Only this flag is put in the query, never the key itself.
            string mapUrl = $"https://www.mapping.example/WebForm/ExcelMap.aspx?type={_ctx.LicenseCheck.MapType}&mapregion={_ctx.Settings.MapRegion}&haskey={(String.IsNullOrEmpty(_ctx.LicenseCheck.MapGeneralAPIKey) ? "0" : "1")}";

            Navigate(mapUrl);

            await RegisterJavascriptProxy("xl3excel", new XL3ExcelMapProxy(this));
        }

        /// <summary>
        /// Check to see if the pages been loaded yet, if it has then send through the awaiting results.
        /// </summary>
        private async void NewSmallmultipleView_NavigationFinished(object sender, EventArgs e)
        {
            // Runs after every navigation, so scripts in the page that call window.external reach
            // the registered xl3excel proxy.
            await _webView2.ExecuteScriptAsync("window.external = window.chrome.webview.hostObjects.xl3excel");

            // _pageReady only changes from false to true once. Later navigations run the alias
            // script above but replay nothing.
            if (!_pageReady)
            {
                _pageReady = true;
                if (_triggerRefresh)
                {
                    _triggerRefresh = false;
                    // Parked refreshes collapse into this single call. It is the only place that
                    // passes setInitialState as true.
                    RefreshMap(true);
                }
            }
        }

        /// <summary>
        /// Shows and hides the control's context menu for the browser.
        /// </summary>
        private class MapContextMenuHandler : WebViewControl.IWebViewContextMenuHandler
        {
            /// <summary>
            /// The view whose ContextMenu is opened and closed. Both methods expect that
            /// ContextMenu is set.
            /// </summary>
            private FrameworkElement _view;

            public MapContextMenuHandler(FrameworkElement view)
            {
                _view = view;
            }

            public void Hide()
            {
                _view.ContextMenu.IsOpen = false;
            }

            public void Show(WebViewControl source)
            {
                // A ContextMenu does not inherit DataContext from its owner, so it is copied
                // across before opening to keep menu bindings working.
                _view.ContextMenu.DataContext = _view.DataContext;
                _view.ContextMenu.IsOpen = true;
            }
        }

        //-- Javascript proxy object, has to be public for COM interop
        /// <summary>
        /// Used by the javascript as a call back to .net functions
        /// </summary>
        [System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.AutoDual)]
        [ComVisible(true)]
        public class XL3ExcelMapProxy
        {
            /// <summary>
            /// Every proxy method forwards to this control. Only PolygonClick and MarkerClick catch
            /// exceptions here and show them in a message box.
            /// </summary>
            private MapView _excelControl;

            internal XL3ExcelMapProxy(MapView excelControl)
            {
                _excelControl = excelControl;
            }

            /// <summary>
            /// Passes in sCodes joined by char 1 (inverted !) and sNames joined by char 1 (inverted !), split by char 1, which are then zipped together into an array of Label/Value pair Objects. 
            /// </summary>
            public void PlaceSetCallback(string sCodes, string sDescriptions)
            {
                // Both arguments arrive from the page's answer to the GetPlaceCodes call sent by
                // WritePlaceCodes.
                _excelControl.PlaceSetCallback(sCodes, sDescriptions);
            }

            /// <summary>
            /// What happens when a latlng point is selected in the map.
            /// </summary>
            public void MapLatLngsClick(string MapName, string LatLngsJson)
            {
                _excelControl.MapLatLngsClick(MapName, LatLngsJson);
            }

            /// <summary>
            /// What happens when a polygon is clicked in the map.
            /// </summary>
            public void PolygonClick(string MapName, string UniqueName)
            {
                try
                {
                    // Polygon clicks are applied to the active overlay, while marker clicks below
                    // are applied to the markers layer. Otherwise the two methods are the same.
                    _excelControl.LayerClick(MapName, UniqueName, _excelControl.Map.ActiveOverlay);
                }
                catch (Exception ex)
                {
                    ex.MessageBox();
                }
            }

            /// <summary>
            /// What happens when a marker is clicked in the map.
            /// </summary>
            public void MarkerClick(string MapName, string UniqueName)
            {
                try
                {
                    _excelControl.LayerClick(MapName, UniqueName, _excelControl.Map.Markers);
                }
                catch (Exception ex)
                {
                    ex.MessageBox();
                }
            }

            /// <summary>
            /// Clears selections from the map, called from javascript
            /// </summary>
            public void ClearSelections()
            {
                _excelControl.ClearSelections();
            }

            /// <summary>
            /// The lowercase name matches the script registered in SetupBrowser, which calls
            /// hostObjects.xl3excel.mouseleave().
            /// </summary>
            public void mouseleave()
            {
                _excelControl.OnMouseLeave();
            }
        }

        public override bool DoDelete()
        {

            // Returns false and changes nothing if the user answers anything other than Yes.
            if (MessageBox.Show(TextResources.GetString("deleteMapCheck"), TextResources.GetString("TalmeVio"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            // The map is removed from the sheet that holds it before its refresh formula is
            // cleared. Both steps read Map through the current view model.
            _ctx.Workbook.GetSheetForMap(Map)
                .Maps.Remove(Map);

            //-- Clear formulae
            _ctx.Workbook.ClearRefreshFormula("map", Map);

            return true;
        }

        /// <summary>
        /// Sets objects against the control and refreshes it.
        /// </summary>
        public void SetObjects(TalmeVio.Model.Workbook workbook, TalmeVio.Model.Worksheet worksheet, Map map)
        {
            // Setting DataContext fires MapView_DataContextChanged, which hooks the new view model
            // and refreshes the map.
            this.DataContext = new MapViewModel(_ctx, map);
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Size changes are stored on the model only when the control is not embedded in a
            // sheet.
            if (this.Map != null && IsEmbeddedInSheet == false)
            {
                // The new WPF size is converted to points with DUIToPoints before being stored on
                // the model.
                this.Map.Width = (float)UserControlExtension.DUIToPoints(e.NewSize.Width);
                this.Map.Height = (float)UserControlExtension.DUIToPoints(e.NewSize.Height);

                RefreshMap();
            }
        }

        /// <summary>
        /// Call the global javascript funcion to update the style (color ranges etc).
        /// </summary>
        public void UpdateViewStyle(Map map)
        {
            // The styles are serialised with the workbook culture and escaped before being
            // embedded in the MapSetViewStyle call.
            var serializer = new MapSerialiser(map, _ctx.Workbook.CurrentCulture);
            var styleJson = serializer.GetStylesJson();

            ExecuteJavaScript("MapSetViewStyle(" + styleJson.EscapeString() + ")");
        }

        private void FireMapEdited()
        {
            UpdateViewStyle(Map);

            // -1 means the markers have no border colour. Any other value is the OLE integer form
            // of Markers.BorderColor.
            int nRegionBorderColour = -1;
            if (this.Map.Markers.BorderColor != Color.Empty)
                nRegionBorderColour = System.Drawing.ColorTranslator.ToOle(this.Map.Markers.BorderColor);

            var layer = Map.ActiveOverlay;
            Map.PolygonInfo polygon = layer as Map.PolygonInfo;
            Map.LineInfo line = layer as Map.LineInfo;
            // Polygons send both alphas and lines send only the stroke alpha. Any other overlay
            // sends 0 for both.
            int FillAlpha = 0;
            int StrokeAlpha = 0;
            if (polygon != null)
            {
                FillAlpha = polygon.FillAlpha;
                StrokeAlpha = polygon.StrokeAlpha;
            }
            else if (line != null)
            {
                StrokeAlpha = line.StrokeAlpha;
            }

            // bool.ToString gives "True" or "False", so ToLower is needed for valid JSON.
            // ZoomToFit gives {"zoomtofit":true}.
            var mapOptions = "{\"zoomtofit\":" + (Map.StartupViewType == Map.StartupViewTypes.ZoomToFit).ToString().ToLower() + "}";

            // The arguments are positional. Sizes are converted from points to pixels as points *
            // ClientDpi / 72, so a 360-point map width at 96 dpi is sent as 480. Invariant culture
            // keeps the decimal separator a dot in every locale.
            ExecuteJavaScript("MapEdited(" +
                (this.Map.MapWidth * _ctx.Workbook.ClientDpi / 72f).ToString(CultureInfo.InvariantCulture) + "," +
                (this.Map.MapHeight * _ctx.Workbook.ClientDpi / 72f).ToString(CultureInfo.InvariantCulture) + "," +
                layer.PlaceCodeSet.EscapeString() + "," +
                layer.BorderWidth.ToString(CultureInfo.InvariantCulture) + "," +
                (layer.MultiSelect ? "true" : "false") + "," +
                ((int)layer.OutputType).ToString(CultureInfo.InvariantCulture) + "," +
                ((int)Map.Markers.MarkerShape).ToString(CultureInfo.InvariantCulture) + "," +
                nRegionBorderColour.ToString(CultureInfo.InvariantCulture) + "," +
                mapOptions.EscapeString() + "," +
                FillAlpha.ToString(CultureInfo.InvariantCulture) + "," +
                StrokeAlpha.ToString(CultureInfo.InvariantCulture) +
            ")");
        }

        /// <summary>
        /// Refresh the chart from the map model.
        /// </summary>
        public void RefreshMap()
        {
            RefreshMap(false);
        }

        /// <summary>
        /// When the page is not ready, this only sets _triggerRefresh, so any number of early calls
        /// become one replay. When ready, the style is sent first, then the data, then the border,
        /// clear-selection and title attributes, and finally the refresh formula.
        /// </summary>
        private void RefreshMap(bool setInitialState)
        {
            if (!_pageReady)
            {
                _triggerRefresh = true;
                return;
            }

            // set the properties
            FireMapEdited();

            switch (Map.DataSourceType)
            {
                case DataSourceTypes.Cube:
                    // Cube maps send their whole Xml definition. Data source types other than Cube
                    // and Range send no data.
                    ExecuteJavaScript("UpdateMapDefinition(" + (Map.Xml).EscapeString() + ")");
                    break;

                case DataSourceTypes.Range:
                    // The range path is queued on the dispatcher, so its data arrives after
                    // SetMapAttributes and the formula step have run.
                    RefreshFromRange(setInitialState);
                    break;
            }

            SetMapAttributes();

            // check formula
            try
            {
                // RefreshFromRange returns without drawing while this flag is set. The finally
                // block clears it even when the COM call throws.
                SettingRefreshFormula = true;
                _ctx.Workbook.SetRefreshFormula("map", Map);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // take no action
            }
            finally
            {
                SettingRefreshFormula = false;
            }
        }

        private void SetMapAttributes()
        {
            SetBorderColor();

            SetShowClearSelections();

            SetTitleStyle();
        }

        private void SetBorderColor()
        {
            try
            {
                // Each attribute setter catches its own failures, so an error in one does not keep
                // the others from being sent.
                ExecuteJavaScript("SetBorderColor(" + System.Drawing.ColorTranslator.ToHtml(Map.BorderColor).EscapeString() + ")");
            }
            catch
            {
                //take no action;
            }
        }

        private void SetShowClearSelections()
        {
            try
            {
                // Sends the map's ShowClearSelection flag as a script boolean.
                ExecuteJavaScript("SetShowClearSelections(" + (Map.ShowClearSelection ? "true" : "false ") + ")");
            }
            catch
            {
                //take no action;
            }
        }

        private void SetTitleStyle()
        {
            try
            {
                // The font size gets a "pt" suffix, so a size of 12 is sent as "12pt". Colours are
                // sent as HTML colour strings from ColorTranslator.ToHtml.
                ExecuteJavaScript("SetTitleStyle(" +
                                (Map.ShowTitle ? "true" : "false") + "," +
                                 Map.TitleFormat.FontFamily.EscapeString() + "," +
                                (Map.TitleFormat.FontSize.ToString() + "pt").EscapeString() + "," +
                                System.Drawing.ColorTranslator.ToHtml(Map.TitleFormat.ForeColor).EscapeString() +
                                ")");
            }
            catch
            {
                //take no action;
            }
        }

        private void RefreshFromRange(bool setInitialState)
        {
            // async call to prevent refreshes begin called during refreshes
            this.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (SettingRefreshFormula || _webView2 == null)
                        return;

                    // CompleteSetup is awaited before any script call in this path.
                    await CompleteSetup();

                    if (Map.CheckZoomToFit())
                    {
                        await ExecuteJavaScript("SetMapZoomToFit(true)");
                    }

                    var serializer = new MapSerialiser(Map, _ctx.Workbook.CurrentCulture);
                    MapSerialiser.Result res = serializer.GetJsonFromRange();


                    if (Map.AutoSize)
                    {
                        // With AutoSize, the size computed from the range data is converted to
                        // pixels the same way as in FireMapEdited and sent before the data.
                        SizeF size = serializer.GetMapSize(res, _ctx.Workbook.ClientDpi);
                        await ExecuteJavaScript("SetMapSize(" + (size.Width * _ctx.Workbook.ClientDpi / 72f).ToString(CultureInfo.InvariantCulture) + "," + (size.Height * _ctx.Workbook.ClientDpi / 72f).ToString(CultureInfo.InvariantCulture) + ")");
                    }

                    // The range data becomes one JSON string for CreateMaps. UpdateWebView2Bitmap
                    // then updates the control's captured bitmap after the page has drawn.
                    await ExecuteJavaScript("CreateMaps(" + (res.Json).EscapeString() + ")");
                    UpdateWebView2Bitmap();
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // take no action
                }
            });
        }

        /// <summary>
        /// Draws the last captured image at the origin. Returns true even when there is no image or
        /// drawing fails; a failure is only logged.
        /// </summary>
        public override bool PrintUserControl(System.Drawing.Graphics g)
        {
            if (_lastImage != null)
            {
                try
                {
                    g.DrawImage(_lastImage, new PointF(0, 0));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in PrintUserControl");

                }
            }
            return true;

        }

        public void ShowEditForm()
        {
            // Runs the view model's Edit command, so a view model must be bound first.
            this.ViewModel.Edit.Execute(null);
        }

        /// <summary>
        /// Calls the javascript to get a list of place code values used from the open set passed into setname; the
        /// results are written to the output area by PlaceSetCallback.
        /// </summary>
        /// <param name="setname">The name of the open set the map is bound to.</param>
        public void WritePlaceCodes(String setname, TalmeVio.Model.Range outputarea)
        {
            // The area is stored before the script call, because the result arrives later through
            // the proxy's PlaceSetCallback.
            _outputarea = outputarea;
            ExecuteJavaScript("GetPlaceCodes(" + setname.EscapeString() + ")");
        }

        public void MapLatLngsClick(string MapName, string LatLngsJson)
        {
            // Does nothing unless the map has a valid lat/long output range.
            if (this.Map.LatLongOutputRange != null && this.Map.LatLongOutputRange.IsValid)
            {
                using (var hider = new ExcelHideUpdate(_wbs.Application))
                {
                    var mc = new MapController(this.Map);
                    // The page's JSON is parsed into an array of LatLng points, and MapController
                    // writes them out inside an ExcelHideUpdate scope.
                    Map.LatLng[] points = JsonConvert.DeserializeObject<Map.LatLng[]>(LatLngsJson);
                    mc.OutputLatLngs(points);
                }
            }
        }
        public void PlaceSetCallback(string sCodes, string sDescriptions)
        {
            // Does nothing when either list is null or empty, so the output area is left
            // untouched.
            if (string.IsNullOrEmpty(sCodes) || string.IsNullOrEmpty(sDescriptions)) return;

            string[] placeCodes = sCodes.Split(Convert.ToChar(1));
            string[] placeDescriptions = sDescriptions.Split(Convert.ToChar(1));
            // Zip pairs codes and descriptions by position and stops at the shorter list. The rows
            // are then sorted by description. For example, codes "A","B" with descriptions
            // "Beta","Alpha" give rows (Alpha, B) and (Beta, A).
            var records = placeCodes.Zip(placeDescriptions, (code, desc) => new
            {
                Code = code,
                Description = desc
            }).OrderBy(row => row.Description).ToArray();

            object[,] data = new object[records.Length, 2];
            for (int n = 0; n < records.Length; n++)
            {
                // Descriptions go in the first column and codes in the second.
                data[n, 0] = records[n].Description;
                data[n, 1] = records[n].Code;
            }

            // The target block starts at the stored area's top-left cell, is two columns wide, and
            // is sized by the number of codes.
            _outputarea.Worksheet.Cells[_outputarea.Row, _outputarea.Column, _outputarea.Row + placeCodes.Length - 1, _outputarea.Column + 1].Value = data;
        }


        /// <summary>
        /// Clears the output cells(alters the excel workbook) is selections are made in the map.
        /// </summary>
        public void ClearSelections()
        {
            try
            {
                // Acts only when the active overlay has an output range and the workbook set
                // allows updates.
                if (this.Map != null && this.Map.ActiveOverlay != null && this.Map.ActiveOverlay.HasOutputRange)
                {
                    if (!_wbs.CanUpdateExcel()) return;

                    var layer = this.Map.ActiveOverlay;
                    using (new ExcelHideUpdate(_wbs.Application))
                    {
                        if (layer.MapNameOutputCell != null)
                        {
                            try
                            {
                                layer.MapNameOutputCell.ClearContents();
                            }
                            catch
                            {
                                // If clearing fails, the cell reference is dropped, the same way
                                // LayerClick does it.
                                layer.MapNameOutputCell = null;
                            }
                        }

                        if (layer.ObjectNameOutputCell != null)
                        {
                            try
                            {
                                layer.ObjectNameOutputCell.ClearContents();
                            }
                            catch
                            {
                                layer.ObjectNameOutputCell = null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure is shown in a message box, so no exception goes back to the
                // page script.
                ex.MessageBox();
            }
        }

        /// <summary>
        /// Writes a clicked item into the layer's output cells. Does nothing when the layer has no
        /// output range or the workbook set refuses updates.
        /// </summary>
        private void LayerClick(string MapName, string UniqueName, Map.IMapOverlay layer)
        {
            if (layer.HasOutputRange)
            {
                if (!_wbs.CanUpdateExcel()) return;

                using (new ExcelHideUpdate(_wbs.Application))
                {
                    if (layer.MapNameOutputCell != null)
                    {
                        //Changed so if this fails we just null out the reference, so saving doesn't complain about models without a sheet to be saved on.
                        try
                        {
                            // The leading apostrophe makes the sheet store the name as text.
                            layer.MapNameOutputCell.Value = "'" + MapName;
                        }
                        catch
                        {
                            layer.MapNameOutputCell = null;
                        }
                    }

                    if (layer.ObjectNameOutputCell != null)
                    {
                        try
                        {
                            // Multi-select layers clear their cells first, so names left over from
                            // a longer earlier selection do not remain.
                            if (layer.MultiSelect)
                                layer.ObjectNameOutputCell.ClearContents();

                            // Names are split on character code 1 and written one per cell in
                            // range order. Writing stops when either the names or the cells run
                            // out, so "P1", "P2" in a three-cell range fill only the first two
                            // cells.
                            string[] split = UniqueName.Split(Convert.ToChar(1));

                            int i = 0;
                            foreach (TalmeVio.Model.Range cell in layer.ObjectNameOutputCell)
                            {
                                if (i >= split.Length) break;

                                cell.Value = "'" + split[i];
                                i++;
                            }
                        }
                        catch
                        {
                            layer.ObjectNameOutputCell = null;
                        }

                    }


                    if (layer.OutputGoToCell != null)
                    {
                        try
                        {
                            ((TalmeVio.Excel.Model.Worksheet)layer.OutputGoToCell.Worksheet).Activate();
                            // The sheet is activated before the cell. Failures in either step are
                            // ignored.
                            layer.OutputGoToCell.Activate();
                        }
                        catch
                        {
                        }
                    }
                }

                if (layer.ActivateRangeOnSelection != null)
                {
                    // Raised after the ExcelHideUpdate scope has been disposed.
                    OnLinkActivateRequired(layer.ActivateRangeOnSelection);
                }
            }

        }



        /// <summary>
        /// Sets the value of isDashboardItem
        /// </summary>
        public bool IsDashboardItem
        {
            get;
            set;
        }

        public bool HideDesignItems
        {
            get;
            set;
        }

        /// <summary>
        /// Attempts to get the most recent updated state of the map from the javascript side.
        /// This involves converting the javascript result to a .net Map object field by field.
        /// </summary>
        public async Task<Tuple<Map.LatLng, int, Map.MapTypes>> GetCurrentMapState()
        {
            try
            {
                // ExecuteScriptAsync returns the result JSON-encoded, so the quotes are trimmed
                // first. The text is read as "zoom;lat,lng;maptype"; for example, "5;10.5,20.25;1"
                // gives zoom 5, centre (10.5, 20.25) and map type 1.
                string interopData = await _webView2.ExecuteScriptAsync($"GetCurrentMapState()");
                var mapstates = interopData.Trim('\"').Split(';');
                var center = mapstates[1].Split(',');
                return new Tuple<Map.LatLng, int, Map.MapTypes>(new Map.LatLng((float)double.Parse(center[0], CultureInfo.InvariantCulture), (float)double.Parse(center[1], CultureInfo.InvariantCulture)), int.Parse(mapstates[0], CultureInfo.InvariantCulture), (Map.MapTypes)int.Parse(mapstates[2]));
            }
            catch
            {
                // Any failure in the call or the parsing gives a default LatLng, zoom 0 and
                // Roadmap.
                return new Tuple<Map.LatLng, int, Map.MapTypes>(new Map.LatLng(), 0, Map.MapTypes.Roadmap);
            }
        }

        internal async void OnMouseLeave()
        {
            // Only maps whose startup view is Save copy the page's current centre, zoom and map
            // type back into the model.
            if (this.Map?.StartupViewType == Map.StartupViewTypes.Save)
            {
                //Get Map info and update.
                var mapinfo = await GetCurrentMapState();
                this.Map.Center = mapinfo.Item1;
                this.Map.Zoom = mapinfo.Item2;
                this.Map.MapType = mapinfo.Item3;
            }
            // The captured bitmap is updated on every mouse leave, whatever the startup view.
            UpdateWebView2Bitmap();
        }

        /// <summary>
        /// FloatingObject and Guid both come from the map of the currently bound view model.
        /// </summary>
        public override IFloatingObject FloatingObject => Map;

        public override Guid Guid => Map.Guid;
    }
}
