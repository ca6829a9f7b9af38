/*
 * Dispatches a report control to a per-type callback chosen by its runtime type, either for one
 * control or for each control in a sequence. The Action overloads wrap every callback with
 * GetActionWrapper and hand off to ForControl<T>, so all dispatching lives in that one method.
 * ForControl<T> tests the listed types in a fixed order and returns the matched callback's result,
 * or default(T) when that callback is null. It throws NotImplementedException for a control of any
 * other type. The Func overload for sequences has no FreestyleReport parameter, so it yields
 * default(T) for those controls.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Model {
    public static class GuidObjectExtensions {
        /// <summary>
        /// A null action stays null so ForControl&lt;T&gt; still sees "no handler" and returns
        /// default instead of calling anything. A non-null action is wrapped into a Func that runs
        /// it and returns null.
        /// </summary>
        static Func<TCtrl, object> GetActionWrapper<TCtrl>(Action<TCtrl> action) {
            if (action != null) {
                return ctrl => {
                    action(ctrl);
                    return null;
                };
            } else {
                return null;
            }
        }

        public static void ForEachControl(this IEnumerable<IGuidObject> controls,
            Action<Grid> onGrid,
            Action<Table> onTable,
            Action<DimensionSlicer> onDimensionSlicer,
            Action<SmallMultipleChart> onSmallMultipleChart,
            Action<Treemap> onTreemap,
            Action<Viewport> onViewport = null,
            Action<PagedViewport> onPagedViewport = null,
            Action<Map> onMap = null,
            Action<Pager> onPager = null,
            Action<DimensionSlicerList> onDimensionSlicerList = null,
            Action<QueryGenerator> onQueryGenerator = null,
            Action<Repeater> onRepeater = null,
            Action<Widgets.WidgetContainer> onWidgetContainer = null,
            Action<PowerBI.DisplayObject> onPowerBI = null,
            Action<BusinessChart> onBusinessChart = null,
            Action<TalmeVio.Model.Freestyle.FreestyleReport> onFreestyleReport = null) {

            // Runs eagerly in sequence order. If one control is null or of an unlisted type, the
            // loop stops there, and callbacks for the earlier controls have already run.
            foreach (var ctrl in controls) {
                ForControl(ctrl, onGrid, onTable, onDimensionSlicer, onSmallMultipleChart, onTreemap, onViewport,
                    onPagedViewport, onMap, onPager, onDimensionSlicerList, onQueryGenerator, onRepeater,
                    onWidgetContainer, onPowerBI, onBusinessChart, onFreestyleReport);
            }
        }

        /// <summary>
        /// Lazy because it uses yield return: nothing runs until the result is enumerated, and each
        /// enumeration calls the callbacks again. It yields one value per control in input order,
        /// including default(T) for controls whose callback was not given.
        /// </summary>
        public static IEnumerable<T> ForEachControl<T>(this IEnumerable<IGuidObject> controls,
            Func<Grid, T> onGrid,
            Func<Table, T> onTable,
            Func<DimensionSlicer, T> onDimensionSlicer,
            Func<SmallMultipleChart, T> onSmallMultipleChart,
            Func<Treemap, T> onTreemap,
            Func<Viewport, T> onViewport = null,
            Func<PagedViewport, T> onPagedViewport = null,
            Func<Map, T> onMap = null,
            Func<Pager, T> onPager = null,
            Func<DimensionSlicerList, T> onDimensionSlicerList = null,
            Func<QueryGenerator, T> onQueryGenerator = null,
            Func<Repeater, T> onRepeater = null,
            Func<Widgets.WidgetContainer, T> onWidgetContainer = null,
            Func<PowerBI.DisplayObject, T> onPowerBI = null,
            Func<BusinessChart, T> onBusinessChart = null
            ) {

            foreach (var ctrl in controls) {
                // Null is passed for the FreestyleReport callback, so a FreestyleReport yields
                // default(T) here rather than throwing.
                yield return ForControl(ctrl, onGrid, onTable, onDimensionSlicer, onSmallMultipleChart, onTreemap, onViewport,
                    onPagedViewport, onMap, onPager, onDimensionSlicerList, onQueryGenerator, onRepeater,
                    onWidgetContainer, onPowerBI, onBusinessChart, null);
            }
        }

        /// <summary>
        /// Action form of ForControl&lt;T&gt;, with object as T; the returned null is discarded.
        /// </summary>
        public static void ForControl(this IGuidObject ctrl,
            Action<Grid> onGrid,
            Action<Table> onTable,
            Action<DimensionSlicer> onDimensionSlicer,
            Action<SmallMultipleChart> onSmallMultipleChart,
            Action<Treemap> onTreemap,
            Action<Viewport> onViewport = null,
            Action<PagedViewport> onPagedViewport = null,
            Action<Map> onMap = null,
            Action<Pager> onPager = null,
            Action<DimensionSlicerList> onDimensionSlicerList = null,
            Action<QueryGenerator> onQueryGenerator = null,
            Action<Repeater> onRepeater = null,
            Action<Widgets.WidgetContainer> onWidgetContainer = null,
            Action<PowerBI.DisplayObject> onPowerBI = null,
            Action<BusinessChart> onBusinessChart = null,
            Action<TalmeVio.Model.Freestyle.FreestyleReport> onFreestyleReport = null) {

            ForControl(ctrl, GetActionWrapper(onGrid), GetActionWrapper(onTable), GetActionWrapper(onDimensionSlicer),
                GetActionWrapper(onSmallMultipleChart), GetActionWrapper(onTreemap), GetActionWrapper(onViewport),
                GetActionWrapper(onPagedViewport), GetActionWrapper(onMap), GetActionWrapper(onPager),
                GetActionWrapper(onDimensionSlicerList), GetActionWrapper(onQueryGenerator), GetActionWrapper(onRepeater),
                GetActionWrapper(onWidgetContainer), GetActionWrapper(onPowerBI), GetActionWrapper(onBusinessChart), GetActionWrapper(onFreestyleReport));
        }

        /// <summary>
        /// The first type test that matches wins. If one listed type derives from another, the
        /// control is routed to whichever check comes earlier in this method.
        /// </summary>
        public static T ForControl<T>(this IGuidObject ctrl,
            Func<Grid, T> onGrid,
            Func<Table, T> onTable,
            Func<DimensionSlicer, T> onDimensionSlicer,
            Func<SmallMultipleChart, T> onSmallMultipleChart,
            Func<Treemap, T> onTreemap,
            Func<Viewport, T> onViewport = null,
            Func<PagedViewport, T> onPagedViewport = null,
            Func<Map, T> onMap = null,
            Func<Pager, T> onPager = null,
            Func<DimensionSlicerList, T> onDimensionSlicerList = null,
            Func<QueryGenerator, T> onQueryGenerator = null,
            Func<Repeater, T> onRepeater = null,
            Func<TalmeVio.Model.Widgets.WidgetContainer, T> onWidgetContainer = null,
            Func<TalmeVio.Model.PowerBI.DisplayObject, T> onPowerBI = null,
            Func<BusinessChart, T> onBusinessChart = null,
            Func<TalmeVio.Model.Freestyle.FreestyleReport, T> onFreestyleReport = null) {

            // Rejects null before any type test runs. In the sequence overloads, this throw
            // happens when the loop reaches the null element.
            if (ctrl == null) {
                throw new ArgumentNullException("ctrl");
            }

            if (ctrl is Grid) {
                // An omitted callback gives default(T): for example null when T is a reference
                // type, or 0 when T is int.
                return onGrid == null ? default(T) : onGrid((Grid)ctrl);
            }

            if (ctrl is Table) {
                return onTable == null ? default(T) : onTable((Table)ctrl);
            }

            if (ctrl is DimensionSlicer) {
                return onDimensionSlicer == null ? default(T) : onDimensionSlicer((DimensionSlicer)ctrl);
            }

            if (ctrl is SmallMultipleChart) {
                return onSmallMultipleChart == null ? default(T) : onSmallMultipleChart((SmallMultipleChart)ctrl);
            }

            if (ctrl is Treemap) {
                return onTreemap == null ? default(T) : onTreemap((Treemap)ctrl);
            }

            if (ctrl is Viewport) {
                return onViewport == null ? default(T) : onViewport((Viewport)ctrl);
            }

            if (ctrl is PagedViewport) {
                return onPagedViewport == null ? default(T) : onPagedViewport((PagedViewport)ctrl);
            }

            if (ctrl is Map) {
                return onMap == null ? default(T) : onMap((Map)ctrl);
            }

            if (ctrl is Pager) {
                return onPager == null ? default(T) : onPager((Pager)ctrl);
            }

            if (ctrl is DimensionSlicerList) {
                return onDimensionSlicerList == null ? default(T) : onDimensionSlicerList((DimensionSlicerList)ctrl);
            }

            if (ctrl is QueryGenerator) {
                return onQueryGenerator == null ? default(T) : onQueryGenerator((QueryGenerator)ctrl);
            }

            if (ctrl is Repeater) {
                return onRepeater == null ? default(T) : onRepeater((Repeater)ctrl);
            }

            if (ctrl is TalmeVio.Model.Widgets.WidgetContainer) {
                return onWidgetContainer == null ? default(T) : onWidgetContainer((TalmeVio.Model.Widgets.WidgetContainer)ctrl);
            }

            if (ctrl is TalmeVio.Model.PowerBI.DisplayObject) {
                return onPowerBI == null ? default(T) : onPowerBI((TalmeVio.Model.PowerBI.DisplayObject)ctrl);
            }

            if (ctrl is BusinessChart) {
                return onBusinessChart == null ? default(T) : onBusinessChart((BusinessChart)ctrl);
            }

            // Uses an as-cast and a null test instead of is plus a cast, with the same effect.
            var freestyleReport = ctrl as TalmeVio.Model.Freestyle.FreestyleReport;
            if (freestyleReport != null) {
                return onFreestyleReport == null ? default(T) : onFreestyleReport(freestyleReport);
            }

            // Reached only when the control matches none of the listed types.
            throw new NotImplementedException();
        }
    }
}
