/*
 * Hosts a web page for a map inside an Excel-embedded resizeable control and keeps the page and a
 * Map model in step. The constructor checks the licence and starts navigation. Once the page
 * loads, Browser_DocumentCompleted pushes size, styling, the API key and the saved view, then runs
 * RefreshMap. RefreshMap sends content to page script functions through InvokeScript, either the
 * model's XML or JSON built from worksheet ranges, and registers a refresh formula on the
 * workbook. The page calls back into the public click and callback methods, which write selections
 * into worksheet cells while ExcelHideUpdate is held. SetObjects must run first, because most
 * members use Map and Book without checking for null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Extensions;
using TalmeVio.Collections;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Extensions;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Interop;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.WebServiceClient;
using System.Runtime.InteropServices;
using TalmeVio.Model;
using m = TalmeVio.Excel.Model;
using Newtonsoft.Json;
using TalmeVio.Data;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// The class is exposed to COM with a fixed GUID and ProgId so Excel can host it as an ActiveX
    /// control. ClassInterfaceType.None publishes no automatic class interface, and events are
    /// raised through the IExcelMapEvents source interface.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true), Guid("9706E7D8-7FCC-431e-AAB2-6949015F9150"), ProgId("TalmeVio.ExcelMap"), ComSourceInterfaces(typeof(IExcelMapEvents)), ClassInterface(ClassInterfaceType.None), ExcelResizeableControlAttribute(DefaultSize = "500, 300")]
    /// <summary>
    /// Interface to TalmeVio map.
    /// </summary>
    public class ExcelMap : ExcelResizeableControl
    {
        #region Constructors

        /// <summary>
        /// InitializeComponent must run first because every later line uses the browser or menu it
        /// creates. Setting ObjectForScripting to this lets page script reach the public methods
        /// through window.external, which needs the class's ComVisible attribute.
        /// </summary>
        public ExcelMap()
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();

            this.InitialiseExcelResizeableControl();

            MoveAndSizeEnabled = false;
            BaseUserControl.UpdateMenu(BrowserMenu);
            SetToggleMoveSizeMenuItemImage();
            Browser.ObjectForScripting = this;

            // ExcelUserControl.WorkbookSet will be null for a dummy control generated just to get the default size in Excel.
            if (ExcelUserControl.WorkbookSet is null)
                return;
            
            // Throwing here aborts creation of the control, so an unlicensed workbook set never
            // gets a map instance.
            if (!ExcelUserControl.WorkbookSet.LicenseCheck.CanMap)
            {
                throw new System.Exception("Maps not enabled.");
            }
            
            // The query string carries the licence map type, the user's map region, and a key
            // flag. For example, an empty or null MapAPIKey sends haskey=0 and any other key sends
            // haskey=1; the key itself is only sent later, through SetApiKey.
            string url = "https://mapping.example/WebForm/ExcelMap.aspx?type=" + ExcelUserControl.WorkbookSet.LicenseCheck.MapType +
                "&mapregion=" + ExcelUserControl.WorkbookSet.UserSettings.MapRegion +
                "&haskey=" + (string.IsNullOrEmpty(ExcelUserControl.WorkbookSet.LicenseCheck.MapAPIKey) ? "0" : "1");

            // Navigation is asynchronous, so no page script can be invoked until
            // Browser_DocumentCompleted fires.
            Browser.Navigate(url);
        }

        #endregion

        #region Fields
        /// <summary>
        /// Top-left target cell for place codes. WritePlaceCodes sets it and PlaceSetCallback reads
        /// it when the page replies.
        /// </summary>
        private TalmeVio.Model.Range _outputarea = null;
        private System.Windows.Forms.WebBrowser Browser;
        private System.Windows.Forms.ContextMenuStrip BrowserMenu;
        private System.Windows.Forms.ToolStripMenuItem editMapToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem refreshMapToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem copyMapToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem moveSizeToolStripMenuItem;

        /// <summary>
        /// True only while Book.SetRefreshFormula runs inside RefreshMap. RefreshFromRange returns
        /// at once while it is set, so re-entering a refresh during that call skips the range
        /// rebuild.
        /// </summary>
        private bool SettingRefreshFormula = false;

        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Properties
        /// <summary>
        /// The top left cell.
        /// </summary>
        public TalmeVio.Model.Range TopLeftCell
        {
            // When no shape is attached, the null-conditional passes null to CreateRange instead
            // of throwing here.
            get { return m.Range.CreateRange(this.Worksheet.Workbook, this.Shape?.TopLeftCell); }
        }

        /// <summary>
        /// Gets the associated workbook.
        /// </summary>
        public TalmeVio.Model.Workbook Book { get; private set; }

        /// <summary>
        /// Gets the associated worksheet.
        /// </summary>
        public TalmeVio.Model.Worksheet Sheet { get; private set; }

        /// <summary>
        /// Gets the associated map.
        /// </summary>
        public TalmeVio.Model.Map Map { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Set the object references.
        /// </summary>
        /// <param name="workbook">TalmeVio workbook interface.</param>
        /// <param name="worksheet">TalmeVio worksheet interface.</param>
        /// <param name="map">TalmeVio map interface.</param>
        public void SetObjects(object workbook, object worksheet, object map)
        {
            // The as casts turn arguments of the wrong type into null rather than throwing. A null
            // map leaves the bounds untouched.
            Book = workbook as TalmeVio.Model.Workbook;
            Sheet = worksheet as TalmeVio.Model.Worksheet;
            Map = map as TalmeVio.Model.Map;

            if (Map != null)
            {
                // Copies the shape's current bounds and the horizontal DPI into the model, so
                // later point-to-pixel conversions match this control.
                var rect = GetBounds();

                Map.Left = rect.Left;
                Map.Top = rect.Top;
                Map.Width = rect.Width;
                Map.Height = rect.Height;
                Map.SetDpi(this.DpiX);
            }
        }

        /// <summary>
        /// Call following OnSheetCalculate, to refresh the control.
        /// </summary>
        public void OnResize()
        {
            // Converts pixels to points as pixels * 72 / dpi. For example, 960 px wide at 96 DPI
            // gives 720 points.
            OnResize(new SizeF(this.Width * 72 / this.DpiX, this.Height * 72 / this.DpiY));
        }

        /// <summary>
        /// Stores the new size, in points, on the model, then asks the page to resize. Map must
        /// already be set.
        /// </summary>
        protected override void OnResize(SizeF newSize)
        {
            base.OnResize(newSize);
            Map.Width = newSize.Width;
            Map.Height = newSize.Height;
            SetBrowserSize();
        }

        /// <summary>
        /// Keeps the model's position in step with the shape whenever it moves.
        /// </summary>
        protected override void OnMove(PointF newPoint)
        {
            base.OnMove(newPoint);
            Map.Left = newPoint.X;
            Map.Top = newPoint.Y;
        }

        private void SetBrowserSize()
        {
            // The browser is docked to fill only in 32-bit processes and otherwise keeps its fixed
            // designer size. So only 64-bit processes tell the page its pixel size explicitly, and
            // a script failure is ignored.
            if (ApplicationInfo.Is64Bit && Browser.Document != null)
            {
                try
                {
                    Browser.Document.InvokeScript("SetPageSize", new object[] { this.Width, this.Height });
                }
                catch { }
            }
        }

        /// <summary>
        /// Each setter catches its own script error, so one failing call does not stop the other
        /// two.
        /// </summary>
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
                // ColorTranslator.ToHtml gives a named or hex colour. For example,
                // Color.FromArgb(255, 0, 0) becomes "#FF0000".
                Browser.Document?.InvokeScript("SetBorderColor", new object[] { ColorTranslator.ToHtml(Map.BorderColor) });
            }
            catch { }
        }

        private void SetShowClearSelections()
        {
            try
            {
                Browser.Document?.InvokeScript("SetShowClearSelections", new object[] { Map.ShowClearSelection });
            }
            catch { }
        }

        private void SetTitleStyle()
        {
            try
            {
                // The font size gets a "pt" suffix, so 12 becomes "12pt", and the fore colour is
                // sent as HTML text.
                Browser.Document?.InvokeScript("SetTitleStyle", new object[] { Map.ShowTitle, Map.TitleFormat.FontFamily, Map.TitleFormat.FontSize.ToString()+"pt", ColorTranslator.ToHtml(Map.TitleFormat.ForeColor) });
            }
            catch { }
        }
        #endregion

        #region Additional Properties

        public override Guid Guid
        {
            // Uses the map's own GUID once a map is attached, and the base GUID before that.
            get { return this.Map == null ? base.Guid : this.Map.Guid; }
        }

        /// <summary>
        /// Copies in the opposite direction to OnMove and OnResize, from model to shape. Map must
        /// be set whenever a shape exists.
        /// </summary>
        public override void UpdateShapeLocation()
        {
            if (this.Shape != null)
            {
                this.Shape.Top = this.Map.Top;
                this.Shape.Left = this.Map.Left;
                this.Shape.Width = this.Map.Width;
                this.Shape.Height = this.Map.Height;
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Clears the map-name and object-name cells of the active overlay. It does this only when
        /// the overlay has an output range and the workbook set allows Excel updates.
        /// </summary>
        public void ClearSelections()
        {
            try
            {
                if (Map != null)
                {
                    if (Map.ActiveOverlay != null)
                    {
                        if (Map.ActiveOverlay.HasOutputRange)
                        {
                            bool CanUpdateExcel = ExcelUserControl.WorkbookSet.CanUpdateExcel();

                            if (!CanUpdateExcel)
                                return;

                            using (var excelChangeManager = new ExcelHideUpdate(ExcelUserControl.WorkbookSet.Application))
                            {
                                var layer = Map.ActiveOverlay;
                                if (layer.MapNameOutputCell != null)
                                {
                                    try
                                    {
                                        // If clearing fails, the cell reference is dropped to
                                        // null, so later clicks stop writing to that cell.
                                        layer.MapNameOutputCell.ClearContents();
                                    }
                                    catch
                                    { layer.MapNameOutputCell = null; }
                                }
                                if (layer.ObjectNameOutputCell != null)
                                {
                                    try
                                    {
                                        layer.ObjectNameOutputCell.ClearContents();
                                    }
                                    catch { layer.ObjectNameOutputCell = null; }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any error, including a null workbook set, is shown to the user rather than
                // returned to the page script that called in.
                MessageBox.Show(e);
            }
        }

        /// <summary>
        /// The page passes the clicked coordinates as a JSON array. It is deserialized into LatLng
        /// values and handed to MapController, but only when the lat/long output range is valid.
        /// There is no catch here, so errors go back to the script caller.
        /// </summary>
        public void MapLatLngsClick(string MapName, string LatLngsJson)
        {
            if (Map.LatLongOutputRange?.IsValid == true)
            {
                using (var excelChangeManager = new ExcelHideUpdate(ExcelUserControl.WorkbookSet.Application))
                {
                    var ctrl = new TalmeVio.Controller.MapController(Map);
                    var latlngs = JsonConvert.DeserializeObject<TalmeVio.Model.Map.LatLng[]>(LatLngsJson);
                    ctrl.OutputLatLngs(latlngs);
                }
            }
        }

        public void PolygonClick(string MapName, string UniqueName)
        {
            try
            {
                if (Map != null)
                {
                    // Polygon clicks are routed to the active overlay, while marker clicks below
                    // always go to the Markers layer.
                    LayerClick(MapName, UniqueName, Map.ActiveOverlay);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e);
            }
        }
        public void MarkerClick(string MapName, string UniqueName)
        {
            try
            {
                if (Map != null)
                {
                    LayerClick(MapName, UniqueName, Map.Markers);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e);
            }
        }

        /// <summary>
        /// Writes a click into the layer's output cells, then optionally activates a go-to cell and
        /// raises a link activation. Nothing happens unless the layer has an output range and Excel
        /// can be updated.
        /// </summary>
        public void LayerClick(string MapName, string UniqueName, TalmeVio.Model.Map.IMapOverlay layer)
        {
            if (layer.HasOutputRange)
            {
                bool CanUpdateExcel = ExcelUserControl.WorkbookSet.CanUpdateExcel();

                if (!CanUpdateExcel)
                    return;

                using (var excelChangeManager = new ExcelHideUpdate(ExcelUserControl.WorkbookSet.Application))
                {
                    if (layer.MapNameOutputCell != null)
                    {
                        try
                        {
                            // The leading apostrophe makes Excel store the name as literal text.
                            layer.MapNameOutputCell.Value = "'" + MapName;
                        }
                        catch
                        { layer.MapNameOutputCell = null; }
                    }
                    if (layer.ObjectNameOutputCell != null)
                    {
                        try
                        {
                            if (layer.MultiSelect)
                                layer.ObjectNameOutputCell.ClearContents();

                            // Several names arrive joined by character code 1 and fill successive
                            // cells until either runs out. For example, three names into a
                            // two-cell range write only the first two.
                            string[] unis = UniqueName.Split(Convert.ToChar(1));

                            int i = 0;
                            foreach (TalmeVio.Model.Range rng in layer.ObjectNameOutputCell)
                            {
                                if (i >= unis.Length)
                                    break;

                                rng.Value = "'" + unis[i];
                                i++;
                            }
                        }
                        catch { layer.ObjectNameOutputCell = null; }
                    }
                    // Activates the go-to cell's worksheet before the cell itself, and ignores any
                    // failure.
                    if (layer.OutputGoToCell != null)
                    {
                        try
                        {
                            ((m.Worksheet)layer.OutputGoToCell.Worksheet).Activate();
                            ((m.Range)layer.OutputGoToCell).Activate();
                        }
                        catch { }
                    }
                }

                if (layer.ActivateRangeOnSelection != null)
                {
                    // Raised after the ExcelHideUpdate scope has ended, so the link activation
                    // runs with normal Excel updating.
                    this.OnLinkActivateRequired(this, new TalmeVio.ViewModel.Interfaces.LinkActivateRequiredEventArgs(range: layer.ActivateRangeOnSelection));
                }
            }
        }

        public void TryCenterOnMember(string UniqueName)
        {
            // Asks the data engine for the member's hierarchy. The map is centred only when the
            // member belongs to the markers' hierarchy.
            string role = ExcelUserControl.DataEngine.GetMemberProp(Map.Connection, UniqueName, "HIERARCHY_UNIQUE_NAME");
            if (role == Map.Markers.Hierarchy)
            {
                Browser.Document.InvokeScript("CenterOnMember", new object[] { UniqueName });
            }
        }
        #endregion 

        public void ScrollMap(float lat, float lng)
        {
            // Calls the page directly, so it needs a loaded document; with none, Browser.Document
            // is null and the call throws.
            Browser.Document.InvokeScript("ScrollMap", new object[] { lat, lng });
        }

        public void ZoomMap(int zoom)
        {
            Browser.Document.InvokeScript("ZoomMap", new object[] { zoom });
        }

        public void GetCurrentMapState(out TalmeVio.Model.Map.LatLng LatLng, out int Zoom, out TalmeVio.Model.Map.MapTypes MapType)
        {
            try
            {
                // Expects "zoom;lat,lng;type". For example, "12;51.5,-0.12;3" gives zoom 12,
                // centre (51.5, -0.12) and the enum value 3. Zoom and coordinates are parsed with
                // the invariant culture, so the decimal point is always '.'.
                string val = (string)Browser.Document.InvokeScript("GetCurrentMapState");
                string[] split = val.Split(';');

                string[] centreSplit = split[1].Split(',');

                Zoom = int.Parse(split[0], System.Globalization.CultureInfo.InvariantCulture);
                LatLng = new TalmeVio.Model.Map.LatLng(
                    (float)double.Parse(centreSplit[0], System.Globalization.CultureInfo.InvariantCulture),
                    (float)double.Parse(centreSplit[1], System.Globalization.CultureInfo.InvariantCulture));

                MapType = (TalmeVio.Model.Map.MapTypes)int.Parse(split[2]);
            }
            catch
            {
                // Any parse or script failure falls back to zoom 0, a default LatLng and Roadmap,
                // so the out values are always assigned.
                Zoom = 0;
                LatLng = new TalmeVio.Model.Map.LatLng();
                MapType = TalmeVio.Model.Map.MapTypes.Roadmap;
            }
        }

        private void Browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                // Replaces the page's own right-click menu with the control's strip.
                Browser.Document.ContextMenuShowing += Document_ContextMenuShowing;
                
                SetBrowserSize();
                SetMapAttributes();
                
                // The key is sent after styling and before the saved view and content, which need
                // a map model and are skipped when none is attached yet.
                Browser.Document.InvokeScript("SetApiKey", new object[] { ExcelUserControl.WorkbookSet.LicenseCheck.MapAPIKey });
                
                if (Map != null)
                {
                    SetCurrentMapState();
                    MapUpdated();
                }
                
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc);
            }
        }

        private void SetCurrentMapState()
        {
            // Restores the saved zoom, centre and map type, with the enum sent as its integer
            // value.
            string done = (string)Browser.Document.InvokeScript("SetCurrentMapState", new object[] { Map.Zoom, Map.Center.Latitude, Map.Center.Longitude, (int)Map.MapType});
        }

        private void Document_ContextMenuShowing(object sender, HtmlElementEventArgs e)
        {
            Browser.ContextMenuStrip.Show(Cursor.Position);
            // Setting ReturnValue to false stops the browser from showing its default menu as
            // well.
            e.ReturnValue = false;
        }

        #region COM Registration
        // These methods are called by Windows Registry when the control 
        // is registered and un-registered. They are needed for ActiveX.

        [ComRegisterFunction()]
        static void ComRegister(Type t)
        {
            // Registration and unregistration are delegated to a shared COM helper, which receives
            // the control's type.
            TalmeVio.Excel.UserInterface.Interop.Com.Register(t);
        }

        [ComUnregisterFunction()]
        static void ComUnregister(Type t)
        {
            TalmeVio.Excel.UserInterface.Interop.Com.Unregister(t);
        }
        #endregion

        public void ShowEditForm()
        {
        }
        #region Events
        
        private void BrowserMenu_Opening(object sender, CancelEventArgs e)
        {
            try
            {
                // The menu opens only when context menus are enabled and design items are not
                // hidden. Otherwise the opening is cancelled.
                if (ExcelUserControl.ShowContextMenu && HideDesignItems == false)
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }
            catch { }
        }

        private void editMapToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Show the form to edit the Map
            try
            {
                ShowEditForm();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }
        
        private void refreshMapToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Holding Ctrl+Shift while choosing Refresh switches page debugging on before
                // refreshing. A failure to do so is ignored.
                if (Control.ModifierKeys == (Keys.Shift | Keys.Control))
                {
                    try
                    {
                        Browser.Document.InvokeScript("SetDebug", new object[] { true });
                    }
                    catch { }
                }
                
                RefreshMap();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        private void copyMapToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // This control only raises MapCopy; handlers of that event do the copying.
                OnMapCopy();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        public void WritePlaceCodes(string setname, TalmeVio.Model.Range outputarea)
        {
            // Stored before the request, because the page's reply arrives through
            // PlaceSetCallback, which writes at this range.
            _outputarea = outputarea;
            Browser.Document.InvokeScript("GetPlaceCodes",new object[]{setname});
        }

        public void PlaceSetCallback(string sCodes, string sDescriptions)
        {
            // Nothing is written if either list is empty or null.
            if (string.IsNullOrEmpty(sCodes) || string.IsNullOrEmpty(sDescriptions))
                return;
            string[] codes = sCodes.Split(Convert.ToChar(1));
            string[] descriptions = sDescriptions.Split(Convert.ToChar(1));

            // Codes and descriptions are paired by position, with Zip stopping at the shorter
            // list, then sorted by description. For example, codes "B1|A1" with descriptions
            // "Zeta|Alpha" become the rows (Alpha, A1) and (Zeta, B1).
            var rows = Enumerable.Zip(codes, descriptions, (string code, string desc) => new { Code = code, Description = desc }).OrderBy(row => row.Description).ToArray();
            object[,] values = new object[rows.Length, 2];
            for (int i=0; i < rows.Length; i++)
            {
                values[i, 0] = rows[i].Description;
                values[i, 1] = rows[i].Code;
            }

            // Writes a block two columns wide, description then code, starting at the stored cell.
            // Its height comes from the number of codes.
            _outputarea.Worksheet.Cells[_outputarea.Row, _outputarea.Column, _outputarea.Row + codes.Length - 1, _outputarea.Column + 1].Value = values;
            
        }

        private void MapUpdated()
        {
            RefreshMap();
        }

        public void RefreshMap()
        {
            // Sends styles and layer settings first, then content. Attributes are reapplied after
            // the content, and the refresh formula is registered last.
            FireMapEdited();
            try
            {
                if (Shape != null)
                {
                    // A COM failure when setting placement is ignored, so the map still refreshes.
                    Shape.Placement = Map.Placement;
                }
            }
            catch (System.Runtime.InteropServices.COMException) { }
            
            // Cube sources send the model's XML and range sources rebuild JSON from cells. Any
            // other source type sends no content.
            switch (Map.DataSourceType)
            {
                case TalmeVio.Model.DataSourceTypes.Cube:
                    Browser.Document.InvokeScript("UpdateMapDefinition", new object[] { Map.Xml });
                    break;
                case TalmeVio.Model.DataSourceTypes.Range:
                    RefreshFromRange();
                    break;
            }
            SetMapAttributes();
            try
            {
                // The flag guards RefreshFromRange for as long as the workbook formula is being
                // set, and finally always clears it.
                SettingRefreshFormula = true;
                Book.SetRefreshFormula("map", Map);
            }
            catch (System.Runtime.InteropServices.COMException) { }
            finally
            {
                SettingRefreshFormula = false;
            }
        }

        public void UpdateViewStyle(TalmeVio.Model.Map map)
        {
            
            // Serialises the styles with the workbook's culture. The null-conditional makes the
            // call a no-op before the page has loaded.
            var ms = new MapSerialiser(map, Book.CurrentCulture);

            string stylejson = ms.GetStylesJson();
            Browser.Document?.InvokeScript("MapSetViewStyle", new object[] { stylejson });
        }

        private void FireMapEdited()
        {
            UpdateViewStyle(Map);

            // -1 marks an empty marker border colour; other colours go as OLE BGR integers. For
            // example, pure red becomes 255.
            int borderColor = Map.Markers.BorderColor == Color.Empty ? -1 : ColorTranslator.ToOle(Map.Markers.BorderColor);

            TalmeVio.Model.Map.IMapOverlay layer = Map.ActiveOverlay;

            TalmeVio.Model.Map.MarkerInfo marker = layer as TalmeVio.Model.Map.MarkerInfo;
            TalmeVio.Model.Map.PolygonInfo poly = layer as TalmeVio.Model.Map.PolygonInfo;
            TalmeVio.Model.Map.LineInfo line = layer as TalmeVio.Model.Map.LineInfo;

            // Opacities stay 0 for marker layers. Polygons supply fill and stroke alpha, and lines
            // supply stroke alpha only.
            int FillOpacity = 0;
            int StrokeOpacity = 0;
            if (poly != null)
            {
                FillOpacity = poly.FillAlpha;
                StrokeOpacity = poly.StrokeAlpha;
            }
            else if (line != null)
            {
                StrokeOpacity = line.StrokeAlpha;
            }

            // bool.ToString gives "True", so it is lower-cased to produce valid JSON such as
            // {"zoomtofit":true}.
            string map_options = "{\"zoomtofit\":" + (Map.StartupViewType == TalmeVio.Model.Map.StartupViewTypes.ZoomToFit).ToString().ToLower() + "}";
            // Map size is converted from points to pixels; for example, a MapWidth of 300 points
            // at 96 DPI gives 400.
            Browser.Document?.InvokeScript("MapEdited",
                new object[] { Map.MapWidth * this.DpiX / 72, Map.MapHeight * this.DpiX / 72, layer.PlaceCodeSet, layer.BorderWidth, layer.MultiSelect, (int)layer.OutputType, (int)Map.Markers.MarkerShape, borderColor, map_options, FillOpacity, StrokeOpacity });
        }

        public event EventHandler MapCopy;
        public event EventHandler Deleted;

        private void OnDeleted()
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            EventHandler eh = Deleted;
            if (eh != null)
                eh(this, new EventArgs());
        }

        protected virtual void OnMapCopy()
        {
            EventHandler handler = MapCopy;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void moveSizeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Toggles move/size mode and keeps the tick image on the menu item in step.
            MoveAndSizeEnabled = !MoveAndSizeEnabled;
            SetToggleMoveSizeMenuItemImage();
        }

        private void SetToggleMoveSizeMenuItemImage()
        {
            moveSizeToolStripMenuItem.Image = MoveAndSizeEnabled ? TalmeVio.Excel.UserInterface.Properties.Resources.MenuItemTick : null;
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Delete();
        }

        /// <summary>
        /// Returns false when the user cancels or any step throws. A failure part-way leaves the
        /// earlier steps done.
        /// </summary>
        public bool Delete()
        {
            try
            {
                if (MessageBox.Show(TextResources.GetString("deleteMapCheck"), MessageBoxButtons.OKCancel) != DialogResult.OK)
                    return false;

                // Removes the map from the sheet's collection and its refresh formula before
                // deleting the shape, then raises Deleted.
                this.Sheet.Maps.Remove(this.Map);
                Book.ClearRefreshFormula("map", this.Map);
                DeleteShape();
                OnDeleted();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
                return false;
            }
        }

        
        private void RefreshFromRange()
        {
            try
            {
                // Skipped while the refresh formula is being set, or before the page has loaded.
                if (SettingRefreshFormula || Browser.Document == null)
                    return;

                bool isZoomToFitPoint = Map.CheckZoomToFit();
                if (isZoomToFitPoint)
                    Browser.Document.InvokeScript("SetMapZoomToFit", new object[] { true });

                var ms = new MapSerialiser(Map, Book.CurrentCulture);

                var result = ms.GetJsonFromRange();

                if (Map.AutoSize)
                {
                    // BeforeSave runs first so a saved-view map captures the page's current state
                    // before it is resized.
                    BeforeSave();
                    // The size is computed in points from the serialised result, then sent to the
                    // page in pixels.
                    var sz = ms.GetMapSize(result, (int)DpiX);
                    Browser.Document.InvokeScript("SetMapSize", new object[] { sz.Width * this.DpiX / 72, sz.Height * this.DpiY / 72 });
                }
                Browser.Document.InvokeScript("CreateMaps", new object[] { result.Json });
            }
            catch (System.Runtime.InteropServices.COMException) { }
        }

        protected override TalmeVio.Model.IFloatingObject FloatingObject
        {
            get { return Map; }
        }

        public bool HideDesignItems { get; set; }

        public override void BeforeSave()
        {
            try
            {
                // Only maps whose startup view is Save read the live view back from the page into
                // the model. Base saving runs either way.
                if (Map != null && this.Map.StartupViewType == TalmeVio.Model.Map.StartupViewTypes.Save)
                {
                    // Get the current state and save it, due to a possible sheet recalculation since it was last saved.
                    // otherwise this might not be up to date when it is saved and wipe out the Select Cells in the sheet.
                    this.GetCurrentMapState(out var LatLng, out var Zoom, out var MapType);
                    this.Map.Center = LatLng;
                    this.Map.Zoom = Zoom;
                    this.Map.MapType = MapType;
                }
                base.BeforeSave();
            }
            catch (Exception e )
            {
                MessageBox.Show(e);
            }
        }

        public override void PrintUserControl(Graphics graphics)
        {
            int factor = 2;
            // Renders the browser into a bitmap twice the control's size and draws it at the
            // origin.
            Rectangle rect = new Rectangle(0, 0, this.Width * factor, this.Height * 2);
            using (Bitmap bmp = new Bitmap(rect.Width, rect.Height, graphics))
            {
                Browser.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                graphics.DrawImage(bmp, new Point(0, 0));
            }
        }

        #endregion

        public void ShowPopupMenu()
        {
            this.BrowserMenu.Show(Cursor.Position);
        }

        public Bitmap GetBitmap()
        {
            // The Graphics is used only to give the new bitmap its resolution. The caller owns the
            // returned bitmap and must dispose it.
            using (Graphics graphics = this.CreateGraphics())
            {
                Bitmap bmp = new Bitmap(this.Width, this.Height, graphics);
                this.DrawToBitmap(bmp, new Rectangle(0, 0, this.Width, this.Height));
                return bmp;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components owns the context menu, and the base class disposes the child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.Browser = new System.Windows.Forms.WebBrowser();
            this.BrowserMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.editMapToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshMapToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copyMapToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.moveSizeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.BrowserMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // Browser
            // 
            this.Browser.ContextMenuStrip = this.BrowserMenu;
            this.Browser.Name = "Browser";
            this.Browser.Location = new System.Drawing.Point(0, 0);
            this.Browser.Size = new System.Drawing.Size(2000, 2000);
            this.Browser.Dock = ApplicationInfo.Is32Bit ? System.Windows.Forms.DockStyle.Fill : System.Windows.Forms.DockStyle.None;
            this.Browser.TabIndex = 0;
            this.Browser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.Browser_DocumentCompleted);
            this.Browser.ScriptErrorsSuppressed = true;
            // 
            // BrowserMenu
            // 
            this.BrowserMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.editMapToolStripMenuItem,
            this.refreshMapToolStripMenuItem,
            this.copyMapToolStripMenuItem,
            this.moveSizeToolStripMenuItem,
            this.toolStripSeparator1,
            this.deleteToolStripMenuItem});
            this.BrowserMenu.Name = "BrowserMenu";
            this.BrowserMenu.Size = new System.Drawing.Size(153, 98);
            this.BrowserMenu.Opening += new System.ComponentModel.CancelEventHandler(this.BrowserMenu_Opening);
            //
            // editMapToolStripMenuItem
            //
            this.editMapToolStripMenuItem.Name = "editMapToolStripMenuItem";
            this.editMapToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.editMapToolStripMenuItem.Text = "&Edit Map";
            this.editMapToolStripMenuItem.Click += new System.EventHandler(this.editMapToolStripMenuItem_Click);
            //
            // refreshMapToolStripMenuItem
            //
            this.refreshMapToolStripMenuItem.Name = "refreshMapToolStripMenuItem";
            this.refreshMapToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.refreshMapToolStripMenuItem.Text = "&Refresh";
            this.refreshMapToolStripMenuItem.Click += new System.EventHandler(this.refreshMapToolStripMenuItem_Click);
            // 
            // copyMapToolStripMenuItem
            // 
            this.copyMapToolStripMenuItem.Name = "copyMapToolStripMenuItem";
            this.copyMapToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.copyMapToolStripMenuItem.Text = "&Copy Map";
            this.copyMapToolStripMenuItem.Click += new System.EventHandler(this.copyMapToolStripMenuItem_Click);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.deleteToolStripMenuItem.Text = "&Delete";
            this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(149, 6);
            // 
            // moveSizeToolStripMenuItem
            // 
            this.moveSizeToolStripMenuItem.Name = "moveSizeToolStripMenuItem";
            this.moveSizeToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.moveSizeToolStripMenuItem.Text = "&Move/Size";
            this.moveSizeToolStripMenuItem.Click += new System.EventHandler(this.moveSizeToolStripMenuItem_Click);
            //
            // ExcelMap
            //
            this.Controls.Add(this.Browser);
            this.Name = "ExcelMap";
            this.MinimumSize = new System.Drawing.Size(32, 32);
            this.BrowserMenu.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

    }
}
