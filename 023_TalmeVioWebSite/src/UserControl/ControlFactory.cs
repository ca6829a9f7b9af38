/*
 * Creates the serialiser control for a floating object on a sheet, and passes redraw requests on
 * to a FloatingObjectRenderer built from the same data engine and book. A chart is handled
 * directly. Any other IGuidObject goes through GuidObjectExtensions.ForControl, which calls the
 * private overload that matches its model type. Each overload casts the model object to its web
 * model type and passes the book, the zoom and the object's position in the matching collection of
 * the current sheet. The serialiser overloads read _sheet, _zoom, _baseUrl and _ssvState, which
 * only the six-argument constructor sets.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.PowerBI;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Site.UserControl.PowerBI;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
using RepeaterSerialiser = TalmeVio.Web.Site.UserControl.SpreadsheetControls.RepeaterSerialiser;

namespace TalmeVio.Web.Site.UserControl
{
    public class ControlFactory
    {
        private DataEngine _de;
        private WebBook _book;
        private WebSheet _sheet;
        private int _zoom;
        private string _baseUrl;
        private SpreadsheetViewState _ssvState;
        private FloatingObjectRenderer _floatRenderer;

        /// <summary>
        /// Sets up only the data engine, the book and the renderer. A factory made this way can
        /// serve the Redraw calls, but it leaves _sheet unset for the serialiser overloads.
        /// </summary>
        public ControlFactory(DataEngine de, WebBook book)
        {
            _de = de;
            _book = book;
            _floatRenderer = new FloatingObjectRenderer(de, book);
        }

        /// <summary>
        /// Chains to the two-argument constructor first, so the renderer exists, and then stores
        /// the sheet context that the serialisers need.
        /// </summary>
        public ControlFactory(DataEngine de, WebBook book, WebSheet sheet, int zoom, string baseUrl, SpreadsheetViewState ssvState) : this(de, book)
        {
            _sheet = sheet;
            _zoom = zoom;
            _baseUrl = baseUrl;
            _ssvState = ssvState;
        }

        public void Redraw(IFloatingWebObject obj)
        {
            _floatRenderer.Redraw(obj);
        }

        public void Redraw(TalmeVio.IGuidObject obj)
        {
            _floatRenderer.Redraw(obj);
        }

        /// <summary>
        /// Charts are tested first and take the chart path. Any other IGuidObject is dispatched by
        /// model type. If no serialiser comes back, or obj is neither a chart nor an IGuidObject,
        /// NotImplementedException is thrown.
        /// </summary>
        public FloatingObjectSerialiser CreateSerialiser(IFloatingWebObject obj)
        {
            if (obj is WebChart)
            {
                WebChart chart = (WebChart)obj;
                int index = _sheet.Charts.IndexOf(chart);
                // The chart serialiser takes its zoom from the book's ZoomPct, not from _zoom, and
                // receives the chart's position in the sheet's Charts list.
                return new ChartSerialiser(_book, _book.ZoomPct, chart, _sheet.Name, index, _ssvState){EnableViewState = false, BaseUrl = _baseUrl};
            }
            if (obj is TalmeVio.IGuidObject)
            {
                var control = CreateSerialiser((TalmeVio.IGuidObject)obj);
                if (control != null)
                {
                    // View state is switched off for these serialisers only when they are reached
                    // through this overload. Calling the public IGuidObject overload directly
                    // leaves each serialiser's own setting as it is.
                    control.EnableViewState = false;
                    return control;
                }
            }

            throw new NotImplementedException();
        }

        public FloatingObjectSerialiser CreateSerialiser(TalmeVio.IGuidObject obj)
        {
            // Each method group binds to the private overload whose parameter type matches, and
            // ForControl picks which one to call. Grids, tables, query generators and freestyle
            // reports are given null and have no serialiser here.
            return TalmeVio.Model.GuidObjectExtensions.ForControl<FloatingObjectSerialiser>(obj,
                onGrid: null,
                onTable: null,
                onDimensionSlicer: CreateSerialiser,
                onSmallMultipleChart: CreateSerialiser,
                onTreemap: CreateSerialiser,
                onViewport: CreateSerialiser,
                onPagedViewport: CreateSerialiser,
                onMap: CreateSerialiser,
                onPager: CreateSerialiser,
                onDimensionSlicerList: CreateSerialiser, 
                onQueryGenerator: null, 
                onRepeater: CreateSerialiser,
                onWidgetContainer: CreateSerialiser,
                onPowerBI: CreateSerialiser,
                onBusinessChart: CreateSerialiser,
                onFreestyleReport: null);
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.DimensionSlicer slicer)
        {
            // WriteInteractiveElements is set to true, and the slicer's position in the sheet's
            // DimensionSlicers list is passed along.
            return new DimensionSlicerSerialiser(_book, _sheet, _zoom, (DimensionSlicer)slicer, _sheet.DimensionSlicers.IndexOf(slicer)) { WriteInteractiveElements = true };
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.DimensionSlicerList slicer)
        {
            return new DimensionSlicerListSerialiser(_book, _sheet, _zoom, (DimensionSlicerList)slicer, _sheet.DimensionSlicerLists.IndexOf(slicer)) { WriteInteractiveElements = true };
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.Viewport viewport)
        {
            // Rendered as a camera object that allows frozen panes, using the renderer's default
            // cell padding and the sheet name. This serialiser takes no collection index.
            return new ViewportSerialiser(_book, _zoom, _ssvState, WebRendererWS.DefaultCssCellPadding, (WebViewport)viewport, _sheet.Name) { BaseUrl = _baseUrl, IsCameraObject = true, CanFreezePanes = true, WriteInteractiveElements = true };
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.PagedViewport pagedviewport)
        {
            // The paged viewport serialiser wraps a viewport serialiser built through the viewport
            // overload. That inner serialiser comes from the currently active viewport only.
            var control = new PagedViewportSerialiser(_book, _zoom, (WebPagedViewport)pagedviewport);
            control.ViewportSerialiser = (ViewportSerialiser)CreateSerialiser(pagedviewport.ActiveViewport);
            control.ViewportSerialiser.BaseUrl = _baseUrl;
            return control;
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.SmallMultipleChart smallmult)
        {
            return new SmallMultipleSerialiser(_book, _zoom, (SmallMultipleChart)smallmult, _sheet.Name, _sheet.SmallMultipleCharts.IndexOf(smallmult), _ssvState) { BaseUrl = _baseUrl };
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.BusinessChart buschart)
        {
            return new BusinessChartSerialiser(_book, _zoom, (BusinessChart)buschart, _sheet.Name, _sheet.BusinessCharts.IndexOf(buschart), _ssvState) { BaseUrl = _baseUrl };
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.Treemap tree)
        {
            return new TreemapSerialiser(_book, _zoom, (Treemap)tree, _sheet.Name, _sheet.Treemaps.IndexOf(tree));
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.Map map)
        {
            return new MapSerialiser(_book, _zoom, (Mvc.Model.Map)map, _sheet.Name, _sheet.Maps.IndexOf(map)  ) {BaseUrl = _baseUrl }; 
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.Pager pager)
        {
            // The pager serialiser takes the view state first, and gets its position from the
            // sheet's Pagers list.
            return new PagerSerialiser(_ssvState, _book, _zoom, (Pager)pager, _sheet.Pagers.IndexOf(pager)) { WriteInteractiveElements = true };
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.Repeater repeater)
        {
            // The repeater serialiser uses the same default cell padding as the viewport
            // serialiser.
            return new RepeaterSerialiser(_book, _zoom, (WebRepeater)repeater, _sheet.Repeaters.IndexOf(repeater), _ssvState, WebRendererWS.DefaultCssCellPadding) { WriteInteractiveElements = true };
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.Widgets.WidgetContainer widget)
        {
            return new WidgetSerialiser(_book, _zoom, (Mvc.Model.Widgets.WidgetContainer)widget, _ssvState);
        }

        private FloatingObjectSerialiser CreateSerialiser(TalmeVio.Model.PowerBI.DisplayObject dispObj)
        {
            // Picks the serialiser by the object's runtime type, checking Report, then Dashboard,
            // then Tile.
            if (dispObj is TalmeVio.Model.PowerBI.Report)
            {
                return new UserControl.PowerBI.ReportSerialiser(_book, _zoom, (Mvc.Model.PowerBI.Report)dispObj);
            }
            else if (dispObj is TalmeVio.Model.PowerBI.Dashboard)
            {
                return new UserControl.PowerBI.DashboardSerialiser(_book, _zoom, (Mvc.Model.PowerBI.Dashboard)dispObj);
            }
            else if (dispObj is TalmeVio.Model.PowerBI.Tile)
            {
                return new UserControl.PowerBI.TileSerialiser(_book, _zoom, (Mvc.Model.PowerBI.Tile)dispObj);
            }
            else
            {
                // Any other PowerBI display type throws, and the message carries its full type
                // name.
                throw new NotImplementedException("No serialise for PowerBI type " + dispObj.GetType().FullName);
            }
        }
    }
}
