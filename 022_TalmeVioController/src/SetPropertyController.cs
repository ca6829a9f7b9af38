/*
 * Applies named property changes to objects in a workbook, given an object type, an object name
 * and a loosely typed argument list. The public SetProperty finds the target by a case-insensitive
 * name search across all worksheets, holds a lock on most found objects, and hands the request to
 * a private overload for that type. Each overload switches on the lower-cased property name,
 * converts arguments through the GetX helpers, and compares old and new values. Most overloads
 * call a workbook Refresh method only when a value actually changed. Charts, shapes, dashboards,
 * picture links and Power BI objects are partly or wholly handled by raising events for listeners
 * to apply. Status text comes back in a SetPropertyResult, which can also name an argument index
 * to reset after a one-shot action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using static TalmeVio.Data.MemberInfo;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Model.SpreadsheetCharts;
using Axis = TalmeVio.Data.ReportDefinition.Axis;
using WritebackOptions = TalmeVio.Model.WritebackOptions;

namespace TalmeVio.Controller {
    public partial class SetPropertyController {

        /// <summary>
        /// Used for metadata lookups (fixing hierarchy and level names, reading hierarchy and level
        /// properties, resolving member names) and passed on to the helper controllers this class
        /// creates.
        /// </summary>
        protected DataEngine DataEngine { get; set; }
        /// <summary>
        /// The workbook that every lookup searches and whose Refresh methods run after a change.
        /// Both properties are read on almost every path, so they must be set before any
        /// SetProperty call.
        /// </summary>
        protected Workbook Book { get; set; }

        public SetPropertyController(DataEngine de, Workbook book) {
            this.DataEngine = de;
            this.Book = book;
        }

        #region ReturnObject
        /// <summary>
        /// Result of a SetProperty call. Message is a status text such as "Grid OK" or "Grid Not
        /// Found". ResetArgIndex is -1 unless a one-shot action ran, such as expandall,
        /// collapseall, cleardrills or clearhighlights, in which case it is 0, the position in Args
        /// of the flag that triggered it.
        /// </summary>
        public class SetPropertyResult {
            /// <summary>
            /// Status-only results use -1, meaning no argument needs resetting.
            /// </summary>
            internal SetPropertyResult(string msg) : this(msg, -1) { }
            internal SetPropertyResult(string msg, int resetArgIdx) {
                Message = msg;
                ResetArgIndex = resetArgIdx;
            }

            public string Message { get; private set; }

            public int ResetArgIndex { get; private set; }
        }
        #endregion

        #region ARGUMENTS
        /// <summary>
        /// Entry point. ObjectType picks the branch case-insensitively, and an unrecognised type
        /// returns "Unknown Object Type". Worksheet is read only by the "range" branch. Other
        /// lookups flatten every worksheet's collection and take the first case-insensitive name
        /// match, so with duplicate names the earliest worksheet in Book.Worksheets wins. Tables
        /// and small multiples return their overload's SetPropertyResult as is, to keep
        /// ResetArgIndex. Every other branch wraps a string and so reports -1.
        /// </summary>
        public SetPropertyResult SetProperty(string Worksheet, string ObjectType, string ObjectID, string Property, params object[] Args) {
            switch (ObjectType.ToLowerInvariant()) {
                default: return new SetPropertyResult("Unknown Object Type");
                case "grid":
                    // The grid is matched on its Name. The anonymous pair of sheet and grid is
                    // built and then dropped, so only the grid reaches the overload.
                    Grid grd = Book.Worksheets.SelectMany(s => s.Grids, (s, g) => new { s = s, g = g }).Where(a => String.Equals(a.g.Name, ObjectID, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.g).FirstOrDefault();
                    if (grd == null) {
                        return new SetPropertyResult("Grid Not Found");
                    } else {
                        // The found grid is locked for the whole update, including any RefreshGrid
                        // call, so other code that locks on the same grid waits until the change
                        // is finished.
                        lock (grd) {
                            return new SetPropertyResult(SetProperty(grd, Property, Args));
                        }
                    }
                case "table":
                    // Tables are matched on Title rather than Name, so ObjectID must be the
                    // table's title.
                    Table tbl = Book.Worksheets.SelectMany(s => s.Tables, (s, t) => new { s = s, t = t }).Where(a => String.Equals(a.t.Title, ObjectID, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.t).FirstOrDefault();
                    if (tbl == null) {
                        return new SetPropertyResult("Table Not Found");
                    } else {
                        lock (tbl) {
                            // Returned directly, not wrapped, so a reset index from expandall,
                            // collapseall or cleardrills reaches the caller.
                            return SetProperty(tbl, Property, Args);
                        }
                    }
                case "slicer":
                    // Slicers are taken from Book.AllDimensionSlicers instead of a per-worksheet
                    // flatten. SetOutputRange later works out which worksheet owns the slicer.
                    DimensionSlicer slicer = Book.AllDimensionSlicers.Where(ds => String.Equals(ds.Name, ObjectID, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                    if (slicer == null) {
                        return new SetPropertyResult("Slicer Not Found");
                    } else {
                        lock (slicer) {
                            return new SetPropertyResult(SetProperty(slicer, Property, Args));
                        }
                    }
                case "smallmultiple":
                    // Small multiples are matched on Title, like tables.
                    SmallMultipleChart smallmult = Book.Worksheets.SelectMany(s => s.SmallMultipleCharts, (s, sm) => new { s = s, sm = sm }).Where(a => String.Equals(a.sm.Title, ObjectID, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.sm).FirstOrDefault();
                    if (smallmult == null) {
                        return new SetPropertyResult("SmallMultiple Not Found");
                    } else {
                        lock (smallmult) {
                            return SetProperty(smallmult, Property, Args);
                        }
                    }
                case "map":
                    Map map = Book.Worksheets.SelectMany(s => s.Maps, (s, m) => new { s = s, m = m }).Where(a => String.Equals(a.m.Name, ObjectID, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.m).FirstOrDefault();
                    if (map == null) {
                        return new SetPropertyResult("Map Not Found");
                    } else {
                        lock (map) {
                            return new SetPropertyResult(SetProperty(map, Property, Args));
                        }
                    }
                case "workbook":
                    // For "workbook", ObjectID names a settings section ("writeback" or
                    // "webpublication") rather than an object, and the whole Book is locked while
                    // it is changed.
                    lock (Book) {
                        return new SetPropertyResult(SetProperty(ObjectID, Property, Args));
                    }
                // Chart, shape, dashboard and range requests take no lock and do no lookup here.
                // Charts and shapes are not located by this class at all: the request is forwarded
                // to event listeners by name.
                case "chart":
                    return new SetPropertyResult(SetChartProperty(ObjectID, Property, Args));
                case "shape":
                    return new SetPropertyResult(SetShapeProperty(ObjectID, Property, Args));
                case "dashboard":
                    return new SetPropertyResult(SetDashboardProperty(ObjectID, Property, Args));
                case "range":
                    return new SetPropertyResult(SetRangeProperty(Worksheet, ObjectID, Property, Args));
                case "pager":
                    Pager pgr = Book.Worksheets.SelectMany(s => s.Pagers, (s, p) => new { s = s, p = p }).Where(a => String.Equals(a.p.Name, ObjectID, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.p).FirstOrDefault();
                    if (pgr == null) {
                        return new SetPropertyResult("Pager Not Found");
                    } else {
                        lock (pgr) {
                            return new SetPropertyResult(SetProperty(pgr, Property, Args));
                        }
                    }
                case "viewport":
                    Viewport vp = Book.Worksheets.SelectMany(s => s.Viewports, (s, v) => new { s = s, v = v }).Where(a => String.Equals(a.v.Name, ObjectID, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.v).FirstOrDefault();
                    if (vp == null) {
                        return new SetPropertyResult("Viewport Not Found");
                    } else {
                        lock (vp) {
                            return new SetPropertyResult(SetProperty(vp, Property, Args));
                        }
                    }
                case "pagedviewport":
                    PagedViewport pvp = Book.Worksheets.SelectMany(s => s.PagedViewports, (s, v) => new { s = s, v = v }).Where(a => String.Equals(a.v.Name, ObjectID, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.v).FirstOrDefault();
                    if (pvp == null) {
                        return new SetPropertyResult("Paged Viewport Not Found");
                    } else {
                        lock (pvp) {
                            return new SetPropertyResult(SetProperty(pvp, Property, Args));
                        }
                    }
                case "picturelink":
                    PictureLink pl = Book.Worksheets.SelectMany(s => s.PictureLinks, (s, p) => new { s = s, p = p }).Where(a => String.Equals(a.p.Name, ObjectID, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.p).FirstOrDefault();
                    if (pl == null) {
                        return new SetPropertyResult("Picture Link Not Found");
                    } else {
                        lock (pl) {
                            return new SetPropertyResult(SetProperty(pl, Property, Args));
                        }
                    }
                case "connection":
                    // A numeric ObjectID can match a connection's Id. Otherwise srcId becomes
                    // Int32.MinValue, so in practice only a name can match. For example "12"
                    // matches Id 12 or Name "12", while "Sales" can only match by name.
                    int srcId;
                    if (!Int32.TryParse(ObjectID, out srcId)) {
                        srcId = Int32.MinValue;
                    }
                    string srcName = ObjectID;

                    // Book.Connections is searched before Book.RelationalConnections, and the
                    // second list is tried only when the first has no match. Names are compared
                    // with ==, which is case-sensitive, unlike the other object types.
                    IConnection con = Book.Connections.FirstOrDefault(c => c.Id == srcId || c.Name == srcName) as IConnection
                        ?? Book.RelationalConnections.FirstOrDefault(c => c.Id == srcId || c.Name == srcName) as IConnection;
                    if (con == null) {
                        return new SetPropertyResult("Connection Not Found");
                    } else {
                        lock (con) {
                            return new SetPropertyResult(SetProperty(con, Property, Args));
                        }
                    }
                case "powerbi":
                    TalmeVio.Model.PowerBI.DisplayObject pbi = Book.Worksheets.SelectMany(s => s.PowerBIDisplayObjects, (s, p) => new { s = s, p = p }).Where(a => String.Equals(a.p.Name, ObjectID, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.p).FirstOrDefault();
                    if (pbi == null) {
                        return new SetPropertyResult("PowerBI Not Found");
                    } else {
                        lock (pbi) {
                            return new SetPropertyResult(SetProperty(pbi, Property, Args));
                        }
                    }
            }
        }
        #endregion

        #region EVENT ARGUMENTS
        /// <summary>
        /// Base event data carrying the chart or shape name that a request named. The controller
        /// does not check that such an object exists.
        /// </summary>
        public class ChartChangeEventArgs : EventArgs {
            public ChartChangeEventArgs(string objectName) {
                this.ObjectName = objectName;
            }
            public String ObjectName { get; private set; }
        }
        /// <summary>
        /// Carries a property name and an untyped value. For series properties the value is an
        /// object[] holding an index and a position string or a colour.
        /// </summary>
        public class ChartPropertyChangeEventArgs : ChartChangeEventArgs {
            public ChartPropertyChangeEventArgs(string chartName, string property, Object value) : base(chartName) {
                this.Property = property;
                this.Value = value;
            }
            public String Property { get; private set; }
            public Object Value { get; private set; }
        }

        /// <summary>
        /// Axis is settable so that a handler can hand back the axis object it holds.
        /// SetChartProperty then edits that object directly.
        /// </summary>
        public class ChartAxisChangeEventArgs : ChartChangeEventArgs {
            public ChartAxisChangeEventArgs(string chartName, AxisName axis) : base(chartName) {
                this.AxisName = axis;
            }
            public AxisName AxisName { get; private set; }
            public TalmeVio.Model.SpreadsheetCharts.Axis Axis { get; set; }
        }


        public class DashboardPropertyChangeEventArgs : EventArgs {
            public DashboardPropertyChangeEventArgs(Guid dashGuid, string property, Object value) {
                this.Guid = dashGuid;
                this.Property = property;
                this.Value = value;
            }
            public Guid Guid { get; private set; }
            public String Property { get; private set; }
            public Object Value { get; private set; }
        }

        /// <summary>
        /// Event data that carries the affected object itself rather than its name.
        /// </summary>
        public class ObjectPropertyChangeEventArgs<T> : EventArgs {
            public ObjectPropertyChangeEventArgs(T obj, string property, Object value) {
                this.Object = obj;
                this.Property = property;
                this.Value = value;
            }
            public T Object { get; private set; }
            public String Property { get; private set; }
            public Object Value { get; private set; }
        }
        #endregion

        #region EVENTS
        /// <summary>
        /// Listeners for these events apply changes that this controller does not make itself, or
        /// react to ones it has made.
        /// </summary>
        public event EventHandler<DashboardPropertyChangeEventArgs> DashboardPropertyChange;
        public event EventHandler<ChartPropertyChangeEventArgs> ChartPropertyChange;
        public event EventHandler<ChartAxisChangeEventArgs> ChartAxisChange;
        public event EventHandler<SlicerEventArgs> DimensionSlicerEnabledChange;
        public event EventHandler<FloatingObjectEventArgs> FloatingObjectVisibleChange;
        public event EventHandler<ChartPropertyChangeEventArgs> ShapePropertyChange;
        public event EventHandler<PictureLinkEventArgs> PictureLinkEnabledChange;
        public event EventHandler<ObjectPropertyChangeEventArgs<TalmeVio.Model.PowerBI.DisplayObject>> PowerBIPropertyChange;
        public event EventHandler<ObjectPropertyChangeEventArgs<PagedViewport>> PagedViewportPropertyChange;
        public event EventHandler<ObjectPropertyChangeEventArgs<SmallMultipleChart>> SmallMultipleChartPropertyChange;
        #endregion

        #region ON EVENTS
        /// <summary>
        /// Each On* method raises its event only when at least one handler is attached, so with no
        /// subscribers the request is dropped without error.
        /// </summary>
        protected void OnDashboardPropertyChange(Guid dashGuid, string property, Object value) {
            if (this.DashboardPropertyChange != null) {
                this.DashboardPropertyChange(this, new DashboardPropertyChangeEventArgs(dashGuid, property, value));
            }
        }


        protected void OnSmallMultipleChartPropertyChange(SmallMultipleChart chart, string property, Object value) {
            if (this.SmallMultipleChartPropertyChange != null) {
                this.SmallMultipleChartPropertyChange(this, new ObjectPropertyChangeEventArgs<SmallMultipleChart>(chart, property, value));
            }
        }

        protected void OnChartPropertyChange(string chartName, string property, Object value) {
            if (this.ChartPropertyChange != null) {
                this.ChartPropertyChange(this, new ChartPropertyChangeEventArgs(chartName, property, value));
            }
        }
        /// <summary>
        /// Returns whatever axis a handler stored in args.Axis, or null when there are no handlers
        /// or none set it. All handlers share one args object, so the last one to assign Axis
        /// decides the result.
        /// </summary>
        protected TalmeVio.Model.SpreadsheetCharts.Axis OnChartAxisChange(string chartName, AxisName axis) {
            if (this.ChartAxisChange != null) {
                var args = new ChartAxisChangeEventArgs(chartName, axis);
                this.ChartAxisChange(this, args);
                return args.Axis;
            }
            return null;
        }

        protected void OnDimensionSlicerEnabledChange(DimensionSlicer slicer) {
            if (this.DimensionSlicerEnabledChange != null) {
                DimensionSlicerEnabledChange(this, new SlicerEventArgs(slicer));
            }
        }
        protected void OnFloatingObjectVisibleChange(IFloatingObject fo) {
            if (this.FloatingObjectVisibleChange != null) {
                FloatingObjectVisibleChange(this, new FloatingObjectEventArgs(fo));
            }
        }
        protected void OnShapePropertyChange(string shapeName, string property, Object value) {
            if (this.ShapePropertyChange != null) {
                this.ShapePropertyChange(this, new ChartPropertyChangeEventArgs(shapeName, property, value));
            }
        }
        protected void OnPictureLinkEnabledChange(PictureLink pl) {
            if (this.PictureLinkEnabledChange != null) {
                this.PictureLinkEnabledChange(this, new PictureLinkEventArgs(pl));
            }
        }
        protected void OnPowerBIPropertyChange(TalmeVio.Model.PowerBI.DisplayObject pbi, string property, Object value) {
            if (this.PowerBIPropertyChange != null) {
                this.PowerBIPropertyChange(this, new ObjectPropertyChangeEventArgs<TalmeVio.Model.PowerBI.DisplayObject>(pbi, property, value));
            }
        }
        protected void OnPagedViewportPropertyChange(PagedViewport pvp, string property, Object value) {
            if (this.PagedViewportPropertyChange != null) {
                this.PagedViewportPropertyChange(this, new ObjectPropertyChangeEventArgs<TalmeVio.Model.PagedViewport>(pvp, property, value));
            }
        }
        /// <summary>
        /// Unlike the other On* methods, this raises no event. It refreshes the pager's report
        /// straight away with both flags false.
        /// </summary>
        protected void OnPagerEnabledChange(Pager pgr) {
            Book.RefreshReport(pgr.ReportGuid, false, false);
        }
        #endregion

        #region Worker Methods

        #region DASHBOARD
        /// <summary>
        /// ObjectID is a worksheet name, and the request applies to that sheet's dashboard. The ?.
        /// lets a null worksheet or a sheet with no dashboard lead to "Unknown Dashboard". Only the
        /// "target" property is supported.
        /// </summary>
        private string SetDashboardProperty(string ObjectID, string Property, object[] Args) {
            Dashboard dash = Book.Worksheets[ObjectID]?.Dashboard;
            if (dash == null) {
                return "Unknown Dashboard";
            }
            if (Property.ToLowerInvariant() == "target") {
                string target = GetString(Args, 0);
                // The override is stored on the model before listeners are told, with the
                // dashboard's Guid identifying it in the event.
                dash.OverideTarget = target;
                OnDashboardPropertyChange(dash.Guid, "target", target);
            } else {
                return "Unknown Dashboard Property";
            }
            return "Dashboard OK";
        }
        #endregion

        #region CHART
        /// <summary>
        /// Visibility and series changes are only announced through ChartPropertyChange, keyed by
        /// ObjectID. Any other property name is read as an axis setting with a one- or
        /// two-character axis prefix. An ArgumentException from a handler or a conversion is
        /// reported as "Chart Not Found".
        /// </summary>
        private string SetChartProperty(string ObjectID, string Property, object[] Args) {
            try {
                switch (Property.ToLowerInvariant()) {
                    case "visible":
                        bool chartVis = GetBool(Args, 0);
                        OnChartPropertyChange(ObjectID, "visible", chartVis);
                        break;
                    case "seriesdatalabels":
                        int idx = GetInt(Args, 0);
                        string positionstr = GetString(Args, 1);
                        OnChartPropertyChange(ObjectID, "seriesdatalabels", new object[] { idx, positionstr });
                        break;
                    case "seriesfillcolor":
                    case "seriesfillcolour":
                    case "seriesbordercolor":
                    case "seriesbordercolour":
                        // Both spellings become one event property name, e.g. "SeriesBorderColour"
                        // → "seriesbordercolor".
                        string seriescolorop = Property.ToLowerInvariant().Replace("colour", "color");
                        // The user's series number is 1-based and is sent on 0-based: 1 → 0. A
                        // missing or non-numeric value gives GetInt 0, which becomes -1.
                        int seriescoloridx = GetInt(Args, 0) - 1;
                        System.Drawing.Color color = ColorConvertor.FromUserString(GetString(Args, 1));
                        OnChartPropertyChange(ObjectID, seriescolorop, new object[] { seriescoloridx, color });
                        break;
                    default: //CHART AXIS
                        // Args[0] is read twice, once as a keyword and once as a number. GetDouble
                        // gives 0 for a keyword like "auto", so dVal is used only in branches
                        // where no keyword matched.
                        string argStr = GetString(Args, 0);
                        string argStrLower = argStr == null ? null : argStr.ToLower();
                        bool isAuto = argStrLower == "auto" || argStrLower == "automatic";
                        bool isMin = argStrLower == "min" || argStrLower == "minimum";
                        bool isMax = argStrLower == "max" || argStrLower == "maximum";

                        double dVal = GetDouble(Args, 0);

                        //determine the axis
                        AxisName axisName;
                        // offset counts the prefix characters to strip from Property to leave the
                        // axis property name.
                        int offset = 1;
                        // Only x or X selects an X axis, and any other first character selects Y.
                        // A '2' in the second position picks the secondary axis. Examples: "x2max"
                        // → X2 with "max", "YMin" → Y with "min", "crosses" → Y with "rosses",
                        // which matches no case and so changes nothing.
                        if (Property[0] == 'x' || Property[0] == 'X') {
                            if (Property[1] != '2') {
                                axisName = AxisName.X;
                            } else {
                                axisName = AxisName.X2;
                                offset++;
                            }
                        } else {
                            if (Property[1] != '2') {
                                axisName = AxisName.Y;
                            } else {
                                axisName = AxisName.Y2;
                                offset++;
                            }
                        }
                        string axisPropName = Property.Substring(offset).ToLower();

                        //get the current value
                        TalmeVio.Model.SpreadsheetCharts.Axis axis = OnChartAxisChange(ObjectID, axisName);
                        if (axis != null) {

                            //update the values
                            switch (axisPropName) {
                                // With "auto" only the IsAuto flag is set and the stored scale is
                                // kept. A number also clears the flag. For example "ymin" with 10
                                // sets MinimumScale 10 and MinimumScaleIsAuto false.
                                case "min":
                                case "minimum":
                                    if (isAuto) {
                                        axis.MinimumScaleIsAuto = true;
                                    } else {
                                        axis.MinimumScale = dVal;
                                        axis.MinimumScaleIsAuto = false;
                                    }
                                    break;
                                case "max":
                                case "maximum":
                                    if (isAuto) {
                                        axis.MaximumScaleIsAuto = true;
                                    } else {
                                        axis.MaximumScale = dVal;
                                        axis.MaximumScaleIsAuto = false;
                                    }
                                    break;
                                case "major":
                                case "majorunit":
                                    if (isAuto) {
                                        axis.MajorUnitIsAuto = true;
                                    } else {
                                        axis.MajorUnit = dVal;
                                        axis.MajorUnitIsAuto = false;
                                    }
                                    break;
                                case "minor":
                                case "minorunit":
                                    if (isAuto) {
                                        axis.MinorUnitIsAuto = true;
                                    } else {
                                        axis.MinorUnit = dVal;
                                        axis.MinorUnitIsAuto = false;
                                    }
                                    break;
                                // The keywords auto, min/minimum and max/maximum select a fixed
                                // crossing mode. Anything else means a custom crossing at dVal, so
                                // an unrecognised word sets CrossesAt to 0.
                                case "crosses":
                                    if (isAuto) {
                                        axis.Crosses = TalmeVio.Model.SpreadsheetCharts.Axis.CrossesTypes.Automatic;
                                    } else if (isMin) {
                                        axis.Crosses = TalmeVio.Model.SpreadsheetCharts.Axis.CrossesTypes.Minimum;
                                    } else if (isMax) {
                                        axis.Crosses = TalmeVio.Model.SpreadsheetCharts.Axis.CrossesTypes.Maximum;
                                    } else {
                                        axis.Crosses = TalmeVio.Model.SpreadsheetCharts.Axis.CrossesTypes.Custom;
                                        axis.CrossesAt = dVal;
                                    }
                                    break;
                            }
                        }
                        break;
                }
                // Axis property names with no case above fall through to here and still report
                // success.
                return "Chart OK";
            } catch (System.ArgumentException) {
                return "Chart Not Found";
            }
        }
        #endregion

        #region SHAPE
        /// <summary>
        /// Only "visible" is handled, and it goes out as a ShapePropertyChange event under
        /// ObjectID. Existence of the shape is not checked here, so "Shape Not Found" appears only
        /// if a listener throws ArgumentException.
        /// </summary>
        private string SetShapeProperty(string ObjectID, string Property, object[] Args) {
            try {
                if (Property.ToLowerInvariant() == "visible") {
                    bool chartVis = GetBool(Args, 0);
                    OnShapePropertyChange(ObjectID, "visible", chartVis);
                } else {
                    return "Unknown Property";
                }
                return "Shape OK";
            } catch (System.ArgumentException) {
                return "Shape Not Found";
            }
        }
        #endregion

        #region WORKBOOK
        /// <summary>
        /// Workbook-level settings, selected by ObjectID. Change flags are not used here and no
        /// refresh is requested. Only web publication permissions notify the workbook, through
        /// PermissionsUpdated.
        /// </summary>
        private string SetProperty(string ObjectID, string Property, object[] Args) {
            switch (ObjectID.ToLowerInvariant()) {
                case "writeback":
                    switch (Property.ToLowerInvariant()) {
                        case "enabled":
                            // One flag drives two stores: WritebackOptions.AllowWriteback and
                            // FormulaOptions.EnabledWriteback are both set to the same value.
                            bool enabled = GetBool(Args, 0);
                            SetWritebackEnabled(Book.WritebackOptions, enabled);
                            SetWritebackEnabled(Book.FormulaOptions, enabled);
                            break;
                        case "spreadmethod":
                            string method = GetString(Args, 0);
                            SetSpreadMethod(Book.WritebackOptions, method);
                            break;
                        default:
                            return "Unknown Property";
                    }
                    break;
                case "webpublication":
                    BookPermissions perm;
                    try {
                        // Property is the name of a BookPermissions value, matched
                        // case-insensitively. A name that fails to parse is reported as an unknown
                        // property.
                        perm = Enum.ParseEnum<BookPermissions>(Property, true);
                    } catch (ArgumentException) {
                        return "Unknown Property";
                    }
                    // The value stored when Args[0] is missing or cannot be read as a bool (see
                    // GetOptionalBool): the cast of -1, distinct from Allowed and Denied.
                    PermissionAllowed allow = unchecked((PermissionAllowed)(-1));
                    bool? perArg0 = GetOptionalBool(Args, 0);
                    // Reaches Allowed only when the argument is true. The else branch catches an
                    // explicit false, so null keeps the initial value.
                    if (perArg0 ?? false) {
                        allow = PermissionAllowed.Allowed;
                    } else if (perArg0 == false) {
                        allow = PermissionAllowed.Denied;
                    }
                    // The permission is written and PermissionsUpdated runs only when the stored
                    // value differs, so repeating the same request causes no update.
                    if (Book.Permissions.IsAllowed[perm] != allow) {
                        Book.Permissions.IsAllowed[perm] = allow;
                        Book.PermissionsUpdated();
                    }
                    break;
                default:
                    return "Unknown ObjectID";
            }
            return "Workbook OK";
        }
        #endregion

        #region RANGE
        /// <summary>
        /// The range is fetched lazily through rngGetter and the edit is packaged as updateRng.
        /// This lets the virtual overload decide when both run. Only "locked" is supported.
        /// </summary>
        private string SetRangeProperty(string Worksheet, string ObjectID, string Property, object[] Args) {
            System.Func<Range> rngGetter = () => GetRange(Worksheet, ObjectID);

            System.Action<Range> updateRng;
            switch (Property.ToLowerInvariant()) {
                default:
                    return "Unknown Property";
                case "locked":
                    // GetBool runs inside the lambda, so Args[0] is converted only when the update
                    // is applied, not when the property is matched.
                    updateRng = r => r.Locked = GetBool(Args, 0);
                    break;
            }

            return SetRangeProperty(rngGetter, updateRng);
        }
        /// <summary>
        /// The lookup and the edit reach this point as delegates, so an override can surround them
        /// with its own handling. A null range skips the update.
        /// </summary>
        protected virtual string SetRangeProperty(System.Func<Range> getRng, System.Action<Range> updateRng) {
            Range rng = getRng();
            if (rng == null) {
                return "Range Not Found";
            } else {
                updateRng(rng);
                return "Range OK";
            }
        }
        /// <summary>
        /// If ObjectID carries its own sheet name, that sheet's Cells indexer resolves the
        /// remaining address and the Worksheet argument is ignored. Otherwise the text is evaluated
        /// against the named Worksheet through EvaluateRange. A missing sheet gives null through
        /// ?., which the caller reports as "Range Not Found".
        /// </summary>
        protected Range GetRange(string Worksheet, string ObjectID) {
            Range rng;
            string shName, addr;
            if (Range.TryGetSheetNameFromAddress(ObjectID, out shName, out addr)) {
                rng = Book.Worksheets[shName]?.Cells[addr];
            } else {
                rng = Book.Worksheets[Worksheet]?.EvaluateRange(ObjectID);
            }
            return rng;
        }
        #endregion

        #region GRID
        /// <summary>
        /// Grid properties. Most setters return whether a value really changed, and RefreshGrid
        /// runs once at the end only in that case. The permission cases never set change, so they
        /// store the new permission without refreshing.
        /// </summary>
        private string SetProperty(Grid grd, string Property, object[] Args) {
            bool change = false;
            switch (Property.ToLowerInvariant()) {
                case "removeemptycolumns":
                    // Grids use the report's Columns and Rows axes for empty-removal, and the
                    // Visual axis for "headers".
                    change = SetNonEmpty(grd.Report.Axes[Axes.Columns], GetBool(Args, 0));
                    break;
                case "removeemptyrows":
                    change = SetNonEmpty(grd.Report.Axes[Axes.Rows], GetBool(Args, 0));
                    break;
                case "hierarchiesonheaders":
                    Axis vAx = grd.Report.Axes[Axes.Visual];
                    change = SetHierarchies(grd.Report, vAx, GetStrings(Args));
                    break;
                case "hierarchiesoncolumns":
                    Axis cAx = grd.Report.Axes[Axes.Columns];
                    change = SetHierarchies(grd.Report, cAx, GetStrings(Args));
                    break;
                case "hierarchiesonrows":
                    Axis rAx = grd.Report.Axes[Axes.Rows];
                    change = SetHierarchies(grd.Report, rAx, GetStrings(Args));
                    break;
                case "mergerepeatingcells":
                    change = SetMergeRepeatingCells(grd, GetBool(Args, 0));
                    break;
                case "mergerepeatingrowcells":
                    change = SetMergeRepeatingRowCells(grd, GetBool(Args, 0));
                    break;
                case "mergerepeatingcolumncells":
                    change = SetMergeRepeatingColumnCells(grd, GetBool(Args, 0));
                    break;
                // Interactions
                case "applyformatting":
                    bool b0 = GetBool(Args, 0);
                    // Turning formatting on refreshes the grid only if it was off. Turning it off
                    // updates LeaveUserFormatting but, because b0 is false, never refreshes.
                    change = SetApplyFormatting(grd, b0) && b0;
                    break;
                case "memberselectiontype":
                    // Args are hierarchy, grouping keyword and an optional 1-based index of the
                    // member selection to change. An unknown grouping throws ArgumentException,
                    // which is not caught on this path.
                    change = SetMemberSelectionType(grd.Report, GetString(Args, 0), GetString(Args, 1), GetOptionalInt(Args, 2));
                    break;
                case "columnmembers":
                    SetPermission(grd, GridPermissions.ColumnMembers, GetBool(Args, 0));
                    break;
                case "columnnavigation":
                    SetPermission(grd, GridPermissions.ColumnNavigation, GetBool(Args, 0));
                    break;
                case "dimensionnavigation":
                    SetPermission(grd, GridPermissions.DimensionNavigation, GetBool(Args, 0));
                    break;
                case "menus":
                    SetPermission(grd, GridPermissions.Menus, GetBool(Args, 0));
                    break;
                case "rowmembers":
                    SetPermission(grd, GridPermissions.RowMembers, GetBool(Args, 0));
                    break;
                case "rownavigation":
                    SetPermission(grd, GridPermissions.RowNavigation, GetBool(Args, 0));
                    break;
                case "slicermembers":
                    SetPermission(grd, GridPermissions.SlicerMembers, GetBool(Args, 0));
                    break;
                // Writeback
                case "writebackenabled":
                    change = SetWritebackEnabled(grd.WritebackOptions, GetBool(Args, 0));
                    break;
                case "writebackspreadmethod":
                    change = SetSpreadMethod(grd.WritebackOptions, GetString(Args, 0));
                    break;
                //misc props
                case "showdescendantcomments":
                    change = SetShowDescendantComments(grd, GetBool(Args, 0));
                    break;
                case "memberproperties":
                    change = SetMemberProperties(grd, GetStrings(Args));
                    break;
                case "defaultmembertype":
                    change = SetDefaultMemberType(grd.Report, GetString(Args, 0));
                    break;
                default:
                    return "Unknown Property";
            }
            if (change) {
                // One refresh per call, after the single property has been applied.
                Book.RefreshGrid(grd);
            }
            return "Grid OK";
        }
        /// <summary>
        /// args[0]  Hierarchy caption or unique name
        /// args[1] Level unique name
        /// args[2...] Names of desired properties
        /// </summary>
        private bool SetMemberProperties(Grid grd, string[] args) {
            // At least a hierarchy and a level are needed. Fewer arguments means no change and no
            // refresh.
            if (args.Length < 2) {
                return false;
            }

            var hierarchyCaptionOrUniqueName = args[0];
            var levelUniqueName = args[1]; //Will end up being the hierarchy unique name for parent child or mp
            // Blank names are dropped and duplicates collapsed, so ["H","L","Key","","Key"] asks
            // for the single property "Key".
            var desiredProps = args.Skip(2).Where(propName => !propName.IsNullOrEmpty()).Distinct().ToList();

            Dimension hierarchy;
            if (grd.Report.TryFindDimension(hierarchyCaptionOrUniqueName, out hierarchy)) {
                // For parent-child hierarchies, or when the grid groups member properties by name,
                // properties are keyed by the hierarchy's unique name instead of the level passed
                // in.
                if (hierarchy.IsParentChild || grd.MemberPropertyGroupByName) {
                    levelUniqueName = hierarchy.UniqueName;
                }

                // Only properties keyed to that level are candidates for replacement. Properties
                // of other levels stay untouched.
                var currentPropsToRemove = hierarchy.MemberProperties.Where(currentProp => currentProp.LevelUniqueName == levelUniqueName).ToList();

                var newProps = desiredProps.Select(desiredProp => new MemberProperty(levelUniqueName, desiredProp)).ToList();

                //Do they match order and count
                bool propsMatch = true;
                // Existing and wanted lists must agree in count and in name at each position. For
                // example [A,B] against [B,A] does not match and is rewritten, while [A,B] against
                // [A,B] returns false and skips the refresh.
                if (currentPropsToRemove.Count == newProps.Count) {
                    for (var i = 0; i < currentPropsToRemove.Count; ++i) {
                        if (currentPropsToRemove[i].Name != newProps[i].Name) {
                            propsMatch = false;
                            break;
                        }
                    }
                } else {
                    propsMatch = false;
                }

                // Removal comes before AddRange, so the new set ends up after the properties of
                // other levels, in requested order.
                if (!propsMatch) {
                    //remove props that are no longer wanted
                    hierarchy.MemberProperties.RemoveAll(mp => currentPropsToRemove.Contains(mp));
                    //Add the new props to the hierarchy
                    hierarchy.MemberProperties.AddRange(newProps);
                    return true;
                }
            }

            // Also reached when the hierarchy cannot be found by caption or unique name.
            return false;
        }
        #endregion

        #region TABLE
        /// <summary>
        /// Table properties. The expand, collapse and clear actions act only when their flag is
        /// true. They set ResetArgIndex to 0 so the caller knows which argument fired the one-shot
        /// action.
        /// </summary>
        private SetPropertyResult SetProperty(Table tbl, string Property, object[] Args) {
            bool change = false;
            int resetArgIndex = -1;
            switch (Property.ToLowerInvariant()) {
                case "sorting":
                    // Nulls are kept so that field/direction pairs stay aligned. Dropping a null
                    // direction would shift every later pair.
                    change = SetSorting(tbl, GetStrings(Args, true));
                    break;
                case "columndisplay":
                    change = SetColumns(tbl, GetStrings(Args));
                    break;
                case "applyformatting":
                    bool b0 = GetBool(Args, 0);
                    change = SetApplyFormatting(tbl, b0) && b0;
                    break;
                case "expandall":
                    if (GetBool(Args, 0)) {
                        // Expanding keeps the recorded drills, while collapse and clear also empty
                        // the Drills list. The chosen RefreshDrillType is applied by the
                        // RefreshTable call below.
                        tbl.RelationalDrillInfo.RefreshDrillType = Table.RelationalDrillInformation.RefreshDrillTypes.Expand;
                        resetArgIndex = 0;
                        change = true;
                    }
                    break;
                case "collapseall":
                    if (GetBool(Args, 0)) {
                        tbl.RelationalDrillInfo.RefreshDrillType = Table.RelationalDrillInformation.RefreshDrillTypes.Collapse;
                        tbl.RelationalDrillInfo.Drills.Clear();
                        resetArgIndex = 0;
                        change = true;
                    }
                    break;
                case "cleardrills":
                    if (GetBool(Args, 0)) {
                        tbl.RelationalDrillInfo.RefreshDrillType = Table.RelationalDrillInformation.RefreshDrillTypes.Clear;
                        tbl.RelationalDrillInfo.Drills.Clear();
                        resetArgIndex = 0;
                        change = true;
                    }
                    break;
                default:
                    return new SetPropertyResult("Unknown Property");
            }
            if (change) {
                // Runs only after a real change, or after one of the forced one-shot actions.
                Book.RefreshTable(tbl);
            }
            return new SetPropertyResult("Table OK", resetArgIndex);
        }
        #endregion

        #region DIMENSIONSLICER
        /// <summary>
        /// Slicer properties. Visibility and enabled changes raise their events only when the value
        /// really changed, and a single RefreshDimensionSlicer follows any change.
        /// </summary>
        private string SetProperty(DimensionSlicer slicer, string Property, object[] Args) {
            bool change = false;

            switch (Property.ToLowerInvariant()) {
                case "removeempty":
                    // A slicer's members live on its report's Columns axis, so empty-removal and
                    // "hierarchy" both act there.
                    change = SetNonEmpty(slicer.Report.Axes[Axes.Columns], GetBool(Args, 0));
                    break;
                case "visible":
                    change = SetVisibility(slicer, GetBool(Args, 0));
                    if (change) {
                        // Listeners hear about visibility before the slicer is refreshed.
                        this.OnFloatingObjectVisibleChange(slicer);
                    }
                    break;
                case "multiselect":
                    change = SetMultiSelect(slicer, GetBool(Args, 0));
                    break;
                case "enabled":
                    change = SetEnabled(slicer, GetBool(Args, 0));
                    if (change) {
                        this.OnDimensionSlicerEnabledChange(slicer);
                    }
                    break;
                case "hierarchy":
                    Axis vAx = slicer.Report.Axes[Axes.Columns];
                    bool hierarchyIsSet;
                    // Replaces the axis content with one hierarchy. hierarchyIsSet is false when
                    // the requested hierarchy could not be found on the report.
                    change = SetHierarchy(slicer.Report, vAx, GetString(Args, 0), out hierarchyIsSet);
                    if (change && hierarchyIsSet) {  //if the slicer has mem sels it cannot accept the new hierarchy until they are updated.
                        slicer.UpdateSelectionFromOutputRange(this.DataEngine);
                    }
                    break;
                case "hierarchiesonheaders":
                    Axis xAx = slicer.Report.Axes[Axes.Visual];
                    change = SetHierarchies(slicer.Report, xAx, GetStrings(Args));
                    break;
                case "outputrange":
                    // The address is resolved on the slicer's own worksheet. After a change the
                    // selection is read back from the new cells.
                    change = SetOutputRange(slicer, GetString(Args, 0));
                    if (change) {
                        // It's possible only one cell of the range changed so:
                        slicer.UpdateSelectionFromOutputRange(this.DataEngine);
                    }
                    break;
                case "memberselectiontype":
                    change = SetMemberSelectionType(slicer.Report, GetString(Args, 0), GetString(Args, 1), GetOptionalInt(Args, 2));
                    break;
                case "waitforsubmitonweb":
                    // Only stores the flag. The slicer is deliberately not refreshed.
                    SetWaitForSubmitOnWeb(slicer, GetBool(Args, 0));
                    change = false; // No need to refresh.
                    break;
                default:
                    return "Unknown Property";
            }
            if (change) {
                Book.RefreshDimensionSlicer(slicer);
            }
            return "Slicer OK";
        }
        #endregion

        #region SMALLMULTIPLE
        /// <summary>
        /// Small multiple properties. Most cases redraw once at the end when something changed.
        /// "clearhighlights" only raises an event and reports argument 0 for resetting.
        /// </summary>
        private SetPropertyResult SetProperty(SmallMultipleChart smallmult, string Property, object[] Args) {
            bool change = false;
            int resetArgIndex = -1;
            switch (Property.ToLowerInvariant()) {
                case "removeemptycategories":
                    // Empty-removal is set on the chart's own axis objects, not on Report.Axes.
                    change = SetNonEmpty(smallmult.CategoryAxis, GetBool(Args, 0));
                    break;
                case "removeemptyseries":
                    change = SetNonEmpty(smallmult.SeriesAxis, GetBool(Args, 0));
                    break;
                case "removeemptycolumns":
                    change = SetNonEmpty(smallmult.ChartAreaColumnAxis, GetBool(Args, 0));
                    break;
                case "removeemptyrows":
                    change = SetNonEmpty(smallmult.ChartAreaRowAxis, GetBool(Args, 0));
                    break;
                case "hierarchiesonheaders":
                    // Headers use the report's Visual axis, through the Report-axis overload of
                    // SetHierarchies. The other hierarchy cases edit the chart axes' name lists
                    // through the SmallMultipleChart.Axis overload.
                    Axis vAx = smallmult.Report.Axes[Axes.Visual];
                    change = SetHierarchies(smallmult.Report, vAx, GetStrings(Args));
                    break;
                case "hierarchiesoncategories":
                    SmallMultipleChart.Axis cAx = smallmult.CategoryAxis;
                    change = SetHierarchies(smallmult.Report, cAx, GetStrings(Args));
                    break;
                case "hierarchiesonseries":
                    SmallMultipleChart.Axis sAx = smallmult.SeriesAxis;
                    change = SetHierarchies(smallmult.Report, sAx, GetStrings(Args));
                    break;
                case "hierarchiesoncolumns":
                    SmallMultipleChart.Axis colAx = smallmult.ChartAreaColumnAxis;
                    change = SetHierarchies(smallmult.Report, colAx, GetStrings(Args));
                    break;
                case "hierarchiesonrows":
                    SmallMultipleChart.Axis rowAx = smallmult.ChartAreaRowAxis;
                    change = SetHierarchies(smallmult.Report, rowAx, GetStrings(Args));
                    break;
                case "charttype":
                    // Primary and secondary chart types go through the same converter, picking
                    // AxisY or AxisY2's series template.
                    change = SetChartType(smallmult, AxisType.Primary, GetString(Args, 0));
                    break;
                case "charttype2":
                    change = SetChartType(smallmult, AxisType.Secondary, GetString(Args, 0));
                    break;
                case "memberselectiontype":
                    change = SetMemberSelectionType(smallmult.Report, GetString(Args, 0), GetString(Args, 1), GetOptionalInt(Args, 2));
                    break;
                case "datalabelsvisible":
                    change = SetDataLabelsVisible(smallmult, GetBool(Args, 0));
                    break;
                case "visible":
                    change = SetVisibility(smallmult, GetBool(Args, 0));
                    if (change) {
                        this.OnFloatingObjectVisibleChange(smallmult);
                    }
                    break;
                case "defaultmembertype":
                    change = SetDefaultMemberType(smallmult.Report, GetString(Args, 0));
                    break;
                case "clearhighlights":
                    if (GetBool(Args, 0)) {
                        // Clearing highlights is left to listeners. change stays false, so no
                        // redraw is requested here.
                        OnSmallMultipleChartPropertyChange(smallmult, "Highlights", null);
                        resetArgIndex = 0;
                    }
                    break;
                default:
                    return new SetPropertyResult("Unknown Property");
            }
            if (change) {
                // Redraw mode is used for every change made in this method.
                Book.RefreshSmallMultipleChart(smallmult, SmallMultipleChart.RefreshMode.Redraw);
            }
            return new SetPropertyResult("SmallMultiple OK", resetArgIndex);
        }

        #endregion

        #region MAP
        /// <summary>
        /// Map properties. Place code sets apply to the first enabled overlay only. With no enabled
        /// overlay the request is ignored but still reports "Map OK".
        /// </summary>
        private string SetProperty(Map map, string Property, object[] Args) {
            bool change = false;
            switch (Property.ToLowerInvariant()) {
                case "placecodeset":
                    Map.IMapOverlay overlay = map.Overlays.FirstOrDefault(l => l.Enabled);
                    string placeCodeSet = GetString(Args, 0);
                    // A "custom/" prefix, matched case-insensitively, is rewritten into a
                    // per-company path. For example "Custom/regions" becomes "Company/X/regions",
                    // where X is the string registered under "licensedcompany".
                    if (!string.IsNullOrEmpty(placeCodeSet) && placeCodeSet.StartsWith("custom/", StringComparison.OrdinalIgnoreCase)) {
                        var licensedCompany = ServiceProvider.Current.GetInstance<string>("licensedcompany");
                        placeCodeSet = "Company/" + licensedCompany + "/" + placeCodeSet.Substring("custom/".Length);
                    }
                    // Only a real difference marks the map for refresh. An empty or null code set
                    // is stored as given.
                    if (overlay != null && overlay.PlaceCodeSet != placeCodeSet) {
                        overlay.PlaceCodeSet = placeCodeSet;
                        change = true;
                    }
                    break;
                case "visible":
                    change = SetVisibility(map, GetBool(Args, 0));
                    if (change) {
                        this.OnFloatingObjectVisibleChange(map);
                    }
                    break;
                default:
                    return "Unknown Property";
            }
            if (change) {
                Book.RefreshMap(map);
            }
            return "Map OK";
        }
        #endregion

        #region PAGER
        /// <summary>
        /// Pager properties. Any change ends in RefreshReportFromPaging.
        /// </summary>
        private string SetProperty(Pager pgr, string Property, object[] Args) {
            bool change = false;
            switch (Property.ToLowerInvariant()) {
                case "page":
                    // Pages are 1-based for the user and clamped to the valid range. With
                    // PageCount 5, an argument of 9 gives 8, clamped to 4. An argument of 0 or a
                    // non-number gives -1, clamped to the first page.
                    int page = GetInt(Args, 0) - 1;
                    page = page.Clamp(0, pgr.PageCount - 1);
                    if (page != pgr.CurrentPage) {
                        pgr.CurrentPage = page;
                        change = true;
                    }
                    break;
                case "enabled":
                    // Enabling or disabling refreshes the report through OnPagerEnabledChange
                    // first, and change then triggers RefreshReportFromPaging as well.
                    change = SetEnabled(pgr, GetBool(Args, 0));
                    if (change) {
                        this.OnPagerEnabledChange(pgr);
                    }
                    break;
                case "visible":
                    change = SetVisibility(pgr, GetBool(Args, 0));
                    if (change) {
                        this.OnFloatingObjectVisibleChange(pgr);
                    }
                    break;
                default:
                    return "Unknown Property";
            }
            if (change) {
                Book.RefreshReportFromPaging(pgr);
            }
            return "Pager OK";
        }
        #endregion

        #region CONNECTION
        /// <summary>
        /// Sets a connection's server, database, name, user name, password or command timeout; any other
        /// property name that the connection already holds in its properties is set there.
        /// </summary>
        private string SetProperty(IConnection con, string Property, object[] Args) {
            // Connection properties. Values are written without comparing to the old ones and
            // nothing is refreshed; the result is "Connection OK" for every handled name.
            switch (Property.ToLowerInvariant()) {
                case "server":
                    con.Server = GetString(Args, 0);
                    break;
                case "database":
                    con.Database = GetString(Args, 0);
                    break;
                case "name":
                    con.Name = GetString(Args, 0);
                    break;
                case "username":
                    con.Username = GetString(Args, 0);
                    break;
                case "password":
                    con.Password = GetString(Args, 0);
                    break;
                case "commandtimeout":
                    // CommandTimeout takes a nullable int. A missing, null or unparseable argument
                    // stores null.
                    con.CommandTimeout = GetOptionalInt(Args, 0);
                    break;
                default:
                    // Any other name is accepted only if the connection's Properties already hold
                    // that key. The lookup uses Property in its original case, so matching depends
                    // on the dictionary's own comparer.
                    if (con.Properties == null || !con.Properties.ContainsKey(Property)) {
                        return "Unknown Property";
                    }
                    con.Properties[Property] = GetString(Args, 0);
                    break;
            }
            return "Connection OK";
        }
        #endregion

        #region VIEWPORT
        /// <summary>
        /// Viewport properties. A new range counts as a change even if it is the same as before, so
        /// it always triggers RefreshViewport.
        /// </summary>
        private string SetProperty(Viewport vp, string Property, object[] Args) {
            bool change = false;
            switch (Property.ToLowerInvariant()) {
                case "range":
                    string range = GetString(Args, 0);
                    // The range text is resolved on the worksheet that owns this viewport. An
                    // empty range or an orphaned viewport leaves everything as it was.
                    var ws = Book.Worksheets.FirstOrDefault(w => w.Viewports.Contains(vp));
                    if (!range.IsNullOrEmpty() && ws != null) {
                        vp.Range = Book.GetRangeWhileCalculating(ws.Name, range);
                        change = true;
                    }
                    break;
                case "visible":
                    change = SetVisibility(vp, GetBool(Args, 0));
                    if (change) {
                        this.OnFloatingObjectVisibleChange(vp);
                    }
                    break;
                default:
                    return "Unknown Property";
            }
            if (change) {
                Book.RefreshViewport(vp.Guid);
            }
            return "Viewport OK";
        }
        #endregion

        #region PAGEVIEWPORT
        /// <summary>
        /// Switches the active viewport by 1-based index, or by viewport or overlay name, and
        /// refreshes and notifies only when the active one really changes. "visible" returns early
        /// and skips that path.
        /// </summary>
        private string SetProperty(PagedViewport pvp, string Property, object[] Args) {
            bool change = false;
            switch (Property.ToLowerInvariant()) {
                case "activeviewport":
                    // A missing or non-numeric argument stays null after the subtraction. The
                    // comparisons below are then false, and the name lookup gets its turn.
                    int? index = GetOptionalInt(Args, 0);
                    index -= 1;
                    // Example: with three viewports, an argument of 2 gives index 1, and that
                    // viewport becomes active unless it already is.
                    if (index >= 0 && index < pvp.Viewports.Count && pvp.Viewports.IndexOf(pvp.ActiveViewport) != index) {
                        pvp.ActiveViewport = pvp.Viewports[index.Value];
                        change = true;
                    }
                    break;
                case "visible":
                    change = SetVisibility(pvp, GetBool(Args, 0));
                    if (change) {
                        this.OnFloatingObjectVisibleChange(pvp);
                    }
                    // Visibility exits here, so it neither runs the name fallback nor refreshes
                    // the paged viewport.
                    return "Paged Viewport OK";
                default:
                    return "Unknown Property";
            }

            // Also reached when the index already pointed at the active viewport. Args[0] is then
            // compared as text with names, so "2" could still match a viewport named "2".
            if (!change) {
                //Maybe they have used the viewport name or the overlay name 
                var vpName = GetString(Args, 0);

                var desiredViewport = pvp.Viewports.FirstOrDefault(v => v.Name == vpName);
                if (desiredViewport == null) {
                    var pvpOverlay = pvp.Overlays.FirstOrDefault(o => o.Name == vpName);
                    if (pvpOverlay != null) {
                        // An overlay name resolves to the viewport that its ViewportGuid points
                        // at.
                        desiredViewport = pvp.Viewports[pvpOverlay.ViewportGuid];
                    }
                }

                if (desiredViewport != null) {
                    // A null ActiveViewport counts as different, so the first selection always
                    // takes effect.
                    if (pvp.ActiveViewport == null || pvp.ActiveViewport.Guid != desiredViewport.Guid) {
                        pvp.ActiveViewport = desiredViewport;
                        change = true;
                    }
                }
            }

            // The refresh runs before the event, and listeners receive the new active viewport's
            // name.
            if (change) {
                Book.RefreshPagedViewport(pvp.Guid);
                this.OnPagedViewportPropertyChange(pvp, "activeviewport", pvp.ActiveViewport.Name);
            }
            return "Paged Viewport OK";
        }
        #endregion

        #region PICTURELINK
        /// <summary>
        /// Picture links support only "enabled". The event is raised when the flag really changed,
        /// and no refresh is requested.
        /// </summary>
        private string SetProperty(PictureLink pl, string Property, object[] Args) {
            switch (Property.ToLowerInvariant()) {
                case "enabled":
                    if (SetEnabled(pl, GetBool(Args, 0))) {
                        this.OnPictureLinkEnabledChange(pl);
                    }
                    break;
                default:
                    return "Unknown Property";
            }
            return "Picture Link OK";
        }
        #endregion

        #region POWERBI
        /// <summary>
        /// "activepage" is passed straight to listeners without comparison. "visible" flips Hidden
        /// and raises the floating-object event on change.
        /// </summary>
        private string SetProperty(TalmeVio.Model.PowerBI.DisplayObject pbi, string Property, object[] Args) {
            switch (Property.ToLowerInvariant()) {
                case "activepage":
                    this.OnPowerBIPropertyChange(pbi, "activepage", GetString(Args, 0));
                    break;
                case "visible":
                    if (SetVisibility(pbi, GetBool(Args, 0))) {
                        this.OnFloatingObjectVisibleChange(pbi);
                    }
                    break;
                default:
                    return "Unknown Property";
            }
            return "PowerBI OK";
        }
        #endregion

        #region HIERARCHIES
        /// <summary>
        /// Leaves exactly one hierarchy on ax. Every other dimension is moved to Unused. If the
        /// axis is then empty, the requested hierarchy is looked up on any report axis and moved
        /// in. If it was already on the axis, nothing is added and no change is made by this step.
        /// </summary>
        private bool SetHierarchy(Report rep, Axis ax, string hier, out bool hierarchyIsSet) {
            hierarchyIsSet = true;
            bool change = false;
            // The DataEngine converts the caller's text into the connection's unique hierarchy
            // name before comparing.
            string uniqueDimName = this.DataEngine.FixHierarchyName(rep.Connection, hier);
            // The loop walks backwards because each Move takes a dimension off this axis, and
            // removing from the end keeps the remaining indexes valid.
            for (int index = ax.Dimensions.Count - 1; index >= 0; index--) {
                var dim = ax.Dimensions[index];
                if (!string.Equals(uniqueDimName, dim.UniqueName, StringComparison.CurrentCultureIgnoreCase)) {
                    dim.Move(Axes.Unused);
                    change = true;
                }
            }
            // Only add to the axis if we have cleared it. Don't rearrange
            if (ax.Dimensions.Count == 0) {
                var dim = FindDimensionIgnoreCase(rep, uniqueDimName);
                if (dim != null) {
                    dim.Move(ax.ID);
                    change = true;
                } else {
                    // change can still be true here when other hierarchies were removed, which
                    // leaves the axis empty.
                    hierarchyIsSet = false;
                }
            }
            return change;
        }
        /// <summary>
        /// Makes ax hold the requested hierarchies in the requested order. index is the position
        /// the next requested hierarchy should occupy. Example: axis [A,B,C] with request [B,C]: A
        /// is moved to Unused, B matches at 0, C matches at 1, and nothing trails, giving [B,C]
        /// with change true.
        /// </summary>
        private bool SetHierarchies(Report rep, Axis ax, string[] hiers) {
            bool change = false;
            int index = 0;
            for (int args = 0; args < hiers.Length; args++) {
                if (string.IsNullOrEmpty(hiers[args])) {
                    continue;
                }
                bool found = false;
                var uniqueDimName = this.DataEngine.FixHierarchyName(rep.Connection, hiers[args]);
                // Each non-matching dimension at position index is moved to Unused, which pulls
                // the next one into that slot. This repeats until a match or the end of the axis.
                while (!found && ax.Dimensions.Count > index) {
                    var dim = ax.Dimensions[index];
                    if (string.Equals(uniqueDimName, dim.UniqueName, StringComparison.CurrentCultureIgnoreCase)) {
                        found = true;
                    } else {

                        dim.Move(Axes.Unused);
                        change = true;
                    }
                }
                if (!found) {
                    // Not on the axis, so it is searched on every report axis, including one it
                    // was just moved off, and moved here.
                    var dim = FindDimensionIgnoreCase(rep, uniqueDimName);
                    if (dim != null) {
                        dim.Move(ax.ID);
                        found = true;
                        change = true;
                    }
                }
                if (!found) {
                    // Last resort: match by caption using the caller's raw text rather than the
                    // fixed unique name.
                    var dim = FindDimensionFromCaptionIgnoreCase(rep, hiers[args]);
                    if (dim != null) {
                        dim.Move(ax.ID);
                        found = true;
                        change = true;
                    }
                }
                // Names that resolve to nothing do not take up a position, so later names fill
                // that slot.
                if (found) {
                    index++;
                }
            }
            // Remove unwanted hierarchies
            while (ax.Dimensions.Count > index) {
                var dim = ax.Dimensions[index];
                dim.Move(Axes.Unused);
                change = true;
            }
            return change;
        }
        /// <summary>
        /// Same alignment as above, but on a chart axis's list of hierarchy names. Dropped names
        /// have their report dimension moved to Unused. New names are added as the hierarchy's
        /// HIERARCHY_UNIQUE_NAME. With a null report, names are used as given.
        /// </summary>
        private bool SetHierarchies(Report rep, SmallMultipleChart.Axis ax, string[] hiers) {
            bool change = false;
            int index = 0;
            // A missing list is created first, so the loops below can read and edit it.
            if (ax.Hierarchies == null) {
                ax.Hierarchies = new List<string>();
            }
            for (int args = 0; args < hiers.Length; args++) {
                if (string.IsNullOrEmpty(hiers[args])) {
                    continue;
                }
                bool found = false;
                var uniqueDimName = rep == null ? hiers[args] : this.DataEngine.FixHierarchyName(rep.Connection, hiers[args]);
                while (!found && ax.Hierarchies.Count > index) {
                    var dim = ax.Hierarchies[index];
                    if (string.Equals(uniqueDimName, dim, StringComparison.CurrentCultureIgnoreCase)) {
                        found = true;
                    } else {

                        ax.Hierarchies.RemoveAt(index);
                        rep.FindDimension(dim).Move(Axes.Unused);
                        change = true;
                    }
                }
                if (!found) {
                    try {
                        // Asks the DataEngine for the canonical hierarchy name. A
                        // MetadataException means the name is unknown, and the caption search
                        // below is tried instead.
                        var uhierName = rep == null ? uniqueDimName : this.DataEngine.GetHierProp(rep.Connection, uniqueDimName, "HIERARCHY_UNIQUE_NAME");

                        ax.Hierarchies.Add(uhierName);
                        found = true;
                        change = true;
                    } catch (MetadataException) {

                    }

                }
                if (!found && rep != null) {
                    var dim = FindDimensionFromCaptionIgnoreCase(rep, hiers[args]);
                    if (dim != null) {
                        ax.Hierarchies.Add(dim.UniqueName);
                        found = true;
                        change = true;
                    }
                }
                if (found) {
                    index++;
                }
            }
            // Remove unwanted hierarchies
            while (ax.Hierarchies.Count > index) {
                ax.Hierarchies.RemoveAt(index);
                change = true;
            }
            return change;
        }
        #endregion

        #region COLUMNS
        /// <summary>
        /// Sets the table's visible columns. Each argument can be a column caption or field name,
        /// matched case-insensitively and stored as the field name. Repeats are kept once. With no
        /// usable argument, the current columns are left alone.
        /// </summary>
        private static bool SetColumns(Table tbl, string[] sortArgs) {
            bool SetColumns = false;

            // Create a list of fixed columns.
            List<string> fixedColumns = new List<string>();
            for (int i = 0; i < sortArgs.Length; i++) {
                var rawfield = sortArgs[i];
                if (!string.IsNullOrEmpty(rawfield)) {
                    var field = rawfield;
                    var qryCol = tbl.QueryColumns.FirstOrDefault(qc => qc.Caption.Equals(field, StringComparison.CurrentCultureIgnoreCase) || qc.FieldName.Equals(field, StringComparison.CurrentCultureIgnoreCase));
                    if (qryCol != null) {
                        field = qryCol.FieldName;
                    }
                    if (!fixedColumns.Contains(field)) {
                        fixedColumns.Add(field);
                    }
                }
            }

            // Update if different from existing settings.
            if ((fixedColumns.Count > 0) && !IList.Equals(fixedColumns, tbl.ColumnOrderInfo.VisibleColumns)) {
                tbl.ColumnOrderInfo.VisibleColumns.Clear();
                tbl.ColumnOrderInfo.VisibleColumns.AddRange(fixedColumns);
                SetColumns = true;
            }

            return SetColumns;
        }
        #endregion

        #region SORTING
        /// <summary>
        /// Arguments come in pairs of field then direction. "desc" or "descending", in any case,
        /// means descending, and anything else or a missing direction means ascending. For example
        /// ["Region","desc","Sales",null] sorts Region descending, then Sales ascending. A blank
        /// field drops its pair.
        /// </summary>
        private static bool SetSorting(Table tbl, string[] sortArgs) {
            bool SetSorting = false;

            // Create a list of fixed sort columns in 'new' preferred order.
            List<Table.SortColumn> scNew = new List<Table.SortColumn>();
            for (int i = 0; i < sortArgs.Length; i += 2) {
                var rawfield = sortArgs[i];
                if (!string.IsNullOrEmpty(rawfield)) {
                    var field = rawfield;
                    var qryCol = tbl.QueryColumns.FirstOrDefault(qc => qc.Caption.Equals(field, StringComparison.CurrentCultureIgnoreCase) || qc.FieldName.Equals(field, StringComparison.CurrentCultureIgnoreCase));
                    if (qryCol != null) {
                        field = qryCol.FieldName;
                    }
                    SortingDirection direction = (i + 1 < sortArgs.Length)
                                                && (string.Equals(sortArgs[i + 1], "desc", StringComparison.CurrentCultureIgnoreCase) || string.Equals(sortArgs[i + 1], "descending", StringComparison.CurrentCultureIgnoreCase))
                                                        ? SortingDirection.Descending
                                                        : SortingDirection.Ascending;
                    scNew.Add(new Table.SortColumn(field, direction));
                }
            }

            // Test if 'new' sort order is different from existing 'current' order.
            if (scNew.Count != tbl.Sorting.Columns.Count()) {
                SetSorting = true;
            } else {
                foreach (var pair in scNew.Zip(tbl.Sorting.Columns, (c1, c2) => new { sc1 = c1, sc2 = c2 })) {
                    if (!pair.sc1.FieldName.Equals(pair.sc2.FieldName, StringComparison.CurrentCultureIgnoreCase) || pair.sc1.Direction != pair.sc2.Direction) {
                        SetSorting = true;
                    }
                }
            }

            // Update table sorting with new sort order.
            if (SetSorting == true) {
                tbl.Sorting.Clear();
                foreach (var item in scNew) {
                    tbl.Sorting.Append(item);
                }
            }
            return SetSorting;
        }
        #endregion

        #region INTERACTIONS

        #region TABLE
        /// <summary>
        /// "Apply formatting" is stored inverted as LeaveUserFormatting, and the result reports
        /// whether that flag flipped.
        /// </summary>
        private static bool SetApplyFormatting(Table tbl, bool b) {
            var old = tbl.LeaveUserFormatting;
            tbl.LeaveUserFormatting = !b;
            return tbl.LeaveUserFormatting != old;
        }
        #endregion

        #region REPORTS
        /// <summary>
        /// Searches every axis of the report in order and returns the first dimension whose unique
        /// name matches case-insensitively, or null.
        /// </summary>
        private static Dimension FindDimensionIgnoreCase(Report rep, string un) {
            return rep.Axes.SelectMany(a => a.Dimensions, (a, d) => new { a = a, d = d }).Where(a => string.Equals(un, a.d.UniqueName, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.d).FirstOrDefault();
        }
        private static Dimension FindDimensionFromCaptionIgnoreCase(Report rep, string cap) {
            return rep.Axes.SelectMany(a => a.Dimensions, (a, d) => new { a = a, d = d }).Where(a => string.Equals(cap, a.d.Caption, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.d).FirstOrDefault();
        }
        /// <summary>
        /// Like the other small setters: remember the old value, assign, and report whether it
        /// differs, so callers refresh only on a real change.
        /// </summary>
        private static bool SetNonEmpty(Axis ax, bool b) {
            var old = ax.NonEmpty;
            ax.NonEmpty = b;
            return ax.NonEmpty != old;
        }
        private static bool SetNonEmpty(SmallMultipleChart.Axis ax, bool b) {
            var old = ax.NonEmpty;
            ax.NonEmpty = b;
            return ax.NonEmpty != old;
        }
        #endregion

        #region DIMENSION SLICERS
        /// <summary>
        /// Finds the worksheet that owns the slicer, either directly or through a slicer list, and
        /// resolves addr on it. The change test compares full absolute addresses. Null to null is
        /// no change, while null to a range, a range to null, or a different address is stored.
        /// </summary>
        private bool SetOutputRange(DimensionSlicer slicer, string addr) {
            Worksheet sheet = Book.Worksheets.Where(s => s.AllDimensionSlicers.Contains(slicer)).FirstOrDefault();
            if (sheet == null) {
                sheet = Book.Worksheets.FirstOrDefault(sh => sh.DimensionSlicerLists.Any(list => list.Slicers.Any(s => s.Slicer == slicer)));
            }
            var rng = Book.GetRangeWhileCalculating(sheet.Name, addr);
            if (rng == null && slicer.OutputRange == null) {
                return false; //didn't change
            } else if (rng == null || slicer.OutputRange == null || rng.GetAddress(true, true, true) != slicer.OutputRange.GetAddress(true, true, true)) {
                slicer.OutputRange = rng;
                return true; //changed
            }
            return false; //unchanged
        }
        /// <summary>
        /// Stores whether the slicer waits for an explicit submit. The change result is returned,
        /// but the caller does not use it to refresh.
        /// </summary>
        private bool SetWaitForSubmitOnWeb(DimensionSlicer slicer, bool wait) {
            var old = slicer.ManualSubmit;
            slicer.ManualSubmit = wait;
            return slicer.ManualSubmit != old;
        }
        #endregion

        #region GRID & DIMENSION SLICER & SMALLMULTIPLE & TABLE
        /// <summary>
        /// Sets how members of one hierarchy are selected. Plain keywords map to fixed types.
        /// "next:N" and "prev:N" carry an offset, and "descendantsat:" takes a 1-based depth or a
        /// level name. Any other keyword throws ArgumentException. Returns false when the hierarchy
        /// is not on the report.
        /// </summary>
        private bool SetMemberSelectionType(Report rep, string hier, string grouping, int? index) {
            string uniqueDimName = this.DataEngine.FixHierarchyName(rep.Connection, hier);
            Dimension dim = FindDimensionIgnoreCase(rep, uniqueDimName);
            if (dim == null) {
                return false; //Dimension doesnt exist on report
            }
            bool change = false;
            MemberSelectionType sel;
            int offset = 0;
            switch (grouping.ToLowerInvariant()) {
                case "member": sel = MemberSelectionType.Member; break;
                case "children": sel = MemberSelectionType.Children; break;
                case "ancestors": sel = MemberSelectionType.Ancestors; break;
                case "descendants": sel = MemberSelectionType.Descendants; break;
                case "firstchild": sel = MemberSelectionType.FirstChild; break;
                case "firstsibling": sel = MemberSelectionType.FirstSibling; break;
                case "lastchild": sel = MemberSelectionType.LastChild; break;
                case "lastsibling": sel = MemberSelectionType.LastSibling; break;
                case "lowestdescendants": sel = MemberSelectionType.LowestDescendants; break;
                case "parent": sel = MemberSelectionType.Parent; break;
                case "samelevel": sel = MemberSelectionType.SameLevel; break;
                case "siblings": sel = MemberSelectionType.Siblings; break;
                default:
                    if (grouping.StartsWith("next:", StringComparison.InvariantCultureIgnoreCase)) {
                        sel = MemberSelectionType.NextX;
                        // The offset after the colon is read with TryParse, so "next:3" gives
                        // NextX with offset 3, and "next:x" gives offset 0.
                        int.TryParse(grouping.Substring("next:".Length), out offset);
                    } else if (grouping.StartsWith("prev:", StringComparison.InvariantCultureIgnoreCase)) {
                        sel = MemberSelectionType.PrevX;
                        int.TryParse(grouping.Substring("prev:".Length), out offset);
                    } else if (grouping.StartsWith("descendantsat:", StringComparison.InvariantCultureIgnoreCase)) {
                        sel = MemberSelectionType.DescendantsAt;
                        if (int.TryParse(grouping.Substring("descendantsat:".Length), out offset)) { //its a depth
                            // A depth typed as 2 is stored as 1.
                            offset--; //let the user work on a 1-x scale.
                        } else { //its a level name or unique name
                            try {
                                // When the suffix is a level name, its LEVEL_NUMBER becomes the
                                // offset. If the lookup fails, offset stays at whatever the failed
                                // TryParse left.
                                var lev = this.DataEngine.FixLevelName(rep.Connection, grouping.Substring("descendantsat:".Length), dim.UniqueName);
                                offset = Convert.ToInt32(this.DataEngine.GetLevelProp(rep.Connection, lev, "LEVEL_NUMBER"));
                            } catch (MetadataException) { }
                        }
                    } else {
                        throw new ArgumentException();
                    }
                    break;
            }
            // With no index, every selection of the hierarchy is updated. A default-member
            // selection is added first if there are none, so there is something to change. An
            // index is 1-based, and out-of-range values do nothing.
            if (index == null) {
                if (dim.MemberSelections.Count == 0) {
                    dim.MemberSelections.Add(new MemberSelection(new DefaultMember(), MemberSelectionType.Member, 0));
                }
                foreach (var mex in dim.MemberSelections) {
                    change |= SetMemberSelectionType(mex, sel, offset);
                }
            } else {
                int mi = index.Value - 1;
                if (mi >= 0 && mi < dim.MemberSelections.Count) {
                    var mex = dim.MemberSelections[mi];
                    change |= SetMemberSelectionType(mex, sel, offset);
                }
            }
            return change;
        }
        /// <summary>
        /// The offset is replaced with a new IntVariable, and the change test compares type and
        /// offset value before and after.
        /// </summary>
        private static bool SetMemberSelectionType(MemberSelection mem, MemberSelectionType selType, int offset) {
            var oldSel = mem.SelectionType;
            var oldOffset = mem.Offset.Value;
            mem.SelectionType = selType;
            mem.Offset = new IntVariable(offset);
            return ((mem.SelectionType != oldSel) || (mem.Offset.Value != oldOffset));
        }
        /// <summary>
        /// Drills or undrills the named members of one hierarchy, optionally clearing existing
        /// drills first. Members are given as captions or keys and resolved through the DataEngine.
        /// DrillMembers is called only for members whose drilled state differs from the one wanted.
        /// </summary>
        private bool SetMemberDrilled(Report rep, string hier, string[] members, bool drilled, bool clearExistingDrills) {
            if (members == null) {
                return false;
            }
            bool change = false;
            Connection con = rep.Connection;
            string uniqueDimName = this.DataEngine.FixHierarchyName(rep.Connection, hier);
            Dimension dim = FindDimensionIgnoreCase(rep, uniqueDimName);
            if (clearExistingDrills && dim.HasDrills(rep.DrillMode)) {
                dim.ClearDrills();
                change = true;
            }
            if (!drilled && !dim.HasDrills(rep.DrillMode)) {
                return false;
            }
            ReportController rc = new ReportController(this.DataEngine, rep);
            // The axis and position of the dimension on the report identify the member cell passed
            // to DrillMembers.
            Axes ax = dim.Dimensions.Axis.ID;
            int pos = dim.Dimensions.IndexOf(dim);
            foreach (var member in members.Where(m => !m.IsNullOrEmpty())) {
                try {
                    // Members that cannot be resolved raise MetadataException and are skipped; the
                    // rest are still processed.
                    var un = this.DataEngine.GetMemberUniqueNameFromCaptionOrKey(con, dim.UniqueName, member);
                    if (dim.IsDrilled(rep.DrillMode, un) != drilled) {
                        rc.DrillMembers(new List<GridMemberCell> { new GridMemberCell(ax, pos, -1, un) });
                        change = true;
                    }
                } catch (MetadataException) { }
            }
            return change;
        }
        /// <summary>
        /// A null or empty type clears the setting to null. Old and new are compared by their
        /// string values, so setting the same text again reports no change.
        /// </summary>
        private static bool SetDefaultMemberType(Report rep, string defMemType) {
            var old = rep.DefaultMemberType?.Value;
            rep.DefaultMemberType = defMemType.IsNullOrEmpty() ? null : new StringVariable(defMemType);
            return rep.DefaultMemberType?.Value != old;
        }
        #endregion

        #region GRID
        private static bool SetMergeRepeatingRowCells(Grid grd, bool b) {
            var old = grd.MergeRowCells;
            grd.MergeRowCells = b;
            return b != old;
        }
        private static bool SetMergeRepeatingColumnCells(Grid grd, bool b) {
            var old = grd.MergeColumnCells;
            grd.MergeColumnCells = b;
            return b != old;
        }
        /// <summary>
        /// The old state counts as "on" if either flag was set, and both flags are then set to b.
        /// The change is judged against that combined state.
        /// </summary>
        private static bool SetMergeRepeatingCells(Grid grd, bool b) {
            var old = grd.MergeColumnCells || grd.MergeRowCells;
            grd.MergeRowCells = grd.MergeColumnCells = b;
            return b != old;
        }
        private static bool SetApplyFormatting(Grid grd, bool b) {
            var old = grd.LeaveUserFormatting;
            grd.LeaveUserFormatting = !b;
            return grd.LeaveUserFormatting != old;
        }
        private static bool SetShowDescendantComments(Grid grd, bool b) {
            var old = grd.ShowChildrenComments;
            grd.ShowChildrenComments = b;
            return grd.ShowChildrenComments != old;
        }
        #endregion

        #region FLOATING OBJECTS
        /// <summary>
        /// Visibility is stored inverted as Hidden, and the result reports whether Hidden flipped.
        /// </summary>
        private static bool SetVisibility(IFloatingObject fo, bool visible) {
            var old = fo.Hidden;
            fo.Hidden = !visible;
            return fo.Hidden != old;
        }
        private static bool SetMultiSelect(DimensionSlicer ds, bool b) {
            var old = ds.MultiSelect;
            ds.MultiSelect = b;
            return ds.MultiSelect != old;
        }
        private static bool SetEnabled(DimensionSlicer ds, bool b) {
            var old = ds.Enabled;
            ds.Enabled = b;
            return ds.Enabled != old;
        }
        private static bool SetEnabled(Pager pgr, bool b) {
            var old = pgr.Enabled;
            pgr.Enabled = b;
            return pgr.Enabled != old;
        }
        private static bool SetEnabled(PictureLink pl, bool b) {
            var old = pl.Enabled;
            pl.Enabled = b;
            return pl.Enabled != old;
        }
        /// <summary>
        /// Only the primary axis's series template is checked for the current label visibility. The
        /// change itself is delegated to a SmallMultipleChartController.
        /// </summary>
        private bool SetDataLabelsVisible(SmallMultipleChart smc, bool visible) {
            if (smc.Template.ChartArea.AxisY.SeriesTemplate.LabelVisible != visible) {
                SmallMultipleChartController smcc = new SmallMultipleChartController(DataEngine, Book, smc);
                smcc.SetLabelsVisible(visible);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Converts a chart type keyword into a base series type plus a marker style and a marker
        /// substyle. Aliases such as "scatterdot" or "bubblering" are built from Line or Column
        /// charts. Any other text must be a SeriesChartType name, otherwise false is returned and
        /// nothing changes.
        /// </summary>
        private bool SetChartType(SmallMultipleChart smc, AxisType axis, string chartType) {
            TalmeVio.Model.Charting.SeriesTemplate seriesTemplate = axis == AxisType.Primary ? smc.Template.ChartArea.AxisY.SeriesTemplate : smc.Template.ChartArea.AxisY2.SeriesTemplate;

            SeriesChartType newChartType;
            MarkerStyle markerStyle;
            MarkerStyleEx markerSubstyle;
            //Convert custom chart type values to real ones if needed
            switch (chartType.ToLower()) {
                case "columndot":
                    newChartType = SeriesChartType.Column;
                    markerStyle = MarkerStyle.None;
                    markerSubstyle = MarkerStyleEx.Circle;
                    break;
                case "columnbubble":
                    newChartType = SeriesChartType.Column;
                    markerStyle = MarkerStyle.None;
                    markerSubstyle = MarkerStyleEx.Bubble;
                    break;
                case "scatter":
                    newChartType = SeriesChartType.Line;
                    markerStyle = MarkerStyle.Cross;
                    markerSubstyle = MarkerStyleEx.None;
                    break;
                case "scatterdot":
                    newChartType = SeriesChartType.Line;
                    markerStyle = MarkerStyle.None;
                    markerSubstyle = MarkerStyleEx.Circle;
                    break;
                case "bubble":
                    newChartType = SeriesChartType.Line;
                    markerStyle = MarkerStyle.Diamond;
                    markerSubstyle = MarkerStyleEx.Bubble;
                    break;
                case "bubblering":
                    newChartType = SeriesChartType.Line;
                    markerStyle = MarkerStyle.None;
                    markerSubstyle = MarkerStyleEx.Bubble;
                    break;
                default:
                    // Case-insensitive parse of the enum. Numeric text is also accepted by
                    // Enum.TryParse, and in that case both marker settings are reset to None.
                    if (System.Enum.TryParse(chartType, true, out newChartType)) {
                        markerStyle = MarkerStyle.None;
                        markerSubstyle = MarkerStyleEx.None;
                    } else {
                        return false;
                    }
                    break;
            }

            var oldChartType = seriesTemplate.Type;
            var oldMarkerStyle = seriesTemplate.MarkerStyle;
            var oldMarkerSubStyle = seriesTemplate.MarkerStyleEx;

            //Make sure it is different
            if (oldChartType != newChartType || oldMarkerStyle != markerStyle || oldMarkerSubStyle != markerSubstyle) {
                SmallMultipleChartController smcc = new SmallMultipleChartController(this.DataEngine, this.Book, smc);
                smcc.SetChartType(SmallMultipleChart.CustomChartTypes.None, newChartType, markerStyle, markerSubstyle, axis, SmallMultipleChart.JavascriptChartOptions.MapPlotTypes.None, BusinessChart.ChartDefs.None);
                return true;
            }

            return false;
        }
        #endregion

        #region WRITEBACK
        private bool SetWritebackEnabled(WritebackOptions opts, bool enabled) {
            var old = opts.AllowWriteback;
            opts.AllowWriteback = enabled;
            return opts.AllowWriteback != old;
        }
        private bool SetWritebackEnabled(FormulaOptions opts, bool enabled) {
            var old = opts.EnabledWriteback;
            opts.EnabledWriteback = enabled;
            return opts.EnabledWriteback != old;
        }
        private bool SetSpreadMethod(WritebackOptions opts, string method) {
            var old = opts.SpreadMethod;
            // Spread methods are stored upper-cased, so "equal" and "EQUAL" are the same value.
            opts.SpreadMethod = method.ToUpperInvariant();
            return opts.SpreadMethod != old;
        }
        /// <summary>
        /// Writes Allowed or Denied every time, with no change detection.
        /// </summary>
        private static void SetPermission(Grid grd, GridPermissions permission, bool b) {
            grd.Permissions.IsAllowed[permission] = b ? PermissionAllowed.Allowed : PermissionAllowed.Denied;
        }
        #endregion
        #endregion

        #endregion

        #region ARG HELPERS
        /// <summary>
        /// Converts each argument with ToString and drops nulls, so positions can shift when a null
        /// is skipped.
        /// </summary>
        private static string[] GetStrings(object[] Args) {
            return GetStrings(Args, false);
        }
        /// <summary>
        /// With allowNulls the nulls are kept as null entries, which preserves positional pairing.
        /// </summary>
        private static string[] GetStrings(object[] Args, bool allowNulls) {
            var lst = new List<string>();
            foreach (var arg in Args) {
                if (allowNulls || arg != null) {
                    lst.Add(arg == null ? null : arg.ToString());
                }
            }
            return lst.ToArray();
        }
        /// <summary>
        /// No bounds check: the index must exist in Args, unlike in the Optional getters.
        /// </summary>
        private static string GetString(object[] Args, int index) {
            var obj = Args[index];
            return obj == null ? null : obj.ToString();
        }
        /// <summary>
        /// Conversion rules: a bool is returned as is, a double or int is true only when it equals
        /// 1, and a string is parsed as "true"/"false" and then as an integer equal to 1. A missing
        /// argument, null, or an unparseable string gives null, so "yes" → null and "2" → false.
        /// </summary>
        private static bool? GetOptionalBool(object[] Args, int index) {
            if (index >= Args.Length) {
                return null;
            }
            var val = Args[index];
            if (val == null) {
                return null;
            }
            if (val is bool) {
                return (bool)val;
            } else if (val is double) {
                return (double)val == 1.0;
            } else if (val is int) {
                return (int)val == 1;
            } else if (val is string) {
                string s = (string)Args[index];
                bool resultb;
                if (bool.TryParse(s, out resultb)) {
                    return resultb;
                }
                int resulti;
                if (int.TryParse(s, out resulti)) {
                    return resulti == 1;
                }
                return null;
            }
            // A non-null value of any other type, such as a long or decimal, yields false rather
            // than null.
            return false;
        }
        /// <summary>
        /// null becomes false, so an absent flag reads as off.
        /// </summary>
        private static bool GetBool(object[] Args, int index) {
            var b = GetOptionalBool(Args, index);
            if (b != null) {
                return b.Value;
            }
            return false;
        }
        /// <summary>
        /// A double is truncated toward zero, e.g. 2.9 → 2 and -1.5 → -1. A string is parsed with
        /// NumberStyles.Any in the workbook's current culture, so group separators and a zero
        /// fraction such as "2.0" are accepted. Other types give null.
        /// </summary>
        private int? GetOptionalInt(object[] Args, int index) {
            if (index >= Args.Length) {
                return null;
            }
            var val = Args[index];
            if (val == null) {
                return null;
            }
            if (val is double) {
                return (int)(double)val;
            } else if (val is int) {
                return (int)val;
            } else {
                int result;
                if ((val is string) && int.TryParse((string)val, NumberStyles.Any, Book.CurrentCulture, out result)) {
                    return result;
                }
            }
            return null;
        }
        /// <summary>
        /// A missing or unreadable number becomes 0. Callers that subtract 1 for 1-based input then
        /// get -1.
        /// </summary>
        private int GetInt(object[] Args, int index) {
            var i = GetOptionalInt(Args, index);
            if (i != null) {
                return i.Value;
            }
            return 0;
        }
        /// <summary>
        /// Same rules as GetOptionalInt, without truncation. Strings are parsed in the workbook's
        /// culture, so the decimal separator follows Book.CurrentCulture.
        /// </summary>
        private double? GetOptionalDouble(object[] Args, int index) {
            if (index >= Args.Length) {
                return null;
            }
            var val = Args[index];
            if (val == null) {
                return null;
            }
            if (val is double) {
                return (double)val;
            } else if (val is int) {
                return (int)val;
            } else {
                double result;
                if ((val is string) && double.TryParse((string)val, NumberStyles.Any, Book.CurrentCulture, out result)) {
                    return result;
                }
            }
            return null;
        }
        /// <summary>
        /// Defaults to 0.0. The chart axis code relies on this when Args[0] holds a keyword such as
        /// "auto".
        /// </summary>
        private double GetDouble(object[] Args, int index) {
            var i = GetOptionalDouble(Args, index);
            if (i != null) {
                return i.Value;
            }
            return 0.0;
        }
        #endregion
    }
}
