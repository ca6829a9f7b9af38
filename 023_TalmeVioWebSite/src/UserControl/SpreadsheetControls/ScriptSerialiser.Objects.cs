/*
 * Builds the start-up payloads that client scripts receive for a sheet's embedded objects: maps,
 * small multiples, business charts, repeaters, treemaps, pagers, viewports with triggers, embedded
 * reports, widgets and special formula, link and comment cells. Most methods take a collection of
 * model objects and return a list with one dictionary or ExpandoObject per object, in the order
 * the input yields them. Several methods change model state while they serialise, so call order
 * matters: permissions are rewritten on the book, maps are marked as rendered, a pending report
 * page change is cleared, and chart sizes are changed for a while and then put back.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Dynamic;
using System.IO;
using System.Linq;
using TalmeVio.Resources;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.View;
using TalmeVio.View.Charting;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.Web.Mvc.Model.PowerBI;
using TalmeVio.Web.Mvc.Model.Widgets;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Web.Core;
using IWidget = TalmeVio.Web.Extensions.IWidget;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    public partial class ScriptSerialiser : ScriptSerialiserBase
    {
        #region Private methods and members

        #region Map methods

        #region Book methods

        /// <summary>
        /// Normalises the book's permissions before they are written, and changes the book itself,
        /// not just the output. Any SaveOutput state other than Allowed becomes Denied. When
        /// Lordanor-hosted, SaveWorkbook is always Denied.
        /// </summary>
        private dynamic WriteBookPermissions()
        {
            if (this.Book.Permissions.IsAllowed[BookPermissions.SaveToExcel] != PermissionAllowed.Allowed)
            {
                this.Book.Permissions.IsAllowed[BookPermissions.SaveToExcel] = PermissionAllowed.Denied;
            }

            if (AppSettings.Lordanor.IsLordanorHosted)
            {
                this.Book.Permissions.IsAllowed[BookPermissions.SaveToRepository] = PermissionAllowed.Denied;
            }

            // Both multisheet entries come straight from the publication option booleans, so false
            // gives Denied. They go to WritePermissions as a second dictionary next to the book's
            // own permission set, which the lines above have already changed.
            Dictionary<string, PermissionAllowed> New = new Dictionary<string, PermissionAllowed>
            {
                {"PrintMultisheet", this.Book.PublicationOptions.MultisheetEnablePrint ? PermissionAllowed.Allowed : PermissionAllowed.Denied},
                {"SaveToExcelMultisheet", this.Book.PublicationOptions.MultisheetEnableSaveToExcel ? PermissionAllowed.Allowed : PermissionAllowed.Denied}
            };

            return WritePermissions(this.Book.Permissions, New);
        }

        /// <summary>
        /// The foreach casts each element to Mvc.Model.Map, so an element of another Map subtype
        /// throws InvalidCastException instead of being skipped.
        /// </summary>
        protected List<dynamic> WriteMapsInit(IEnumerable<Model.Map> Maps)
        {        

            var ret = new List<dynamic>();

            foreach (Mvc.Model.Map map in Maps)
            {
                Model.Map.IMapOverlay overlay = map.ActiveOverlay;
                // The active overlay may be a polygon, a line or another kind. Polygons give both
                // alphas, lines give only a stroke alpha, and any other kind keeps both at 0.
                Model.Map.PolygonInfo polyinfo = overlay as Model.Map.PolygonInfo;
                Model.Map.LineInfo lineinfo = overlay as Model.Map.LineInfo;
                int fillAlpha = 0;
                int strokeAlpha = 0;
                if (polyinfo != null)
                {
                    fillAlpha = polyinfo.FillAlpha;
                    strokeAlpha = polyinfo.StrokeAlpha;
                }
                else if (lineinfo != null)
                {
                    strokeAlpha = lineinfo.StrokeAlpha;
                }
                TalmeVio.View.MapSerialiser mapSerialiser = new TalmeVio.View.MapSerialiser(map, Book.CurrentCulture);
                // CheckZoomToFit is called on every pass before the || expression, so it runs even
                // when the startup rule alone would already give true.
                bool checkZoomToFit = map.CheckZoomToFit();
                // Zoom to fit applies when the map has never been rendered and its startup view is
                // ZoomToFit, or whenever CheckZoomToFit reports true.
                bool zoomToFit = (!map.EverRendered && map.StartupViewType == Model.Map.StartupViewTypes.ZoomToFit) || checkZoomToFit;
                TalmeVio.View.MapSerialiser.Result renderResults = mapSerialiser.GetJsonFromRange();
                // With no styles, the literal text "null" is sent, so the client still receives a
                // JSON value.
                string styleData = mapSerialiser.GetStylesJson() ?? "null";

                SizeF mapSize;
                // Auto-sized maps take their size from the serialiser's render result at the
                // window DPI. Other maps use their fixed MapWidth and MapHeight.
                if (map.AutoSize)
                {
                    mapSize = mapSerialiser.GetMapSize(renderResults, Book.WindowInfo.Dpi);
                }
                else
                {
                    mapSize = new SizeF(map.MapWidth, map.MapHeight);
                }

                // Width and height are converted from points to pixels: for example, 300 points at
                // 96 DPI gives 300 * 96 / 72 = 400. The divid is the GUID with its hyphens
                // removed. An empty place code set becomes null. An empty border colour is sent as
                // -1, and any other colour as an OLE colour integer.
                ret.Add(new Dictionary<string, object>
                {
                    {"guid", map.Guid.ToString()},
                    { "divid", map.Guid.ToString().Replace("-", "") },
                    { "lat", map.Center.Latitude},
                    { "lng", map.Center.Longitude },
                    { "zoom", map.Zoom },
                    { "type", (int)map.MapType },
                    { "width", mapSize.Width * Book.WindowInfo.Dpi / 72},
                    { "height", mapSize.Height * Book.WindowInfo.Dpi / 72},
                    { "placeCodeset", String.IsNullOrEmpty(overlay.PlaceCodeSet) ? null : overlay.PlaceCodeSet},
                    { "hasMarkerOutput", overlay.MapNameOutputCell != null || overlay.ObjectNameOutputCell != null},
                    { "outputType", (int)overlay.OutputType},
                    { "hasLatLngOutput", map.LatLongOutputRange != null && map.LatLongOutputRange.IsValid},
                    { "markerShape", (int)map.Markers.MarkerShape},
                    { "bordercolor", map.Markers.BorderColor == Color.Empty ? -1 : System.Drawing.ColorTranslator.ToOle(map.Markers.BorderColor)},
                    { "borderWidth", overlay.BorderWidth},
                    { "fillAlpha", fillAlpha},
                    { "strokeAlpha", strokeAlpha },
                    { "multiSelect", overlay.MultiSelect },
                    { "zoomToFit", zoomToFit },
                    { "styles", styleData },
                    { "showClear", map.ShowClearSelection },
                    { "showTitle", map.ShowTitle },
                    { "titleCss", map.TitleFormat},
                    { "mapJson", renderResults.Json }
                });

                // Set only after the payload is built, so this pass can still use the first-render
                // zoom rule and later passes cannot.
                map.EverRendered = true;
            }

            return ret;
        }

        #endregion

        #region SmallMult methods

        /// <summary>
        /// Undo and redo availability comes from the controller for each chart, and
        /// WriteSmallMultipleInit builds the payload from it.
        /// </summary>
        protected List<dynamic> WriteSmallMultiplesInit(IEnumerable<Model.SmallMultipleChart> SmallMults)
        {
            var ret = new List<dynamic>();

            foreach (Mvc.Model.SmallMultipleChart mult in SmallMults)
            {
                this._mvcBook.Controller.SmallMultipleUndoState(mult, out bool undo, out bool redo);

                ret.Add(WriteSmallMultipleInit(mult, undo, redo));
            }

            return ret;
        }

        /// <summary>
        /// Only executed charts are included, so the result can be shorter than the input. It also
        /// omits any chart that has not run yet.
        /// </summary>
        protected List<dynamic> WriteNewSmallMultiplesInit(IEnumerable<Model.SmallMultipleChart> SmallMults)
        {
            var ret = new List<dynamic>();

            foreach (Mvc.Model.SmallMultipleChart SmallMult in SmallMults)
            {
                if (SmallMult.HasBeenExecuted)
                {
                    this._mvcBook.Controller.SmallMultipleUndoState(SmallMult, out bool canUndo, out bool canRedo);
                    SmallMultipleChartJsonRenderer renderer = SmallMultipleChartJsonRenderer.Create(DataEngine, Book, SmallMult);
                    renderer.CanUndo = canUndo;
                    renderer.CanRedo = canRedo;
                    // One DPI value is used for both axes.
                    renderer.DpiX = renderer.DpiY = this.Book.WindowInfo.Dpi;

                    dynamic mult = new ExpandoObject();
                    dynamic props = new ExpandoObject();

                    // props is attached by reference here, so the fields set on it below still
                    // appear in mult.
                    mult.props = props;
                    mult.guid = SmallMult.Guid.ToString();
                    mult.chart = renderer.GetJsonObject();
                    // The warning is set only when the last result was cut short by paging.
                    // Otherwise it is null.
                    mult.warning = SmallMult.LastResult.TruncatedDueToPaging ? TextResources.GetString("smTruncatedWarning") : null;
                    props.IsQuickBreakoutDefined = SmallMult.QuickBreakoutDef.IsValid;
                    props.Permissions = WriteSmallMultipleInitPemissions(SmallMult);
                    ret.Add(mult);
                }
            }

            return ret;
        }

        #endregion

        #region Chart methods

        /// <summary>
        /// Only charts that have been executed are rendered. Each entry pairs the chart GUID with
        /// the renderer's JSON object.
        /// </summary>
        protected List<dynamic> WriteBusinessChartsInit(IEnumerable<Model.BusinessChart> BusCharts)
        {
            var ret = new List<dynamic>();

            foreach (Mvc.Model.BusinessChart bus in BusCharts)
            {
                if (bus.HasBeenExecuted)
                {
                    dynamic chart = new ExpandoObject();
                    TalmeVio.View.Charting.BusinessChartRenderer renderer = new TalmeVio.View.Charting.BusinessChartRenderer(DataEngine, Book, bus);
                    renderer.DpiX = renderer.DpiY = this.Book.WindowInfo.Dpi;
                    chart.guid = bus.Guid.ToString();

                    float w = bus.Width;
                    float h = bus.Height;

                    // The renderer reads the chart's own Width and Height, so they are switched to
                    // pixels just for the GetJsonObject call. The finally block puts back the
                    // original point values even if rendering throws, so the model never keeps
                    // pixel sizes.
                    try
                    {
                        bus.Width = this.Book.WindowInfo.PointToPixel(bus.Width);
                        bus.Height = this.Book.WindowInfo.PointToPixel(bus.Height);
                        chart.chart = renderer.GetJsonObject();
                    }
                    finally
                    {
                        bus.Width = w;
                        bus.Height = h;
                    }

                    ret.Add(chart);
                }
            }

            return ret;
        }

        #endregion

        #region Repeater methods

        /// <summary>
        /// Each element is cast to WebRepeater by the foreach, and undo and redo state comes from
        /// the controller before WriteRepeaterInit builds the entry.
        /// </summary>
        protected List<dynamic> WriteRepeatersInit(IEnumerable<Model.Repeater> repeaters)
        {
            var ret = new List<dynamic>();
            foreach (WebRepeater repeater in repeaters)
            {
                _mvcBook.Controller.RepeaterUndoState(repeater, out bool canUndo, out bool canRedo);
                ret.Add(WriteRepeaterInit(repeater, canUndo, canRedo));
            }
            return ret;
        }

        #endregion

        /// <summary>
        /// This follows the repeater pattern: controller undo and redo state, then WriteTreemapInit
        /// for each treemap.
        /// </summary>
        protected List<dynamic> WriteTreemapsInit(IEnumerable<Model.Treemap> treemapCollection)
        {
            var ret = new List<dynamic>();
            foreach (Mvc.Model.Treemap treemap in treemapCollection)
            {
                _mvcBook.Controller.TreemapUndoState(treemap, out bool canUndo, out bool canRedo);
                ret.Add(WriteTreemapInit(treemap, canUndo, canRedo));
            }
            return ret;
        }

        protected List<dynamic> WritePagersInit(IEnumerable<TalmeVio.Model.Pager> pagers)
        {
            List<dynamic> ret = new List<dynamic>();

            foreach (TalmeVio.Model.Pager pager in pagers)
            {
                // Sends only identity and paging position. The client gets no other pager settings
                // from here.
                ret.Add(new Dictionary<string, object>
                {
                    {"guid", pager.Guid.ToString()},
                    { "PageCount", pager.PageCount },
                    { "CurrentPage", pager.CurrentPage }
                });
            }

            return ret;
        }

        protected IEnumerable<ViewportWithTrigger> GetVisibleViewportWithTriggers(Worksheet ws)
        {
            // Starts with the sheet itself, then adds the worksheet behind each visible viewport
            // whose Range is non-null and valid. A null Range counts as invalid. Distinct makes
            // sure a sheet reached twice contributes its trigger viewports only once, and the
            // result is flattened in that sheet order.
            return new[] { ws }.Concat(
                ws.VisibleViewports
                    .Where(vp => vp.Range?.IsValid ?? false)
                    .Select(vp => vp.Range.Worksheet))
                .Distinct()
                .SelectMany(s => s.ViewportsWithTrigger, (s, vpt) => vpt);
        }

        /// <summary>
        /// idx is the zero-based position in the enumeration, so client indices depend on the order
        /// GetVisibleViewportWithTriggers produces. With three viewports they are 0, 1 and 2.
        /// </summary>
        protected List<dynamic> WriteViewportsWithTriggerInit(IEnumerable<ViewportWithTrigger> vpts)
        {
            var ret = new List<dynamic>();

            int index = 0;

            foreach (var vpt in vpts)
            {
                ret.Add(new Dictionary<string, object>
                {
                    { "idx", index },
                    { "guid", vpt.Viewport.Guid.ToString() }
                });

                ++index;
            }
            return ret;
        }

        /// <summary>
        /// An empty input returns (null, null) without fetching an access token. Otherwise the
        /// token is resolved by name from the service provider for the whole batch.
        /// </summary>
        private (string token, List<dynamic> embedDetails) WritePowerBIInit(IEnumerable<DisplayObject> dispObjs)
        {
            // only do anything if there are objects to display. No need to acquire a token etc if there are none.
            if (!dispObjs.Any())
            {
                return (null, null);
            }

            var ED = new List<dynamic>();
            string accessToken = ServiceProvider.Current.GetInstance<string>("PowerBIAccessToken");

            foreach (DisplayObject DispObj in dispObjs)
            {
                var WDO = ((IDisplayObject)DispObj);
                var PB = new PowerBIBuilder((TalmeVio.Model.PowerBI.DisplayObject)DispObj);

                var embedOptions = PB.GetEmbedOptions();
                var filtsUpdated = WDO.FiltersUpdated;

                // Filters, embed options and outputs are each serialised to a JSON string, so the
                // client receives text that it must parse again.
                var filtsJson = JsonConvert.SerializeObject(WDO.FilterValues);
                var optsJson = JsonConvert.SerializeObject(embedOptions);
                var outputsJson = JsonConvert.SerializeObject(PB.GetOutputs());

                var ED1 = new Dictionary<string, Object>();
                ED1.Add("guid", DispObj.Guid.ToString());
                ED1.Add("EmbedUrl", DispObj.EmbedUrl);
                ED1.Add("filts", filtsJson);
                ED1.Add("optsJson", optsJson);
                ED1.Add("outputsJson", outputsJson);
                // An empty or null page name becomes null.
                ED1.Add("SetActivePageTo", WDO.SetActivePageTo.IsNullOrEmpty() ? null : WDO.SetActivePageTo);

                // Cleared once it has been read, so a requested page switch is consumed by a
                // single serialisation and not repeated.
                WDO.SetActivePageTo = null;
            }

            return (accessToken, ED);
        }
        #endregion

        #region Widget methods

        /// <summary>
        /// Widgets that do not implement IWidget, or whose GetJavascriptConstructor returns null,
        /// are left out.
        /// </summary>
        protected List<dynamic> WriteWidgetsInit(IEnumerable<Web.Mvc.Model.Widgets.WidgetContainer> widgets)
        {
            var ret = new List<dynamic>();

            foreach (WidgetContainer wc in widgets)
            {
                var ctor = (wc.Widget as IWidget)?.GetJavascriptConstructor();
                if (ctor != null)
                {
                    ret.Add(ctor);
                }
            }

            return ret;
        }
        #endregion

        /// <summary>
        /// Reads formulas, links and comments from m_ssvState and drops null envelopes. The sheet
        /// is used only to evaluate formulas. The three lists come back as a tuple in the order
        /// functions, links, comments.
        /// </summary>
        private (object Functions, object Links, object Comments) WriteSpecialCellJS(Worksheet sheet)
        {
            var funcs = new List<dynamic>();
            var links = new List<dynamic>();
            var comments = new List<dynamic>();

            foreach (EditableFormula ef in m_ssvState.Formulae)
            {
                dynamic envelope = WriteFunctionJS(sheet, ef);

                if (envelope != null)
                {
                    funcs.Add(envelope);
                }
            }

            foreach (var kvp in m_ssvState.Links)
            {
                dynamic envelope = WriteLinkJS(kvp.Key, kvp.Value);

                if (envelope != null)
                {
                    links.Add(envelope);
                }
            }

            for (int i = 0; i < m_ssvState.Comments.Count; i++)
            {
                dynamic envelope = WriteCommentJS(i, m_ssvState.Comments[i]);

                if (envelope != null)
                {
                    comments.Add(envelope);
                }
            }

            return (funcs, links, comments);
        }

        private object WriteCommentJS(int index, Comment cmnt)
        {
            // idx is the comment's position in m_ssvState.Comments.
            return new Dictionary<string, object>
            {
                {"idx", index },
                {"htmlJs", cmnt.HtmlJavaScript}
            };
        }

        /// <summary>
        /// Matches "=" + prefix + name + "(" with case ignored. Because the "(" is required,
        /// "=XL3MEMBERALIAS(" does not match "xl3member", and "=xl3lookuprw(" does not match
        /// "xl3lookup". Each of these reaches its own branch below.
        /// </summary>
        private bool IsFunction(string formula, string function)
        {
            foreach (string pfix in FunctionRuntime.Prefixes)
            {
                if (formula.StartsWith("=" + pfix + function + "(", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The envelope type is taken from the first function test that matches, in the order
        /// below. A formula that matches none of them returns null, and WriteSpecialCellJS drops
        /// it.
        /// </summary>
        private object WriteFunctionJS(Worksheet sheet, EditableFormula form)
        {
            string envelopeType = null;
            string typeSpecificObject = null;

            if (IsFunction(form.Formula, "xl3memberlookup") || IsFunction(form.Formula, "xl3member") ||
                IsFunction(form.Formula, "xl3memberalias"))
            {
                envelopeType = "M";
            }
            else if (IsFunction(form.Formula, "xl3flexmember"))
            {
                envelopeType = "F";

                // Only the connection index is kept from the sniffer. When evaluation fails, the
                // flexmember envelope is sent without props.
                if (Book.ArgumentSniffer.EvaluateXL3MemberFormula(sheet.Cells[form.Pos], out var sniffType, out int connectionIdx, out _,
                    out _, out _, out _, out _, out _))
                {
                    // Builds a JSON string by hand: for connection index 2 it gives {"conn":2}.
                    typeSpecificObject = "{\"conn\":" + connectionIdx.ToString() + "}";
                }
            }
            else if (IsFunction(form.Formula, "xl3lookup"))
            {
                envelopeType = "L";
            }
            else if (IsFunction(form.Formula, "xl3lookuprw"))
            {
                envelopeType = "LRW";
            }
            else if (IsFunction(form.Formula, "xl3cubecomment"))
            {
                envelopeType = "CC";
            }
            else if (IsFunction(form.Formula, "subnm"))
            {
                envelopeType = "TM1SN";
            }
            else if (IsFunction(form.Formula, "xl3propertylookup"))
            {
                envelopeType = "P";
            }
            else if (IsFunction(form.Formula, "xl3membernavigate"))
            {
                envelopeType = "MN";
            }

            if (envelopeType != null)
            {
                // x and y are the formula's cell position, and id is its editable formula ID.
                var d = new Dictionary<string, object>
                {
                    { "id", form.ID },
                    { "x", form.Pos.X },
                    { "y", form.Pos.Y },
                    { "type", envelopeType }
                };

                if (typeSpecificObject != null)
                {
                    d["props"] = typeSpecificObject;
                }

                return d;
            }

            return null;
        }

        #endregion
    }
}
