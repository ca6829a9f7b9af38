/*
 * Works out axis titles for a small-multiple chart and lays out its column, row and axis title
 * labels and legend entries, handing each placement to caller-supplied callbacks rather than
 * drawing anything itself. GetMeasureLabels decides the three axis title strings, and those
 * strings feed CreateTitles or RequiredTitlePositions. RequiredTitlePositions reuses the
 * CreateTitles layout logic to learn which sides will get labels. The renderer also builds
 * positioned title divs, matches a recorded overlay to a chart area by comparing sorted member
 * tuples, and joins validation flags into localised messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Collections;
using TalmeVio.Resources;

namespace TalmeVio.View.SmallMultipleCharts
{
    public class SmallMultipleChartRenderer
    {
        /// <summary>
        /// Stores the engine, workbook and chart as given; none of them is checked for null here,
        /// and the static helpers take the chart as a parameter instead.
        /// </summary>
        public SmallMultipleChartRenderer(DataEngine de, Workbook book, SmallMultipleChart chart)
        {
            this.DataEngine = de;
            this.Book = book;
            this.Chart = chart;
        }

        /// <summary>
        /// Replaces every comma with an underscore, so "a,b" becomes "a_b"; a null name throws when
        /// Replace is called on it.
        /// </summary>
        internal static string SafeName(string name)
        {
            return name.Replace(',' , '_');
        }

        public DataEngine DataEngine { get; private set; }
        public Workbook Book { get; private set; }
        public SmallMultipleChart Chart { get; private set; }

        /// <summary>
        /// Vertical pixel offset used for both column-name labels and x-axis title labels.
        /// </summary>
        private const int ColumnTitleTop = 2;
        /// <summary>
        /// Horizontal pixel offset for row-name labels and for y-axis and y2-axis title labels.
        /// </summary>
        private const int RowTitleLeft = 0;

        /// <summary>
        /// Thickness of an axis-title label strip: its height for horizontal labels and its width
        /// for vertical ones.
        /// </summary>
        public const int LabelTextHeight = 22;

        public void GetMeasureLabels(DataEngine de, out string yaxis, out string xaxis, out string y2axis)
        {
            GetMeasureLabels(de, Chart, out yaxis, out xaxis, out y2axis);
        }
        /// <summary>
        /// Measure labels are off: all three titles are null, and the title overrides further down
        /// are not applied either. XY charts take Y then X from the first two member selections of
        /// the XYZ dimension, or from the first two measure columns, so at least two are expected.
        /// Other charts derive only a Y title, which moves to X for bar series. An explicit axis
        /// title override then replaces the derived value, and y2 is only ever taken from an
        /// override.
        /// </summary>
        public static void GetMeasureLabels(DataEngine de, SmallMultipleChart Chart, out string yaxis, out string xaxis, out string y2axis)
        {
            if (!Chart.DisplayMeasureLabels)
            {
                y2axis = yaxis = xaxis = null;
                return;
            }

            if (Chart.IsXYChart)
            {
                if (Chart.DataSourceType == DataSourceTypes.Cube)
                {
                    Data.ReportDefinition.Dimension measuresdim;
                    if (Chart.Report.TryFindDimension(Chart.XYZHierarchy, out measuresdim))
                    {
                        // Index 0 of the selections supplies the Y title and index 1 supplies the
                        // X title; the same order is used for measure columns below.
                        yaxis = ReportDefinitionUiExtensions.GetMemberGroupCaption(de, Chart.Report.Connection, measuresdim.MemberSelections[0], false, null);
                        xaxis = ReportDefinitionUiExtensions.GetMemberGroupCaption(de, Chart.Report.Connection, measuresdim.MemberSelections[1], false, null);
                    }
                    else
                    {
                        // No dimension matches the XYZ hierarchy, so the XY chart gets no derived
                        // titles; overrides can still set them below.
                        xaxis = yaxis = null;
                    }
                }
                else
                {
                    yaxis = GetMeasureColumnCaption(Chart, Chart.MeasureColumns[0].FieldName.Value);
                    xaxis = GetMeasureColumnCaption(Chart, Chart.MeasureColumns[1].FieldName.Value);
                }
            }
            else
            {
                xaxis = null;
                if (Chart.DataSourceType == DataSourceTypes.Cube)
                {
                    // The measures hierarchy unique name is searched for on each of the four axes;
                    // an axis only counts if AxisDefined accepts it.
                    var measuresUN = Chart.Report.MeasuresHierarchyUniqueName;

                    if ((SmallMultipleChart.AxisDefined(Chart.CategoryAxis) && Chart.CategoryAxis.Hierarchies.Contains(measuresUN)) || (
                        SmallMultipleChart.AxisDefined(Chart.SeriesAxis) && Chart.SeriesAxis.Hierarchies.Contains(measuresUN)) || (
                        SmallMultipleChart.AxisDefined(Chart.ChartAreaColumnAxis) && Chart.ChartAreaColumnAxis.Hierarchies.Contains(measuresUN)) || (
                        SmallMultipleChart.AxisDefined(Chart.ChartAreaRowAxis) && Chart.ChartAreaRowAxis.Hierarchies.Contains(measuresUN)))
                    {
                        yaxis = null; // If the measures are being used on an axis, don't use them as the titles; the title would duplicate the data visualisation.
                    }
                    else
                    {
                        var dim = Chart.Report.MeasuresDimension;
                        // Caption order: the first selection when the XYZ hierarchy is the
                        // measures dimension; otherwise the default member caption when the
                        // dimension sits on no axis; otherwise the dimension's member string.
                        if (dim.UniqueName == Chart.XYZHierarchy && dim.MemberSelections.Count > 0)
                        {
                            yaxis = ReportDefinitionUiExtensions.GetMemberGroupCaption(de, Chart.Report.Connection, dim.MemberSelections[0], false, null);
                        }
                        else if (dim.Dimensions.Axis.ID == Data.ReportDefinition.Axes.Unknown)
                        {
                            yaxis = ReportDefinitionUiExtensions.GetDefaultMemberCaption(dim, de, Chart.Report.Connection);
                        }
                        else
                        {
                            yaxis = dim.GetMemberString(de, Chart.Report, false, null);
                        }
                    }
                }
                else
                {
                    yaxis = GetMeasureColumnCaption(Chart, Chart.MeasureColumns[0].FieldName.Value);
                }

                // The bar check reads the Y axis series template type, so a chart whose Y series
                // is a bar type ends up with only an X title unless the Y override applies.
                if (Model.Charting.Chart.IsSeriesBar(Chart.Template.ChartArea.AxisY.SeriesTemplate.Type))
                {
                    // Horizontal bar types ... measurements on the X axis (where normally Y is).
                    xaxis = yaxis;
                    yaxis = null;
                }
            }

            // Overrides are applied after the bar swap, so an override on Y still fills the Y
            // title even for bar charts.
            if (!Chart.Template.ChartArea.AxisX.TitleIsAuto)
            {
                xaxis = Chart.Template.ChartArea.AxisX.TitleOverride;
            }
            if (!Chart.Template.ChartArea.AxisY.TitleIsAuto)
            {
                yaxis = Chart.Template.ChartArea.AxisY.TitleOverride;
            }
            y2axis = Chart.Template.ChartArea.AxisY2.Enabled && !Chart.Template.ChartArea.AxisY2.TitleIsAuto ? Chart.Template.ChartArea.AxisY2.TitleOverride : null;
        }

        /// <summary>
        /// Returns the caption of the first query column whose field name matches, or the field
        /// name itself when QueryColumns is null or nothing matches; for example "Sales" with a
        /// matching column captioned "Total Sales" gives "Total Sales".
        /// </summary>
        public static string GetMeasureColumnCaption(Model.SmallMultipleChart Chart, string fieldName)
        {
            string ret = fieldName;
            var col = Chart.QueryColumns?.FirstOrDefault(c => c.FieldName == fieldName);
            if (col != null)
            {
                ret = col.Caption;
            }
            return ret;
        }

        /// <summary>
        /// Runs CreateTitles with a zero size, default padding and callbacks that only set flags,
        /// so the positions are meaningless but the sides chosen are exactly those CreateTitles
        /// would use. Any change to the branching in CreateTitles changes these results too.
        /// </summary>
        public void RequiredTitlePositions(string yAxisTitle, string xAxisTitle, string y2AxisTitle,
            out bool HasTopLabels, out bool HasBottomLabels, out bool HasLeftLabels, out bool HasRightLabels)
        {
            bool top = false;
            bool bottom = false;
            bool left = false;
            bool right = false;
            Action<Point, Size, int, string, bool> markTop = delegate (Point p, Size s, int i, string t, bool b) { top = true; };
            Action<Point, Size, int, string, bool> markBottom = delegate (Point p, Size s, int i, string t, bool b) { bottom = true; };
            Action<Point, Size, int, string, bool> markLeft = delegate (Point p, Size s, int i, string t, bool b) { left = true; };
            Action<Point, Size, int, string, bool> markRight = delegate (Point p, Size s, int i, string t, bool b) { right = true; };
            CreateTitles(new Size(), new Padding(), yAxisTitle, xAxisTitle, y2AxisTitle, markTop, markBottom, markLeft, markRight);
            HasTopLabels = top;
            HasBottomLabels = bottom;
            HasLeftLabels = left;
            HasRightLabels = right;
        }

        /// <summary>
        /// Sizes come from percentages: a control 800 px wide with ChartAreaSize.Width 25 gives w =
        /// 200. Only the horizontal offsets add Padding.Left; vertical offsets use the area's Y
        /// percentage alone. The final callback argument is true for axis titles and false for
        /// column or row names. Nothing is emitted when ChartAreaInfos is empty.
        /// </summary>
        public void CreateTitles(Size ChartControlSize, Padding Padding,
            string yAxisTitle, string xAxisTitle, string y2AxisTitle,
            Action<Point, Size, int, string, bool> OnTopPanelLabel,
            Action<Point, Size, int, string, bool> OnBottomPanelLabel,
            Action<Point, Size, int, string, bool> OnLeftPanelLabel,
            Action<Point, Size, int, string, bool> OnRightPanelLabel)
        {
            int w = (int)((float)ChartControlSize.Width * Chart.ChartAreaSize.Width / 100f),
                h = (int)((float)ChartControlSize.Height * Chart.ChartAreaSize.Height / 100f);

            var PageTitleFont = Chart.PageTitles.Format.GetFont();
            var SectionTitleFont = Chart.SectionTitles.Format.GetFont();

            if (Chart.ChartAreaInfos.Count > 0)
            {
                // With wrapping on, the grid width sets how many columns get labels; otherwise the
                // count of column names does.
                int areasPerLine = Chart.IsWrappingOn ? Chart.GridSize.Width : Chart.ChartAreaColumnNames.Count;
                // No columns: only one x-axis title is emitted, aligned to the area at (0,0).
                if (areasPerLine == 0)
                {
                    if (!string.IsNullOrEmpty(xAxisTitle))
                    {
                        SmallMultipleChart.ChartAreaInfo info = Chart.ChartAreaInfos[new Point(0, 0)];
                        int xoffset = (int)((float)ChartControlSize.Width * info.X / 100f) + Padding.Left;
                        OnBottomPanelLabel(new Point(xoffset, ColumnTitleTop), new Size(w, LabelTextHeight), 0, xAxisTitle, true);
                    }
                }
                else
                {
                    for (int i = 0; i < areasPerLine; i++)
                    {
                        SmallMultipleChart.ChartAreaInfo info = Chart.ChartAreaInfos[new Point(i, 0)];
                        // The area's X is a percentage of the control width; X = 50 on an 800 px
                        // control with 10 px left padding gives xoffset 410.
                        int xoffset = (int)((float)ChartControlSize.Width * info.X / 100f) + Padding.Left;
                        OnTopPanelLabel(new Point(xoffset, ColumnTitleTop), new Size(w, (int)Chart.TitleHeightPx), i, Chart.ChartAreaColumnNames[i], false);
                        if (!string.IsNullOrEmpty(xAxisTitle))
                        {
                            OnBottomPanelLabel(new Point(xoffset, ColumnTitleTop), new Size(w, LabelTextHeight), i, xAxisTitle, true);
                        }
                    }
                }

                // Without row names, y and y2 titles are placed once per line: once per grid row
                // when wrapping, otherwise once.
                if (Chart.ChartAreaRowNames.Count == 0)
                {
                    if (!string.IsNullOrEmpty(yAxisTitle) || !string.IsNullOrEmpty(y2AxisTitle))
                    {
                        int linesToDo = Chart.IsWrappingOn ? Chart.GridSize.Height : 1;
                        for (int y = 0; y < linesToDo; y++)
                        {
                            int yindex = Chart.GridSize.Width * y;
                            // The lookup key is chosen by the wrapping mode: (yindex, 0) when
                            // wrapping, (0, yindex) otherwise.
                            Point chInfoIndex = Chart.IsWrappingOn ? new Point(yindex, 0) : new Point(0, yindex);

                            SmallMultipleChart.ChartAreaInfo info = Chart.ChartAreaInfos[chInfoIndex];
                            int yoffset = (int)((float)ChartControlSize.Height * info.Y / 100f);

                            if (!string.IsNullOrEmpty(yAxisTitle))
                            {
                                OnLeftPanelLabel(new Point(RowTitleLeft, yoffset), new Size(LabelTextHeight, h), yindex, yAxisTitle, true);
                            }
                            if (!string.IsNullOrEmpty(y2AxisTitle))
                            {
                                OnRightPanelLabel(new Point(RowTitleLeft, yoffset), new Size(LabelTextHeight, h), yindex, y2AxisTitle, true);
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < Chart.ChartAreaRowNames.Count; i++)
                    {
                        SmallMultipleChart.ChartAreaInfo info = Chart.ChartAreaInfos[new Point(0, i)];
                        int yoffset = (int)((float)ChartControlSize.Height * info.Y / 100f);

                        OnLeftPanelLabel(new Point(RowTitleLeft, yoffset), new Size(LabelTextHeight, h), i, Chart.ChartAreaRowNames[i], false);
                        if (!string.IsNullOrEmpty(yAxisTitle))
                        {
                            // The y-axis title is shifted right by one label thickness (22 px) so
                            // that it sits beside the row-name label.
                            OnLeftPanelLabel(new Point(RowTitleLeft + LabelTextHeight, yoffset), new Size(LabelTextHeight, h), i, yAxisTitle, true);
                        }
                        if (!string.IsNullOrEmpty(y2AxisTitle))
                        {
                            OnRightPanelLabel(new Point(RowTitleLeft, yoffset), new Size(LabelTextHeight, h), i, y2AxisTitle, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When colours follow categories, each category gets its customised series colour if one
        /// is set, else the palette cycled by modulo: with 5 palette colours, category 6 uses
        /// colour 1. Otherwise legend items come from the retrieved labels, falling back to series
        /// names, with the retrieved index and colour at the same position. If both label lists are
        /// null, the lifted comparison with a null count is false and no items are emitted.
        /// Trendlines are reported only when the chart allows them and their series was found.
        /// </summary>
        public void CreateLegend(
            Action<int/*legendType: 0=Category, 1= Series*/, int/*idx*/, string/*name*/, Color/*color*/> OnItem,
            Action<Trendline> OnTrendline)
        {
            if (Chart.Template.ChartArea.AxisY.SeriesTemplate.UseColourByCategory)
            {
                for (int i = 0; i < Chart.CategoryNames.Count; i++)
                {
                    SmallMultipleChart.CustomisedTuple customise = Chart.CustomisedTuples.FindByTuple(0, i, SmallMultipleChart.CustomisedTuple.Types.Series);
                    Color ccolor = (customise != null && customise.SeriesTemplate != null && customise.SeriesTemplate.Color.HasValue)
                        ? customise.SeriesTemplate.Color.Value
                        : Chart.Template.SeriesColors[i % Chart.Template.SeriesColors.Count];
                    OnItem(0 /*Category*/, i, Chart.CategoryNames[i], ccolor);
                }
            }
            else
            {
                var lns = (IList<string>)Chart.RetrievedLegendLabels ?? Chart.SeriesNames;
                for (int i = 0; i < lns?.Count; i++)
                {
                    var idx = Chart.RetrievedLegendIndexes == null ? i : Chart.RetrievedLegendIndexes[i];
                    OnItem(1 /*Series*/, idx, lns[i], Chart.RetrievedLegendColors[i]);
                }
            }

            if (Chart.CanHaveTrendlines)
            {
                foreach (Trendline tLine in Chart.Trendlines)
                {
                    if (tLine.FoundSeries)
                    {
                        OnTrendline(tLine);
                    }
                }
            }
        }


        /// <summary>
        /// Builds an absolutely positioned div of class "title" whose idx attribute carries the
        /// callback index. The CellFormat styles are written after the position and size, onto the
        /// same style collection.
        /// </summary>
        private HtmlGenericControl CreateLabel(Point loc, Size size, int index, string text, CellFormat fmt)
        {
            var label = new HtmlGenericControl("div");
            label.Attributes["class"] = "title";
            label.Attributes["idx"] = index.ToString();

            label.InnerText = text;
            label.Style[HtmlTextWriterStyle.Left] = loc.X.ToString() + "px";
            label.Style[HtmlTextWriterStyle.Top] = loc.Y.ToString() + "px";
            label.Style[HtmlTextWriterStyle.Width] = size.Width.ToString() + "px";
            label.Style[HtmlTextWriterStyle.Height] = size.Height.ToString() + "px";
            CssWriter writer = new CssWriter();
            writer.WriteCss(fmt, label.Style);

            return label;
        }

        /// <summary>
        /// Same as CreateLabel except for the dimensions; a Size(22, 300) yields a div 300 px wide
        /// and 22 px high.
        /// </summary>
        private HtmlGenericControl CreateRotatedLabel(Point loc, Size size, int index, string text, CellFormat fmt)
        {
            var label = new HtmlGenericControl("div");
            label.Attributes["class"] = "title";
            label.Attributes["idx"] = index.ToString();

            label.InnerText = text;
            label.Style[HtmlTextWriterStyle.Left] = loc.X.ToString() + "px";
            label.Style[HtmlTextWriterStyle.Top] = loc.Y.ToString() + "px";
            label.Style[HtmlTextWriterStyle.Width] = size.Height.ToString() + "px"; //because it's rotated
            label.Style[HtmlTextWriterStyle.Height] = size.Width.ToString() + "px";
            CssWriter writer = new CssWriter();
            writer.WriteCss(fmt, label.Style);

            return label;
        }

        /// <summary>
        /// Both tuple comparisons ignore order, because each side is sorted before IList.Equals is
        /// called. A filter mismatch returns false. With the chart-area tuple flag set, every
        /// pairing of tuples from retrieved axes 2 and 3 is tried; for example recorded ["B","A"]
        /// matches axis 2 tuple 1 ["A"] with axis 3 tuple 0 ["B"], giving the name for (1, 0). With
        /// no flag set, or only a matching filter, the result is true with a null name.
        /// </summary>
        internal bool TryGetChartArea(SmallMultipleChart.Overlay o, IList<string> filters, out string chartName)
        {
            if (o.UseFilterTuple) // Is the filter tuple that was recorded contained within the filters of the incoming tag?
            {
                var filterCheck = filters.OrderBy(x => x).ToArray();
                var filterTupleCheck = o.FilterTuple.OrderBy(x => x).ToArray();
                if (!IList.Equals<string>(filterCheck, filterTupleCheck))
                {
                    chartName = null;
                    return false;
                }
            }
            if (o.UseChartAreaTuple) // Is the hierarchy tuple that was recorded contained within the chart area coordinates of the incoming tag?
            {
                var chartareatupleCheck = o.ChartAreaTuple.OrderBy(x => x).ToArray();
                foreach (var catf in GetTuples(2))
                {
                    foreach (var srtf in GetTuples(3))
                    {
                        var tupleCheck = catf.Item2.Concat(srtf.Item2).OrderBy(x => x).ToArray();
                        if (IList.Equals<string>(chartareatupleCheck, tupleCheck))
                        {
                            chartName = SmallMultipleChart.GetChartAreaName(catf.Item1, srtf.Item1);
                            return true;
                        }
                    }
                }
                chartName = null;
                return false;
            }
            chartName = null;
            return true;
        }

        /// <summary>
        /// RetrievedMembers[axis] holds one member list per hierarchy, indexed by tuple position.
        /// Each tuple takes the unique name from every hierarchy at the same position, and the
        /// count of the first list decides how many tuples there are. An empty axis yields one
        /// empty tuple at index 0, so the nested loop in TryGetChartArea still runs for an axis
        /// with no members.
        /// </summary>
        private IEnumerable<Tuple<int, IEnumerable<string>>> GetTuples(int axis)
        {
            var mems = Chart.RetrievedMembers[axis];
            if (mems.Count == 0 || mems[0].Count == 0)
            {
                yield return Tuple.Create(0, Enumerable.Empty<string>());
            }
            else
            {
                for (int tup = 0; tup < mems[0].Count; tup++)
                {
                    var titems = new string[mems.Count];
                    for (int m = 0; m < mems.Count; m++)
                    {
                        titems[m] = mems[m][tup].UniqueName;
                    }
                    yield return Tuple.Create(tup, titems.AsEnumerable());
                }
            }
        }

        /// <summary>
        /// Returns null when the axis has no hierarchy lists; otherwise it returns one caption per
        /// tuple position, built by appending the captions of every hierarchy at that position.
        /// </summary>
        public static string[] GetRetrievedMemberCaptions(Model.SmallMultipleChart smc, int axis)
        {
            var axis_mems = smc.RetrievedMembers[axis];
            if (axis_mems == null || axis_mems.Count == 0)
            {
                return null;
            }
            var captions = new string[axis_mems[0].Count];
            for (int i = 0; i < captions.Length; i++)
            {
                string sep = "";
                for (int m = 0; m < axis_mems.Count; m++)
                {
                    captions[i] += sep + axis_mems[m][i].Caption;
                }
            }
            return captions;
        }



        /// <summary>
        /// Flags are tested in a fixed order, and the messages found are joined with newlines; an
        /// empty string means no listed flag is set. For example, NoCategoryHierarchy combined with
        /// InvalidXYZMembers gives two lines, in that order.
        /// </summary>
        public string GetValidationMessage(SmallMultipleChart.ValidationResults res)
        {
            var ret = "";
            var sep = "";
            GetValidationFlagMessage(res, SmallMultipleChart.ValidationResults.NoCategoryHierarchy, ref ret, ref sep);
            GetValidationFlagMessage(res, SmallMultipleChart.ValidationResults.NoXYZHierarchy, ref ret, ref sep);
            GetValidationFlagMessage(res, SmallMultipleChart.ValidationResults.InvalidXYZMembers, ref ret, ref sep);
            return ret;
        }
        private static void GetValidationFlagMessage(SmallMultipleChart.ValidationResults res, SmallMultipleChart.ValidationResults flag, ref string ret, ref string sep)
        {
            // Every bit of the flag must be present, and the resource key is the flag's enum name
            // prefixed with "SmallMultipleChart.ValidationResults.". The separator becomes a
            // newline only after the first message has been added.
            if ((res & flag) == flag)
            {
                ret += sep + TextResources.GetString("SmallMultipleChart.ValidationResults." + flag.ToString());
                sep = "\n";
            }
        }
    }
}
