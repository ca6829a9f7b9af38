using System.Collections.Generic;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// The chart's context-menu actions on what was right-clicked: the member tuples under the mouse (axis 0 the
    /// categories, 1 the series, 2 the columns and 3 the rows of small multiples), series chart types and trendlines.
    /// </summary>
    public partial class NewSmallmultipleView
    {
        private List<string> GetContextMenuSeriesTuple()
        {
            return ContextMenuInfo.SeriesIndex == -1 ? null : GetSelectedTuples(1, ContextMenuInfo.SeriesIndex)[0];
        }

        private List<string> GetContextMenuRowTuple()
        {
            return ContextMenuInfo.RowIndex == -1 ? null : GetSelectedTuples(3, ContextMenuInfo.RowIndex)[0];
        }

        /// <summary>
        /// The members of the clicked point on the axes asked for, in axis order; an axis with nothing clicked adds none.
        /// </summary>
        private List<string> GetContextMenuPointTuple(bool category, bool series, bool column, bool row)
        {
            var tuple = new List<string>();
            var indices = new[] {
                category ? ContextMenuInfo.CategoryIndex : -1,
                series ? ContextMenuInfo.SeriesIndex : -1,
                column ? ContextMenuInfo.ColumnIndex : -1,
                row ? ContextMenuInfo.RowIndex : -1 };
            for (int axis = 0; axis < indices.Length; axis++)
            {
                if (indices[axis] != -1 && Chart.RetrievedMembers[axis].Count > 0)
                    tuple.AddRange(GetSelectedTuples(axis, indices[axis])[0]);
            }
            return tuple;
        }

        private void SetChartType(List<string> tuple, SeriesChartType? chartType)
        {
            Controller.SetSeriesChartType(tuple, chartType);
            RefreshChart(false, true, true);
        }

        /// <summary>
        /// Adds a trendline for each given series tuple (its key is the members' unique names joined with ","), or one
        /// over all series when none is given, each after the user has confirmed it in the trendline editor.
        /// </summary>
        private void AddTrendline(List<List<string>> seriesTuples)
        {
            foreach (List<string> tuple in seriesTuples ?? new List<List<string>> { null })
            {
                var trendline = new Trendline
                {
                    Caption = tuple == null ? TextResources.GetString("All") + " " + TextResources.GetString("Trend") : string.Join(", ", tuple),
                    Series = tuple == null ? null : new StringVariable(string.Join(",", tuple)),
                };
                if (ShowTrendlineEditor(trendline))
                {
                    Chart.Trendlines.Add(trendline);
                }
            }
            RefreshChart(false, true, true);
        }

        private void EditTrendline(Trendline trendline)
        {
            if (ShowTrendlineEditor(trendline))
            {
                RefreshChart(false, true, true);
            }
        }

        private void DeleteTrendline(Trendline trendline)
        {
            Chart.Trendlines.Remove(trendline);
            RefreshChart(false, true, true);
        }

        private bool ShowTrendlineEditor(Trendline trendline)
        {
            return this.ShowDialog<ITrendlineEditor>(f => f.InitForm((TalmeVio.Model.WorkbookSet)_wbs, trendline, GetSeriesInfo())) == true;
        }

        /// <summary>
        /// One entry per series: the unique names of its members joined with "," and their captions joined with ", ".
        /// </summary>
        private List<KeyValuePair<string, string>> GetSeriesInfo()
        {
            var info = new List<KeyValuePair<string, string>>();
            var series = Chart.RetrievedMembers[1];
            for (int i = 0; series.Count > 0 && i < series[0].Count; i++)
            {
                var names = new List<string>();
                var captions = new List<string>();
                foreach (var layer in series)
                {
                    names.Add(layer[i].UniqueName);
                    captions.Add(layer[i].Caption);
                }
                info.Add(new KeyValuePair<string, string>(string.Join(",", names), string.Join(", ", captions)));
            }
            return info;
        }

        private async void RefreshChartImpl(bool allowUpdate, bool allowAnimation, bool populateValues, bool fireChangedEvent, string jsonArgs = null, bool useDataCache = false)
        {
            await UpdateChart(allowUpdate, useDataCache, populateValues, allowAnimation, jsonArgs, fireChangedEvent);
        }

        /// <summary>
        /// Redraws the chart at the control's new size from the data it already holds.
        /// </summary>
        private void ResizeChart()
        {
            RefreshChart(true, false, false, true);
        }
    

        /// <summary>
        /// The member cells of what was right-clicked (point, legend entry or small multiple), for drilling or keeping
        /// members; null when nothing with members was clicked.
        /// </summary>
        private List<GridMemberCell> GetSelectedCellsForMemberAction()
        {
            if (ContextMenuInfo.CategoryIndex == -1 && ContextMenuInfo.SeriesIndex == -1 && ContextMenuInfo.ColumnIndex == -1 && ContextMenuInfo.RowIndex == -1)
                return null;
            var cells = Controller.GetChartAreaInfo(ContextMenuInfo.CategoryIndex, ContextMenuInfo.SeriesIndex, ContextMenuInfo.ColumnIndex, ContextMenuInfo.RowIndex);
            return cells?.Count > 0 ? cells : null;
        }

        /// <summary>
        /// The business chart's customisation of the right-clicked category, keyed by the category's member unique
        /// name as the business chart builder reads it; with <paramref name="create"/> a missing one is added.
        /// </summary>
        internal bool TryGetBusinessChartPartPointInfo(bool create, out BusinessChartPart.PointInfo point)
        {
            point = null;
            var part = Chart.BusinessChart?.Parts.Count > 0 ? Chart.BusinessChart.Parts[0] : null;
            if (part == null || ContextMenuInfo.CategoryIndex == -1 || Chart.RetrievedMembers[0].Count == 0)
                return false;
            var tuple = GetSelectedTuples(0, ContextMenuInfo.CategoryIndex)[0];
            var key = tuple[tuple.Count - 1];
            if (!part.CustomisationInfo.Points.TryGetValue(key, out point) && create)
                part.CustomisationInfo.Points.Add(key, point = new BusinessChartPart.PointInfo());
            return point != null;
        }
    }
}
