/*
 * Handles clicks and drill requests from the web-rendered small-multiple chart. Each JSON entry
 * point parses its payload with Json.NET and passes the fields to a typed overload. Click
 * overloads ask the Controller to highlight an area or series when the chart allows it, then
 * refresh data and workbook links. Drill overloads get member lists from the Controller, drill
 * into or down, and redraw through RefreshChart. The ViewModel property sets the DataContext,
 * rebuilds Formats and keeps a PropertyChanged subscription so the script toolbar follows the
 * move/size state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using ISmallMultipleChart = TalmeVio.ViewModel.Interfaces.ISmallMultipleChart;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for NewSmallmultipleView.xaml
    /// </summary>
    public partial class NewSmallmultipleView : WebViewControl, INewSmallMultipleChart
    {

        public void AreaClick(string json)
        {
            // The payload must carry page and section fields that convert to int; both are handed
            // unchanged to the typed overload.
            dynamic inf = JObject.Parse(json);
            int page = inf.page;
            int section = inf.section;
            AreaClick(page, section);
        }

        public void AreaClick(int page, int section)
        {
            //Highlight the area
            bool highlightOnly = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            // The model builds one area name from page and section, and the Controller receives it
            // as a single-element array.
            string member = TalmeVio.Model.SmallMultipleChart.GetChartAreaName(page, section);
            if (Chart.CanHighlight)
            {
                Controller.HighlightAreas(new string[] { member });
                OnAfterHighlightChanged();
            }
            // This runs even when CanHighlight is false, so the current highlighted areas are
            // still reported without being changed.
            Controller.OutputHighlightedAreas();
        }

        public void LegendClick(string json)
        {
            dynamic inf = JObject.Parse(json);
            int[] indexes = null;
            // A missing or non-array indexes field leaves indexes null, and null is passed on to
            // the typed overload.
            if (inf.indexes is JArray array)
                indexes = array.ToObject<int[]>();
            LegendClick(indexes);
        }

        public void LegendClick(int[] indexes)
        {
            bool highlightOnly = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            if (Chart.CanHighlight)
            {
                Controller.HighlightSeries(indexes);
                OnAfterHighlightChanged();
            }
            Controller.OutputHighlightedSeries();
        }

        public void LegendDrill(string json)
        {
            dynamic inf = JObject.Parse(json);
            int[] indexes = null;
            if (inf.indexes is JArray array)
                indexes = array.ToObject<int[]>();
            LegendDrill(indexes);
        }

        public void LegendDrill(int[] indexes)
        {
            //Get members to drill into
            var drilllist = Controller.GetLegendInfo(indexes);
            Controller.DrillIntoMembers(drilllist);
            // Drill-into paths call RefreshChart with false as the first argument, while the
            // drill-down paths in PointDrill and CategoryDrill pass true.
            RefreshChart(false, true, true);
        }

        public void TitleDrill(string json)
        {
            dynamic inf = JObject.Parse(json);
            int axis = inf.axis;
            int index = inf.index;
            TitleDrill(axis, index);
        }

        public void TitleDrill(int axis, int index)
        {
            //Get members to drill into 
            Axes axes = TalmeVio.Data.ReportDefinition.Axis.AxisFromInt(axis);
            var drilllist = Controller.GetChartAreaInfo(axes, index);
            Controller.DrillIntoMembers(drilllist);
            RefreshChart(false, true, true);
        }

        public void AreaDrill(string json)
        {
            dynamic inf = JObject.Parse(json);
            int page = inf.page;
            int section = inf.section;
            AreaDrill(page, section);
        }

        public void AreaDrill(int page, int section)
        {
            //Get members to drill into 
            var drilllist = Controller.GetChartAreaInfo(page, section);
            Controller.DrillIntoMembers(drilllist);
            RefreshChart(false, true, true);
        }

        public void PointDrill(string json)
        {
            dynamic inf = JObject.Parse(json);
            int column = inf.column;
            int row = inf.row;
            int page = inf.page;
            int section = inf.section;
            PointDrill(column, row, page, section);
        }

        public void PointDrill(int column, int row, int page, int section)
        {
            //Get the members at this location
            if (Controller.ShouldDrillDown(column, row, page, section))
            {
                var members = Controller.GetChartAreaInfo(column, row, page, section);
                Controller.DrillDownMembers(members);
                RefreshChart(true, true, true);
            }
            else
            {
                AreaDrill(page, section);
            }
        }

        public void CategoryDrill(string json)
        {
            dynamic inf = JObject.Parse(json);
            int index = inf.index;
            CategoryDrill(index);
        }

        public void CategoryDrill(int index)
        {
            // Only the category index is known here, so row, page and section are sent as -1.
            var members = Controller.GetChartAreaInfo(index, -1, -1, -1);

            // Drill down is tried first and drill into second; if the Controller allows neither,
            // the click does nothing.
            if (Controller.ShouldDrillDown(members))
            {
                Controller.DrillDownMembers(members);
                // Selection links are applied before the redraw, using the members that were just
                // drilled.
                ChartUpdated(members);
                RefreshChart(true, true, true);
            }
            else if (Controller.ShouldDrillInto(members))
            {
                Controller.DrillIntoMembers(members);
                ChartUpdated(members);
                RefreshChart(false, true, true);
            }
        }

        private void ChartUpdated(List<GridMemberCell> cells)
        {
            // Each cell's axis and dimension indexes are turned into a dimension unique name, and
            // Distinct makes several cells from one dimension cause a single ApplySelectionLinks
            // call.
            foreach (var un in cells.Select(cell => Chart.Report.Axes[cell.Axis].Dimensions[cell.Dimension].UniqueName).Distinct())
                Book.ApplySelectionLinks(Chart, un);
        }

        private void ChartRefreshedAfterUpdate()
        {
            // Result links are applied to the chart first, then the hook asks for dependent
            // reports in Book to refresh.
            Book.ApplyResultLinks(Chart);
            DependencyInjection.OnUiHookEvent(this, "RefreshRequiredReports", Book);
        }

        protected void OnAfterHighlightChanged()
        {
            OnDataChanged();
            Book.ApplyCustomMemberSelectionLinks(Chart);
            // Unlike ChartRefreshedAfterUpdate, this passes the view model's workbook, not Book,
            // to the refresh hook.
            DependencyInjection.OnUiHookEvent(this, "RefreshRequiredReports", ViewModel.Workbook);
        }

        /// <summary>
        /// The cast throws if _menuHandler holds another handler type.
        /// </summary>
        ChartContextMenuHandler ContextMenuInfo => (ChartContextMenuHandler)_menuHandler;

        public TalmeVio.ViewModel.SmallMultipleViewModel ViewModel
        {
            get
            {
                return this.DataContext as TalmeVio.ViewModel.SmallMultipleViewModel;
            }
            set
            {
                // The old view model is unsubscribed before DataContext is replaced, so it stops
                // calling into this control.
                if (ViewModel != null) ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                DataContext = value;
                // Formats is rebuilt for the new chart; smc becomes null when the new value is
                // null or not a SmallMultipleViewModel.
                Formats = new SmallMultipleFormats() {smc = ViewModel?.SmallMultipleChart};
                if (ViewModel != null) ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MoveSizeEnabled")
            {
                if (BrowserView != null)
                {
                    try
                    {
                        // The boolean is lowered to a JavaScript true/false literal, and any
                        // script error is ignored.
                        ExecuteJavaScript("DisplayToolbar(" + DisplayToolbar.ToString().ToLower() + ")");

                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The toolbar shows only while moving and sizing are disabled.
        /// </summary>
        bool DisplayToolbar => !ViewModel.MoveSizeEnabled;

        public override IFloatingObject FloatingObject => ViewModel.SmallMultipleChart;

        public override Guid Guid => ViewModel.SmallMultipleChart.Guid;

        public bool HideDesignItems
        {
            get { return ViewModel.HideDesignItems; }
            set { ViewModel.HideDesignItems = value; }
        }
        public bool InteractionControlsVisible { get => ViewModel.InteractionControlsVisible; set => ViewModel.InteractionControlsVisible = value; }

        public bool IsDashboardItem { get; set; } = false;

        /// <summary>
        /// Width and Height are cast to float as they stand; setting the size always throws.
        /// </summary>
        public SizeF SizeinPoints { get => new SizeF((float)Width, (float)Height); set => throw new NotSupportedException(); }

        /// <summary>
        /// Yields null without a view model, whereas FloatingObject and Guid dereference ViewModel
        /// directly.
        /// </summary>
        public TalmeVio.Model.SmallMultipleChart Chart => ViewModel?.SmallMultipleChart;
    }
}
