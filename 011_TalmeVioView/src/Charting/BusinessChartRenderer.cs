/*
 * Turns a model business chart and its parts into the JSON object tree read by client-side chart
 * script, and also gives a placeholder div that carries the chart's Guid. GetJsonChart is the
 * single builder behind GetJson, WriteJson and GetJsonObject. It maps each part to chart areas,
 * appearance, series and categories. While a part is being mapped, its model object is held in
 * _currRenderPart, so the overridden per-point support check, reached from the base renderer, can
 * answer by the part's chart type. Series mapping copies series-level styling first, then adds
 * per-point overrides and fill, border and point-type arrays only where points differ from their
 * series.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.SmallMultipleChart;
using TalmeVio.View.Charting.Json;
using BusinessChart = TalmeVio.Model.BusinessChart;
using BusinessChartPart = TalmeVio.Model.BusinessChartPart;
using Series = TalmeVio.View.Charting.Json.Series;

namespace TalmeVio.View.Charting
{
    /// <summary>
    /// Extends the JSON renderer with business-chart specifics; the Chart passed in stays fixed for
    /// the renderer's life because its setter is private.
    /// </summary>
    public class BusinessChartRenderer : JsonChartRenderer
    {
        public BusinessChartRenderer(DataEngine de, Workbook book, BusinessChart chart) : base(de, book)
        {
            Chart = chart;
        }

        public BusinessChart Chart { get; private set; }

        /// <summary>
        /// Returns an empty div marked with the business chart class and the chart's Guid, which is
        /// the same value written as guid in the JSON from GetJsonChart.
        /// </summary>
        public Control GetControl(int busChartIndex)
        {
            var div = new HtmlGenericControl("div");
            div.Attributes["class"] = "xl3-businesschart";
            div.Attributes["guid"] = Chart.Guid.ToString();
            return div;
        }

        /// <summary>
        /// Serializes with Json.NET's default settings, unlike WriteJson, which sets float handling
        /// explicitly, so the two outputs can differ for NaN or infinite values.
        /// </summary>
        public string GetJson()
        {
            var chart = GetJsonChart();
            return JsonConvert.SerializeObject(chart);
        }

        public void WriteJson(TextWriter textWriter)
        {
            TalmeVio.View.Charting.Json.BusinessChart chart = GetJsonChart();
            JsonSerializer serializer = new JsonSerializer();
            // Writes NaN and infinities as bare JavaScript symbols instead of the default quoted
            // strings.
            serializer.FloatFormatHandling = FloatFormatHandling.Symbol;
            using (JsonTextWriter writer = new JsonTextWriter(textWriter))
            {
                // Keeps the caller's TextWriter open when the using block disposes the
                // JsonTextWriter.
                writer.CloseOutput = false;
                serializer.Serialize(writer, chart);
            }
        }

        public double DpiX { get; set; }
        public double DpiY { get; set; }

        public object GetJsonObject()
        {
            return GetJsonChart();
        }

        /// <summary>
        /// Builds the whole JSON tree anew on each call; parts follow the order of Chart.Parts,
        /// while the layout refers to parts only by Guid.
        /// </summary>
        private TalmeVio.View.Charting.Json.BusinessChart GetJsonChart()
        {
            return new TalmeVio.View.Charting.Json.BusinessChart
            {
                guid = Chart.Guid,
                width = Chart.Width,
                height = Chart.Height,
                parts = GetParts(),
                layout = GetLayout(),
                title = GetTitle(Chart.ChartTitle, Book)
            };
        }

        /// <summary>
        /// The direction is sent as the enum name, and the items keep the order of the model
        /// layout.
        /// </summary>
        private BusinessChartLayout GetLayout()
        {
            return new BusinessChartLayout
            {
                direction = Chart.Layout.Direction.ToString(),
                items = Chart.Layout.Items.Select(GetLayoutItem).ToArray()
            };
        }

        private BusinessChartLayoutItem GetLayoutItem(BusinessChartPartsLayout.LayoutItem item)
        {
            return new BusinessChartLayoutItem
            {
                guid = item.Guid,
                size = item.Size
            };
        }

        private TalmeVio.View.Charting.Json.BusinessChartPart[] GetParts()
        {
            return Chart.Parts.Select(GetPart).ToArray();
        }

        /// <summary>
        /// Records the part being mapped so that ChartJsSupportsPropPerPoint, reached from the base
        /// renderer while series are built, can decide by this part's chart type; the finally block
        /// clears it even when mapping throws, so later calls fall back to the base rule.
        /// </summary>
        private TalmeVio.View.Charting.Json.BusinessChartPart GetPart(BusinessChartPart part)
        {
            try
            {
                _currRenderPart = part;

                var chart = new TalmeVio.View.Charting.Json.BusinessChartPart();
                chart.guid = part.Guid;
                chart.chartType = (int)part.ChartType;
                chart.chart = GetChart(part);
                return chart;
            }
            finally
            {
                _currRenderPart = null;
            }
        }

        private TalmeVio.View.Charting.Json.Chart GetChart(BusinessChartPart part)
        {
            return new TalmeVio.View.Charting.Json.Chart
            {
                guid = part.Guid,
                customType = (int)CustomChartTypes.Business,
                businessChartType = (int)part.ChartType,
                chartAreas = GetChartAreas(part),
                appearance = GetAppearance(part),
                series = GetSeries(part),
                categories = GetCategories(part),
            };
        }

        /// <summary>
        /// Category names come only from the axis labels of the first series' points; with no
        /// series the result is null rather than an empty array.
        /// </summary>
        private TalmeVio.View.Charting.Json.Category[] GetCategories(BusinessChartPart part)
        {
            var series = part.Chart.Series.FirstOrDefault();
            if (series == null) return null;

            return series.Points.Select(p => new Category() { name = p.AxisLabel }).ToArray();
        }

        /// <summary>
        /// Only the primary Y axis template is read for the axis appearance, so no secondary-axis
        /// tooltip or label settings are sent from here.
        /// </summary>
        private Appearance GetAppearance(BusinessChartPart part)
        {
            Appearance a = new Appearance();
            a.backColor = ToHtml(part.Template.BackColor, Color.White, 0);
            a.areaBackColor = ToHtml(part.Template.ChartArea.BackColor, 0);
            a.yAxis = this.GetAxisAppearance(part.Template.ChartArea.AxisY);
            a.animateNewData = true;

            return a;
        }

        /// <summary>
        /// Reads the tooltip flag, the data-label flag and the label format from the axis's series
        /// template, so every series on that axis shares these settings.
        /// </summary>
        private AxisAppearance GetAxisAppearance(AxisWithScaleTemplate axis)
        {
            var axisappearance = new AxisAppearance();
            var _st = axis.SeriesTemplate;

            axisappearance.tooltipEnabled = _st.ToolTipVisible;
            axisappearance.datalabelEnabled = _st.LabelVisible;

            var _cellformat = _st.LabelFormat;

            axisappearance.datalabelFormat = GetFormat(_cellformat, 0.9f);
            return axisappearance;
        }

        /// <summary>
        /// Uses only the first chart area of the part's chart; the single JSON area pairs each
        /// model axis (X, Y, Y2) with the matching axis template.
        /// </summary>
        private TalmeVio.View.Charting.Json.ChartArea[] GetChartAreas(BusinessChartPart part)
        {
            var area = part.Chart.ChartAreas[0];

            var chartArea = new TalmeVio.View.Charting.Json.ChartArea()
            {
                xAxis = GetAxis(area.AxisX, part.Template.ChartArea.AxisX),
                yAxis = GetAxis(area.AxisY, part.Template.ChartArea.AxisY),
                y2Axis = GetAxis(area.AxisY2, part.Template.ChartArea.AxisY2),
            };
            return new[] { chartArea };
        }

        /// <summary>
        /// Pairs each model series with its zero-based position and with the business series found
        /// by parsing the series Name as a Guid key into part.Series; a Name that is not Guid text
        /// makes new Guid throw a FormatException.
        /// </summary>
        private Series[] GetSeries(BusinessChartPart part)
        {
            var seriesInfos = part.Chart.Series.Select((s, i) => Tuple.Create(
                                                               i, 
                                                               part.Series[new Guid(s.Name)], 
                                                               s));

            return GetSeries(seriesInfos, part.Template);
        }

        /// <summary>
        /// Maps series in input order; the index carried in each tuple, not the list position,
        /// becomes the JSON index.
        /// </summary>
        internal Series[] GetSeries(IEnumerable<Tuple<int, BusinessChartSeries, TalmeVio.Model.Charting.Series>> seriesInfos, ChartTemplate chartTemplate)
        {
            var seriesList = new List<Series>();
            foreach (var seriesInfo in seriesInfos)
            {
                var ser = GetSeries(seriesInfo, chartTemplate);

                seriesList.Add(ser);
            }
            return seriesList.ToArray();
        }

        internal Series GetSeries(Tuple<int, BusinessChartSeries, TalmeVio.Model.Charting.Series> info, ChartTemplate chartTemplate)
        {
            var j = info.Item1;
            var serIndex = info.Item2;
            var s = info.Item3;

            // Series on the primary Y axis take the AxisY series template and any other axis type
            // takes the AxisY2 template; the marker and data-label settings below come from it.
            var _st = s.YAxisType == AxisType.Primary ? chartTemplate.ChartArea.AxisY.SeriesTemplate : chartTemplate.ChartArea.AxisY2.SeriesTemplate;

            // Null when the series does not implement IYSmallMultipleSeries, in which case the
            // tooltip values and members below are passed as null.
            var dynamicSeries = s as IYSmallMultipleSeries;

            var ser = new Series
            {
                seriesType = SeriesTypes.Data.ToString(),
                type = s.ChartType.ToString(),
                typeEx = serIndex.ChartTypeEx.ToString(),
                name = s.Name,

                chartarea = s.ChartArea,
                index = j,
                color = ToHtml(s.Color),
                borderColor = ToHtml(s.BorderColor),
                borderStyle = s.BorderDashStyle.ToString(),
                borderWidth = s.BorderWidth,

                markerStyle = s.MarkerStyle.ToString(),
                markerStyleEx = _st.MarkerStyleEx.ToString(),
                markerColor = ToHtml(s.MarkerColor),
                markerBorderColor = ToHtml(s.MarkerBorderColor),
                markerSize = s.MarkerSize,

                yvalues = GetBindableValues(dynamicSeries),
                yaxis = (int)s.YAxisType,
                xaxis = (int)AxisType.Primary,

                tooltipText = UnconvertToolTip(s.ToolTip),
                datalabelText = UnconvertToolTip(s.Label),

                datalabelHideZero = _st.LabelHideZero,
                datalabelHideNull = _st.LabelHideNull,
                dataLabelStackedTotals = _st.StackedTotalLabelVisible,

                //Custom Tooltip Members
                tooltipvalues = dynamicSeries?.TooltipValues,
                tooltipMembers = GetTooltipMembers(dynamicSeries?.TooltipMembers, this.Book.CurrentCulture),
            };

            // An HTML tooltip replaces the plain tooltip text rather than adding to it, and it
            // uses the builder's static UnconvertToolTip, not the overridable one in this class.
            if (s.ToolTipIsHtml)
            {
                ser.tooltipText = null;
                ser.tooltipHtml = TalmeVio.View.SmallMultipleCharts.SmallMultipleChartBuilder.UnconvertToolTip(s.ToolTip);
                ser.tooltipHtmlBackColor = ColorTranslator.ToHtml(s.ToolTipBackColor);
            }

            // Per-point overrides from the base renderer run first, then the business-specific
            // arrays; both write into the same JSON series.
            PopulatePointOverrides(s, ser);
            AddCustomProps(s, ser);

            return ser;
        }

        /// <summary>
        /// Non-null only inside GetPart; it is the only way the override below learns which part is
        /// being rendered.
        /// </summary>
        private BusinessChartPart _currRenderPart;

        /// <summary>
        /// Outside GetPart the base rule applies unchanged.
        /// </summary>
        protected override bool ChartJsSupportsPropPerPoint(SeriesChartType chartType, string propName)
        {
            if (_currRenderPart == null)
            {
                return base.ChartJsSupportsPropPerPoint(chartType, propName);
            }
            else
            {
                return this.ChartJsSupportsPropPerPoint(_currRenderPart, chartType, propName);
            }
        }

        /// <summary>
        /// Allows a per-point colors array for Line series only in the two value-comparison part
        /// types, and every other combination defers to the base rule; for example, a Line series
        /// in a ValueComparisonLines part asking for colors returns true.
        /// </summary>
        internal bool ChartJsSupportsPropPerPoint(BusinessChartPart part, SeriesChartType chartType, string propName)
        {
            bool LineColorIsComparisonFill()
            {
                return part.ChartType == BusinessChartPart.ChartTypes.ValueComparisonOverlappingBars ||
                                part.ChartType == BusinessChartPart.ChartTypes.ValueComparisonLines;
            }

            if (chartType == SeriesChartType.Line &&
                            propName == "colors" &&
                            LineColorIsComparisonFill())
            {
                return true;
            }
            else
            {
                return base.ChartJsSupportsPropPerPoint(chartType, propName);
            }
        }

        /// <summary>
        /// Returns the text unchanged; subclasses can override it to transform tooltip and
        /// data-label text before it goes into the JSON.
        /// </summary>
        protected virtual string UnconvertToolTip(string str)
        {
            return str; // uncovert this may happen as required
        }

        /// <summary>
        /// Blank values are interpolated unless a subclass overrides this; GetBindableValues passes
        /// it on to the base conversion of Y values.
        /// </summary>
        protected virtual DisplayBlanksType BlankValueHandling => TalmeVio.Model.DisplayBlanksType.Interpolate;

        private double?[] GetBindableValues(IYSmallMultipleSeries yser)
        {
            return this.GetBindableValues(yser, BlankValueHandling);
        }

        /// <summary>
        /// Adds point-level arrays only when at least one point differs from its series, so uniform
        /// series carry just the series-level values.
        /// </summary>
        private void AddCustomProps(TalmeVio.Model.Charting.Series s, Series jsonSer)
        {
            // Once any point has a type other than None, pointTypes is filled for all points, and
            // only then is the point-type hook called.
            if (s.Points.Any(p => p.Type != BusinessChart.PointTypes.None))
            {
                jsonSer.pointTypes = s.Points.Select(p => (int)p.Type).ToArray();
                AddCustomPropsForPointTypes(s, jsonSer);
            }

            jsonSer.fillPattern = (int)s.FillPattern;

            // A point counts as different only if it sets a pattern that is neither NoOverride nor
            // the series pattern; for example, a series with Hatch_Vertical and points
            // [NoOverride, Hatch_Cross] yields [Hatch_Vertical, Hatch_Cross] as ints, because
            // NoOverride resolves to the series pattern.
            if (s.Points.Any(p => p.FillPattern != FillPatterns.NoOverride && p.FillPattern != s.FillPattern))
            {
                var fillPatterns = new int[s.Points.Count];
                for (int i = 0; i < fillPatterns.Length; i++)
                {
                    var thePatternWhere_NoOverride_Becomes_The_Series_Pattern = s.Points[i].FillPattern;
                    if (thePatternWhere_NoOverride_Becomes_The_Series_Pattern == FillPatterns.NoOverride)
                    {
                        thePatternWhere_NoOverride_Becomes_The_Series_Pattern = s.FillPattern;
                    }

                    fillPatterns[i] = (int)thePatternWhere_NoOverride_Becomes_The_Series_Pattern;
                }

                jsonSer.fillPatterns = fillPatterns;
            }

            // Border styles and widths are sent as full arrays, one entry per point, whenever any
            // single point differs from the series value.
            if (s.Points.Any(p => p.BorderDashStyle != s.BorderDashStyle))
            {
                var borderDashStyles = new string[s.Points.Count];
                for (int i = 0; i < borderDashStyles.Length; i++)
                {
                    borderDashStyles[i] = s.Points[i].BorderDashStyle.ToString();
                }

                jsonSer.borderStyles = borderDashStyles;
            }

            if (s.Points.Any(p => p.BorderWidth != s.BorderWidth))
            {
                var borderWidths = new int[s.Points.Count];
                for (int i = 0; i < borderWidths.Length; i++)
                {
                    borderWidths[i] = s.Points[i].BorderWidth;
                }

                jsonSer.borderWidths = borderWidths;
            }
        }

        /// <summary>
        /// Empty hook for subclasses; it is called only when some point has a non-None type, and
        /// after pointTypes is set.
        /// </summary>
        internal virtual void AddCustomPropsForPointTypes(TalmeVio.Model.Charting.Series s, Series jsonSer)
        {
        }
    }
}
