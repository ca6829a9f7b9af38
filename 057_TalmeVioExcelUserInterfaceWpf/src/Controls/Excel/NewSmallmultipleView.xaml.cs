/*
 * Hosts a small-multiple chart in an embedded web view and carries interaction between the page's
 * script and the chart model. Setup starts on Loaded. The browser is created, a script proxy is
 * registered as "xl3excel" and a context menu is attached, and only then is the view marked ready;
 * a refresh that was deferred before this point runs once here. After each navigation, design mode
 * and the selected element are pushed to the page. Render info is then read back and passed to
 * other small multiples whose value axis follows this chart's scale. Methods taking JSON payloads
 * parse them, update chart objects or the controller, and raise change events or refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Charting;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Logging;
using TalmeVio.Model;
using TalmeVio.Model.Charting.JSCharting;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using Image = System.Drawing.Image;
using SmallMultipleChart = TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
public partial class NewSmallmultipleView 
    : WebViewControl,
        INewSmallMultipleChart,
        ISmallMultipleChart, 
        IFloatingUserControl, 
        IUserControl, 
        IGuidObject, 
        IViewportControl, 
        ISmallMultipleChartEvents, 
        IDataContainer
{
    private TalmeVio.ViewModel.ApplicationContext _ctx;

    /// <summary>
    /// Set to true only after a navigation finishes while a chart model is assigned.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Built in the constructor with the dispatcher, ResizeChart and resizeTimerInterval, so resize
    /// handling goes through this buffer.
    /// </summary>
    private PropertyChangedBuffer _resizeBuffer;

    ChartProviders _provider = ChartProviders.JSCharting;
    TalmeVio.Excel.Model.SmallMultipleChart _smc;
    ChartWithCulture ChartControl;
    private bool inited;
        #region JSCharting
        private XL3ExcelProxy _excelProxy;
        private bool _webViewReady;
        /// <summary>
        /// If this is set when SetupBrowser reaches readiness, it is cleared and exactly one
        /// uncached refresh runs.
        /// </summary>
        private bool _webViewReadyRunRender;
        private bool _isDesignMode;
        /// <summary>
        /// Starts as "chartarea" and must stay non-null, because the SelectedDesignElement setter
        /// calls ToLower on it.
        /// </summary>
        private string _selectedDesignElement;
    #endregion
    private TalmeVio.Excel.Controller.SmallMultipleChartController _controller;

    bool _updatingFromObjectChange = false;
    bool _refreshAfterSetViewModel;
    bool SettingRefreshFormula = false;
    bool PopulatingChart = false;
    bool EditingChart = false;

    /// <summary>
    /// Passed as the interval to the resize buffer.
    /// </summary>
    const int resizeTimerInterval = 100;

    private bool hideUpdatePropChangedHooked;
    private bool sizeChangedInGridRefresh;

    /// <summary>
    /// Creates the browser control inside mainLayout and resolves the application context and
    /// workbook set from ServiceProvider. Browser setup itself is deferred to the Loaded handler.
    /// </summary>
    public NewSmallmultipleView()
    {
            InitializeComponent();

            CreateBrowserControl(mainLayout);


            ChartControl = new ChartWithCulture();

        SetupSharedControls(_menu);

        _ctx = ServiceProvider.Current.GetInstance<TalmeVio.ViewModel.ApplicationContext>();
        _wbs = (TalmeVio.Excel.Model.WorkbookSet)ServiceProvider.Current.GetInstance<TalmeVio.Model.WorkbookSet>();

        // _isDesignMode is already false here, so the setter sees no change and sends no script to
        // the browser, which is not yet set up.
        IsDesignMode = false;
        // Writes the field rather than the property, so no Formats update, script call or
        // DesignElementChanged event happens during construction.
        _selectedDesignElement = "chartarea";

        _resizeBuffer = new PropertyChangedBuffer(Dispatcher, ResizeChart, resizeTimerInterval);

            Loaded += NewSmallmultipleView_Loaded;
        }

    /// <summary>
    /// Async void event handler; the browser setup it awaits is wrapped in a logging scope.
    /// </summary>
    private async void NewSmallmultipleView_Loaded(object sender, RoutedEventArgs e)
    {
        using (_logger.WriteThreadInfo("SetupBrowser", "NewSmallmultipleView_Loaded"))
        {
            await SetupBrowser();
        }
    }

    public bool IsNewSmallMultipleChart => true;

    /// <summary>
    /// Copies the chart at factor 1 with labels kept; any failure is shown in a message box rather
    /// than thrown.
    /// </summary>
    private void CopyAsImage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var img = GetImage(1, false);
            if (img != null)
            {
                System.Windows.Forms.Clipboard.SetImage(img);
            }

        }
            catch (Exception ex) { ex.MessageBox(); }
    }

    /// <summary>
    /// Hides labels through script before capturing. The finally block restores them even if the
    /// capture throws, so a failed export does not leave the page unlabelled.
    /// </summary>
    public async Task<Image> GetImageAsync(int factor, bool hideLabels)
    {
        try
        {
            if (hideLabels)
            {
                await ExecuteJavaScript("UpdateLabelling('hide')");
            }
            return await GetBrowserImageAsync(factor);
        }
        finally
        {
            if (hideLabels)
            {
                await ExecuteJavaScript("UpdateLabelling('reset')");
            }
        }
    }

    /// <summary>
    /// Synchronous variant: the hide and reset scripts are started without being awaited, while the
    /// capture itself runs synchronously.
    /// </summary>
    public Image GetImage(int factor, bool hideLabels)
    {
        try
        {
            if (hideLabels)
            {
                _ = ExecuteJavaScript("UpdateLabelling('hide')");
            }
            return GetBrowserImage(factor);
        }
        finally
        {
            if (hideLabels)
            {
                _ = ExecuteJavaScript("UpdateLabelling('reset')");
            }
        }
    }

    /// <summary>
    /// Draws the chart image 1:1 with nearest-neighbour sampling and no smoothing. With zoom 1, an
    /// 800x600 bitmap goes into an 800x600 rectangle at the origin. Exceptions are swallowed, and
    /// true is returned in every case.
    /// </summary>
    public override bool PrintUserControl(Graphics g)
    {
        try
        {
            if (BrowserView != null)
            {
                var zoom = 1;

                var bitmap = GetImage(1, false);

                if (bitmap != null)
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

                    g.DrawImage(bitmap, new RectangleF(0, 0, bitmap.Width / zoom, bitmap.Height / zoom), new RectangleF(0, 0, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel);
                }
            }
        }
        catch
        {
        }

        return true;
    }

    /// <summary>
    /// Forwards to RefreshChartImpl with its fourth argument fixed to true.
    /// </summary>
    public void RefreshChart(bool allowUpdate = false, bool allowAnimation = true, bool populateValues = true, bool useDataCache = false)
    {
        RefreshChartImpl(allowUpdate, allowAnimation, populateValues, true, useDataCache: useDataCache);
    }

    /// <summary>
    /// Wraps PostRenderImpl so that any failure surfaces as a message box instead of propagating to
    /// the navigation handler.
    /// </summary>
    private async Task PostRender()
    {
        try
        {
            await PostRenderImpl();
        }
        catch (Exception ex)
        {
            ex.MessageBox();
        }
    }

    private async Task PostRenderImpl()
    {
        // The page's GetRenderInfo result is parsed and stored on the chart model before related
        // charts are updated.
        var jsonResult = await ExecuteJavaScript("GetRenderInfo()");

        _smc.JsOptions.RenderInfo = SmallMultipleChartJsonRenderer.RenderInfoFromJson(jsonResult);

        await UpdateRelatedCharts();
    }

    private async Task UpdateRelatedCharts()
    {
        // Flattens the small multiple charts of every worksheet in the book into one sequence.
        var charts = Book.Worksheets.SelectMany(ws => ws.SmallMultipleCharts, (ws, smc) => smc);
        foreach (var smc in charts)
        {
            // Keeps only new-style small multiples that have a chart with at least one chart area,
            // excluding this chart by Guid.
            if (smc.UseNewSmallMultiples && smc.Chart != null && smc.Chart.ChartAreas.Count > 0 && smc.Guid != this.Chart.Guid)
            {
                // probably other small multiples, check if shares the same axis
                var templateAxisY = smc.Template.ChartArea.AxisY;
                // A chart follows this one only when its template Y axis names this chart's Guid
                // in MatchScaleTo.
                if (templateAxisY.MatchScaleTo == Chart.Guid)
                {
                    // update valuePerPixel
                    var axisY = smc.Chart.ChartAreas[0].AxisY;
                    var renderer = SmallMultipleChartJsonRenderer.Create(_ctx.DataEngine, Book, smc);

                    var values = renderer.GetMatchAxisInfo(axisY, templateAxisY);
                    // Charts with no computed value-per-pixel are skipped. The interval is passed
                    // unchecked; the receiving control filters it.
                    if (values.valuePerPixel != null)
                    {
                        // Looks up the live control for that chart in the book by Guid and pushes
                        // the shared scale to its page.
                        await Book.GetOleObject<ISmallMultipleChart>(x => x.Guid == smc.Guid).SetValuePerPixelAcrossCharts(values.valuePerPixel.Value, values.interval);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The interval is sent only when positive and not NaN. Numbers use invariant culture, so 0.5
    /// becomes SetValuePerPixelAcrossCharts(0.5) even where the current culture writes 0,5.
    /// </summary>
    public async Task SetValuePerPixelAcrossCharts(double valuePerPixel, double interval)
    {
        if (interval > 0 && !double.IsNaN(interval))
        {
            await ExecuteJavaScript("SetValueScaleIntervalAcrossCharts(" + interval.ToString(CultureInfo.InvariantCulture) + ")");
        }
        await ExecuteJavaScript("SetValuePerPixelAcrossCharts(" + valuePerPixel.ToString(CultureInfo.InvariantCulture) + ")");
    }

    private void UpdateChartLabels()
    {
        // A null measure label is read as "no label" for that axis.
        SmallMultipleChartRenderer.GetMeasureLabels(_wbs.DataEngine, Chart, out string xAxisMeasure, out string yAxisMeasure, out string y2AxisMeasure);
        SetupControls(xAxisMeasure != null, yAxisMeasure != null, y2AxisMeasure != null);
    }

    /// <summary>
    /// Derives chart panel padding in pixels. For example, a Y label plus a defined row axis gives
    /// Left = 22 + 22 = 44. Right is 22 only when a Y2 label exists and AxisY2 is enabled. Top
    /// takes the title height when a column axis or any clear, back/forward or zoom-reset control
    /// is shown.
    /// </summary>
    private void SetupControls(bool hasyaxislabel, bool hasxaxislabel, bool hasy2axislabel)
    {
        var row_axis_thickness = 22;
        var ypadding = 0;

        if (hasyaxislabel)
        {
            ypadding += row_axis_thickness;
        }

        if (SmallMultipleChart.AxisDefined(Chart.ChartAreaRowAxis))
        {
            ypadding += row_axis_thickness;
        }

        var hasxaxis = SmallMultipleChart.AxisDefined(Chart.ChartAreaColumnAxis) || Chart.ShowClearSelection || Chart.DisplayBackForwardControls || Chart.DisplayZoomReset;

        Chart.ChartPanelPadding.Top = hasxaxis ? (int)Chart.TitleHeightPx : 0;
        Chart.ChartPanelPadding.Bottom = hasxaxislabel ? (int)Chart.TitleHeightPx : 0;
        Chart.ChartPanelPadding.Left = ypadding;
        Chart.ChartPanelPadding.Right = hasy2axislabel && Chart.Template.ChartArea.AxisY2.Enabled ? row_axis_thickness : 0;
    }

    private async Task SetupBrowser()
    {
        using (_logger.WriteThreadInfo("CreateBrowser", "SetupBrowser"))
        {
            await CreateBrowser();
        }

        // The proxy is created and registered before navigation is hooked, so script calls into
        // this control resolve once pages load.
        _excelProxy = new XL3ExcelProxy(this);

        using (_logger.WriteThreadInfo("RegisterJavascriptProxy", "SetupBrowser"))
        {
            await RegisterJavascriptProxy("xl3excel", _excelProxy);
        }

        using (_logger.WriteThreadInfo("SetupContextMenu", "SetupBrowser"))
        {
            await SetupContextMenu(new ChartContextMenuHandler(BrowserView, this, ViewModel));
        }

        // Subscribed only after the proxy and context menu exist.
        NavigationFinished += NewSmallmultipleView_NavigationFinished;

        // Readiness is set last, so a refresh never reaches a browser that is only partly set up.
        _webViewReady = true;

        if (_webViewReadyRunRender)
        {
            _webViewReadyRunRender = false;
            RefreshChart(useDataCache: false);
        }
    }

    /// <summary>
    /// Async void handler. Exceptions are marshalled to the dispatcher to show a message box,
    /// because nothing awaits this method.
    /// </summary>
    private async void NewSmallmultipleView_NavigationFinished(object sender, EventArgs e)
    {
        try
        {
            if (_smc != null)
            {
                // Re-applies design state after every navigation, since a freshly loaded page does
                // not keep earlier script settings.
                SetBrowserDesignMode();
                SetBrowserDesignElement();

                await PostRender();

                _loaded = true;
            }
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() => 
            {
                ex.MessageBox();
            });
        }
    }

    public override void OnParentNotify(nint hWnd, int msg, nint lParam, nint wParam)
    {
        // Any parent notification moves keyboard focus to txtBox, whatever the message.
        txtBox.Focus();
    }

    private void AfterChartRender()
    {
        UpdateWebView2Bitmap();
    }

    /// <summary>
    /// Maps a page selection to an element name. A title with axis "6" gives "rowTitle" and any
    /// other title gives "columnTitle". An axis with id "y" gives "yaxis". Other types pass through
    /// unchanged. The setter then ignores the value if it differs only in case.
    /// </summary>
    public void DesignElement(string json)
    {
        var jsonObj = JObject.Parse(json);

        var elementType = jsonObj.GetValue("elementType") as JValue;
        if (elementType.Value.ToString() == "title")
        {
            var axisType = jsonObj.GetValue("axis") as JValue;
            SelectedDesignElement = axisType.Value.ToString() == "6" ? "rowTitle" : "columnTitle";
        }
        else if (elementType.Value.ToString() == "axis")
        {
            var axid = jsonObj.GetValue("id") as JValue;
            SelectedDesignElement = axid.Value.ToString() + "axis";
        }
        else
        {
            SelectedDesignElement = elementType.Value.ToString();
        }
    }

    public void ResizeElement(string json)
    {
        var jsonObj = JObject.Parse(json);

        var element = jsonObj.GetValue("element") as JObject;
        var elementType = (((JValue)element.GetValue("elementType")).Value).ToString();

        var width = jsonObj.GetValue("width").ToObject<int>();
        var height = jsonObj.GetValue("height").ToObject<int>();

        // Holds the axis for titles and the id for axes, and stays empty for other element types.
        var othervalue = "";
        if (elementType == "title")
        {
            othervalue = (((JValue)element.GetValue("axis")).Value).ToString();
        }
        if (elementType == "axis")
        {
            othervalue = (((JValue)element.GetValue("id")).Value).ToString();
        }

        Controller.ResizeElement(elementType, othervalue, width, height);

        // Refreshes from cached data without animation before raising the resized event.
        RefreshChart(allowAnimation: false, useDataCache: true);
        OnDesignElementResized();
    }

    public void OverlaySelected(string json)
    {
        var jsonObj = JObject.Parse(json);

        var overlay = jsonObj.GetValue("overlay") as JObject;
        var guid = (((JValue)overlay.GetValue("guid")).Value).ToString();

        // Resolves the overlay by the Guid in the payload; the Overlays indexer is given a Guid
        // parsed from that string.
        var ov = (SmallMultipleChart.Overlay)Chart.Overlays[new Guid(guid)];
        OnChartObjectSelected(ov);
    }

    /// <summary>
    /// Writes a dragged overlay's new category, value and value-x into its position and raises
    /// ChartObjectChanged without refreshing.
    /// </summary>
    public void OverlayPositionUpdated(string json)
    {
        var jsonObj = JObject.Parse(json);

        var overlay = jsonObj.GetValue("overlay") as JObject;
        var guid = (((JValue)overlay.GetValue("guid")).Value).ToString();

        var pointInfo = jsonObj.GetValue("pointInfo") as JObject;
        var pos = jsonObj.GetValue("pos") as JObject;
        var cat = pos.Value<double>("category");
        var value = pos.Value<double>("value");
        var valuex = pos.Value<double>("valuex");

        var ov = (SmallMultipleChart.Overlay)Chart.Overlays[new Guid(guid)];

        SmallMultipleChart.Overlay.OverlayPosition position;

        if (ov is SmallMultipleChart.Label)
        {
            position = ((SmallMultipleChart.Label)ov).Position;
        }
        else if (ov is SmallMultipleChart.Line)
        {
            var line = (SmallMultipleChart.Line)ov;
            // A point idx of 1 moves the line's End; any other idx moves its Start.
            position = (pointInfo.Value<int>("idx") == 1) ? line.End : line.Start;
        }
        else
        {
            // Only labels and lines are handled; any other overlay type throws.
            throw new NotImplementedException("Unknown overlay position");
        }
        position.Category = new DoubleVariable(cat);
        position.Value = new DoubleVariable(value);
        position.ValueX = new DoubleVariable(valuex);

        OnChartObjectChanged(ov);
    }

    public void FootnotePositionUpdated(string json)
    {
        FootnotePositionUpdated(json, false);
    }

    public void FootnoteLabelPositionUpdated(string json)
    {
        FootnotePositionUpdated(json, true);
    }

    /// <summary>
    /// Applies pixel deltas to a footnote, or to its label when label is true. For example, X = 10
    /// with deltaX "5" becomes 15. The deltas are read as strings and parsed, so they must be
    /// integers.
    /// </summary>
    private void FootnotePositionUpdated(string json, bool label)
    {
        var footnotes = Chart.Footnotes;
        var jsonObj = JObject.Parse(json);
        var deltaX = ((JValue)jsonObj.GetValue("deltaX")).Value.ToString();
        var deltaY = ((JValue)jsonObj.GetValue("deltaY")).Value.ToString();

        var footnoteIndex = Int32.Parse(((JValue)jsonObj.GetValue("footnoteIndex")).Value.ToString());

        var dx = int.Parse(deltaX);
        var dy = int.Parse(deltaY);

        // An index past the end of the list is ignored silently.
        if (footnoteIndex < footnotes.Count)
        {
            var footnote = footnotes[footnoteIndex];

            if (label)
            {
                footnote.LabelX = footnote.LabelX + dx;
                footnote.LabelY = footnote.LabelY + dy;
            }
            else
            {
                footnote.X = footnote.X + dx;
                footnote.Y = footnote.Y + dy;
            }
            OnChartObjectChanged(footnote);
        }
    }

    /// <summary>
    /// Opens the label editor for the footnote at the given index. The change event and the cached
    /// refresh happen only when the dialog returns true.
    /// </summary>
    private void FootnoteEditText(string json)
    {
        var footnotes = Chart.Footnotes;

        var jsonObj = JObject.Parse(json);
        var footnoteIndex = Int32.Parse(((JValue)jsonObj.GetValue("footnoteIndex")).Value.ToString());
        if (footnoteIndex < footnotes.Count)
        {
            var footnote = footnotes[footnoteIndex];
            if (FormExtensions.ShowDialog<IDashboardLabelEditor>(f => f.Label = footnote) == true)
            {
                OnChartObjectChanged(footnote);
                RefreshChart(allowAnimation: false, useDataCache: true);
            }
        }
    }

    #region JSCharting
    /// <summary>
    /// The page is updated only when the value actually changes.
    /// </summary>
    public bool IsDesignMode
    {
        get
        {
            return _isDesignMode;
        }
        set
        {
            if (value != _isDesignMode)
            {
                _isDesignMode = value;
                SetBrowserDesignMode();
            }
        }
    }

    public string SelectedDesignElement
    {
        get
        {
            return _selectedDesignElement;
        }
        set
        {
            // Case-insensitive comparison, so "ChartArea" after "chartarea" changes nothing and
            // raises no event.
            if (_selectedDesignElement.ToLower() != value.ToLower())
            {
                _selectedDesignElement = value;
                // Keeps the format panel's element in step before the page is told and listeners
                // are notified.
                Formats.Element = value;
                SetBrowserDesignElement();
                OnDesignElementChanged();
            }
        }
    }

    public SmallMultipleFormats Formats { get; private set; }

    public void SetBrowserDesignMode()
    {
        // bool.ToString gives "True" or "False", which is lowercased into a valid script literal.
        _ = ExecuteJavaScript("setDesignMode(" + IsDesignMode.ToString().ToLower() + ")");
    }

    public void SetBrowserDesignElement()
    {
        // Skips empty names and sends the name lowercased inside single quotes.
        if (!StringExtensions.IsNullOrEmpty(SelectedDesignElement))
        {
            _ = ExecuteJavaScript("setDesignElement('" + SelectedDesignElement.ToLower() + "')");
        }
    }
    #endregion

    public void Click()
    {
        OnChartClicked();
    }

    /// <summary>
    /// Undo and Redo refresh with default arguments.
    /// </summary>
    public void Undo()
    {
        Controller.Undo();
        RefreshChart();
    }

    public void Redo()
    {
        Controller.Redo();
        RefreshChart();
    }

    /// <summary>
    /// Clears highlighted points and outputs an empty cell list, then refreshes with allowUpdate
    /// set to true.
    /// </summary>
    public void ClearSelections()
    {
        Controller.ClearHighlightDataPoints();
        Controller.OutputCells(new List<GridMemberCell>());

        RefreshChart(true);
    }

    /// <summary>
    /// Reads the integer fields through dynamic conversion; a missing or non-numeric field throws.
    /// </summary>
    public void PointClick(string json)
    {
        dynamic jsonObj = JObject.Parse(json);
        int column = jsonObj.column;
        int row = jsonObj.row;
        int page = jsonObj.page;
        int section = jsonObj.section;
        PointClick(column, row, page, section);
    }

    public void PointClick(int column, int row, int page, int section)
    {
        // Only the left and right Ctrl keys are checked; this state is passed inverted to
        // HighlightDataPoint.
        var CTRLorSHIFT = System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightCtrl);

        ///mantis 11814 Small multiple click drill goes to outside dimension category
        string seriesName = SmallMultipleChart.GetSeriesName(page, section, row);
                
        if (Chart.CanHighlight)
        {
            Controller.HighlightDataPoint(seriesName, column, !CTRLorSHIFT, true);

            OnAfterHighlightChanged(); 
        }
        // Highlighted points are output even when the chart does not allow highlighting.
        Controller.OutputHighlightedPoints();
    }
}
