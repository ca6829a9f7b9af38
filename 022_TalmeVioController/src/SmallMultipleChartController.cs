/*
 * Controller that edits a small-multiple chart model. It applies default looks and themes, copies
 * settings from one chart to another, and drives highlighting of series, chart areas, categories
 * and data points. It maps highlighted items back to retrieved members, and it wraps user edits in
 * undoable commands. Each public edit follows one pattern: CreateAction, then Commands whose
 * execute and undo closures capture values read beforehand, then ExecuteAndAddAction. Highlight
 * state sits on the chart in four lists, and SelectedMembers is rebuilt from those lists after
 * every public highlight call. Static helpers render marker PNGs to disk and reuse them, and the
 * file names encode colour and size so the files can be parsed again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using static TalmeVio.Model.BusinessChart;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.SmallMultipleChart;
using TalmeVio.Resources;

namespace TalmeVio.Controller
{
    public partial class SmallMultipleChartController : UndoableReportController
    {
        /// <summary>
        /// The model that every method here reads and changes. The constructor stores the same
        /// object that it hands to the base controller.
        /// </summary>
        public SmallMultipleChart Chart { get; private set; }

        /// <summary>
        /// X-axis label band heights in pixels. SetupVariablePadding uses 20 when the horizontal
        /// axis shows text and 30 when it is treated as numeric.
        /// </summary>
        private const float DefaultXAxisTextHeightPx = 20;
        private const float DefaultXAxisNumberHeightPx = 30;
        /// <summary>
        /// Line width given to both value-axis series templates by default. SetChartType also falls
        /// back to it when a template's DefaultLineBorderWidth is 0.
        /// </summary>
        private const int DefaultLineBorderWidth = 3;

        /// <summary>
        /// Holds the IsXAxisNumeric value from the last padding setup, so
        /// SetupVariablePaddingIfRequired only re-applies padding when that value has flipped.
        /// </summary>
        private bool _wasXAxisNumeric;

        /// <summary>
        /// Treated as numeric for XY charts, and whenever the primary value axis series type counts
        /// as a bar type under Chart.IsSeriesBar.
        /// </summary>
        private bool IsXAxisNumeric
        {
            get
            {
                return this.Chart.IsXYChart || TalmeVio.Model.Charting.Chart.IsSeriesBar(this.Chart.Template.ChartArea.AxisY.SeriesTemplate.Type);
            }
        }

        /// <summary>
        /// Padding defaults that SetupDefaultPadding writes onto the chart. The theme setup in
        /// SetupChartDefaultsExec can overwrite some of them afterwards, such as chart-area padding
        /// and label widths.
        /// </summary>
        public const float DefaultTopPaddingPx = 5;
        public const float DefaultBottomPaddingPx = 5;
        public const float DefaultTitleHeightPx = 10;
        public const float DefaultYAxisTextWidthPx = 51;
        public const float DefaultY2AxisTextWidthPx = 52;
        public const float DefaultXChartAreaPaddingPx = 2;
        public const float DefaultYChartAreaPaddingPx = 3;

        /// <summary>Alpha value applied to normal colors when other areas are highlighted</summary>
        private const int LowlightAlpha = 85;
        /// <summary>
        /// Pen widths that GetHighlightedImage uses when it redraws ring markers:
        /// HighlightRingWidth at High level, RingWidth at every other level.
        /// </summary>
        public const int RingWidth = 1;
        public const int HighlightRingWidth = 2;

        /// <summary>
        /// The initial numeric-axis state is captured here, so the first
        /// SetupVariablePaddingIfRequired call does nothing unless the chart type has changed since
        /// the controller was built.
        /// </summary>
        public SmallMultipleChartController(DataEngine de, Workbook book, SmallMultipleChart smc)
            : base(de, book, smc)
        {
            Chart = smc;
            _wasXAxisNumeric = this.IsXAxisNumeric;
        }
        /// <summary>
        /// Call this after anything that may change the series type or the XY flag. It only resets
        /// the X-axis text height and leaves the other paddings as the user set them.
        /// </summary>
        public void SetupVariablePaddingIfRequired()
        {
            if(this.IsXAxisNumeric != _wasXAxisNumeric)
            {
                this.SetupVariablePadding();
                // The flag is re-read after the padding is applied, so the next call compares
                // against the state that now matches the chart.
                _wasXAxisNumeric = this.IsXAxisNumeric;
            }
        }
        private void SetupVariablePadding()
        {
            // Example: a column chart (not XY, not bar) gets 20 px, while an XY chart or a bar
            // chart gets 30 px.
            this.Chart.XAxisTextHeightPx = this.IsXAxisNumeric ? DefaultXAxisNumberHeightPx : DefaultXAxisTextHeightPx;
        }
        /// <summary>
        /// Overwrites every padding value with the class defaults and finishes with the variable
        /// X-axis height, so the whole padding set is consistent with the current chart type.
        /// </summary>
        private void SetupDefaultPadding()
        {
            Chart.TopPaddingPx = DefaultTopPaddingPx;
            Chart.BottomPaddingPx = DefaultBottomPaddingPx;
            Chart.TitleHeightPx = DefaultTitleHeightPx;
            Chart.YAxisTextWidthPx = DefaultYAxisTextWidthPx;
            Chart.Y2AxisTextWidthPx = DefaultY2AxisTextWidthPx;
            Chart.XChartAreaPaddingPx = DefaultXChartAreaPaddingPx;
            Chart.YChartAreaPaddingPx = DefaultYChartAreaPaddingPx;
            SetupVariablePadding();
        }

        /// <summary>
        /// Resets the template to a baseline: a column series on the primary value axis, a line
        /// series on a disabled secondary axis, the given series colours, one axis colour and one
        /// grid colour, and Arial 8 text. Paging, the Z-colour gradient and the reference line are
        /// reset as well. Every text colour comes from the user's ChartDefaultTextColor, falling
        /// back to gray, or to black for data labels, when that colour is empty.
        /// </summary>
        public void SetupDefaultAppearance(IEnumerable<Color> SeriesColors, Color AxisColor, Color GridColor)
        {
            // User settings are resolved once. Each CellFormat below takes its ForeColor from
            // ChartDefaultTextColor.
            var settings = ServiceProvider.Current.GetInstance<IUserSettings>();

            // Padding is set first so that the variable X-axis height matches the chart type as it
            // stands on entry.
            this.SetupDefaultPadding();

            this.SetDefaultJSChartAppearance();

            // The chained assignment turns on both the category axis and the primary value axis.
            this.Chart.Template.ChartArea.AxisX.Enabled = this.Chart.Template.ChartArea.AxisY.Enabled = true;
            // The secondary value axis starts hidden. EnableY2Axis turns it on later, once a
            // series customisation moves a series onto it or the chart is a Sankey type.
            this.Chart.Template.ChartArea.AxisY2.Enabled = false;
            this.Chart.Template.ChartArea.AxisY.SeriesTemplate.Type = SeriesChartType.Column;
            this.Chart.Template.ChartArea.AxisY.SeriesTemplate.BorderStyle = Borders.BorderStyles.None;
            // Columns get no border (width 0), but DefaultLineBorderWidth remembers 3.
            // SetChartType and SetSeriesChartTypeExec read that value when a series becomes a
            // line.
            this.Chart.Template.ChartArea.AxisY.SeriesTemplate.BorderWidth = 0;
            this.Chart.Template.ChartArea.AxisY.SeriesTemplate.DefaultLineBorderWidth = DefaultLineBorderWidth;
            // The secondary axis defaults to a solid line series 3 px wide, so series moved onto
            // it draw as lines unless customised.
            this.Chart.Template.ChartArea.AxisY2.SeriesTemplate.Type = SeriesChartType.Line;
            this.Chart.Template.ChartArea.AxisY2.SeriesTemplate.BorderStyle = Borders.BorderStyles.Solid;
            this.Chart.Template.ChartArea.AxisY2.SeriesTemplate.BorderWidth = DefaultLineBorderWidth;
            this.Chart.Template.ChartArea.AxisY2.SeriesTemplate.DefaultLineBorderWidth = DefaultLineBorderWidth;
            this.Chart.WrapChartAreas = true;
            this.Chart.WrapChartAreasAutoArrange = true;

            // Clearing before AddRange replaces the palette rather than appending to it. The order
            // of the caller's colours becomes the order of the series colours.
            this.Chart.Template.SeriesColors.Clear();
            this.Chart.Template.SeriesColors.AddRange(SeriesColors);

            ChartTemplate chart = this.Chart.Template;
            AxisTemplate yAxis = chart.ChartArea.AxisY;
            AxisTemplate y2Axis = chart.ChartArea.AxisY2;
            AxisTemplate xAxis = chart.ChartArea.AxisX;
            AxisTemplate x2Axis = chart.ChartArea.AxisX2;

            // One colour is used for the chart border and for the line of all four axes.
            chart.BorderColor = xAxis.LineColor = x2Axis.LineColor = yAxis.LineColor = y2Axis.LineColor = AxisColor;

            GridLineTemplate categoryMajorGrid = this.Chart.Template.ChartArea.AxisX.MajorGrid;
            GridLineTemplate categoryMinorGrid = this.Chart.Template.ChartArea.AxisX.MinorGrid;
            GridLineTemplate category2MajorGrid = this.Chart.Template.ChartArea.AxisX2.MajorGrid;
            GridLineTemplate category2MinorGrid = this.Chart.Template.ChartArea.AxisX2.MinorGrid;
            GridLineTemplate valueMinorGrid = this.Chart.Template.ChartArea.AxisY.MinorGrid;
            valueMinorGrid.Enabled = this.Chart.Template.ChartArea.AxisY2.MajorGrid.Enabled = this.Chart.Template.ChartArea.AxisY2.MinorGrid.Enabled = false;
            valueMinorGrid.Enabled = category2MinorGrid.Enabled = category2MajorGrid.Enabled = categoryMajorGrid.Enabled = categoryMinorGrid.Enabled = false;

            var categoryMajorTick = this.Chart.Template.ChartArea.AxisX.MajorTick;
            var categoryMinorTick = this.Chart.Template.ChartArea.AxisX.MinorTick;
            var category2MajorTick = this.Chart.Template.ChartArea.AxisX2.MajorTick;
            var category2MinorTick = this.Chart.Template.ChartArea.AxisX2.MinorTick;
            var valueMajorTick = this.Chart.Template.ChartArea.AxisY.MajorTick;
            this.Chart.Template.ChartArea.AxisY.MinorTick.Enabled = this.Chart.Template.ChartArea.AxisY2.MinorTick.Enabled = false;
            valueMajorTick.Enabled = category2MinorTick.Enabled = category2MajorTick.Enabled = categoryMajorTick.Enabled = categoryMinorTick.Enabled = false;

            // Both category axes get a label Interval of -1. CopySettings later copies only the
            // primary category axis value.
            this.Chart.Template.ChartArea.AxisX.LabelStyle.Interval = this.Chart.Template.ChartArea.AxisX2.LabelStyle.Interval = -1;
            this.Chart.Template.ChartArea.AxisX.LabelStyle.AutoLayout = true;
            this.Chart.Template.ChartArea.AxisX.LabelStyle.NextToAxis = false;

            this.Chart.Template.ChartArea.AxisY.MajorGrid.Enabled = true;
            this.Chart.Template.ChartArea.AxisY.MajorGrid.LineColor = GridColor;
            this.Chart.Template.ChartArea.AxisY2.MajorTick.Enabled = true;
            this.Chart.Template.ChartArea.AxisY2.MajorTick.Size = 1;
            this.Chart.Template.ChartArea.AxisY2.MajorTick.LineColor = GridColor;

            // Both category axes share a -90 label orientation. The value-axis formats below leave
            // orientation at its default.
            this.Chart.Template.ChartArea.AxisX.LabelStyle.Format = new CellFormat
            {
                FontFamily = "Arial",
                FontSize = 8,
                Orientation = -90,
                ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
            };
            this.Chart.Template.ChartArea.AxisX2.LabelStyle.Format = new CellFormat
            {
                FontFamily = "Arial",
                FontSize = 8,
                Orientation = -90,
                ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
            };
            this.Chart.Template.ChartArea.AxisY.LabelStyle.Format = new CellFormat
            {
                FontFamily = "Arial",
                FontSize = 8,
                ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
            };
            this.Chart.Template.ChartArea.AxisY2.LabelStyle.Format = new CellFormat
            {
                FontFamily = "Arial",
                FontSize = 8,
                ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
            };
            // Data labels use black text, not gray, on an empty back colour, so the labels carry
            // no fill of their own.
            this.Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat = new CellFormat
                {
                    FontFamily = "Arial",
                    FontSize = 8,
                    ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Black),
                    BackColor = Color.Empty
                };
            this.Chart.Template.ChartArea.AxisY2.SeriesTemplate.LabelFormat = new CellFormat
            {
                FontFamily = "Arial",
                FontSize = 8,
                ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Black),
                BackColor = Color.Empty
            };

            // The legend starts disabled, but its position and 100 x 50 size are preset.
            // SetLegendType or UpdateAutoChanges can later turn it on with these values.
            this.Chart.Template.Legend.Enabled = false;
            this.Chart.Template.Legend.Position = TalmeVio.Model.Positions.Right;
            this.Chart.Template.Legend.Width = 100;
            this.Chart.Template.Legend.Height = 50;
            this.Chart.Template.Legend.Format = new CellFormat
                {
                    FontFamily = "Arial",
                    FontSize = 8,
                    ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
                };
            this.Chart.Template.Legend.AutoLayout = true;

            var categoryAxis = this.Chart.CategoryAxis;
            var seriesAxis = this.Chart.SeriesAxis;
            var colPageAxis = this.Chart.ChartAreaColumnAxis;
            var rowPageAxis = this.Chart.ChartAreaRowAxis;
            var animAxis = this.Chart.AnimationAxis;

            // NonEmpty is set on all five chart axes: categories, series, chart-area columns,
            // chart-area rows and animation.
            categoryAxis.NonEmpty = seriesAxis.NonEmpty = colPageAxis.NonEmpty = rowPageAxis.NonEmpty = animAxis.NonEmpty = true;

            this.Chart.PageTitles.Format = new CellFormat
                {
                    FontFamily = "Arial",
                    FontSize = 8,
                    ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
                };
            this.Chart.SectionTitles.Format = new CellFormat
                {
                    FontFamily = "Arial",
                    FontSize = 8,
                    ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
                };

            // Both chart-area axes page their members at 10 per page. Each gets its own
            // IntVariable instance.
            this.Chart.ChartAreaColumnAxis.Paging.Enabled = this.Chart.ChartAreaRowAxis.Paging.Enabled = true;
            this.Chart.ChartAreaColumnAxis.Paging.PageSize = new IntVariable(10);
            this.Chart.ChartAreaRowAxis.Paging.PageSize = new IntVariable(10);

            // Z values start off, with one scale per chart set to false. The colour gradient runs
            // from pure red to pure green in RGB, with its centre point in the middle.
            this.Chart.HasZValues = false;
            this.Chart.ZValueMinMaxPerChart = false;
            this.Chart.ValueColorGradient.Center = ColorGradient.CenterPoint.Middle;
            this.Chart.ValueColorGradient.ColorSystem = ColorSystem.RGB;
            this.Chart.ValueColorGradient.StartColor = Color.FromArgb(255, 0, 0);
            this.Chart.ValueColorGradient.EndColor = Color.FromArgb(0, 255, 0);

            // Reference lines default to a Gainsboro line with no border colour.
            this.Chart.ReferenceInfo.Template.Color = Color.Gainsboro;
            this.Chart.ReferenceInfo.Template.BorderColor = Color.Empty;
            this.Chart.ReferenceInfo.Template.Type = SeriesChartType.Line;

            // Business charts get their template tweak after the generic setup, so the tweak's
            // DefaultLineBorderWidth of 0 wins over the 3 set above.
            if (Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.Business)
            {
                this.SetupBusinessChartDefaultAppearance();
            }
            // Business rules are switched on for every chart type, not only business charts.
            this.Chart.UseBusinessRules = true;
        }

        /// <summary>
        /// Gives both value-axis series templates the same business default, a
        /// DefaultLineBorderWidth of 0.
        /// </summary>
        private void SetupBusinessChartDefaultAppearance()
        {
            SetupBusinessChartSeriesTemplateDefaultAppearance(this.Chart.Template.ChartArea.AxisY.SeriesTemplate);
            SetupBusinessChartSeriesTemplateDefaultAppearance(this.Chart.Template.ChartArea.AxisY2.SeriesTemplate);
        }

        /// <summary>
        /// Only ZoomOnSlide is set among the JavaScript chart options; all other options keep their
        /// current values.
        /// </summary>
        private void SetDefaultJSChartAppearance()
        {
            Chart.JsOptions.ZoomOnSlide = true;
        }

        /// <summary>
        /// Does nothing unless the chart is a business chart with exactly one part. For a bridge
        /// part whose category axis holds one hierarchy and has no period level yet, it picks the
        /// hierarchy level at index 2, or the last level if there are fewer than three.
        /// </summary>
        public void SetBusinessChartDefaultSelections()
        {
            if (Chart.CustomChartType != SmallMultipleChart.CustomChartTypes.Business)
            {
                return;
            }
            if (Chart.BusinessChart.Parts.Count != 1)
            {
                return;
            }

            BusinessChartPart part = Chart.BusinessChart.Parts[0];

            if (part.ChartType == BusinessChartPart.ChartTypes.BridgeChart && SmallMultipleChart.AxisDefined(Chart.CategoryAxis) && Chart.CategoryAxis.Hierarchies.Count() == 1)
            {
                // The null-conditional means that both a missing PeriodLevel and a PeriodLevel
                // with a null Value count as "not chosen".
                if(part.PeriodLevel?.Value == null)
                {
                    var levels = DataEngine.GetHierLevelsOrdered(Chart.Report.Connection, Chart.CategoryAxis.Hierarchies[0]);
                    // Example: levels ordered [All, Year, Quarter, Month] give Quarter. Levels
                    // [All, Year] give Year, the last one.
                    var lastLevel = levels.Count > 2 ? levels[2] : levels.Last();
                    // The level row's LEVEL_UNIQUE_NAME column becomes the stored period level.
                    part.PeriodLevel = new StringVariable(lastLevel["LEVEL_UNIQUE_NAME"]);
                }
            }
        }

        /// <summary>
        /// Copies appearance and behaviour settings from Src to Dest: colours, paddings, paging,
        /// label and legend formats, axis lines, grids, ticks, series template details and the
        /// JavaScript options. Axis hierarchies and the data source are not copied. The copies run
        /// inside an UnknownElementReader scope created with
        /// DetachedUnknownElementReader.ReadCustomXml, and several of them go through Xml property
        /// assignment.
        /// </summary>
        public static void CopySettings(SmallMultipleChart Src, SmallMultipleChart Dest)
        {
            using (new TalmeVio.Xml.Serialization.UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
            {
                // Only copy the series colours if some have been specified otherwise we'll reset the backcolor
                //  for each series to empty.
                if (Src.Template.SeriesColors.Count > 0)
                {
                    // Clearing and then adding makes Dest's palette an exact copy of Src's, in the
                    // same order.
                    Dest.Template.SeriesColors.Clear();
                    Dest.Template.SeriesColors.AddRange(Src.Template.SeriesColors);
                }
                Dest.XChartAreaPaddingPx = Src.XChartAreaPaddingPx;
                Dest.YChartAreaPaddingPx = Src.YChartAreaPaddingPx;
                // Paging goes through the overload that gives Dest a new IntVariable holding Src's
                // current page size.
                CopySettings(Src.ChartAreaColumnAxis.Paging, Dest.ChartAreaColumnAxis.Paging);
                CopySettings(Src.ChartAreaRowAxis.Paging, Dest.ChartAreaRowAxis.Paging);
                Dest.WrapChartAreasAutoArrange = Src.WrapChartAreasAutoArrange;
                Dest.UseCubeFormats = Src.UseCubeFormats;
                Dest.UseBusinessRules = Src.UseBusinessRules; 
                Dest.BlankValueHandling = Src.BlankValueHandling;
                // The series-template overload copies only line widths, tooltip and label settings
                // and ColourByCategory. Back style, markers and sizing are copied one by one at
                // 320-324, for the primary axis only.
                CopySettings(Src.Template.ChartArea.AxisY.SeriesTemplate, Dest.Template.ChartArea.AxisY.SeriesTemplate);
                CopySettings(Src.Template.ChartArea.AxisY2.SeriesTemplate, Dest.Template.ChartArea.AxisY2.SeriesTemplate);
                Dest.Placement = Src.Placement;
                Dest.DisplayBackForwardControls = Src.DisplayBackForwardControls;
                Dest.EnableFastChartTypes = Src.EnableFastChartTypes;
                Dest.ShowClearSelection = Src.ShowClearSelection;
                // Dest.PageTitles.Format may be null. In that case the lambda stores a new
                // CellFormat on Dest and returns it, and the copy goes into that new object. A
                // null Src format leaves Dest untouched.
                CopySettings(Src.PageTitles.Format, Dest.PageTitles.Format, () => Dest.PageTitles.Format = new CellFormat());
                CopySettings(Src.SectionTitles.Format, Dest.SectionTitles.Format, () => Dest.SectionTitles.Format = new CellFormat());
                // The label-style overload copies the format string, truncation, end-label and
                // stagger flags and the format. The interval is copied separately at 307, for the
                // primary category axis only.
                CopySettings(Src.Template.ChartArea.AxisX.LabelStyle, Dest.Template.ChartArea.AxisX.LabelStyle);
                CopySettings(Src.Template.ChartArea.AxisY.LabelStyle, Dest.Template.ChartArea.AxisY.LabelStyle);
                CopySettings(Src.Template.ChartArea.AxisY2.LabelStyle, Dest.Template.ChartArea.AxisY2.LabelStyle);
                CopySettings(Src.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat, Dest.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat);
                Dest.Template.ChartArea.AxisX.LabelStyle.Interval = Src.Template.ChartArea.AxisX.LabelStyle.Interval;
                CopySettings(Src.Template.Legend.Format, Dest.Template.Legend.Format, () => Dest.Template.Legend.Format = new CellFormat());
                Dest.Template.Legend.Position = Src.Template.Legend.Position;
                Dest.Template.Legend.Integrated = Src.Template.Legend.Integrated;
                Dest.Template.Legend.AutoLayout = Src.Template.Legend.AutoLayout;
                Dest.Template.Legend.Height = Src.Template.Legend.Height;
                Dest.Template.Legend.Width = Src.Template.Legend.Width;
                Dest.Template.BackColor = Src.Template.BackColor;
                Dest.Template.BorderColor = Src.Template.BorderColor;
                Dest.Template.ChartArea.BackColor = Src.Template.ChartArea.BackColor;
                // Axis copies cover line colour, label auto layout and all four grid and tick
                // templates. They cover neither Enabled nor reversal.
                CopySettings(Src.Template.ChartArea.AxisX, Dest.Template.ChartArea.AxisX);
                CopySettings(Src.Template.ChartArea.AxisY, Dest.Template.ChartArea.AxisY);
                CopySettings(Src.Template.ChartArea.AxisY2, Dest.Template.ChartArea.AxisY2);
                Dest.Template.ChartArea.AxisY.SeriesTemplate.BackStyle = Src.Template.ChartArea.AxisY.SeriesTemplate.BackStyle;
                Dest.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyle = Src.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyle;
                Dest.Template.ChartArea.AxisY.SeriesTemplate.MarkerSize = Src.Template.ChartArea.AxisY.SeriesTemplate.MarkerSize;
                Dest.Template.ChartArea.AxisY.SeriesTemplate.MarkerMinSize = Src.Template.ChartArea.AxisY.SeriesTemplate.MarkerMinSize;
                Dest.Template.ChartArea.AxisY.SeriesTemplate.SizingMode = Src.Template.ChartArea.AxisY.SeriesTemplate.SizingMode;
                Dest.TopPaddingPx = Src.TopPaddingPx;
                Dest.BottomPaddingPx = Src.BottomPaddingPx;
                Dest.TitleHeightPx = Src.TitleHeightPx;
                Dest.YAxisTextWidthPx = Src.YAxisTextWidthPx;
                Dest.Y2AxisTextWidthPx = Src.Y2AxisTextWidthPx;
                Dest.XAxisTextHeightPx = Src.XAxisTextHeightPx;
                Dest.Template.ChartArea.AxisY.SeriesTemplate.CustomAttributes = Src.Template.ChartArea.AxisY.SeriesTemplate.CustomAttributes;
                Dest.DisplayMeasureLabels = Src.DisplayMeasureLabels;
                // The JavaScript options move across as one XML document, so every option is
                // replaced together.
                Dest.JsOptions.Xml = Src.JsOptions.Xml;
            }
        }

        /// <summary>
        /// Copies the axis line colour and label auto layout, then delegates to the grid and tick
        /// overloads for major and minor items.
        /// </summary>
        private static void CopySettings(AxisTemplate Src, AxisTemplate Dest)
        {
            Dest.LineColor = Src.LineColor;
            Dest.LabelStyle.AutoLayout = Src.LabelStyle.AutoLayout;
            CopySettings(Src.MajorGrid, Dest.MajorGrid);
            CopySettings(Src.MinorGrid, Dest.MinorGrid);
            CopySettings(Src.MajorTick, Dest.MajorTick);
            CopySettings(Src.MinorTick, Dest.MinorTick);
        }

        /// <summary>
        /// Grid lines copy enabled state, colour, style and width. Tick marks, below, also copy
        /// size and style.
        /// </summary>
        private static void CopySettings(GridLineTemplate Src, GridLineTemplate Dest)
        {
            Dest.Enabled = Src.Enabled;
            Dest.LineColor = Src.LineColor;
            Dest.LineStyle = Src.LineStyle;
            Dest.LineWidth = Src.LineWidth;
        }

        private static void CopySettings(TickMarkTemplate Src, TickMarkTemplate Dest)
        {
            Dest.Enabled = Src.Enabled;
            Dest.LineColor = Src.LineColor;
            Dest.LineStyle = Src.LineStyle;
            Dest.LineWidth = Src.LineWidth;
            Dest.Size = Src.Size;
            Dest.Style = Src.Style;
        }

        private static void CopySettings(Data.ReportDefinition.Paging Src, Data.ReportDefinition.Paging Dest)
        {
            Dest.Enabled = Src.Enabled;
            // Dest gets a fresh IntVariable built from Src's current integer value, not Src's
            // variable object.
            Dest.PageSize = new IntVariable(Src.PageSize.Value);
        }

        /// <summary>
        /// Copies only these eight fields. Series type, colours and marker settings are not part of
        /// this overload.
        /// </summary>
        private static void CopySettings(SeriesTemplate Src, SeriesTemplate Dest)
        {
            Dest.DefaultLineBorderWidth = Src.DefaultLineBorderWidth;
            Dest.BorderWidth = Src.BorderWidth;
            Dest.ToolTipVisible = Src.ToolTipVisible;
            Dest.ToolTipText = Src.ToolTipText;
            Dest.ToolTipHtml = Src.ToolTipHtml;
            Dest.LabelVisible = Src.LabelVisible;
            Dest.LabelText = Src.LabelText;
            Dest.ColourByCategory = Src.ColourByCategory;
        }

        private static void CopySettings(LabelTemplate Src, LabelTemplate Dest)
        {
            Dest.FormatString = Src.FormatString;
            Dest.TruncatedLabels = Src.TruncatedLabels;
            Dest.IsEndLabelVisible = Src.IsEndLabelVisible;
            Dest.IsStaggered = Src.IsStaggered;
            CopySettings(Src.Format, Dest.Format);
        }

        /// <summary>
        /// A null Src leaves Dest alone. A null Dest is replaced by what CreateMissingDest returns,
        /// and that factory also stores the new format on the owning object before the Xml copy.
        /// </summary>
        private static void CopySettings(CellFormat Src, CellFormat Dest, Func<CellFormat> CreateMissingDest)
        {
            if (Src != null)
            {
                if (Dest == null)
                {
                    Dest = CreateMissingDest();
                }
                CopySettings(Src, Dest);
            }
        }

        /// <summary>
        /// The whole format is transferred by assigning its XML, so every formatting property is
        /// replaced, not merged.
        /// </summary>
        private static void CopySettings(CellFormat Src, CellFormat Dest)
        {
            Dest.Xml = Src.Xml;
        }
        
        /// <summary>
        /// For each hierarchy i in the retrieved-members list and each position, the indexes are
        /// passed through UpdateMemberPosition, which can remap them for business charts. The
        /// member found is then added under that hierarchy's unique name. Example: a category list
        /// with two hierarchies and position 3 adds member 3 of each hierarchy.
        /// </summary>
        private void AddSelectedMembers(int retMemType, IEnumerable<int> positions)
        {
            var mi = Chart.RetrievedMembers[retMemType];
            for (int i = 0; i < mi.Count; i++)
            {
                foreach (var pos in positions)
                {
                    //convert to report axis and dim
                    int retmemtype = retMemType;
                    // Fresh locals are used because UpdateMemberPosition takes ref arguments.
                    // Passing the loop variable or the position directly would let a remap change
                    // the iteration.
                    int i1 = i;
                    var j = pos;
                    this.UpdateMemberPosition(ref retmemtype, ref i1, ref j);

                    MemberInfoList mems = mi[i1];
                    AddSelectedMember(mems.UniqueName, mems[j]);
                }
            }
        }

        /// <summary>
        /// A position of -1 or less means "none", so a missing page or section index adds nothing.
        /// The report axis is converted to its retrieved-members list first.
        /// </summary>
        private void AddSelectedMembers(Axes axis, int position)
        {
            if (position > -1)
            {
                int retMemType = AxisToRetMemPos(axis);
                this.AddSelectedMembers(retMemType, new[] {position});
            }
        }

        /// <summary>
        /// The per-hierarchy list is created on the first member selected for that hierarchy and
        /// registered in SelectedMembers under the same name.
        /// </summary>
        private void AddSelectedMember(string hier, MemberInfo mem)
        {
            MemberInfoList mems;
            if(!Chart.SelectedMembers.TryGetValue(hier, out mems))
            {
                mems = new MemberInfoList(hier);
                Chart.SelectedMembers.Add(hier, mems);
            }
            mems.Add(mem);
        }

        /// <summary>
        /// Rebuilds SelectedMembers from scratch using one highlight kind, in this order: areas,
        /// then series, then categories, then data points. Area names give page and section
        /// positions. A data point gives its category index (Rows), series (Columns), page (Pages)
        /// and section (Chapters), parsed from the series name.
        /// </summary>
        private void UpdateSelectedMembers()
        {
            Chart.SelectedMembers.Clear();
            if(this.HasHighlightedAreas)
            {
                foreach(string area in Chart.HighlightedAreas)
                {
                    int page;
                    int section;
                    // The area name holds the page and section indexes, which map to the Pages and
                    // Chapters report axes.
                    SmallMultipleChart.ParseChartAreaName(area, out page, out section);
                    AddSelectedMembers(Axes.Pages, page);
                    AddSelectedMembers(Axes.Chapters, section);
                }
            }
            else if(this.HasHighlightedSeries)
            {
                AddSelectedMembers(RetMemSeriesIdx, Chart.HighlightedSeries);
            }
            else if(this.HasHighlightedCategories)
            {
                AddSelectedMembers(RetMemCategoriesIdx, Chart.HighlightedCategories);
            }
            else if(this.HasHighlightedDataPoints)
            {
                foreach(DataPointInfo dp in Chart.HighlightedDataPoints)
                {
                    int col;
                    int row;
                    int ser;
                    // Series names hold the chart-area column, the chart-area row and the series
                    // index. The point's own Index is its category position.
                    SmallMultipleChart.ParseSeriesName(dp.Series, out col, out row, out ser);

                    AddSelectedMembers(Axes.Rows, dp.Index);
                    AddSelectedMembers(Axes.Columns, ser);
                    AddSelectedMembers(Axes.Pages, col);
                    AddSelectedMembers(Axes.Chapters, row);
                }
            }
        }

        /// <summary>
        /// Toggles one series in the highlight set. Example: with [1, 3] highlighted, toggling 3
        /// leaves [1] and toggling 2 gives [1, 3, 2]. HighlightSeries rebuilds SelectedMembers
        /// itself, and the call after it rebuilds the same result again.
        /// </summary>
        public void HighlightSeriesToggle(int Series)
        {
            List<int> list = new List<int>(Chart.HighlightedSeries);
            if(!list.Remove(Series))
            {
                list.Add(Series);
            }
            this.HighlightSeries(list);

            this.UpdateSelectedMembers();
        }

        /// <summary>
        /// Builds the union of the new series and those already highlighted. The new ones come
        /// first, then the old ones not already listed. Example: new [4], existing [1, 4] gives [4,
        /// 1].
        /// </summary>
        public void HighlightSeriesAdd(IList<Int32> SeriesToHighlight)
        {
            List<Int32> list = new List<Int32>(SeriesToHighlight);
            foreach(int h in Chart.HighlightedSeries)
            {
                if(!list.Contains(h))
                {
                    list.Add(h);
                }
            }
            this.HighlightSeries(list);

            this.UpdateSelectedMembers();
        }

        /// <summary>
        /// Point highlights are reset before the series are applied, so the two kinds never show
        /// together. An empty or null list makes every series normal again. The impl also empties
        /// the area list.
        /// </summary>
        public void HighlightSeries(IList<Int32> SeriesToHighlight)
        {
            this.ClearHighlightDataPointsImpl();
            this.HighlightSeriesImpl(SeriesToHighlight);

            this.UpdateSelectedMembers();
        }

        /// <summary>
        /// An empty list clears every highlight through ClearHighlightDataPoints. Otherwise it
        /// clears areas, series and points, then highlights the point at each listed category index
        /// in every XY-values series, and the category indexes are recorded afterwards.
        /// </summary>
        public void HighlightCategories(IList<int> CategoriesToHighlight)
        {
            if(CategoriesToHighlight.Count == 0)
            {
                this.ClearHighlightDataPoints();
            }
            else
            {
                this.ClearHighlightAreasImpl();
                this.ClearHighlightSeriesImpl();
                this.ClearHighlightDataPointsImpl();

                List<DataPointInfo> points = new List<DataPointInfo>();
                // Only XY-values series take part. Each one contributes a point per category, so 3
                // series and categories [0, 2] give 6 points.
                foreach(Series series in Chart.Chart.Series.Where(s => ((IYSmallMultipleSeries)s).SeriesType == SeriesTypes.XYValues))
                {
                    foreach(int cat in CategoriesToHighlight)
                    {
                        points.Add(new DataPointInfo(series.Name, cat));
                    }
                }

                // The earlier clear removed all point highlights, so this call takes its "nothing
                // highlighted" branch: it lowlights every series, then marks these points High.
                HighlightDataPoint(points, true, false);
            }

            // The categories are recorded after the points, and every later point clear empties
            // this list again.
            Chart.HighlightedCategories.AddRange(CategoriesToHighlight);
            this.UpdateSelectedMembers();
        }

        /// <summary>
        /// Acts only when series are highlighted. A null list sends HighlightSeriesImpl down its
        /// "highlight all" path, which makes every series normal.
        /// </summary>
        private void ClearHighlightSeriesImpl()
        {
            if(this.HasHighlightedSeries)
            {
                this.HighlightSeriesImpl(null);
            }
        }

        /// <summary>
        /// A null or empty list means HighlightAll, so every series goes Normal and the predicate
        /// is never called, since || short-circuits. Otherwise listed SeriesRow values go High and
        /// the rest go Low. Series and area lists are exclusive, so both are emptied before the new
        /// series are recorded.
        /// </summary>
        private void HighlightSeriesImpl(IList<Int32> SeriesToHighlight)
        {
            bool hasSeriesToHighlight = SeriesToHighlight != null && SeriesToHighlight.Count > 0;
            this.HighlightSeriesImpl
                (
                    !hasSeriesToHighlight,
                    s => SeriesToHighlight.Contains(s.SeriesRow)
                );

            Chart.HighlightedSeries.Clear();
            Chart.HighlightedAreas.Clear();

            if(hasSeriesToHighlight)
            {
                Chart.HighlightedSeries.AddRange(SeriesToHighlight);
            }
        }

        /// <summary>
        /// Toggles one area name in the highlighted set, in the same way as HighlightSeriesToggle,
        /// then re-applies the whole area list.
        /// </summary>
        public void HighlightAreasToggle(String Area)
        {
            List<String> list = new List<String>(Chart.HighlightedAreas);
            if(!list.Remove(Area))
            {
                list.Add(Area);
            }
            this.HighlightAreas(list);

            this.UpdateSelectedMembers();
        }

        /// <summary>
        /// Point highlights are reset first. Areas then replace any series highlight, because the
        /// impl empties both lists.
        /// </summary>
        public void HighlightAreas(IList<String> AreasToHighlight)
        {
            this.ClearHighlightDataPointsImpl();
            this.HighlightAreasImpl(AreasToHighlight);

            this.UpdateSelectedMembers();
        }

        private void ClearHighlightAreasImpl()
        {
            if(this.HasHighlightedAreas)
            {
                this.HighlightAreasImpl(null);
            }
        }

        /// <summary>
        /// A series is matched when its ChartArea name is in the list. Null or empty behaves as in
        /// the series version: every series goes Normal.
        /// </summary>
        private void HighlightAreasImpl(IList<String> AreasToHighlight)
        {
            bool hasAreasToHighlight = AreasToHighlight != null && AreasToHighlight.Count > 0;
            this.HighlightSeriesImpl
                (
                    !hasAreasToHighlight,
                    s => AreasToHighlight.Contains(s.Series.ChartArea)
                );

            Chart.HighlightedSeries.Clear();
            Chart.HighlightedAreas.Clear();

            if(hasAreasToHighlight)
            {
                Chart.HighlightedAreas.AddRange(AreasToHighlight);
            }
        }

        /// <summary>
        /// Level per series: HighlightAll gives Normal for every series. Otherwise the predicate
        /// picks High for matches and Low for the rest.
        /// </summary>
        private void HighlightSeriesImpl(bool HighlightAll, Predicate<IYSmallMultipleSeries> highlightSeries)
        {
            foreach(IYSmallMultipleSeries series in Chart.Chart.Series.Cast<IYSmallMultipleSeries>())
            {
                bool highlight = HighlightAll || highlightSeries(series);
                var level = HighlightAll ? HighlightLevels.Normal : (highlight ? HighlightLevels.High : HighlightLevels.Low);

                this.HighlightSeries(series, level);
            }
        }

        /// <summary>
        /// Series that do not hold XY values are skipped. The series item is styled first, then
        /// each point. When Z colours are shown or blanks are drawn as zero, points whose marker
        /// colour is Transparent keep their look.
        /// </summary>
        private void HighlightSeries(IYSmallMultipleSeries series, HighlightLevels level)
        {
            if(series.SeriesType != SeriesTypes.XYValues)
            {
                return;
            }

            var xySeries = series.Series;
            HighlightDataItem(xySeries, level);
            bool specialPointColours = this.Chart.HasZColors || this.Chart.BlankValueHandling == DisplayBlanksType.Zero;
            foreach(DataPoint point in xySeries.Points)
            {
                // usually a value of zero can break the view as a null due to the missing z val
                // or a blank due to the z-only return if the value is zero
                if (!specialPointColours || point.MarkerColor != Color.Transparent)
                {
                    // the only special case applies here so update the data point normally
                    this.HighlightDataItem(xySeries, point, level);
                }
            }
        }

        /// <summary>
        /// For Z-coloured charts a Reset is turned into Normal, so those points are recoloured at
        /// full alpha instead of going through SetDefaultAppearance.
        /// </summary>
        private void HighlightDataPoint(DataPointInfo dp, HighlightLevels level)
        {
            if(level == HighlightLevels.Reset && this.Chart.HasZColors)
            {
                level = HighlightLevels.Normal;
            }
            this.HighlightDataItem(dp, level);
        }

        /// <summary>
        /// Reset (-1) restores the default look. Normal is full alpha with no emphasis. High is
        /// emphasised, and Low is faded to LowlightAlpha.
        /// </summary>
        private enum HighlightLevels
        {
            Reset = -1,
            Normal,
            High,
            Low
        }

        private void HighlightDataItem(Series series, HighlightLevels level)
        {
            this.HighlightDataItem(series, series, level);
        }

        /// <summary>
        /// Finds the series by name and the point by index. An unknown name or an index out of
        /// range is not guarded here.
        /// </summary>
        private void HighlightDataItem(DataPointInfo dp, HighlightLevels level)
        {
            Series s = Chart.Chart.Series[dp.Series];
            DataPoint point = s.Points[dp.Index];
            this.HighlightDataItem(s, point, level);
        }

        /// <summary>
        /// The series template for the parent's value axis decides the path. Variable-size and
        /// Z-colour markers swap their marker image and fade colours. Every other item goes through
        /// an appearance override: Reset re-applies the defaults, and other levels set alpha 255 or
        /// 85 per chart-type group.
        /// </summary>
        private void HighlightDataItem(Series parentSeries, IDataPointCustomProperties dpcp, HighlightLevels level)
        {
            SeriesTemplate typeResolver = parentSeries.YAxisType == AxisType.Primary ? Chart.Template.ChartArea.AxisY.SeriesTemplate : Chart.Template.ChartArea.AxisY2.SeriesTemplate;

            if(typeResolver.MarkerStyleEx == MarkerStyleEx.VariableSize || typeResolver.MarkerStyleEx == MarkerStyleEx.ZColors)
            {
                #region Variable size / Z-colours
                {
                    // The first image seen is kept as the original, so that Normal and Reset can
                    // bring it back after any number of highlights.
                    if(dpcp.OriginalMarkerImage == null)
                    {
                        dpcp.OriginalMarkerImage = dpcp.MarkerImage;
                    }

                    if(level == HighlightLevels.Normal || level == HighlightLevels.Reset)
                    {
                        dpcp.MarkerImage = dpcp.OriginalMarkerImage;
                    }
                    else
                    {
                        // The current image may already be a highlighted one, but
                        // GetHighlightedImage reparses its colour and replaces the alpha outright.
                        // Repeated High and Low calls therefore do not compound.
                        dpcp.MarkerImage = GetHighlightedImage(dpcp.MarkerImage, level);
                        bool high = level == HighlightLevels.High;
                        dpcp.Color = GetHighlightColor(dpcp.Color, high);
                        dpcp.MarkerColor = GetHighlightColor(dpcp.MarkerColor, high);
                        dpcp.MarkerBorderColor = GetHighlightColor(dpcp.MarkerBorderColor, high);

                        // For Z colours the marker colour also drives the border of circle
                        // markers, and the fill for other marker styles.
                        if(typeResolver.MarkerStyleEx == MarkerStyleEx.ZColors)
                        {
                            if(typeResolver.MarkerStyle == MarkerStyle.Circle)
                            {
                                dpcp.BorderColor = dpcp.MarkerColor;
                            }
                            else
                            {
                                dpcp.Color = dpcp.MarkerColor;
                            }
                        }
                    }
                    return;
                }
                #endregion Variable size / Z-colours
            }

            // we need to make a copy of the custom attributes for the given series so that the appearance only persist on this chart only
            dpcp = new ChartController.DataPointCustomPropertiesAppearanceOverride(dpcp);

            // Reset hands back to the override's default appearance instead of recolouring.
            if(level == HighlightLevels.Reset)
            {
                dpcp.SetDefaultAppearance(true);
            }
            else
            {
                // Normal counts as "high" for alpha, so it restores full opacity. Only a true High
                // adds a marker border in the series colour.
                bool high = level == HighlightLevels.High || level == HighlightLevels.Normal;
                bool highest = level == HighlightLevels.High;

                Color c = GetHighlightColor(dpcp.Color, high);
                Color fore = c;
                Color marker = GetHighlightColor(dpcp.MarkerColor, high);
                Color border = GetHighlightColor(dpcp.BorderColor, high);
                // Marker border: at High it takes the item colour at full alpha; at Normal and Low
                // it is Transparent.
                Color markerBorder = highest ? c : Color.Transparent;
                GradientStyle backGradientStyle;
                ChartHatchStyle backHatchStyle;

                // High and Normal keep the template's gradient and hatch. Low drops both to None,
                // so faded items are drawn flat.
                if(level == HighlightLevels.High || level == HighlightLevels.Normal)
                {
                    typeResolver.CalculateBackStyles(out backGradientStyle, out backHatchStyle);
                }
                else
                {
                    backGradientStyle = GradientStyle.None;
                    backHatchStyle = ChartHatchStyle.None;
                }

                // Bubbles and points change only their marker colours, and lines their line and
                // marker settings. Every other type changes fill, border, gradient and hatch.
                switch(parentSeries.ChartType)
                {
                    case SeriesChartType.Bubble:
                    case SeriesChartType.Point:
                        dpcp.MarkerColor = marker;
                        dpcp.MarkerBorderColor = markerBorder;
                        break;

                    case SeriesChartType.Line:
                    case SeriesChartType.Spline:
                    case SeriesChartType.StepLine:
                        bool isSeriesMarker = !(dpcp is Series);
                        MarkerStyle markerStyle;
                        int markerSize;
                        // At High, an item that is not a Series shows a 5 px circle marker, and
                        // its line and border colours drop to lowlight alpha. In every other case
                        // markers are hidden with size 0.
                        if(level == HighlightLevels.High && isSeriesMarker)
                        {
                            markerStyle = MarkerStyle.Circle;
                            markerSize = 5;
                            fore = GetHighlightColor(fore, false);
                            border = GetHighlightColor(border, false);
                        }
                        else
                        {
                            markerStyle = MarkerStyle.None;
                            markerSize = 0;
                        }

                        dpcp.Color = fore;
                        dpcp.BorderColor = border;
                        dpcp.MarkerColor = marker;
                        dpcp.MarkerBorderColor = markerBorder;
                        dpcp.MarkerStyle = markerStyle;
                        dpcp.MarkerSize = markerSize;
                        break;

                    default:
                        // Most chart types use the ForeColor
                        dpcp.Color = fore;
                        dpcp.BorderColor = border;
                        dpcp.BackGradientStyle = backGradientStyle;
                        dpcp.BackHatchStyle = backHatchStyle;
                        break;
                }
            }
        }

        /// <summary>
        /// These four flags read the chart's highlight lists and drive which branch the clear and
        /// update methods take.
        /// </summary>
        private bool HasHighlightedDataPoints
        {
            get
            {
                return Chart.HighlightedDataPoints.Count > 0;
            }
        }

        private bool HasHighlightedSeries
        {
            get
            {
                return Chart.HighlightedSeries.Count > 0;
            }
        }

        private bool HasHighlightedCategories
        {
            get
            {
                return Chart.HighlightedCategories.Count > 0;
            }
        }

        private bool HasHighlightedAreas
        {
            get
            {
                return Chart.HighlightedAreas.Count > 0;
            }
        }

        /// <summary>
        /// If points were highlighted they are reset, and every series returns to Normal (the null
        /// predicate is never called with HighlightAll true). Otherwise any series or area
        /// highlight is cleared instead. SelectedMembers is rebuilt at the end.
        /// </summary>
        public void ClearHighlightDataPoints()
        {
            bool wasHighlightingPoints = this.HasHighlightedDataPoints;
            this.ClearHighlightDataPointsImpl();
            if(wasHighlightingPoints)
            {
                this.HighlightSeriesImpl(true, null);
            }
            else
            {
                this.ClearHighlightSeriesImpl();
                this.ClearHighlightAreasImpl();
            }

            this.UpdateSelectedMembers();
        }

        /// <summary>
        /// Resets each highlighted point, then empties both the point list and the category list,
        /// because category highlights are stored as points.
        /// </summary>
        private void ClearHighlightDataPointsImpl()
        {
            if(this.HasHighlightedDataPoints)
            {
                foreach(DataPointInfo dp in Chart.HighlightedDataPoints)
                {
                    HighlightDataPoint(dp, HighlightLevels.Reset);
                }
                Chart.HighlightedDataPoints.Clear();
                Chart.HighlightedCategories.Clear();
            }
        }

        /// <summary>
        /// Wraps one point given by series name and index as a DataPointInfo.
        /// </summary>
        public void HighlightDataPoint(String seriesName, int dpIndex, bool clearExisting, bool removeIfDuplicate)
        {
            this.HighlightDataPoint(new DataPointInfo(seriesName, dpIndex), clearExisting, removeIfDuplicate);
        }

        /// <summary>
        /// Single-point form. The call below rebuilds SelectedMembers, and the rebuild after it
        /// produces the same result.
        /// </summary>
        public void HighlightDataPoint(DataPointInfo dp, bool clearExisting, bool removeIfDuplicate)
        {
            this.HighlightDataPoint(new[] {dp}, clearExisting, removeIfDuplicate);
            this.UpdateSelectedMembers();
        }

        /// <summary>
        /// Points already highlighted with clearExisting set: they are reset and all series faded,
        /// then the new points are applied. Points already highlighted without it: the new points
        /// are added to the set. Nothing highlighted yet: series and area highlights are cleared
        /// and everything is faded, so the new points stand out.
        /// </summary>
        public void HighlightDataPoint(IEnumerable<DataPointInfo> dps, bool clearExisting, bool removeIfDuplicate)
        {
            if(this.HasHighlightedDataPoints)
            {
                if(clearExisting)
                {
                    this.ClearHighlightDataPointsImpl();
                    this.LowlightAllSeries();
                }
            }
            else
            {
                this.ClearHighlightSeriesImpl();
                this.ClearHighlightAreasImpl();
                this.LowlightAllSeries();
            }

            this.HighlightDataPointImpl(dps, removeIfDuplicate);

            this.UpdateSelectedMembers();
        }

        /// <summary>
        /// Entry point for selections from the JavaScript chart. changed is true whenever points
        /// were given or a clear was asked for, even if Chart.CanHighlight is false and nothing was
        /// applied. Duplicates are never toggled off here.
        /// </summary>
        public void HighlightDataPoint(IEnumerable<DataPointInfo> points, bool clearHighlight, out bool changed)
        {
            changed = false;

            if(points != null && points.Any())
            {
                changed = true;
                if(Chart.CanHighlight)
                {
                    this.HighlightDataPoint(points, clearHighlight, false); // the JSChart will have selected both and may want to remove
                }
            }
            else if(clearHighlight)
            {
                changed = true;
                if(Chart.CanHighlight)
                {
                    this.ClearHighlightDataPoints();
                }
            }
        }

        /// <summary>
        /// Sets every series to Low. HighlightSeries skips series that do not hold XY values.
        /// </summary>
        private void LowlightAllSeries()
        {
            foreach(IYSmallMultipleSeries series in Chart.Chart.Series.Cast<IYSmallMultipleSeries>())
            {
                this.HighlightSeries(series, HighlightLevels.Low);
            }
        }

        /// <summary>
        /// A point not yet highlighted is marked High and appended. A point already highlighted is
        /// reset and removed only when removeIfDuplicate is set. When the last point is removed,
        /// the three clear helpers run, and each acts only if its own list is non-empty.
        /// </summary>
        private void HighlightDataPointImpl(IEnumerable<DataPointInfo> dps, bool removeIfDuplicate)
        {
            foreach(var dp in dps)
            {
                // Matching is by series name and index. Points appended earlier in this same loop
                // are seen as well, so a duplicate inside dps toggles when removeIfDuplicate is
                // set.
                int existingIndex = this.HasHighlightedDataPoints ? Chart.HighlightedDataPoints.FindIndex
                (hdp => hdp.Series == dp.Series && hdp.Index == dp.Index) : -1;

                if(existingIndex > -1)
                {
                    // already highlighted so lowlight if required
                    if(removeIfDuplicate)
                    {
                        HighlightDataPoint(dp, HighlightLevels.Reset);
                        Chart.HighlightedDataPoints.RemoveAt(existingIndex);
                        if(Chart.HighlightedDataPoints.Count == 0)
                        {
                            this.ClearHighlightDataPointsImpl();
                            this.ClearHighlightSeriesImpl();
                            this.ClearHighlightAreasImpl();
                        }
                    }
                }
                else
                {
                    // not highlighted so highlight
                    HighlightDataPoint(dp, HighlightLevels.High);
                    Chart.HighlightedDataPoints.Add(dp);
                }
            }
        }

        /// <summary>
        /// Empty and Transparent pass through unchanged. Any other colour keeps its RGB and has its
        /// alpha replaced. Example: (120, 10, 20, 30) with high false becomes (85, 10, 20, 30), and
        /// with high true becomes (255, 10, 20, 30).
        /// </summary>
        private static Color GetHighlightColor(Color c, bool high)
        {
            if(c != Color.Empty && c != Color.Transparent)
            {
                c = Color.FromArgb(high ? 255 : LowlightAlpha, c);
            }
            return c;
        }

        /// <summary>
        /// Captures the highlight state as member unique names rather than indexes.
        /// ApplySelectionInfo restores it by disposing the capture, which looks the names up again
        /// in the chart's current retrieved members.
        /// </summary>
        public SelectionInfo GetSelectionInfo()
        {
            return new SelectionInfo(this);
        }

        public void ApplySelectionInfo(SelectionInfo info)
        {
            info.Dispose();
        }

        /// <summary>
        /// At most one of the four stored lists is filled. The names are resolved against the first
        /// hierarchy of each retrieved-members list, indexed 0 categories, 1 series, 2 chart-area
        /// columns, 3 chart-area rows.
        /// </summary>
        public class SelectionInfo : IDisposable
        {
            SmallMultipleChartController _ctrl;
            SmallMultipleChart Chart
            {
                get
                {
                    return _ctrl.Chart;
                }
            }

            /// <summary>
            /// Data points are saved as [category, series, column, row] member names, and areas as
            /// [column, row].
            /// </summary>
            private List<string[]> _highlightedDataPoints { get; set; }
            private List<string> _highlightedCategories { get; set; }
            private List<string> _highlightedSeries { get; set; }
            private List<string[]> _highlightedAreas { get; set; }

            internal SelectionInfo(SmallMultipleChartController ctrl)
            {
                _ctrl = ctrl;
                StoreSelectionInfo();
            }

            public void Dispose()
            {
                RestoreSelectionInfo();
            }

            /// <summary>
            /// Priority differs from UpdateSelectedMembers: points, then categories, then series,
            /// then areas. Only the first non-empty kind is saved.
            /// </summary>
            private void StoreSelectionInfo()
            {
                if(Chart.HighlightedDataPoints.Count > 0)
                {
                    //save data points as sets of members [cat][ser][col][row]
                    _highlightedDataPoints = new List<string[]>(Chart.HighlightedDataPoints.Select(dp => ConvertDataPoint(dp)));
                }
                else if(Chart.HighlightedCategories.Count > 0)
                {
                    // Categories use list 0 and series use list 1. Only the first hierarchy's
                    // member name is kept for each index.
                    _highlightedCategories = new List<string>(Chart.HighlightedCategories.Select(cat => GetMember(0, cat)));
                }
                else if(Chart.HighlightedSeries.Count > 0)
                {
                    _highlightedSeries = new List<string>(Chart.HighlightedSeries.Select(ser => GetMember(1, ser)));
                }
                else if(Chart.HighlightedAreas.Count > 0)
                {
                    _highlightedAreas = new List<string[]>(Chart.HighlightedAreas.Select(area => ConvertChartArea(area)));
                }
            }

            /// <summary>
            /// Restores through the public highlight methods, so SelectedMembers is rebuilt as
            /// well. Entries whose members can no longer be found resolve to null or -1 and are
            /// dropped.
            /// </summary>
            private void RestoreSelectionInfo()
            {
                if(_highlightedDataPoints != null)
                {
                    // clearExisting is true, so the restored points replace whatever is
                    // highlighted when Dispose runs.
                    _ctrl.HighlightDataPoint
                        (_highlightedDataPoints.Select(mems => ConvertDataPoint(mems)).Where(dp => dp != null), true, false);
                }
                else if(_highlightedCategories != null)
                {
                    _ctrl.HighlightCategories
                        (_highlightedCategories.Select(cat => GetIndex(0, cat)).Where(catIdx => catIdx != -1).ToList());
                }
                else if(_highlightedSeries != null)
                {
                    _ctrl.HighlightSeries
                        (_highlightedSeries.Select(ser => GetIndex(1, ser)).Where(serIdx => serIdx != -1).ToList());
                }
                else if(_highlightedAreas != null)
                {
                    _ctrl.HighlightAreas(_highlightedAreas.Select(mems => ConvertChartArea(mems)).Where(area => area != null).ToList());
                }
            }

            /// <summary>
            /// The series name gives the column, row and series indexes, and the point index is the
            /// category. Each index becomes the unique name of that member on its list.
            /// </summary>
            private string[] ConvertDataPoint(DataPointInfo info)
            {
                int colIdx;
                int rowIdx;
                int serIdx;
                SmallMultipleChart.ParseSeriesName(info.Series, out colIdx, out rowIdx, out serIdx);
                string cat = GetMember(0, info.Index);
                string ser = GetMember(1, serIdx);
                string col = GetMember(2, colIdx);
                string row = GetMember(3, rowIdx);

                return new[] {cat, ser, col, row};
            }

            /// <summary>
            /// The point is rebuilt only if all four members still resolve. One missing member
            /// drops the whole point (null), and the caller filters it out.
            /// </summary>
            private DataPointInfo ConvertDataPoint(string[] members)
            {
                int cat = GetIndex(0, members[0]);
                int ser = GetIndex(1, members[1]);
                int col = GetIndex(2, members[2]);
                int row = GetIndex(3, members[3]);

                if(cat != -1 && ser != -1 && col != -1 && row != -1)
                {
                    return new DataPointInfo(SmallMultipleChart.GetSeriesName(col, row, ser), cat);
                }
                return null;
            }

            /// <summary>
            /// The area name is split into column and row indexes, which are stored as member names
            /// from lists 2 and 3.
            /// </summary>
            private string[] ConvertChartArea(string area)
            {
                int col;
                int row;
                SmallMultipleChart.ParseChartAreaName(area, out col, out row);
                string c = GetMember(2, col);
                string r = GetMember(3, row);
                return new[] {c, r};
            }

            /// <summary>
            /// Both names must resolve; if either is gone the area is dropped (null).
            /// </summary>
            private string ConvertChartArea(string[] members)
            {
                int col = GetIndex(2, members[0]);
                int row = GetIndex(3, members[1]);

                if(col != -1 && row != -1)
                {
                    return SmallMultipleChart.GetChartAreaName(col, row);
                }
                return null;
            }

            /// <summary>
            /// Returns null when that list has no hierarchies. Otherwise it returns the unique name
            /// at pos in the first hierarchy.
            /// </summary>
            private string GetMember(int axis, int pos)
            {
                List<MemberInfoList> list = Chart.RetrievedMembers[axis];
                return list.Count == 0 ? null : list[0][pos].UniqueName;
            }

            /// <summary>
            /// A null name, stored for an axis that had no hierarchies, maps back to index 0. A
            /// name that is no longer present gives FindIndex's -1.
            /// </summary>
            private int GetIndex(int axis, string un)
            {
                if(un == null)
                {
                    return 0;
                }

                return Chart.RetrievedMembers[axis][0].FindIndex(info => info.UniqueName == un);
            }
        }

        /// <summary>
        /// Converts a pixel rectangle into a value range per chart area, then selects the XY points
        /// inside those ranges. With no chart areas, or no area info, the result is an empty list.
        /// </summary>
        public System.Collections.Generic.List<DataPointInfo> GetPoints(System.Drawing.Rectangle rect)
        {
            if(Chart.Chart.ChartAreas.Count == 0 || Chart.ChartAreaInfos == null || Chart.ChartAreaInfos.Count == 0)
            {
                return new List<DataPointInfo>();
            }

            //work out which areas the rectangle is over, and which parts of them are the rectangle
            RectangleF rectF = new RectangleF(rect.Left, rect.Top, rect.Width, rect.Height);
            // The chart size in pixels. Area positions below are percentages of it.
            SizeF size = Chart.Chart.Size;

            double areaMinY;
            double areaMaxY;
            double areaMinX;
            double areaMaxX;

            // the chart areas are all using the same axes so we can just extract it from the first one
            ChartArea area = Chart.Chart.ChartAreas[0];
            // The Y range comes from the first area. For category charts X runs from 0 to the
            // number of categories in the first category hierarchy, so one category spans one X
            // unit.
            areaMinY = area.AxisY.Minimum;
            areaMaxY = area.AxisY.Maximum;
            if(Chart.IsXYChart)
            {
                areaMinX = area.AxisX.Minimum;
                areaMaxX = area.AxisX.Maximum;
            }
            else
            {
                areaMinX = 0; // these will always be the min and max since the categories axis isn't numeric
                areaMaxX = Chart.RetrievedMembers[0][0].Count;
            }

            Dictionary<string, Tuple<double, double, double, double>> chartareaIntersections =
                new Dictionary<string, Tuple<double, double, double, double>>();

            // Area infos that are not real chart areas, such as headings or empty placeholders,
            // are skipped.
            foreach(ChartAreaInfo info in Chart.ChartAreaInfos.Values)
            {
                if(!info.IsChartArea) // not a real chart area, just a default created for a heading or an empty chart area
                {
                    continue;
                }

                ChartArea chartArea = Chart.Chart.ChartAreas[info.ChartAreaName];
                RectangleF chartAreaPosRelative = chartArea.Position;
                RectangleF chartAreaInnerPosRelative = chartArea.InnerPlotPosition;

                //Position is the whole chart area as a percentage of the total image
                // this includes axis silders, titles etc.

                //InnerPos is the amount of that whole area covered by the actual data
                float left = chartAreaPosRelative.Left / 100 * size.Width;
                // Example: a chart 1000 px wide with an area at Left 10% and Width 40% gives left
                // 100 and width 400 px.
                float top = chartAreaPosRelative.Top / 100 * size.Height;
                float width = chartAreaPosRelative.Width / 100 * size.Width;
                float height = chartAreaPosRelative.Height / 100 * size.Height;

                // Inner-plot percentages are relative to the area. Continuing the example, inner
                // Left 5% and Width 90% move left to 120 and shrink width by 40 to 360 px.
                left += chartAreaInnerPosRelative.Left / 100 * width;
                top += chartAreaInnerPosRelative.Top / 100 * height;
                width -= (100 - chartAreaInnerPosRelative.Width) / 100 * width;
                height -= (100 - chartAreaInnerPosRelative.Height) / 100 * height;
                RectangleF chartAreaInnerPosAbsolute = new RectangleF(left, top, width, height);

                // Only areas the rectangle overlaps get a range. A zero-size intersection is
                // treated as merely touching and ignored.
                if(rectF.IntersectsWith(chartAreaInnerPosAbsolute))
                {
                    RectangleF intersect = RectangleF.Intersect(rectF, chartAreaInnerPosAbsolute);

                    if(!intersect.IsEmpty) // just a touching border
                    {
                        //left will always be less than right on both axes, top is lowest number but highest value
                        double minX = rectF.Left <= chartAreaInnerPosAbsolute.Left
                            ? float.MinValue
                            : areaMinX + ((rectF.Left - chartAreaInnerPosAbsolute.Left) / chartAreaInnerPosAbsolute.Width) * (areaMaxX - areaMinX);
                        // A side of the rectangle that reaches past the plot's edge leaves that
                        // limit unbounded (float.MaxValue or float.MinValue). Otherwise the pixel
                        // is interpolated linearly. Example: plot left 120 and width 360 with X
                        // range 0..12, and rect right at 300, give maxX = (180 / 360) * 12 = 6.
                        double maxX = rectF.Right >= chartAreaInnerPosAbsolute.Right
                            ? float.MaxValue
                            : areaMinX + ((rectF.Right - chartAreaInnerPosAbsolute.Left) / chartAreaInnerPosAbsolute.Width) * (areaMaxX - areaMinX);
                        // Y grows downward in pixels, so distances are measured up from the plot's
                        // bottom. Example: bottom 400, height 200, Y range 0..100 and rect bottom
                        // at 350 give minY = (50 / 200) * 100 = 25.
                        double minY = rectF.Bottom >= chartAreaInnerPosAbsolute.Bottom
                            ? float.MinValue
                            : areaMinY + ((chartAreaInnerPosAbsolute.Bottom - rectF.Bottom) / chartAreaInnerPosAbsolute.Height) * (areaMaxY - areaMinY);
                        double maxY = rectF.Top <= chartAreaInnerPosAbsolute.Top
                            ? float.MaxValue
                            : areaMinY + ((chartAreaInnerPosAbsolute.Bottom - rectF.Top) / chartAreaInnerPosAbsolute.Height) * (areaMaxY - areaMinY);

                        // Each area's tuple holds (minX, maxX, minY, maxY) in axis values, keyed
                        // by chart-area name.
                        chartareaIntersections.Add(info.ChartAreaName, System.Tuple.Create(minX, maxX, minY, maxY));
                    }
                }
            }

            return GetPoints(chartareaIntersections);
        }

        /// <summary>
        /// Selects points in one area, named from page and section, using value limits given
        /// directly instead of pixels.
        /// </summary>
        public List<DataPointInfo> GetPoints(int page, int section, double xmin, double xmax, double ymin, double ymax)
        {
            string area = SmallMultipleChart.GetChartAreaName(page, section);
            var chartareaIntersections = new Dictionary<string, Tuple<double, double, double, double>>();
            chartareaIntersections.Add(area, System.Tuple.Create(xmin, xmax, ymin, ymax));
            return GetPoints(chartareaIntersections);
        }

        /// <summary>
        /// Series that report a type other than XY values are skipped, and untyped series are kept.
        /// Only series whose area has limits are scanned. Points with a null Y value are left out.
        /// X is tested only on XY charts, because category charts already limit X by area.
        /// </summary>
        private List<DataPointInfo> GetPoints(Dictionary<string, Tuple<double, double, double, double>> chartareaIntersections)
        {
            List<DataPointInfo> points = new List<DataPointInfo>();

            foreach(var series in Chart.Chart.Series)
            {
                //we only need xy point selection.
                var typed = series as ITypedSeries;
                // The as-cast lets series that do not implement ITypedSeries through the filter.
                if(typed != null && typed.SeriesType != SeriesTypes.XYValues)
                {
                    continue;
                }

                Tuple<double, double, double, double> limits;
                if(chartareaIntersections.TryGetValue(series.ChartArea, out limits))
                {
                    //check the points per series in the chartarea
                    //nb: But we use the chartarea interstions as the rectangle, rather than the newly calculated rectangle per series.
                    var xySeries = series as IAutoScaleSeries;
                    Nullable<double>[] yValues = xySeries == null ? null : xySeries.YValues;
                    for(int i = 0; i < series.Points.Count; i++)
                    {
                        // When Y values are unavailable, or shorter than the points list, the
                        // point is considered. Otherwise only points with a non-null Y value are
                        // considered.
                        if(yValues == null || i >= yValues.Length || yValues[i] != null)  //only select if not null
                        {
                            DataPoint dp = series.Points[i];
                            bool xgood = Chart.IsXYChart ? dp.XValue.Between(limits.Item1, limits.Item2) : true;
                            if(xgood && dp.YValues[0].Between(limits.Item3, limits.Item4))
                            {
                                points.Add(new DataPointInfo(series.Name, i));
                            }
                        }
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Only Pages and Chapters are accepted. Any other axis throws NotImplementedException.
        /// </summary>
        public List<GridMemberCell> GetChartAreaInfo(Axes axis, int index)
        {
            switch (axis)
            {
                case Axes.Pages:
                    return GetChartAreaInfo(index, -1);
                case Axes.Chapters:
                    return GetChartAreaInfo(-1, index);
                default:
                    throw new NotImplementedException(String.Format("'{0}' is not a recognised {1}.", axis, "axis"));
            }
        }

        /// <summary>
        /// Passing -1 for category and series leaves them out of the result.
        /// </summary>
        public List<GridMemberCell> GetChartAreaInfo(int PageIndex, int SectionIndex)
        {
            return GetChartAreaInfo(-1, -1, PageIndex, SectionIndex);
        }

        /// <summary>
        /// A point index is treated as a category index, with the other three left out.
        /// </summary>
        public List<GridMemberCell> GetPointInfo(int PointIndex)
        {
            return GetChartAreaInfo(PointIndex, -1, -1, -1);
        }

        public List<GridMemberCell> GetLegendInfo(int index)
        {
            return GetLegendInfo(new[] {index});
        }

        /// <summary>
        /// Each legend index is looked up as a series position. The cells are concatenated in the
        /// order the indexes are given.
        /// </summary>
        public List<GridMemberCell> GetLegendInfo(int[] indexes)
        {
            List<GridMemberCell> cells = new List<GridMemberCell>();

            foreach(var index in indexes)
            {
                var lcells = GetChartAreaInfo(-1, index, -1, -1);
                cells.AddRange(lcells);
            }

            return cells;
        }

        /// <summary>
        /// Each index of -1 or less is skipped. Every other index adds one cell per hierarchy on
        /// its retrieved-members list.
        /// </summary>
        public List<GridMemberCell> GetChartAreaInfo(int CatIndex, int SeriesIndex, int PageIndex, int SectionIndex)
        {
            List<GridMemberCell> cells = new List<GridMemberCell>();

            CheckAndAddCell(CatIndex, cells, RetMemCategoriesIdx);
            CheckAndAddCell(SeriesIndex, cells, RetMemSeriesIdx);
            CheckAndAddCell(PageIndex, cells, RetMemColumnsIdx);
            CheckAndAddCell(SectionIndex, cells, RetMemRowsIdx);

            return cells;
        }
        /// <summary>
        /// Adds one cell for every hierarchy on the list, all at the same member index, tagged with
        /// the matching report axis. A list with no hierarchies, or an empty first hierarchy, adds
        /// nothing.
        /// </summary>
        private void CheckAndAddCell(int index, List<GridMemberCell> Cells, int retMemIdx)
        {
            if(index > -1)
            {
                var membs = Chart.RetrievedMembers[retMemIdx];
                if(membs.Count > 0 && membs[0].Count > 0)
                {
                    Axes axis = RetMemPosToAxis(retMemIdx);
                    for(int i = 0; i < membs.Count; i++)
                    {
                        Cells.Add(new GridMemberCell(axis, i, index, membs[i][index].UniqueName, MemberInfo.MemberTypes.Member));
                    }
                }
            }
        }

        #region RetMemberPos
        /// <summary>
        /// Positions of the chart's retrieved-members lists. RetMemPosToAxis and AxisToRetMemPos
        /// translate them to report axes.
        /// </summary>
        private const int RetMemCategoriesIdx = SmallMultipleChart.RetrievedMembersList.Categories;
        private const int RetMemSeriesIdx = SmallMultipleChart.RetrievedMembersList.Series;
        private const int RetMemColumnsIdx = SmallMultipleChart.RetrievedMembersList.Columns;
        private const int RetMemRowsIdx = SmallMultipleChart.RetrievedMembersList.Rows;
        private const int RetMemAnimationIdx = SmallMultipleChart.RetrievedMembersList.Animation;
        /// <summary>
        /// Chart's retrieved members lists are a different order to Report axes and dims
        /// so can find member positions with either.
        /// </summary>
        /// <param name="retMemPos"></param>
        /// <returns></returns>
        private Axes RetMemPosToAxis(int retMemPos)
        {
            // Categories map to Rows, Series to Columns, chart-area columns to Pages and
            // chart-area rows to Chapters. Animation, or any other value, throws
            // ArgumentOutOfRangeException.
            switch(retMemPos)
            {
                case RetMemCategoriesIdx:
                    return Axes.Rows;
                case RetMemSeriesIdx:
                    return Axes.Columns;
                case RetMemColumnsIdx:
                    return Axes.Pages;
                case RetMemRowsIdx:
                    return Axes.Chapters;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Inverse of RetMemPosToAxis for the four mapped axes. Any other axis, including
        /// Animation, throws.
        /// </summary>
        private int AxisToRetMemPos(Axes axis)
        {
            switch(axis)
            {
                case Axes.Rows:
                    return RetMemCategoriesIdx;
                case Axes.Columns:
                    return RetMemSeriesIdx;
                case Axes.Pages:
                    return RetMemColumnsIdx;
                case Axes.Chapters:
                    return RetMemRowsIdx;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
        #endregion

        /// <summary>
        /// Finds which chart axis holds the dimension's hierarchy and returns that hierarchy's
        /// retrieved members. If the hierarchy is on no chart axis, it returns false with a null
        /// list.
        /// </summary>
        protected override bool FindRetrievedMembers(Dimension dim, out List<MemberInfo> membersInChart)
        {
            int axis;
            int dimIdx;
            if(!this.FindRetrievedMembers(dim.UniqueName, out axis, out dimIdx))
            {
                membersInChart = null;
                return false;
            }
            membersInChart = this.Chart.RetrievedMembers[axis][dimIdx];

            return true;
        }

        /// <summary>
        /// Axes are searched in order (category, series, chart-area column, chart-area row,
        /// animation), and the first axis holding the hierarchy wins.
        /// </summary>
        private bool FindRetrievedMembers(string HierarchyUniqueName, out int axis, out int dim)
        {
            axis = -1;
            if(this.FindRetrievedMembers(Chart.CategoryAxis, HierarchyUniqueName, out dim))
            {
                axis = RetMemCategoriesIdx;
            }
            else if(this.FindRetrievedMembers(Chart.SeriesAxis, HierarchyUniqueName, out dim))
            {
                axis = RetMemSeriesIdx;
            }
            else if(this.FindRetrievedMembers(Chart.ChartAreaColumnAxis, HierarchyUniqueName, out dim))
            {
                axis = RetMemColumnsIdx;
            }
            else if(this.FindRetrievedMembers(Chart.ChartAreaRowAxis, HierarchyUniqueName, out dim))
            {
                axis = RetMemRowsIdx;
            }
            else if(this.FindRetrievedMembers(Chart.AnimationAxis, HierarchyUniqueName, out dim))
            {
                axis = RetMemAnimationIdx;
            }
            return axis != -1;
        }

        /// <summary>
        /// An undefined axis, or a hierarchy not on it, gives false and dim -1.
        /// </summary>
        private bool FindRetrievedMembers(SmallMultipleChart.Axis axis, string HierarchyUniqueName, out int dim)
        {
            if(SmallMultipleChart.AxisDefined(axis))
            {
                int dimIdx = axis.Hierarchies.IndexOf(HierarchyUniqueName);
                if(dimIdx != -1)
                {
                    dim = dimIdx;
                    return true;
                }
            }

            dim = -1;
            return false;
        }

        /// <summary>
        /// Resolves a grid cell to its MemberInfo, using the cell's axis, dimension and member
        /// index.
        /// </summary>
        public TalmeVio.Data.MemberInfo GetRetrievedMember(GridMemberCell pos)
        {
            return this.GetRetrievedMember(pos.Axis, pos.Dimension, pos.Member);
        }

        /// <summary>
        /// The position is remapped for business charts first. The remapped axis then chooses the
        /// retrieved-members list, and dim and mem index into it.
        /// </summary>
        private TalmeVio.Data.MemberInfo GetRetrievedMember(Axes axis, int dim, int mem)
        {
            UpdateMemberPosition(ref axis, ref dim, ref mem);
            int retMemIdx = AxisToRetMemPos(axis);

            List<MemberInfoList> members = Chart.RetrievedMembers[retMemIdx];
            return members[dim][mem];
        }

        /// <summary>
        /// Converts the report axis to a retrieved-members position for the shared remap. The
        /// converted axis itself is not handed back through axis.
        /// </summary>
        private void UpdateMemberPosition(ref Axes axis, ref int dim, ref int mem)
        {
            int retmemAxis = AxisToRetMemPos(axis);
            UpdateMemberPosition(ref retmemAxis, ref dim, ref mem);
        }

        /// <summary>
        /// Business charts delegate to a new SmallMultipleBusinessChartController on each call.
        /// Every other chart type leaves the three values unchanged.
        /// </summary>
        private void UpdateMemberPosition(ref int retmemAx, ref int dim, ref int mem)
        {
            if (Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.Business)
            {
                var bizChartController = new SmallMultipleBusinessChartController(this.DataEngine, this.Book, Chart);
                bizChartController.UpdateMemberPosition(ref retmemAx, ref dim, ref mem);
            }
        }

        /// <summary>
        /// Outputs fire when the chart has an output range, has a range to activate on selection,
        /// or sits on a dashboard sheet.
        /// </summary>
        public bool FireOutputs
        {
            get
            {
                return Chart.HasOutputRange || Chart.ActivateRangeOnSelection != null || Book.GetSheetForSmallMultipleChart(Chart)?.IsDashboard == true;
            }
        }

        /// <summary>
        /// Writes the members of the given axis into the range cells in order. Cells past the last
        /// member get null, which clears them only if clearBlank holds. Example: a 3-cell range and
        /// 2 members fill cells 1 and 2 and clear cell 3.
        /// </summary>
        public void OutputCells(Range rng, Axes axis, List<GridMemberCell> cells, Action<Range, string> setValue)
        {
            if(rng != null)
            {
                GridMemberCell[] filtered = cells.Where(c => c.Axis == axis).ToArray();

                int i = 0;
                // With no members at all, cells are cleared only if the chart is set to clear
                // output cells when nothing is selected.
                bool clearBlank = filtered.Length > 0 || Chart.ClearOutputCellsWithNoSelections;

                foreach(var cell in rng)
                {
                    string un = null;
                    if(i < filtered.Length)
                    {
                        TalmeVio.Data.MemberInfo mi = GetRetrievedMember(filtered[i]);
                        // The output type decides between unique name and caption.
                        un = Chart.OutputType == MemberSelectedOutputTypes.UniqueName ? mi.UniqueName : mi.Caption;
                    }

                    OutputUniqueName(cell, un, clearBlank, setValue);
                    i++;
                }
            }
        }

        /// <summary>
        /// A cell is written only when its value differs, so unchanged cells are not touched. New
        /// text is written with a leading apostrophe, while the comparison uses the bare name.
        /// </summary>
        private static void OutputUniqueName(Model.Range cell, string un, bool clearBlanks, Action<Model.Range, string> setValue)
        {
            var value = cell.Value; // called for every cell so cache it
            if(un == null)
            {
                if(value != null && clearBlanks)
                {
                    setValue(cell, null);
                }
            }
            else if(value == null || value.ToString() != un)
            {
                setValue(cell, "'" + un);
            }
        }

        /// <summary>
        /// Undoable wrapper. The description carries the requested legend type.
        /// </summary>
        public void SetLegendType(string LegendType)
        {
            string description = "Set Legend to " + LegendType;
            var action = CreateAction(description);
            this.SetLegendType(LegendType, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Left, Right, Top and Bottom enable the legend at that side. None disables it and keeps
        /// the current position. Any other string throws ArgumentException before any command is
        /// added. Undo restores the position and enabled state captured here.
        /// </summary>
        private void SetLegendType(string LegendType, Action action)
        {
            Positions toset;
            bool setEnabled;
            Positions previous = Chart.Template.Legend.Position;
            bool wasEnabled = Chart.Template.Legend.Enabled;

            switch(LegendType)
            {
                case "Left":
                    toset = Positions.Left;
                    setEnabled = true;
                    break;

                case "Right":
                    toset = Positions.Right;
                    setEnabled = true;
                    break;

                case "Top":
                    toset = Positions.Top;
                    setEnabled = true;
                    break;

                case "Bottom":
                    toset = Positions.Bottom;
                    setEnabled = true;
                    break;

                case "None":
                    toset = previous;
                    setEnabled = false;
                    break;

                default:
                    throw new ArgumentException("LegendType");
            }

            Command cmd = new Command
                (
                    execute : () => {this.SetLegendTypeExec(toset, setEnabled);},
                    undo: () => {this.SetLegendTypeExec(previous, wasEnabled);}
                );
            action.Commands.Add(cmd);
        }

        private void SetLegendTypeExec(Positions pos, bool enabled)
        {
            Chart.Template.Legend.Position = pos;
            Chart.Template.Legend.Enabled = enabled;
        }

        /// <summary>
        /// Undoable wrapper for data label visibility.
        /// </summary>
        public void SetLabelsVisible(bool vis)
        {
            string description = "Set data labels visibility to " + vis.ToString();
            var action = CreateAction(description);
            this.SetLabelsVisible(vis, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Only the primary value axis template's LabelVisible is changed, and undo puts back the
        /// value read here.
        /// </summary>
        private void SetLabelsVisible(bool vis, Action action)
        {
            bool prevVis = Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelVisible;

            Command cmd = new Command
                (
                    execute : () => { this.SetLabelsVisibleExec(vis); },
                    undo: () => { this.SetLabelsVisibleExec(prevVis); }
                );
            action.Commands.Add(cmd);
        }

        private void SetLabelsVisibleExec(bool vis)
        {
            Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelVisible = vis;
        }

        /// <summary>
        /// Undoable chart type change. The map type defaults to None and the business definition to
        /// Values.
        /// </summary>
        public void SetChartType(SmallMultipleChart.CustomChartTypes custType, SeriesChartType type, MarkerStyle markerStyle, MarkerStyleEx markerStyleEx, AxisType axisType, JavascriptChartOptions.MapPlotTypes mapType = JavascriptChartOptions.MapPlotTypes.None, BusinessChart.ChartDefs busType = BusinessChart.ChartDefs.Values)
        {
            var action = CreateAction("Change Chart Type");
            this.SetChartType(custType, type, markerStyle, markerStyleEx, axisType, mapType, busType, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Sets the chart type directly (or via new smalls multiples where required)
        /// </summary>
        /// <param name="custType"></param>
        /// <param name="type"></param>
        /// <param name="markerStyle"></param>
        /// <param name="markerStyleEx"></param>
        /// <param name="axisType"></param>
        /// <param name="mapType"></param>
        /// <param name="busType"></param>
        /// <param name="action"></param>
        private void SetChartType(SmallMultipleChart.CustomChartTypes custType, SeriesChartType type, MarkerStyle markerStyle, MarkerStyleEx markerStyleEx, AxisType axisType, JavascriptChartOptions.MapPlotTypes mapType, BusinessChart.ChartDefs busType, Action action)
        {
            // The edited value axis. Its series template is both the target of the change and what
            // undo restores from XML.
            AxisWithScaleTemplate axis = axisType == AxisType.Primary ? Chart.Template.ChartArea.AxisY : Chart.Template.ChartArea.AxisY2;

            // Lines don't have marker colours
            // Bubbles and Scatters do but they get overwritten by the actual data values anyway so makes no odds
            Color nonMarkerColor = Color.Empty;
            // Defaults for types that fall through the switch. Each case below overrides only the
            // values it needs.
            Borders.BorderStyles borderStyle = Borders.BorderStyles.None;
            int borderWidth = 0;
            int markerSize = 0;
            bool isXYChart = false;
            // Null means "leave HasZValues alone"; SetChartTypeExec then recomputes it only if the
            // XY flag changes.
            bool? hasZValues = null;
            bool isReversed = false;
            AxisType xAxis = AxisType.Primary;
            // The current blank handling is kept unless the Sankey line case changes it.
            var blanks = Chart.BlankValueHandling;

            switch(type)
            {
                case SeriesChartType.Line:
                case SeriesChartType.Spline:
                    switch(markerStyleEx)
                    {
                        case MarkerStyleEx.None:
                            // A Sankey-type line reverses the value axis, switches to the
                            // secondary category axis and draws blanks as zero.
                            if (custType == SmallMultipleChart.CustomChartTypes.SankeyType)
                            {
                                isReversed = true;
                                xAxis = AxisType.Secondary;
                                blanks = DisplayBlanksType.Zero;
                            }
                            nonMarkerColor = Color.Black;
                            markerStyle = MarkerStyle.None;
                            borderStyle = Borders.BorderStyles.Solid;
                            // Lines get a solid border, using the template's remembered line width
                            // or 3 when that is 0.
                            borderWidth = axis.SeriesTemplate.DefaultLineBorderWidth == 0 ? DefaultLineBorderWidth : axis.SeriesTemplate.DefaultLineBorderWidth;
                            break;
                        // For lines, Z-colour markers are 32 px and variable-size markers 16 px.
                        // In this switch, only these two cases set hasZValues, and both to true.
                        case MarkerStyleEx.ZColors:
                            hasZValues = true;
                            markerSize = 32;
                            break;
                        case MarkerStyleEx.VariableSize:
                            markerSize = 16;
                            break;
                    }
                    break;
                // Point series make the chart an XY chart. Plain points use 5 px markers, with
                // Z-colour and variable-size markers as for lines.
                case SeriesChartType.Point:
                    isXYChart = true;
                    switch(markerStyleEx)
                    {
                        case MarkerStyleEx.None:
                            markerSize = 5;
                            break;
                        case MarkerStyleEx.ZColors:
                            hasZValues = true;
                            markerSize = 32;
                            break;
                        case MarkerStyleEx.VariableSize:
                            markerSize = 16;
                            break;
                    }
                    break;
                // Every other type (columns, bars and so on) gets a black colour, no markers and
                // no border. isXYChart stays false, so leaving Point turns the XY flag off.
                default:
                    nonMarkerColor = Color.Black;
                    markerStyle = MarkerStyle.None;
                    borderStyle = Borders.BorderStyles.None;
                    borderWidth = 0;
                    break;
            }

            // increase bubbles and points if using a map
            if (mapType != JavascriptChartOptions.MapPlotTypes.City)
            {
                markerSize = 32;
            }

            // Undo restores the axis series template wholesale from this XML, along with the
            // chart-level flags captured next.
            string originalXml = axis.SeriesTemplate.Xml;
            bool originalIsXYChart = this.Chart.IsXYChart;
            bool originalHasZValues = this.Chart.HasZValues;
            SmallMultipleChart.CustomChartTypes originalCustType = this.Chart.CustomChartType;
            bool originalisReversed = axis.IsReversed;
            // The original category axis is inferred from whether the primary X axis is enabled.
            AxisType originalxAxis = this.Chart.Template.ChartArea.AxisX.Enabled ? AxisType.Primary : AxisType.Secondary;
            JavascriptChartOptions.MapPlotTypes originalMapType = this.Chart.JsOptions.MapType;
            // The undo overload does not read busType, so this fixed value has no effect.
            BusinessChart.ChartDefs originalbusType = BusinessChart.ChartDefs.Values;
            var originalBlanks = Chart.BlankValueHandling;

            // Both closures capture axis and read axis.SeriesTemplate when they run.
            Command cmd = new Command
                (
                    execute : () => {this.SetChartTypeExec(Chart, axis, isXYChart, hasZValues, custType, isReversed, xAxis, blanks, axis.SeriesTemplate, type, nonMarkerColor, markerStyle, markerStyleEx, markerSize, borderStyle, borderWidth, mapType, busType);},
                    undo: () => {this.SetChartTypeExec(Chart, axis, originalIsXYChart, originalHasZValues, originalCustType, originalisReversed, originalxAxis, originalBlanks, axis.SeriesTemplate, originalXml, originalMapType, originalbusType);}
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Applies the chart-level flags, then the category axis, then the template values, then
        /// the secondary axis visibility and the business setup, in that order.
        /// </summary>
        private void SetChartTypeExec(SmallMultipleChart smc, AxisWithScaleTemplate axis, bool isXYChart, bool? hasZValues, SmallMultipleChart.CustomChartTypes custType, bool isReversed, AxisType xAxis, DisplayBlanksType blanks, SeriesTemplate template, SeriesChartType type, Color nonMarkerColor, MarkerStyle markerStyle, MarkerStyleEx markerStyleEx, int markerSize, Borders.BorderStyles borderStyle, int borderWidth, JavascriptChartOptions.MapPlotTypes mapType, BusinessChart.ChartDefs busType)
        {
            bool wasXYChart = smc.IsXYChart;

            smc.CustomChartType = custType;
            smc.IsXYChart = isXYChart;
            // An explicit Z setting wins. Without one, a switch from XY to category chart
            // recomputes it. A cube needs an XYZ hierarchy. A relational source needs the dummy
            // measures hierarchy and more than one measure column. Switching into XY leaves
            // HasZValues unchanged.
            if(hasZValues != null)
            {
                smc.HasZValues = hasZValues.Value;
            }
            else if(smc.IsXYChart != wasXYChart)
            {
                if(!smc.IsXYChart)
                {
                    if(smc.DataSourceType == DataSourceTypes.Cube)
                    {
                        smc.HasZValues = !String.IsNullOrEmpty(smc.XYZHierarchy);
                    }
                    else
                    {
                        //relational
                        smc.HasZValues = smc.XYZHierarchy == "__dummyxl3measureshierarchy__" && smc.MeasureColumns.Count > 1; // the first is used for the series in an xy chart
                    }
                }
            }
            smc.JsOptions.MapType = mapType;
            axis.IsReversed = isReversed;
            smc.BlankValueHandling = blanks;

            // Exactly one of the two category axes is left enabled.
            if (xAxis == AxisType.Primary)
            {
                smc.Template.ChartArea.AxisX.Enabled = true;
                smc.Template.ChartArea.AxisX2.Enabled = false;
            }
            else
            {
                smc.Template.ChartArea.AxisX.Enabled = false;
                smc.Template.ChartArea.AxisX2.Enabled = true;
            }

            // make sure that the type is set last as other properties may be querying it before we set it
            template.Type = type;
            // Colour and border colour share one value, Empty for lines of marker types and black
            // otherwise.
            template.BorderColor = template.Color = nonMarkerColor;
            template.MarkerStyle = markerStyle;
            template.MarkerStyleEx = markerStyleEx;
            template.MarkerSize = markerSize;
            template.BorderStyle = borderStyle;
            template.BorderWidth = borderWidth; // this is how it was always done, so even though it's basically setting the default border width to what it should already be doing this must be done again to ensure the defaults are always applied.

            // Re-evaluates secondary axis visibility for the new chart type, for example to force
            // it on for Sankey.
            EnableY2Axis(); // ensures that the Y Axis associated with ChartType toggle is visible
            // Runs after template.Type is set, because the business part setup is handed
            // template.Type.
            SetupBusinessChart(custType,busType,template);

            // Drill-down charts keep drill indents and indicators off and make sure there is a 10
            // px indent size. Other charts just turn both flags off.
            AxisTemplate catAxis = Chart.Template.ChartArea.AxisX;
            if (ShouldDrillDown())
            {
                catAxis.IndentDrilledMembers = false;
                catAxis.ShowDrillIndicator = false;
                if (catAxis.IndentSize == 0)
                {
                    catAxis.IndentSize = 10;
                }
            }
            else
            {
                catAxis.IndentDrilledMembers = false;
                catAxis.ShowDrillIndicator = false;
            }
        }

        /// <summary>
        /// For a business chart, lays out the parts and series of the business chart definition in the chart's own series
        /// colours and axis and grid line colours, then gives the value axes' series templates the business default look.
        /// </summary>
        private void SetupBusinessChart(SmallMultipleChart.CustomChartTypes custType, BusinessChart.ChartDefs busType, SeriesTemplate template)
        {
            // Non-business chart types return without changes.
            if (custType != SmallMultipleChart.CustomChartTypes.Business)
            {
                return;
            }

            var axisX = Chart.Template.ChartArea.AxisX;
            // The flag is set on the new business controller before its parts are cleared and
            // rebuilt.
            var bizChartController = new SmallMultipleBusinessChartController(this.DataEngine, this.Book, Chart) { IsNewBusinessChart = true };
            bizChartController.ClearParts();
            // The parts take the chart's series colours and the category axis line and major grid
            // colours.
            bizChartController.SetupParts(busType, template.Type, Chart.Template.SeriesColors, axisX.LineColor, axisX.MajorGrid.LineColor);
            SetupBusinessChartDefaultAppearance();
        }

        /// <summary>
        /// Only DefaultLineBorderWidth is changed, and it is set to 0.
        /// </summary>
        private static void SetupBusinessChartSeriesTemplateDefaultAppearance(SeriesTemplate serTemplate)
        {
            serTemplate.DefaultLineBorderWidth = 0;
        }

        #region Undo Redo
        /// <summary>
        /// Undo form. It restores the flags and replaces the series template from XML, then
        /// re-evaluates the secondary axis. Category axis enabling and business parts are not
        /// touched.
        /// </summary>
        private void SetChartTypeExec(SmallMultipleChart smc, AxisWithScaleTemplate axis, bool isXYChart, bool hasZValues, SmallMultipleChart.CustomChartTypes custType, bool isReversed, AxisType xAxis, DisplayBlanksType blanks, SeriesTemplate template, string xml, JavascriptChartOptions.MapPlotTypes mapType, BusinessChart.ChartDefs busType)
        {
            smc.CustomChartType = custType;
            smc.IsXYChart = isXYChart;
            smc.HasZValues = hasZValues;
            smc.JsOptions.MapType = mapType;
            smc.BlankValueHandling = blanks;
            axis.IsReversed = isReversed;
            template.Xml = xml;

            this.EnableY2Axis(); // ensures that the Y Axis associated with ChartType toggle is visible
        }

        #endregion Undo Redo

        /// <summary>
        /// When the chart is not using the new small multiples but its type needs them (only
        /// Business does), it switches to a fast chart type through the undoable SetChartType. It
        /// keeps Map if the current type is Map and otherwise uses Column.
        /// </summary>
        public void ChartControlTypeChanged()
        {
            if(!Chart.UseNewSmallMultiples && RequiresNewSmallMultiples(Chart))
            {
                SeriesChartType newType = (Chart.Template.ChartArea.AxisY.SeriesTemplate.Type == SeriesChartType.Map) ? SeriesChartType.Map : SeriesChartType.Column;
                this.SetChartType(SmallMultipleChart.CustomChartTypes.FastChartType, newType, MarkerStyle.None, MarkerStyleEx.None, AxisType.Primary, TalmeVio.Model.SmallMultipleChart.JavascriptChartOptions.MapPlotTypes.City);
            }
        }

        /// <summary>
        /// Only the Business custom type needs the new small multiples.
        /// </summary>
        private static bool RequiresNewSmallMultiples(SmallMultipleChart Chart)
        {
            return (RequiresNewSmallMultiples(Chart.CustomChartType));
        }

        private static bool RequiresNewSmallMultiples(SmallMultipleChart.CustomChartTypes cct)
        {
            return cct == SmallMultipleChart.CustomChartTypes.Business;
        }

        /// <summary>
        /// One action replaces the chart with the copy's XML and connection, then adjusts the
        /// legend automatically.
        /// </summary>
        public void UpdateChart(SmallMultipleChart chartCopy)
        {
            var action = this.CreateAction("Change Chart Type");
            UpdateChart(chartCopy, action);
            UpdateAutoChanges(chartCopy, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Loads the chart from its XML; the connection, which the XML only names, is set back too.
        /// </summary>
        private void UpdateChartExec(string xml, Connection conn)
        {
            // The XML is loaded first, and then the connection is put back on the report the XML
            // created, if both exist.
            Chart.Xml = xml;
            if (conn != null && Chart.Report != null)
                Chart.Report.Connection = conn;
        }

        /// <summary>
        /// Both states are captured while the action is being built, so execute and undo each swap
        /// in a whole chart definition.
        /// </summary>
        private void UpdateChart(SmallMultipleChart chartCopy, Action action)
        {
            string newXml = chartCopy.Xml;
            Connection newconn = chartCopy.Report == null ? null : chartCopy.Report.Connection;

            string originalXml = this.Chart.Xml;
            Connection origconn = this.Chart.Report == null ? null : this.Chart.Report.Connection;

            Command cmd = new Command
                (
                    execute : () => { this.UpdateChartExec(newXml, newconn); },
                    undo: () => { this.UpdateChartExec(originalXml, origconn); }
                );
            action.Commands.Add(cmd);
        }

        private void UpdateAutoChanges(SmallMultipleChart chartCopy, Action action)
        {
            //this needs capturing at time of action creation in case of redos
            bool oldHasSeries = SmallMultipleChart.AxisDefined(Chart.SeriesAxis);

            // This command is added after the update command, so at execute time Chart already
            // holds the copy's axes when UpdateAutoChanges compares.
            Command cmd = new Command
                (
                    execute : () => { UpdateAutoChanges(chartCopy, oldHasSeries); },
                    undo: () => { } //only autosettings have changed, don't want to change back
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// When a series axis appears or disappears, and the copy is not a business chart, the
        /// legend is turned on or off to match on both the chart and the copy. Example: no series
        /// hierarchy before and one after enables the legend.
        /// </summary>
        private void UpdateAutoChanges(SmallMultipleChart chartCopy, bool oldHasSeries)
        {
            bool newHasSeries = SmallMultipleChart.AxisDefined(Chart.SeriesAxis);
            if(oldHasSeries != newHasSeries && chartCopy.CustomChartType != SmallMultipleChart.CustomChartTypes.Business)
            {
                //technically should be undoable too, but changes to axis are not undoable either
                // changes too many places to do now, not worth it
                chartCopy.Template.Legend.Enabled = Chart.Template.Legend.Enabled = newHasSeries;
            }
        }

        #region Axes

        /// <summary>
        /// Undoable exchange of the hierarchy lists of two chart axes.
        /// </summary>
        public void SwapAxes(Axes axis1, Axes axis2)
        {
            var action = CreateAction("Swap Axes");
            this.SwapAxes(axis1, axis2, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo runs the same swap, because swapping twice restores the original layout.
        /// </summary>
        private void SwapAxes(Axes axis1, Axes axis2, Action action)
        {
            Command cmd = new Command
                (
                    execute : () => { this.SwapAxesExec(axis1, axis2); },
                    undo: () => { this.SwapAxesExec(axis1, axis2); }
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Both lists are read before either is set, so the list objects themselves trade places.
        /// They are not copied.
        /// </summary>
        private void SwapAxesExec(Axes axis1, Axes axis2)
        {
            List<string> hiers1 = GetHiers(axis1, true);
            List<string> hiers2 = GetHiers(axis2, true);
            SetHiers(axis1, hiers2);
            SetHiers(axis2, hiers1);
        }

        /// <summary>
        /// Returns the chart axis's own list. An unknown axis throws, or returns null when
        /// throwOnUnknown is false.
        /// </summary>
        private List<string> GetHiers(Axes axis, bool throwOnUnknown = true)
        {
            switch(axis)
            {
                case Axes.Rows:
                    return Chart.CategoryAxis.Hierarchies;
                case Axes.Columns:
                    return Chart.SeriesAxis.Hierarchies;
                case Axes.Pages:
                    return Chart.ChartAreaColumnAxis.Hierarchies;
                case Axes.Chapters:
                    return Chart.ChartAreaRowAxis.Hierarchies;
                case Axes.Animation:
                    return Chart.AnimationAxis.Hierarchies;
                default:
                    if(throwOnUnknown)
                    {
                        throw new NotImplementedException(String.Format("'{0}' is not a recognised {1}.", axis, "axis"));
                    }
                    return null;
            }
        }

        /// <summary>
        /// Replaces the chart axis's list with the one given. An unknown axis throws.
        /// </summary>
        private void SetHiers(Axes axis, List<string> hiers)
        {
            switch(axis)
            {
                case Axes.Rows:
                    Chart.CategoryAxis.Hierarchies = hiers;
                    break;
                case Axes.Columns:
                    Chart.SeriesAxis.Hierarchies = hiers;
                    break;
                case Axes.Pages:
                    Chart.ChartAreaColumnAxis.Hierarchies = hiers;
                    break;
                case Axes.Chapters:
                    Chart.ChartAreaRowAxis.Hierarchies = hiers;
                    break;
                case Axes.Animation:
                    Chart.AnimationAxis.Hierarchies = hiers;
                    break;
                default:
                    throw new NotImplementedException(String.Format("'{0}' is not a recognised {1}.", axis, "axis"));
            }
        }

        #endregion Axes

        #region Excluded Tuples

        /// <summary>
        /// Undoable exclusion of member tuples from the report.
        /// </summary>
        public void ExcludeTuple(List<List<string>> tuples)
        {
            var action = CreateAction("Exclude Tuples");
            this.ExcludeTuple(tuples, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Execute only appends, so undo trims the list from the end back to the count captured
        /// here.
        /// </summary>
        private void ExcludeTuple(List<List<string>> tuples, Action action)
        {
            int originalCount = Chart.Report.ExcludedTuples.Count;

            Command cmd = new Command
                (
                    execute : () => { this.ExcludeTupleExec(tuples); },
                    undo: () => { this.IncludeTupleExec(originalCount); }
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Tuples whose members or dimensionality cannot be resolved are skipped, because unknown
        /// members are not allowed here.
        /// </summary>
        private void ExcludeTupleExec(List<List<string>> tuples)
        {
            foreach(List<string> members in tuples)
            {
                var tuple = new Data.ReportDefinition.Tuple();
                if(TryBuildCubeTuple(members, tuple, false))
                {
                    Chart.Report.ExcludedTuples.Add(tuple);
                }
            }
        }

        /// <summary>
        /// Removes from the end until the list is no longer than the required count.
        /// </summary>
        private void IncludeTupleExec(int RequiredTupleCount)
        {
            while(Chart.Report.ExcludedTuples.Count > RequiredTupleCount && Chart.Report.ExcludedTuples.Count > 0)
            {
                Chart.Report.ExcludedTuples.RemoveAt(Chart.Report.ExcludedTuples.Count - 1);
            }
        }

        #endregion Excluded Tuples

        #region Series Customisation

        /// <summary>
        /// Toggles each tuple inside one action: no customisation, or Primary, goes to Secondary,
        /// and Secondary goes to Primary.
        /// </summary>
        public void SetSeriesAxis(List<List<string>> tuples)
        {
            var action = CreateAction("Change Series Axis");
            foreach(List<string> tuple in tuples)
            {
                CustomisedTuple existing = Chart.CustomisedTuples.FindByTuple(tuple, CustomisedTuple.Types.Series);
                // The current axis is read while building, before any command of this action runs.
                AxisType axisType = existing == null || existing.Axis == AxisType.Primary ? AxisType.Secondary : AxisType.Primary;
                this.SetSeriesAxis(tuple, axisType, action);
            }
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undoable move of one series tuple to the given value axis.
        /// </summary>
        public void SetSeriesAxis(IList<string> tuple, AxisType axisType)
        {
            var action = CreateAction("Change Series Axis");
            this.SetSeriesAxis(tuple, axisType, action);
            ExecuteAndAddAction(action);
        }

        private void SetSeriesAxis(IList<string> tuple, AxisType axisType, Action action)
        {
            // Undo sets the opposite axis rather than a captured one. For a tuple never
            // customised, moving to Secondary undoes to Primary, and if the customisation is then
            // empty it is removed.
            AxisType otherAxis = axisType == AxisType.Primary ? AxisType.Secondary : AxisType.Primary;

            Command cmd = new Command
                (
                    execute : () => { this.SetSeriesAxisExec(tuple, axisType); },
                    undo: () => { this.SetSeriesAxisExec(tuple, otherAxis); }
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Finds or creates the series customisation and sets its axis. The customisation is
        /// dropped if nothing else is customised on it, and then the secondary axis visibility is
        /// updated.
        /// </summary>
        public void SetSeriesAxisExec(IList<string> tuple, AxisType axisType)
        {
            CustomisedTuple customised = FindOrCreateTuple(tuple);
            customised.Axis = axisType;
            if(customised.IsEmpty)
            {
                Chart.CustomisedTuples.Remove(customised);
            }
            EnableY2Axis();
        }

        /// <summary>
        /// Sankey charts always show the secondary axis. Otherwise it is shown only while any
        /// series customisation sits on Secondary.
        /// </summary>
        private void EnableY2Axis()
        {
            if(Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.SankeyType)
            {
                Chart.Template.ChartArea.AxisY2.Enabled = true;
                return;
            }

            var secondaryTuples = Chart.CustomisedTuples.Where(t => t.Type == CustomisedTuple.Types.Series && t.Axis == AxisType.Secondary);
            Chart.Template.ChartArea.AxisY2.Enabled = secondaryTuples.Any();
        }

        /// <summary>
        /// Undoable per-series chart type override; a null type removes the override.
        /// </summary>
        public void SetSeriesChartType(List<string> tuple, SeriesChartType? type)
        {
            var action = CreateAction("Change Series Type");
            this.SetSeriesChartType(tuple, type, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo restores the override type found now. With no existing override that is null, which
        /// removes the override again.
        /// </summary>
        private void SetSeriesChartType(IList<string> tuple, SeriesChartType? type, Action action)
        {
            CustomisedTuple existing = Chart.CustomisedTuples.FindByTuple(tuple, CustomisedTuple.Types.Series);
            SeriesChartType? otherType = existing != null && existing.SeriesTemplate != null ? existing.SeriesTemplate.ChartType : null;

            Command cmd = new Command
                (
                    execute : () => { this.SetSeriesChartTypeExec(tuple, type); },
                    undo: () => { this.SetSeriesChartTypeExec(tuple, otherType); }
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Sets the override type and adjusts the border overrides to fit it. The customisation is
        /// removed if the result is empty.
        /// </summary>
        public void SetSeriesChartTypeExec(IList<string> tuple, SeriesChartType? type)
        {
            CustomisedTuple customised = FindOrCreateTuple(tuple);
            if(customised.SeriesTemplate == null)
            {
                customised.SeriesTemplate = new CustomSeriesTemplate();
            }

            // Without an override, the previous type is the type of the template for the tuple's
            // axis.
            SeriesChartType previousType = customised.SeriesTemplate.ChartType ??
                (customised.Axis == AxisType.Primary ? Chart.Template.ChartArea.AxisY.SeriesTemplate.Type : Chart.Template.ChartArea.AxisY2.SeriesTemplate.Type);

            customised.SeriesTemplate.ChartType = type;

            // A null type clears the border overrides. A Line ensures a solid border and a width
            // from the primary template's default line width. Moving away from Line clears the
            // border overrides it had added.
            if(type == null)
            {
                customised.SeriesTemplate.BorderStyle = null;
                customised.SeriesTemplate.BorderWidth = null;
            }
            else if(type == SeriesChartType.Line)
            {
                if((customised.SeriesTemplate.BorderStyle ?? Borders.BorderStyles.None) == Borders.BorderStyles.None)
                {
                    customised.SeriesTemplate.BorderStyle = Borders.BorderStyles.Solid;
                }
                if((customised.SeriesTemplate.BorderWidth ?? 0) == 0)
                {
                    customised.SeriesTemplate.BorderWidth = Chart.Template.ChartArea.AxisY.SeriesTemplate.DefaultLineBorderWidth;
                }
            }
            else if(previousType == SeriesChartType.Line)
            {
                customised.SeriesTemplate.BorderStyle = null;
                customised.SeriesTemplate.BorderWidth = null;
            }

            if(customised.IsEmpty)
            {
                Chart.CustomisedTuples.Remove(customised);
            }
        }

        /// <summary>
        /// Undoable replacement of a series' style and text customisation.
        /// </summary>
        public void SetSeriesAppearance(List<string> tuple, CustomSeriesTemplate template)
        {
            var action = CreateAction("Change Series Appearance");
            this.SetSeriesAppearance(tuple, template, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo re-applies the template that was there before. Null means none, and copying from
        /// null clears every field.
        /// </summary>
        private void SetSeriesAppearance(IList<string> tuple, CustomSeriesTemplate template, Action action)
        {
            CustomisedTuple existing = Chart.CustomisedTuples.FindByTuple(tuple, CustomisedTuple.Types.Series);
            CustomSeriesTemplate otherTemplate = existing == null ? null : existing.SeriesTemplate;

            Command cmd = new Command
                (
                    execute : () => { this.SetSeriesAppearanceExec(tuple, template); },
                    undo: () => { this.SetSeriesAppearanceExec(tuple, otherTemplate); }
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Copies both style and text fields, then removes the customisation if it ends up empty.
        /// </summary>
        private void SetSeriesAppearanceExec(IList<string> tuple, CustomSeriesTemplate template)
        {
            CustomisedTuple customised = FindOrCreateTuple(tuple);
            if(customised.SeriesTemplate == null)
            {
                customised.SeriesTemplate = new CustomSeriesTemplate();
            }

            CopyTemplateSettings(template, customised, true, true);

            if(customised.IsEmpty)
            {
                Chart.CustomisedTuples.Remove(customised);
            }
        }

        /// <summary>
        /// Area coordinates leave the category and series slots at -1 and fill slots 2 and 3 with
        /// column and row. The type used is ChartAreaLightnessAdjustment.
        /// </summary>
        public void SetAreaAppearance(int column, int row, CustomSeriesTemplate template, CustomisedTuple.ApplyToTypes applyTo)
        {
            int[] coords = new int[] { -1, -1, column, row };
            SetAppearance(coords, true, CustomisedTuple.Types.ChartAreaLightnessAdjustment, template, applyTo);
        }

        /// <summary>
        /// A category-only coordinate is stored as a DataPoint customisation.
        /// </summary>
        public void SetCategoryAppearance(int category, CustomSeriesTemplate template, CustomisedTuple.ApplyToTypes applyTo)
        {
            int[] coords = new int[] { category };
            SetAppearance(coords, true, CustomisedTuple.Types.DataPoint, template, applyTo);
        }

        /// <summary>
        /// Undoable appearance change for a customisation found by coordinates.
        /// </summary>
        public void SetAppearance(int[] coords, bool exactMatch, CustomisedTuple.Types type, CustomSeriesTemplate template, CustomisedTuple.ApplyToTypes applyTo)
        {
            var action = CreateAction("Change Coords Appearance");
            this.SetAppearance(coords, exactMatch, type, template, applyTo, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo re-applies the previous template with the new applyTo, because the previous ApplyTo
        /// is not captured here.
        /// </summary>
        private void SetAppearance(int[] coords, bool exactMatch, CustomisedTuple.Types type, CustomSeriesTemplate template, CustomisedTuple.ApplyToTypes applyTo, Action action)
        {
            CustomisedTuple existing = Chart.CustomisedTuples.FindByIndex(coords, exactMatch, type);
            CustomSeriesTemplate otherTemplate = existing == null ? null : existing.SeriesTemplate;

            Command cmd = new Command
                (
                    execute : () => { this.SetAppearanceExec(coords, exactMatch, type, template, applyTo); },
                    undo: () => { this.SetAppearanceExec(coords, exactMatch, type, otherTemplate, applyTo); }
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// A missing customisation is created with 1-based coordinates for every slot that is not
        /// -1. Style and text are then replaced, and it is removed if empty.
        /// </summary>
        private void SetAppearanceExec(int[] coords, bool exactMatch, CustomisedTuple.Types type, CustomSeriesTemplate template, CustomisedTuple.ApplyToTypes applyTo)
        {
            CustomisedTuple tuple = Chart.CustomisedTuples.FindByIndex(coords, exactMatch, type);
            if(tuple == null)
            {
                tuple = new CustomisedTuple
                {
                    Type = type,
                    TupleCoordinates = new Dictionary<int, IVariable<int>>()
                };
                for(int i = 0; i < coords.Length; i++)
                {
                    if(coords[i] != -1)
                    {
                        tuple.TupleCoordinates[i] = new IntVariable(GetTupleCoordinateFromIndex(coords[i]));
                    }
                }
                Chart.CustomisedTuples.Add(tuple);
            }

            if(tuple.SeriesTemplate == null)
            {
                tuple.SeriesTemplate = new CustomSeriesTemplate();
            }

            CopyTemplateSettings(template, tuple, true, true);
            tuple.ApplyTo = applyTo;

            if(tuple.IsEmpty)
            {
                Chart.CustomisedTuples.Remove(tuple);
            }
        }

        /// <summary>
        /// Every field is overwritten, and a null template sets each to null through ?., which can
        /// leave the tuple empty so that callers remove it. Example: undoing the first
        /// customisation of a series passes null and clears it.
        /// </summary>
        private static void CopyTemplateSettings(CustomSeriesTemplate template, CustomisedTuple tup, bool copyStyle = true, bool copyText = true)
        {
            if(copyStyle)
            {
                tup.SeriesTemplate.Color = template?.Color;
                tup.SeriesTemplate.BorderColor = template?.BorderColor;
                tup.SeriesTemplate.BorderStyle = template?.BorderStyle;
                tup.SeriesTemplate.BorderWidth = template?.BorderWidth;
                tup.SeriesTemplate.MarkerColor = template?.MarkerColor;
                tup.SeriesTemplate.MarkerStyle = template?.MarkerStyle;
                tup.SeriesTemplate.MarkerSize = template?.MarkerSize;
                tup.SeriesTemplate.MarkerBorderColor = template?.MarkerBorderColor;
                tup.SeriesTemplate.MarkerBorderWidth = template?.MarkerBorderWidth;
                tup.SeriesTemplate.FillPattern = template?.FillPattern;
                tup.SeriesTemplate.FillColor = template?.FillColor;
                tup.SeriesTemplate.LightnessAdjustment = template?.LightnessAdjustment;
            }
            if(copyText)
            {
                tup.SeriesTemplate.ToolTipText = template?.ToolTipText;
                tup.SeriesTemplate.ToolTipHtml = template?.ToolTipHtml;
                tup.SeriesTemplate.LabelText = template?.LabelText;
                tup.SeriesTemplate.LabelEnabled = template?.LabelEnabled;
            }
        }

        /// <summary>
        /// Undoable data-point appearance change; tooltips and labels are kept.
        /// </summary>
        public void SetDataPointAppearance(int[] indexes, CustomSeriesTemplate template, CustomisedTuple.ApplyToTypes applyTo)
        {
            var action = CreateAction("Change DataPoint Appearance");
            this.SetDataPointAppearance(indexes, template, applyTo, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo captures both the previous template and the previous ApplyTo, or the enum default
        /// when none existed.
        /// </summary>
        private void SetDataPointAppearance(int[] indexes, CustomSeriesTemplate template, CustomisedTuple.ApplyToTypes applyTo, Action action)
        {
            CustomisedTuple existing = Chart.CustomisedTuples.FindByIndex(indexes, true, CustomisedTuple.Types.DataPoint);
            CustomSeriesTemplate otherTemplate = existing == null ? null : existing.SeriesTemplate;
            CustomisedTuple.ApplyToTypes otherApplyTo = existing == null ? default(CustomisedTuple.ApplyToTypes) : existing.ApplyTo;

            Command cmd = new Command
                (
                    execute : () => { this.SetDataPointAppearanceExec(indexes, template, applyTo); },
                    undo: () => { this.SetDataPointAppearanceExec(indexes, otherTemplate, otherApplyTo); }
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Only style fields are copied (copyText false), so tooltip and label overrides survive.
        /// </summary>
        public void SetDataPointAppearanceExec(int[] indexes, CustomSeriesTemplate template, CustomisedTuple.ApplyToTypes applyTo)
        {
            CustomisedTuple customised = FindOrCreateTuple(indexes, CustomisedTuple.Types.DataPoint);
            if(customised.SeriesTemplate == null)
            {
                customised.SeriesTemplate = new CustomSeriesTemplate();
            }

            CopyTemplateSettings(template, customised, true, false);
            customised.ApplyTo = applyTo;

            if(customised.IsEmpty)
            {
                Chart.CustomisedTuples.Remove(customised);
            }
        }

        /// <summary>
        /// Series customisations are matched by member names. A new one is created and registered
        /// when none matches.
        /// </summary>
        public CustomisedTuple FindOrCreateTuple(IList<string> tuple)
        {
            CustomisedTuple customised = Chart.CustomisedTuples.FindByTuple(tuple, CustomisedTuple.Types.Series);
            if(customised == null)
            {
                customised = CreateTuple(tuple);
            }
            return customised;
        }

        /// <summary>
        /// Cube sources resolve each name into a tuple. With unknown members allowed the build
        /// succeeds, so the tuple is added. Other sources store each name as both unique name and
        /// caption.
        /// </summary>
        private CustomisedTuple CreateTuple(IList<string> tuple)
        {
            var customised = new CustomisedTuple();
            if(Chart.DataSourceType == DataSourceTypes.Cube)
            {
                if(TryBuildCubeTuple(tuple, customised.Tuple, true))
                {
                    Chart.CustomisedTuples.Add(customised);
                }
            }
            else
            {
                foreach(string memberName in tuple)
                {
                    var member = new Member();
                    member.UniqueName = member.Caption = memberName;
                    customised.Tuple.Selections.Add(member);
                }
                Chart.CustomisedTuples.Add(customised);
            }
            return customised;
        }

        /// <summary>
        /// Index customisations match exactly on coordinates and type.
        /// </summary>
        public CustomisedTuple FindOrCreateTuple(int[] indexes, CustomisedTuple.Types type)
        {
            CustomisedTuple customised = Chart.CustomisedTuples.FindByIndex(indexes, true, type);
            if(customised == null)
            {
                customised = CreateTuple(indexes, type);
            }
            return customised;
        }

        /// <summary>
        /// Coordinates are stored 1-based, and slots given as -1 are left out of the dictionary.
        /// </summary>
        private CustomisedTuple CreateTuple(int[] indexes, CustomisedTuple.Types type)
        {
            var customised = new CustomisedTuple
            {
                Type = type,
                TupleCoordinates = new Dictionary<int, IVariable<int>>()
            };
            for(int i = 0; i < indexes.Length; i++)
            {
                if(indexes[i] != -1)
                {
                    customised.TupleCoordinates[i] = new IntVariable(GetTupleCoordinateFromIndex(indexes[i]));
                }
            }
            Chart.CustomisedTuples.Add(customised);
            return customised;
        }

        /// <summary>
        /// Stored coordinates are 1-based: index 0 becomes 1.
        /// </summary>
        private int GetTupleCoordinateFromIndex(int i)
        {
            return i + 1;
        }

        /// <summary>
        /// Resolves each member name through the data engine. When unknown members are allowed,
        /// unresolved names become plain members, and a failed tuple rebuild falls back to guessed
        /// hierarchy names. When they are not allowed, either failure returns false.
        /// </summary>
        private bool TryBuildCubeTuple(IEnumerable<string> tuple, Data.ReportDefinition.Tuple tup, bool allowUnknownMembers)
        {
            foreach(string memberName in tuple)
            {
                SelectionItem item;
                try
                {
                    // Only a MetadataException is treated as "unknown member"; any other exception
                    // propagates.
                    item = DataEngine.InitMember(Chart.Report.Connection, memberName);
                }
                catch(TalmeVio.Data.Access.MetadataException)
                {
                    if(!allowUnknownMembers)
                    {
                        return false;
                    }
                    var member = new Member();
                    member.UniqueName = memberName;
                    member.Caption = memberName;
                    item = member;
                }
                tup.Selections.Add(item);
            }

            // The dimensionality guess uses one guessed hierarchy unique name per member name, in
            // the same order.
            if(!DataEngine.TryRebuildTuple(Chart.Report.Connection, tup))
            {
                if(!allowUnknownMembers)
                {
                    return false;
                }
                tup.Dimensionality = tuple.Select(mem => DataEngine.GuessHierarchyUniqueName(Chart.Report.Connection, mem)).ToArray();
            }
            return true;
        }

        #endregion Series Customisation

        #region New Charts

        /// <summary>
        /// A duplicated chart gets a new Guid and has its report's connection, or failing that its
        /// query's, updated through the workbook.
        /// </summary>
        public static void UpdateNewDuplicatedChart(Workbook book, SmallMultipleChart chart)
        {
            chart.Guid = Guid.NewGuid();
            if(chart.Report != null)
            {
                book.UpdateConnection(chart.Report);
            }
            else if(chart.Query != null)
            {
                book.UpdateConnection(chart.Query);
            }
        }

        /// <summary>
        /// Range-backed chart with the default measure column setup.
        /// </summary>
        public static void SetupNewRangeChart(SmallMultipleChart smc, Range range, List<RowsetColumn> availableColumns)
        {
            smc.DataSourceType = DataSourceTypes.Range;
            smc.DataRange = range;
            SetupDefaultMeasureColumns(smc, availableColumns);
        }

        /// <summary>
        /// Table-query-backed chart with the default measure column setup.
        /// </summary>
        public static void SetupNewSqlChart(SmallMultipleChart smc, ITableQuery query, List<RowsetColumn> availableColumns)
        {
            smc.DataSourceType = DataSourceTypes.TableQuery;
            smc.Query = query;
            SetupDefaultMeasureColumns(smc, availableColumns);
        }

        /// <summary>
        /// Builds a fresh report with defaults. If the filters hold a Date-type dimension, its
        /// XL3_DEFAULT_HIERARCHY property names a hierarchy, which moves to Rows as the category
        /// axis and shows the default member's children.
        /// </summary>
        public static void SetupNewCubeChart(DataEngine dataEngine, Connection connection, SmallMultipleChart smc)
        {
            smc.Report = dataEngine.BuildReport(connection, false);
            ReportController.InitReportDefaults(smc.Report);

            Dimension timeDim = smc.Report.Axes[Axes.Filters].Dimensions.FirstOrDefault(d => d.DimensionType == DimensionTypes.Date);
            if(timeDim != null)
            {
                string hierName = dataEngine.GetDimProp(connection, timeDim.DimensionUniqueName, "XL3_DEFAULT_HIERARCHY");
                Dimension hier;
                // Nothing changes if the named hierarchy is not found in the report.
                if(smc.Report.TryFindDimension(hierName, out hier))
                {
                    smc.CategoryAxis.Hierarchies = new List<string>(new[] { hierName });
                    hier.Move(Axes.Rows);
                    hier.MemberSelections.Add(new MemberSelection(new DefaultMember(), MemberSelectionType.Children, 0));
                }
            }
        }

        /// <summary>
        /// Non-cube charts use the dummy measures hierarchy. The first numeric column becomes a
        /// summed measure; with none, the chart starts with no measures.
        /// </summary>
        private static void SetupDefaultMeasureColumns(SmallMultipleChart smc, List<RowsetColumn> availableColumns)
        {
            smc.XYZHierarchy = "__dummyxl3measureshierarchy__";
            smc.MeasureColumns.Clear();

            RowsetColumn firstNumeric = availableColumns.FirstOrDefault(col => col.DataType == DataTypes.Numeric);
            if(firstNumeric != null)
            {
                smc.MeasureColumns.Add(new MeasureColumn(firstNumeric.FieldName, AggregateTypes.Sum));
            }
        }

        #endregion New Charts

        /// <summary>
        /// Files are written under ImagePhysicalDirectory. Returned paths are ImageChartDirectory
        /// followed directly by the file name, with no separator added.
        /// </summary>
        public static string ImagePhysicalDirectory { get; set; }

        public static string ImageChartDirectory { get; set; }

        /// <summary>
        /// Ensures a blank.png exists in the physical image directory and
        /// returns the relative directory inc file name.
        /// </summary>
        private static string DrawBlankPixel()
        {
            // The 1 x 1 image is written only if it is not on disk yet. Zero-size markers reuse
            // it.
            const string file = "blank.png";
            string path = Path.Combine(ImagePhysicalDirectory, file);
            if(!File.Exists(path))
            {
                using(var bmp = new Bitmap(1, 1))
                {
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return ImageChartDirectory + file;
        }

        /// <summary>
        /// Ring markers are cached as ring_&lt;argb&gt;_&lt;size&gt;_&lt;width&gt;.png, the pattern
        /// GetHighlightedImage parses. A size of 0 returns the blank pixel, and an existing file is
        /// reused without redrawing.
        /// </summary>
        public static string DrawRing(Color Color, int Size, int Width)
        {
            if(Size == 0)
            {
                return DrawBlankPixel();
            }

            string file = "ring_" + Color.ToArgb().ToString(CultureInfo.InvariantCulture) + "_" + Size.ToString(CultureInfo.InvariantCulture) + "_" + Width.ToString(CultureInfo.InvariantCulture) + ".png";
            string path = Path.Combine(ImagePhysicalDirectory, file);
            if(!File.Exists(path))
            {
                using(Bitmap bmp = new Bitmap(Size, Size))
                {
                    using(Graphics g = Graphics.FromImage(bmp))
                    {
                        using(Pen p = new Pen(Color, Width))
                        {
                            // Example: width 3 gives an offset of 1, and a 16 px image gets the
                            // ellipse rectangle (1, 1, 13, 13), so the stroke stays inside the
                            // bitmap.
                            int bounds = (Width - 1) / 2; // to centre the ring
                            Rectangle r = new Rectangle(bounds, bounds, bmp.Width - Width, bmp.Height - Width);
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.DrawEllipse(p, r);
                            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
            }

            return ImageChartDirectory + file;
        }

        /// <summary>
        /// Filled circles are cached as circle_&lt;argb&gt;_&lt;size&gt;.png, the other pattern
        /// GetHighlightedImage parses.
        /// </summary>
        public static string DrawCircle(Color Color, int Size)
        {
            if(Size == 0)
            {
                return DrawBlankPixel();
            }

            string file = "circle_" + Color.ToArgb().ToString(CultureInfo.InvariantCulture) + "_" + Size.ToString(CultureInfo.InvariantCulture) + ".png";
            string path = Path.Combine(ImagePhysicalDirectory, file);
            if(!File.Exists(path))
            {
                using(Bitmap bmp = new Bitmap(Size, Size))
                {
                    using(Graphics g = Graphics.FromImage(bmp))
                    {
                        using(SolidBrush s = new SolidBrush(Color))
                        {
                            // Width and height are reduced by 1 so the anti-aliased ellipse fits
                            // inside the bitmap's pixels.
                            Rectangle r = new Rectangle(0, 0, bmp.Width - 1, bmp.Height - 1);
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.FillEllipse(s, r);
                            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
            }

            return ImageChartDirectory + file;
        }

        /// <summary>
        /// Maps the border style to a GDI+ dash style before drawing.
        /// </summary>
        public static string DrawCircleWithBorder(Color Color, int Size, Color borderColor,int borderWidth, Borders.BorderStyles borderStyle)
        {
            return DrawCircleWithBorder(Color, Size, borderColor, borderWidth, ConvertDashStyle(borderStyle));
        }
        /// <summary>
        /// The file is saved after the fill and saved again after the border, so it ends up with
        /// both.
        /// </summary>
        public static string DrawCircleWithBorder(Color Color, int Size, Color borderColor, int borderWidth,System.Drawing.Drawing2D.DashStyle borderStyle)
        {
            if (Size == 0)
            {
                return DrawBlankPixel();
            }

            // The name also encodes the border colour, width and integer dash style. Its first
            // segment is "circleborder", which GetHighlightedImage does not recognise, so such
            // images are never redrawn for highlights.
            string file = "circleborder_" + Color.ToArgb().ToString(CultureInfo.InvariantCulture) + "_" + Size.ToString(CultureInfo.InvariantCulture) + "_" + borderColor.ToArgb().ToString(CultureInfo.InvariantCulture) + "_" + borderWidth.ToString(CultureInfo.InvariantCulture) + "_" + ((int)borderStyle).ToString(CultureInfo.InvariantCulture) + ".png";
            string path = Path.Combine(ImagePhysicalDirectory, file);
            if (!File.Exists(path))
            {
                using (Bitmap bmp = new Bitmap(Size, Size))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        using (SolidBrush s = new SolidBrush(Color))
                        {
                            Rectangle r = new Rectangle(0, 0, bmp.Width - 1, bmp.Height - 1);
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.FillEllipse(s, r);
                            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        using (Pen p = new Pen(borderColor, borderWidth))
                        {
                            p.DashStyle = borderStyle;
                            int bounds = (borderWidth - 1) / 2; // to centre the ring
                            Rectangle r = new Rectangle(bounds, bounds, bmp.Width - borderWidth, bmp.Height - borderWidth);
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.DrawEllipse(p, r);
                            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
            }

            return ImageChartDirectory + file;
        }
        /// <summary>
        /// Dotted maps to Dot and Dashed to Dash; every other border style draws Solid.
        /// </summary>
        private static System.Drawing.Drawing2D.DashStyle ConvertDashStyle(Borders.BorderStyles borderStyle)
        {
            switch(borderStyle)
            {
                case Borders.BorderStyles.Dotted:
                    return System.Drawing.Drawing2D.DashStyle.Dot;
                case Borders.BorderStyles.Dashed:
                    return System.Drawing.Drawing2D.DashStyle.Dash;
            }
            return System.Drawing.Drawing2D.DashStyle.Solid;
        }

        /// <summary>
        /// Parses a ring or circle file name and redraws it with the level's alpha, and for rings
        /// with the level's width. Example: ring_&lt;argb&gt;_16_1 at High becomes a 16 px ring
        /// drawn 2 px wide at full alpha. Null, empty or unrecognised names come back unchanged.
        /// </summary>
        private static String GetHighlightedImage(String original, HighlightLevels level)
        {
            if(String.IsNullOrEmpty(original))
            {
                return original;
            }

            var parts = Path.GetFileNameWithoutExtension(original).Split('_');
            switch(parts[0])
            {
                case "ring":
                    // The stored width is parsed but then replaced by the level's width.
                    Color c = Color.FromArgb(Convert.ToInt32(parts[1]));
                    int size = Convert.ToInt32(parts[2]);
                    int width = Convert.ToInt32(parts[3]);
                    c = GetHighlightColor(c, level != HighlightLevels.Low);
                    width = level == HighlightLevels.High ? HighlightRingWidth : RingWidth;
                    return DrawRing(c, size, width);

                case "circle":
                    Color fCol = Color.FromArgb(Convert.ToInt32(parts[1]));
                    int fSize = Convert.ToInt32(parts[2]);
                    fCol = GetHighlightColor(fCol, level != HighlightLevels.Low);
                    return DrawCircle(fCol, fSize);

                default:
                    return original;
            }
        }
        #region Drill Downs

        /// <summary>
        /// Undoable removal of all drills.
        /// </summary>
        public void ClearDrills()
        {
            var action = this.CreateAction("Clear Drills");
            this.ClearDrills(action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo reloads the full chart XML and connection captured before the drills were cleared.
        /// </summary>
        private void ClearDrills(Action action)
        {
            String originalXml = this.Chart.Xml;
            Connection origconn = this.Chart.Report == null ? null : this.Chart.Report.Connection;

            var cmd = new Command
                (
                    execute : () => { this.ClearDrillsExec(); },
                    undo: () => { this.UpdateChartExec(originalXml, origconn); }
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Performs the execute() for ClearDrills.
        /// </summary>
        private void ClearDrillsExec()
        {
            // Drills exist only on cube reports; other sources do nothing.
            if(Chart.DataSourceType != DataSourceTypes.Cube)
            {
                return;
            }

            Chart.Report.ClearDrills();
        }
        #endregion Drill Downs
        
        #region Annotations
        /// <summary>
        /// Labels and lines get default text, Calibri 11 black text, and lines get a 2 px solid
        /// black stroke. The localized base name is made unique against the chart's overlays.
        /// </summary>
        public void SetupDefaults(SmallMultipleChart.Overlay overlay)
        {
            string defName = null;
            CellFormat fmt = null;
            if(overlay is Label)
            {
                Label label = (Label)overlay;
                defName = TextResources.GetString("Label", Book.LangID);
                fmt = label.Format;
                label.Text = new StringVariable("label");
            }
            else if(overlay is Line)
            {
                Line line = (Line)overlay;
                defName = TextResources.GetString("Line", Book.LangID);
                fmt = line.TextFormat;
                line.Text = new StringVariable("line");
                line.LineColor = Color.Black;
                line.LineStyle = Borders.BorderStyles.Solid;
                line.LineWidth = 2;
            }

            if(fmt != null)
            {
                fmt.FontFamily = "Calibri";
                fmt.FontSize = 11;
                fmt.ForeColor = Color.Black;
            }

            // GetNextUniqueOrdinal is given a predicate that accepts a name only while no overlay
            // with that name exists.
            overlay.Name = defName.GetNextUniqueOrdinal(null, s => Chart.Overlays[s] == null);
        }
        #endregion Annotations


        #region Standard Chart Theme

        /// <summary>
        /// Builds the standard theme as a key/value config and applies it undoably through
        /// SetupChartDefaults. Keys the executor does not read have no effect.
        /// </summary>
        public void SetupStandardDefaults(Color AxisColor, Color GridColor)
        {
            var settings = ServiceProvider.Current.GetInstance<IUserSettings>();

            var config = new Dictionary<string, object> {
                { "CatAxisOrient", -90 },
                { "CatAxisReverseIfBar", false },
                { "CatAxisReverseIfBusinessBar", true },
                { "CatAxisReverseIfColumn", false },
                { "YAxisLineColor", AxisColor },
                { "Y2AxisLineColor", AxisColor },
                { "YAxisDataLabelVisible", false },
                { "Y2AxisDataLabelVisible", false },
                { "YGridLineColor", GridColor },
                { "XGridLineColor", Color.Empty },
                { "XAxisLabelFormat", GetDefaultAxisLabelFormat(settings, 8) },
                { "XAxisLineColor", AxisColor },
                { "PointWidth", null },
                { "DisplayMeasureLabels", true },
                { "Y2TickEnabled", false },
                { "VertCatAxisLabelFormat", GetDefaultAxisLabelFormat(settings, 8)},
                { "VertCatAxisLabelFormat2", GetDefaultAxisLabelFormat(settings, 8)},
                { "VertScaleAxisLabelFormat", GetDefaultAxisLabelFormat(settings, 8)},
                { "VertScaleAxisLabelFormat2", GetDefaultAxisLabelFormat(settings, 8)},
                { "PageTitleLabelFormat", GetDefaultColumnRowLabelFormat(settings, 8)},
                { "SectionTitleLabelFormat", GetDefaultColumnRowLabelFormat(settings, 8)},
                { "LegendLabelFormat", GetDefaultLegendLabelFormat(settings, 8)},
                { "ScaleAxisLabelVisible", true },
                { "CatAxisAutoLayout", true },
                { "XChartAreaPaddingPx", 1.0},
                { "YChartAreaPaddingPx", 1.0},
                { "StackedTotalLabelVisible", false },
                { "LabelDisplayOverlap", true },
                { "UseV10FontSizeConversion", true }
            };

            this.SetupChartDefaults(config);
        }
        #endregion Standard Chart Theme

        #region IBCS Chart Theme

        /// <summary>
        /// The IBCS theme shows horizontal category labels and visible data labels, hides
        /// value-axis lines and grids, and uses a 0.75 point width. It also uses blank value-axis
        /// labels and 15 px area padding.
        /// </summary>
        public void SetupIBCSDefaults(Color AxisColor, Color GridColor)
        {
            var settings = ServiceProvider.Current.GetInstance<IUserSettings>();

            var config = new Dictionary<string, object> {
                { "CatAxisOrient", 0 },
                { "CatAxisReverseIfBar", true },
                { "CatAxisReverseIfColumn", false },
                { "YAxisLineColor", Color.Empty },
                { "Y2AxisLineColor", Color.Empty },
                { "YAxisDataLabelFormat", GetDefaultDataLabelFormat(settings, 10) },
                { "Y2AxisDataLabelFormat", GetDefaultDataLabelFormat(settings, 10) },
                { "YAxisDataLabelVisible", true },
                { "Y2AxisDataLabelVisible", true },
                { "YGridLineColor", Color.Empty },
                { "XGridLineColor", Color.Empty },
                { "XAxisLabelFormat", GetDefaultAxisLabelFormat(settings, 10) },
                { "XAxisLineColor", Color.FromArgb(255,0xbb, 0xbb, 0xbb) },
                { "PointWidth", 0.75 },
                { "DisplayMeasureLabels", false },
                { "Y2TickEnabled", false },
                { "VertCatAxisLabelFormat", GetDefaultAxisLabelFormat(settings, 10)},
                { "VertCatAxisLabelFormat2", GetDefaultAxisLabelFormat(settings, 10)},
                { "VertScaleAxisLabelFormat", GetBlankAxisLabelFormat(10)},
                { "VertScaleAxisLabelFormat2", GetBlankAxisLabelFormat(10)},
                { "PageTitleLabelFormat", GetDefaultColumnRowLabelFormat(settings, 10)},
                { "SectionTitleLabelFormat", GetDefaultColumnRowLabelFormat(settings, 10)},
                { "LegendLabelFormat", GetDefaultLegendLabelFormat(settings, 10)},
                { "ScaleAxisLabelVisible", false },
                { "CatAxisAutoLayout", true },
                { "XChartAreaPaddingPx", 15.0},
                { "YChartAreaPaddingPx", 15.0},
                { "StackedTotalLabelVisible", true },
                { "LabelDisplayOverlap", false },
                { "UseV10FontSizeConversion", true }
            };

            ((CellFormat)config["XAxisLabelFormat"]).TextAlignment = CellFormat.HorizontalAlignments.Left;
            // The category label format was made left-aligned in the line above, before the config
            // is applied.
            this.SetupChartDefaults(config);
        }

        #endregion IBCS Chart Theme

        /// <summary>
        /// Undoable application of any theme config dictionary.
        /// </summary>
        public void SetupChartDefaults(Dictionary<string, object> config)
        {
            var action = this.CreateAction("Change Chart Appearance");
            this.SetupChartDefaults(config, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo reloads the whole chart XML and connection captured here, so every themed setting
        /// is reverted at once.
        /// </summary>
        private void SetupChartDefaults(Dictionary<string, object> config, Action action)
        {
            Connection conn = Chart.Report == null ? null : Chart.Report.Connection;

            string xml = Chart.Xml;
            Command cmd = new Command
            (
                execute : () => { this.SetupChartDefaultsExec(config); },
                undo : () => { UpdateChartExec(xml, conn); }
            );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// XY charts are left unchanged. For other charts each key is optional and applied only
        /// when TryGetValueAs yields it.
        /// </summary>
        private void SetupChartDefaultsExec(Dictionary<string, object> config)
        {
            ChartTemplate template = Chart.Template;

            if(!Chart.IsXYChart)
            {
                #region Set Axis Theme

                AxisTemplate catAxis;
                AxisTemplate axis1;
                AxisTemplate axis2;
                AxisTemplate scaleAxis;
                AxisTemplate scaleAxis2;

                // In bar charts the primary value axis template holds the category labels, so the
                // vertical label keys go to AxisY and AxisY2. In other charts they go to the value
                // axes.
                if(Chart.Chart.IsBar)
                {
                    catAxis = template.ChartArea.AxisY;
                    scaleAxis2 = null;
                    scaleAxis = null;
                    axis1 = template.ChartArea.AxisY;
                    axis2 = template.ChartArea.AxisY2;
                }
                else
                {
                    catAxis = template.ChartArea.AxisX;
                    axis2 = null;
                    axis1 = null;
                    scaleAxis = template.ChartArea.AxisY;
                    scaleAxis2 = template.ChartArea.AxisY2;
                }

                int catAxisOrient;
                if (config.TryGetValueAs("CatAxisOrient", out catAxisOrient))
                {
                    catAxis.LabelStyle.Format.Orientation = catAxisOrient;
                }

                Color axisCol;
                if (config.TryGetValueAs("YAxisLineColor", out axisCol))
                {
                    template.ChartArea.AxisY.LineColor = axisCol;
                }
                if (config.TryGetValueAs("Y2AxisLineColor", out axisCol))
                {
                    template.ChartArea.AxisY2.LineColor = axisCol;
                }

                CellFormat cf;
                if (config.TryGetValueAs("YAxisDataLabelFormat", out cf))
                {
                    template.ChartArea.AxisY.SeriesTemplate.LabelFormat = cf;
                }
                if (config.TryGetValueAs("Y2AxisDataLabelFormat", out cf))
                {
                    template.ChartArea.AxisY2.SeriesTemplate.LabelFormat = cf;
                }

                bool b;
                if (config.TryGetValueAs("YAxisDataLabelVisible", out b))
                {
                    template.ChartArea.AxisY.SeriesTemplate.LabelVisible = b;
                }
                if (config.TryGetValueAs("Y2AxisDataLabelVisible", out b))
                {
                    template.ChartArea.AxisY2.SeriesTemplate.LabelVisible = b;
                }

                Color c;
                if (config.TryGetValueAs("YGridLineColor", out c))
                {
                    template.ChartArea.AxisY.MajorGrid.LineColor = c;
                }
                if (config.TryGetValueAs("XGridLineColor", out c))
                {
                    template.ChartArea.AxisX.MajorGrid.LineColor = c;
                }

                if (config.TryGetValueAs("XAxisLabelFormat", out cf))
                {
                    template.ChartArea.AxisX.LabelStyle.Format = cf;
                }

                if (config.TryGetValueAs("XAxisLineColor", out c))
                {
                    template.ChartArea.AxisX.LineColor = c;
                }
                // Neither theme above sets YTickEnabled, so the primary tick changes only when a
                // caller's config includes it.
                if (config.TryGetValueAs("YTickEnabled", out b))
                {
                    template.ChartArea.AxisY.MajorTick.Enabled = b;
                }
                if (config.TryGetValueAs("Y2TickEnabled", out b))
                {
                    template.ChartArea.AxisY2.MajorTick.Enabled = b;
                }

                // area spacing settings
                SetCustomAttribute<double>(config, "PointWidth", template.ChartArea.AxisY.SeriesTemplate.CustomAttributes, "PointWidth");

                if (config.TryGetValueAs("CatAxisAutoLayout", out b))
                {
                    template.ChartArea.AxisX.LabelStyle.AutoLayout = b;
                }
                // Later keys can override earlier ones. For a business bar chart, the standard
                // theme first sets reversal off and then CatAxisReverseIfBusinessBar turns it on.
                if(config.TryGetValueAs("CatAxisReverseIfBar", out b))
                {
                    if(TalmeVio.Model.Charting.Chart.IsSeriesBar(template.ChartArea.AxisY.SeriesTemplate.Type))
                    {
                        template.ChartArea.AxisX.IsReversed = b;
                    }
                }
                if (config.TryGetValueAs("CatAxisReverseIfBusinessBar", out b))
                {
                    if(Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.Business)
                    {
                        if (TalmeVio.Model.Charting.Chart.IsSeriesBar(template.ChartArea.AxisY.SeriesTemplate.Type))
                        {
                            template.ChartArea.AxisX.IsReversed = b;
                        }
                    }
                }
                if (config.TryGetValueAs("CatAxisReverseIfColumn", out b))
                {
                    if (!TalmeVio.Model.Charting.Chart.IsSeriesBar(template.ChartArea.AxisY.SeriesTemplate.Type))
                    {
                        template.ChartArea.AxisX.IsReversed = b;
                    }
                }

                // vertical chart axis labels
                if (axis1 != null && config.TryGetValueAs("VertCatAxisLabelFormat", out cf))
                {
                    axis1.LabelStyle.Format = cf;
                }
                if (axis2 != null && config.TryGetValueAs("VertCatAxisLabelFormat2", out cf))
                {
                    axis2.LabelStyle.Format = cf;
                }
                if (scaleAxis != null && config.TryGetValueAs("VertScaleAxisLabelFormat", out cf))
                {
                    scaleAxis.LabelStyle.Format = cf;
                }
                if (scaleAxis2 != null && config.TryGetValueAs("VertScaleAxisLabelFormat2", out cf))
                {
                    scaleAxis2.LabelStyle.Format = cf;
                }

                // vertical small multiples labels
                if (config.TryGetValueAs("PageTitleLabelFormat", out cf))
                {
                    Chart.PageTitles.Format = cf;
                }
                if (config.TryGetValueAs("SectionTitleLabelFormat", out cf))
                {
                    Chart.SectionTitles.Format = cf;
                }

                // legend
                if (config.TryGetValueAs("LegendLabelFormat", out cf))
                {
                    Chart.Template.Legend.Format = cf;
                }

                // chart area padding
                double d;
                if (config.TryGetValueAs("XChartAreaPaddingPx", out d))
                {
                    Chart.XChartAreaPaddingPx = (float)d;
                }
                if (config.TryGetValueAs("YChartAreaPaddingPx", out d))
                {
                    Chart.YChartAreaPaddingPx = (float)d;
                }
                // Hiding the scale labels zeroes the band on the value side: the X text height for
                // bar charts, the Y text width otherwise. Showing them restores 22 or 51 px.
                if (config.TryGetValueAs("ScaleAxisLabelVisible", out b))
                {
                    if (Chart.Chart.IsBar)
                    {
                        Chart.XAxisTextHeightPx = b ? 22 : 0;
                    }
                    else
                    {
                        Chart.YAxisTextWidthPx = b ? 51 : 0;
                    }
                }
                // Measure labels take a 22 px panel margin, at the bottom for bar charts and on
                // the left otherwise.
                if (config.TryGetValueAs("DisplayMeasureLabels", out b))
                {
                    Chart.DisplayMeasureLabels = b;
                    int pad = Chart.DisplayMeasureLabels ? 22 : 0;
                    if (Chart.Chart.IsBar)
                    {
                        Chart.ChartPanelPadding.Bottom = pad;
                    }
                    else
                    {
                        Chart.ChartPanelPadding.Left = pad;
                    }
                }
                if (config.TryGetValueAs("StackedTotalLabelVisible", out b))
                {
                    template.ChartArea.AxisY.SeriesTemplate.StackedTotalLabelVisible = template.ChartArea.AxisY2.SeriesTemplate.StackedTotalLabelVisible = b;
                }

                if (config.TryGetValueAs("LabelDisplayOverlap", out b))
                {
                    template.ChartArea.AxisY.SeriesTemplate.LabelDisplayOverlap = template.ChartArea.AxisY2.SeriesTemplate.LabelDisplayOverlap = b;
                }
                if (config.TryGetValueAs("UseV10FontSizeConversion", out b))
                {
                    this.Chart.UseV10FontSizeConversion = b;
                }

                #endregion Set Axis Theme
            }
        }

        /// <summary>
        /// Sets a value in the Attributes collection of SeriesTemplate, using the key "PointWidth", where the
        /// input config has a key of "PointWidth" and value that tries convert to a double. Used by
        /// the Standard and IBCS themes.
        /// 
        /// If the input config dictionary has a key of "PointWidth" with a value that is null i.e.
        /// config["PointWidth"] == null, then if the key "PointWidth" is present in the Attributes
        /// collection of SeriesTemplate it is removed. In effect this is used to remove a previously
        /// set value.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="key"></param>
        /// <param name="attrs"></param>
        /// <param name="attrKey"></param>
        private void SetCustomAttribute<T>(Dictionary<string, object> config, string key, AttributeCollection attrs, string attrKey)
        {
            // Formattable values are written with the invariant culture, so 0.75 is stored as
            // "0.75" under any locale. A key present with a null value removes the attribute, as
            // the standard theme's null PointWidth does.
            T val;
            if (config.TryGetValueAs(key, out val))
            {
                var formattable = val as IFormattable;
                if (formattable != null)
                {
                    attrs[attrKey] = formattable.ToString(null, CultureInfo.InvariantCulture);
                }
                else
                {
                    attrs[attrKey] = val.ToString();
                }
            }
            else
            {
                object setVal;
                if (config.TryGetValue(key, out setVal))
                {
                    if (setVal == null)
                    {
                        attrs.Remove(attrKey);
                    }
                }
            }
        }

        /// <summary>
        /// Arial axis label in the user's default text colour, or gray when it is empty.
        /// </summary>
        private static CellFormat GetDefaultAxisLabelFormat(IUserSettings settings, int fontSize)
        {
            return new CellFormat
            {
                FontFamily = "Arial",
                FontSize = fontSize,
                ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
            };
        }

        /// <summary>
        /// Same font but with an empty ForeColor. The IBCS theme uses it for value-axis labels.
        /// </summary>
        private static CellFormat GetBlankAxisLabelFormat(int fontSize)
        {
            return new CellFormat
            {
                FontFamily = "Arial",
                FontSize = fontSize,
                ForeColor = Color.Empty
            };
        }

        private static CellFormat GetDefaultDataLabelFormat(IUserSettings settings, int fontSize)
        {
            return new CellFormat
            {
                FontFamily = "Arial",
                FontSize = fontSize,
                ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
            };
        }

        private static CellFormat GetDefaultColumnRowLabelFormat(IUserSettings settings, int fontSize)
        {
            return new CellFormat
            {
                FontFamily = "Arial",
                FontSize = fontSize,
                ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
            };
        }

        private static CellFormat GetDefaultLegendLabelFormat(IUserSettings settings, int fontSize)
        {
            return new CellFormat
            {
                FontFamily = "Arial",
                FontSize = fontSize,
                ForeColor = settings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
            };
        }

        #region Categories

        /// <summary>
        /// Undoable IBCS type for a category and series pair; -1 for either leaves that slot open.
        /// </summary>
        public void SetCategoryIbcsType(int catIdx, int serIdx, string type)
        {
            var action = this.CreateAction("Set Category IBCS Type");
            this.SetCategoryIbcsType(catIdx, serIdx, type, action);
            this.ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo restores the whole customised-tuple collection from the XML snapshot taken here,
        /// not just the one tuple.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleNullReferenceException", Justification = "Everything setup properly in Command call")]
        public void SetCategoryIbcsType(int catIdx, int serIdx, string type, Action action)
        {
            var tupXml = Chart.CustomisedTuples.Xml;
            Command cmd = new Command
                (
                    execute : () => { this.SetCategoryIbcsTypeExec(catIdx, serIdx, type); },
                    undo: () => { this.RestoreCustomisedTuples(tupXml); }
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// A new tuple applies to all series, and its coordinates are stored 1-based. The type's
        /// template then replaces the tuple's template, and the tuple is removed if the result is
        /// empty.
        /// </summary>
        private void SetCategoryIbcsTypeExec(int catIdx, int serIdx, string type)
        {
            CustomisedTuple tuple = Chart.CustomisedTuples.FindByIndex(new int[] { catIdx, serIdx }, true, CustomisedTuple.Types.IbcsType);
            if (tuple == null)
            {
                tuple = new CustomisedTuple
                {
                    Type = CustomisedTuple.Types.IbcsType,
                    ApplyTo = CustomisedTuple.ApplyToTypes.All, // defaults to apply to all series not just this one.
                    TupleCoordinates = new Dictionary<int, IVariable<int>>(),
                    SeriesTemplate = new CustomSeriesTemplate()
                };
                if (catIdx != -1)
                {
                    tuple.TupleCoordinates[0] = new IntVariable(GetTupleCoordinateFromIndex(catIdx));
                }
                if (serIdx != -1)
                {
                    tuple.TupleCoordinates[1] = new IntVariable(GetTupleCoordinateFromIndex(serIdx));
                }
                Chart.CustomisedTuples.Add(tuple);
            }
            if (tuple.SeriesTemplate == null)
            {
                tuple.SeriesTemplate = new CustomSeriesTemplate();
            }
            SetTupleFormatForIbcsType(tuple, type);

            if (tuple.IsEmpty)
            {
                Chart.CustomisedTuples.Remove(tuple);
            }
        }

        /// <summary>
        /// Replaces the entire customised-tuple collection from XML.
        /// </summary>
        private void RestoreCustomisedTuples(string xml)
        {
            Chart.CustomisedTuples.Xml = xml;
        }

        /// <summary>
        /// The IBCS template replaces the tuple's series template outright rather than merging into
        /// it.
        /// </summary>
        private static void SetTupleFormatForIbcsType(CustomisedTuple currentFormat, string type)
        {
            currentFormat.SeriesTemplate = ChartController.GetSeriesTemplateForIbcsType(type);
        }

        #endregion Categories

        #region Areas

        /// <summary>
        /// Undoable IBCS type for one chart area.
        /// </summary>
        public void SetAreaIbcsType(int column, int row, string type)
        {
            var action = this.CreateAction("Set Area IBCS Type");
            this.SetAreaIbcsType(column, row, type, action);
            this.ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo restores the customised-tuple XML captured before execution.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleNullReferenceException", Justification = "Everything setup properly in Command call")]
        public void SetAreaIbcsType(int column, int row, string type, Action action)
        {
            var tupXml = Chart.CustomisedTuples.Xml;
            Command cmd = new Command
                (
                    execute : () => { this.SetAreaIbcsTypeExec(column, row, type); },
                    undo: () => { this.RestoreCustomisedTuples(tupXml); }
                );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Area tuples use coordinate slots 2 and 3, stored 1-based. A new tuple has no ApplyTo set
        /// here.
        /// </summary>
        private void SetAreaIbcsTypeExec(int column, int row, string type)
        {
            CustomisedTuple tuple = Chart.CustomisedTuples.FindByIndex(new int[] { -1, -1, column, row }, true, CustomisedTuple.Types.ChartAreaIbcsType);
            if (tuple == null)
            {
                tuple = new CustomisedTuple
                {
                    Type = CustomisedTuple.Types.ChartAreaIbcsType,
                    TupleCoordinates = new Dictionary<int, IVariable<int>>(),
                    SeriesTemplate = new CustomSeriesTemplate()
                };
                if (column != -1)
                {
                    tuple.TupleCoordinates[2] = new IntVariable(GetTupleCoordinateFromIndex(column));
                }
                if (row != -1)
                {
                    tuple.TupleCoordinates[3] = new IntVariable(GetTupleCoordinateFromIndex(row));
                }
                Chart.CustomisedTuples.Add(tuple);
            }
            if (tuple.SeriesTemplate == null)
            {
                tuple.SeriesTemplate = new CustomSeriesTemplate();
            }
            SetTupleFormatForIbcsType(tuple, type);

            if (tuple.IsEmpty)
            {
                Chart.CustomisedTuples.Remove(tuple);
            }
        }

        #endregion Areas

        #region Area Green-Screening
        /// <summary>
        /// Undoable lightness adjustment for one chart area; null clears it.
        /// </summary>
        public void SetAreaLightnessAdjustment(int column, int row, double? lightnessAdjustment)
        {
            var action = this.CreateAction("Set Area Lightness Adjustment");
            this.SetAreaLightnessAdjustment(column, row, lightnessAdjustment, action);
            this.ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo restores the customised-tuple XML snapshot.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleNullReferenceException", Justification = "Everything setup properly in Command call")]
        private void SetAreaLightnessAdjustment(int column, int row, double? lightnessAdjustment, Action action)
        {
            var tupXml = Chart.CustomisedTuples.Xml;
            Command cmd = new Command
            (
                execute: () => { this.SetAreaLightnessAdjustmentExec(column, row, lightnessAdjustment); },
                undo: () => { this.RestoreCustomisedTuples(tupXml); }
            );
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Only LightnessAdjustment is set. Setting null on a tuple with nothing else customised
        /// lets the empty check remove it.
        /// </summary>
        private void SetAreaLightnessAdjustmentExec(int column, int row, double? lightnessAdjustment)
        {
            CustomisedTuple tuple = Chart.CustomisedTuples.FindByIndex(new int[] { -1, -1, column, row }, true, CustomisedTuple.Types.ChartAreaLightnessAdjustment);
            if (tuple == null)
            {
                tuple = new CustomisedTuple
                {
                    Type = CustomisedTuple.Types.ChartAreaLightnessAdjustment,
                    TupleCoordinates = new Dictionary<int, IVariable<int>>(),
                    SeriesTemplate = new CustomSeriesTemplate()
                };
                if (column != -1)
                {
                    tuple.TupleCoordinates[2] = new IntVariable(GetTupleCoordinateFromIndex(column));
                }
                if (row != -1)
                {
                    tuple.TupleCoordinates[3] = new IntVariable(GetTupleCoordinateFromIndex(row));
                }
                Chart.CustomisedTuples.Add(tuple);
            }

            if (tuple.SeriesTemplate == null)
            {
                tuple.SeriesTemplate = new CustomSeriesTemplate();
            }

            tuple.SeriesTemplate.LightnessAdjustment = lightnessAdjustment;

            if (tuple.IsEmpty)
            {
                Chart.CustomisedTuples.Remove(tuple);
            }
        }
        #endregion

        #region Categories

        /// <summary>
        /// Toggles is category setting between is total. Used for category drill values.
        /// </summary>
        /// <param name="catIdx"></param>
        /// <param name="lineColor"></param>
        public void ToggleCategoryIsTotal(int catIdx, Color lineColor)
        {
            // Undoable toggle with an XML snapshot for undo.
            var action = this.CreateAction("Set Category Is Total");
            this.ToggleCategoryIsTotal(catIdx, lineColor, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Undo restores the customised-tuple XML captured here.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleNullReferenceException", Justification = "Everything setup properly in Command call")]
        private void ToggleCategoryIsTotal(int catIdx, Color lineColor, Action action)
        {
            var tupXml = Chart.CustomisedTuples.Xml;
            Command cmd = new Command
                (
                    execute : () => { this.ToggleCategoryIsTotalExec(catIdx, lineColor); },
                    undo: () => { this.RestoreCustomisedTuples(tupXml); }
                );
            action.Commands.Add(cmd);
        }

        private void ToggleCategoryIsTotalExec(int catIdx, Color lineColor)
        {
            // Dimension slot 0 holds the category. A new total tuple gets bold text and a thin
            // solid bottom border in lineColor.
            const int dim = 0;
            // just category dim
            CustomisedTuple tuple = Chart.CustomisedTuples.FindByIndex(dim, catIdx, true, CustomisedTuple.Types.CategoryIsTotal);
            // if tuple is defined remove it
            if(tuple == null)
            {
                // The coordinate is stored 1-based in slot 0.
                tuple = new CustomisedTuple
                {
                    Type = CustomisedTuple.Types.CategoryIsTotal,
                    TupleCoordinates = new Dictionary<int, IVariable<int>>() {{dim, new IntVariable(GetTupleCoordinateFromIndex(catIdx))}},
                    Format = new CellFormat()
                };
                tuple.Format.Bold = CellFormat.DoFormatting.On;
                IBorder b = tuple.Format.Borders[Borders.BorderPositions.Bottom];
                b.Color = lineColor;
                b.Style = Borders.BorderStyles.Solid;
                b.Weight = Borders.BorderWeights.Thin;
                Chart.CustomisedTuples.Add(tuple);
            }
            else
            {
                Chart.CustomisedTuples.Remove(tuple);
            }
        }
        #endregion

        #region Category Gaps
        /// <summary>
        /// Cube business charts whose first part is a bullet do not drill when every cell is a
        /// category cell. Every other case drills.
        /// </summary>
        public bool ShouldDrillInto(List<GridMemberCell> cells)
        {
            if(Chart.DataSourceType == DataSourceTypes.Cube && Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.Business &&
                    Chart.BusinessChart.Parts[0].ChartType == BusinessChartPart.ChartTypes.Bullet)
            {
                if(cells.All(c => c.Axis == Axes.Rows))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drill-down applies only to cube business charts whose first part is a waterfall or a
        /// squeeze.
        /// </summary>
        public bool ShouldDrillDown()
        {
            if(Chart.DataSourceType == DataSourceTypes.Cube && Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.Business)
            {
                if(Chart.BusinessChart.Parts[0].ChartType == BusinessChartPart.ChartTypes.Waterfall || Chart.BusinessChart.Parts[0].ChartType == BusinessChartPart.ChartTypes.Squeeze)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Also needs every cell to sit on the first category hierarchy, plus at least one
        /// XY-values series on the chart.
        /// </summary>
        public bool ShouldDrillDown(List<GridMemberCell> cells)
        {
            if(ShouldDrillDown())
            {
                if(cells.All(c => c.Axis == Axes.Rows && c.Dimension == 0))
                {
                    // Only companies fully support this drill so we check for that
                    var firstSer = Chart.Chart.Series.OfType<IAutoScaleSeries>().FirstOrDefault(s => s.SeriesType == SeriesTypes.XYValues);
                    // Without an auto-scale XY-values series, the drill is refused.
                    if(firstSer == null)
                    {
                        return false; // wrong type
                    }

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as the no-argument form plus the XY-values series check; the four position
        /// arguments are not read.
        /// </summary>
        public bool ShouldDrillDown(int col, int row, int page, int section)
        {
            if(ShouldDrillDown())
            {
                // Only companies fully support this drill so we check for that
                var firstSer = Chart.Chart.Series.OfType<IAutoScaleSeries>().FirstOrDefault(s => s.SeriesType == SeriesTypes.XYValues);
                if(firstSer == null)
                {
                    return false; // wrong type
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Undoable drill of the members behind the given cells.
        /// </summary>
        public void DrillDownMembers(List<GridMemberCell> cells)
        {
            var action = this.CreateAction("Drill Down");
            this.DrillDownMembers(cells, action);
            this.ExecuteAndAddAction(action);
        }

        /// <summary>
        /// The (dimension, drilled member) pairs are worked out while building. Each report
        /// dimension's hierarchy is looked up by unique name across every retrieved-members list,
        /// first match winning, and the cell's member index picks the member.
        /// </summary>
        private void DrillDownMembers(List<GridMemberCell> cells, Action action)
        {
            var dimsAndMems = new List<Tuple<Dimension, DrilledMember>>();

            var firstSer = Chart.Chart.Series.OfType<IAutoScaleSeries>().FirstOrDefault(s => s.SeriesType == SeriesTypes.XYValues);
            foreach(var cell in cells.Where(c => CanDrillDownPoint(firstSer, c)))
            {
                var dim = Chart.Report.Axes[cell.Axis].Dimensions[cell.Dimension];
                var allResultHiersOnAxis =
                    from axis in Chart.RetrievedMembers
                    from hier in axis
                    where hier.UniqueName == dim.UniqueName
                    select hier;
                var resHier = allResultHiersOnAxis.FirstOrDefault();

                if(resHier != null)
                {
                    MemberInfo mem = resHier[cell.Member];
                    DrilledMember dm = new DrilledMember(mem.LevelNumber, mem.UniqueName);
                    dimsAndMems.Add(System.Tuple.Create(dim, dm));
                }
            }

            // Execute and undo both call DrillMember on the same pairs.
            Command cmd = new Command
                (
                    execute : () => { this.DrillDownMembersExec(dimsAndMems); },
                    undo: () => { this.DrillDownMembersExec(dimsAndMems); }
                );
            action.Commands.Add(cmd);
        }

        private void DrillDownMembersExec(List<Tuple<Dimension, DrilledMember>> dimsAndMems)
        {
            foreach(var dam in dimsAndMems)
            {
                var dim = dam.Item1;
                var mem = dam.Item2;
                dim.DrillMember(mem);
            }
        }

        /// <summary>
        /// Only category cells within the series' point range qualify. Any account business rule on
        /// the dimension allows the drill. Outlier points qualify only when marked
        /// SignificantlyHigh and already drilled; other points qualify.
        /// </summary>
        private bool CanDrillDownPoint(IAutoScaleSeries ser, GridMemberCell cell)
        {
            if(cell.Axis != Axes.Rows || cell.Member < 0 || cell.Member >= ser.Series.Points.Count)
            {
                return false; // not category, or out of range
            }

            var pos = ser.Series.Points[cell.Member];
            var dim = Chart.Report.Axes[cell.Axis].Dimensions[cell.Dimension];
            if(BusinessRuleExtensions.AccountRuleTypes.SelectMany(accType => Book.BusinessRuleManager.FindRules(DataEngine, this.Report.Connection, accType, dim.UniqueName), (accType, rule) => rule).Any())
            {
                return true; // always drill sign on rules
            }

            // PointTypes is a flags value, so a point can be an outlier and significantly high at
            // once.
            PointTypes type = pos.Type;
            if(type.HasFlag(PointTypes.Outlier))
            {
                // Original code *used* to check for the presence of key in CustomisedSubtotals as a means of determining whether an outlier could be drilled.
                // However, we have seen previously that the negative outliers are always equal to the previous category's value, and so would overwriting
                // the value of the first.
                // from dpidx, state StartValue == 0 or not
                //  if 0, then it starts the chart and is an outlier, if there are 2/4 periods there might be up to 5 categories
                // other chart types should have the same value on screen as in cube. this is a legacy for waterfall charts that reset the value to zero so signs will show

                // B/c of this, we cannot now depend on a check for any kind of outlier.
                //  chart: a --2000, b -1500, com 500, d 3000, e -3000, f 0
                //  cube:                     -1500,      3000, -3000
                //  a, c, f look like they show correct cube values, but are actually from CustomisedSubtotals aswell
                // f is f-e, nothing to do with cube
                // therefore only a and d are possibli candidates for 'clever' custom subtotal calcualtions, these all are only 2grid based
                // waterfall charts can use customised subtotals, but these are done manually and do require the drill sign, so show correct values anyway
                // bridges will sometimes use customised subtotals e.g. inflow to advance but these should be done manually and are constants so wont change with drills

                if (type.HasFlag(PointTypes.SignificantlyHigh) &&
                    dim.DrilledMembers.Any(dm => dm.UniqueName == cell.UniqueName))
                {
                    // a highlight is only created when the neg outlier directly follows the pos star outlier.
                    // the first outlier is not undrilled, b/c if it starts at zero that causes problems e.g. allows 0 to be undrilled
                    return true;
                }
                // Outliers that are not already-drilled significant highs are refused.
                return false;
            }
            return true;
        }
        #endregion Category Gaps

        #region Category Gaps Undoable
        /// <summary>
        /// Keeps the chart axes' hierarchy lists in step with a report dimension move: the name is
        /// removed from the source list and appended to the target list. Axes without a list, such
        /// as footers, are skipped. Moves within one axis change nothing.
        /// </summary>
        protected override void Ctrl_DimensionMoved(object sender, EventArgs<ValueTuple<Dimension, Axes>> e)
        {
            var toAx = e.Data.Item2;
            var fromAx = e.Data.Item1.Dimensions.Axis.ID;
            if(toAx == fromAx)
            {
                return;
            }

            List<String> fromHiers = GetHiers(fromAx, false); //false, bacause footer has no hiers and we don't want an excpetion
            List<String> toHiers = GetHiers(toAx, false);
            String hierName = e.Data.Item1.UniqueName;

            fromHiers?.Remove(hierName);

            toHiers?.Add(hierName);

            base.Ctrl_DimensionMoved(sender, e);
        }

        /// <summary>
        /// With drillable attribute paths the report XML is always stored; otherwise the base
        /// decides.
        /// </summary>
        protected override bool DimensionsSetupStoreReportXml
        {
            get
            {
                if(Report.UseDrillableAttributePaths)
                {
                    return true; // always store tuples
                }

                // use existing behaviour
                return base.DimensionsSetupStoreReportXml;
            }
        }

        /// <summary>
        /// With drillable attribute paths, the chart axes' XML is saved and an extra command is
        /// added ahead of the base drill commands. That command does nothing on execute and
        /// restores the axes on undo. Without those paths the saved array is null and the restore
        /// does nothing.
        /// </summary>
        protected override void DrillIntoMembers(List<GridMemberCell> cells, bool drillUp, Action action)
        {
            string[] smcAxis =
                Report.UseDrillableAttributePaths
                    ? GetChartAxesSetup()
                    : null;

            var afterCmd = new Command
                (
                    execute : () => { },
                    undo: () => { RestoreChartAxesSetup(smcAxis); }
                );

            action.Commands.Add(afterCmd);
            base.DrillIntoMembers(cells, drillUp, action);
        }

        /// <summary>
        /// Puts back the axes saved by GetChartAxesSetup; an axis saved as null (not defined then) is left as it is.
        /// </summary>
        private void RestoreChartAxesSetup(string[] axesXml)
        {
            // A null snapshot means nothing was saved.
            if (axesXml == null)
            {
                return;
            }

            // Axes are matched by position, so the snapshot relies on Chart.Axes listing the axes
            // in the same order as when it was taken.
            var axes = Chart.Axes.ToArray();
            for (int i = 0; i < axes.Length && i < axesXml.Length; i++)
            {
                if (axesXml[i] != null)
                {
                    axes[i].Xml = axesXml[i];
                }
            }
        }

        /// <summary>
        /// One entry per chart axis, in order, with null for axes not defined.
        /// </summary>
        private string[] GetChartAxesSetup()
        {
            return Chart.Axes.Select
            (
                chartAxis =>
                {
                    if(!SmallMultipleChart.AxisDefined(chartAxis))
                    {
                        return null;
                    }

                    return chartAxis.Xml;
                }
            ).ToArray();
        }
        #endregion Category Gaps Undoable


        /// <summary>
        /// The category's member tuple takes its member at catIndex from each category hierarchy.
        /// On cube sources this looks for a client calculated member inserted after that tuple,
        /// linked as a Member. Relational sources return null.
        /// </summary>
        public ILinkedCalculation GetCategoryGapCalculation(int catIndex)
        {
            List<MemberInfoList> membs = Chart.RetrievedMembers[0];
            List<string> mems = membs.Select(dim => dim[catIndex].UniqueName).ToList();

            if(this.Chart.DataSourceType == DataSourceTypes.Cube)
            {
                IEnumerable<ILinkedCalculation> cuscals = this.Chart.Report.ClientCalculatedMembers.Where
                    (
                        c => c.InsertBefore == false &&
                             c.LinkedMemberType == LinkedMemberType.Member &&
                             TalmeVio.Collections.IList.Equals<string>(mems, c.LinkedMembers)
                    );

                return cuscals.FirstOrDefault();
            }

            return null; // no such thing in a relational query
        }

        public void ToggleCategoryHasGapAfter(int catIndex)
        {
            var action = CreateAction("Toggle Category Gap");
            this.ToggleCategoryHasGapAfter(catIndex, action);
            this.ExecuteAndAddAction(action);
        }

        /// <summary>
        /// No gap calculation yet: one is created with a new Guid name and added. If one exists, it
        /// is removed. Both commands capture the same calculation object, so redo and undo add and
        /// remove that exact instance.
        /// </summary>
        private void ToggleCategoryHasGapAfter(int catIndex, Action action)
        {
            ILinkedCalculation calc = GetCategoryGapCalculation(catIndex);
            Command cmd;
            // if calc is null create one.
            if(calc == null)
            {
                List<string> mems = Chart.RetrievedMembers[0].Select(dim => dim[catIndex].UniqueName).ToList();
                calc = new ClientCalculatedMember(mems, Guid.NewGuid().ToString(), "")
                {
                    InsertBefore = false,
                    LinkedMemberType = LinkedMemberType.Member
                };
                cmd = new Command
                    (
                        execute : () => { AddClientCalculatedMemberExec(calc); },
                        undo: () => { RemoveClientCalculatedMemberExec(calc); }
                    );
            }
            else
            {
                // for undo and command
                cmd = new Command
                    (
                        execute : () => { RemoveClientCalculatedMemberExec(calc); },
                        undo: () => { AddClientCalculatedMemberExec(calc); }
                    );
            }
            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Only cube reports hold client calculated members; other sources ignore the call.
        /// </summary>
        private void AddClientCalculatedMemberExec(ILinkedCalculation calc)
        {
            if(this.Chart.DataSourceType == DataSourceTypes.Cube)
            {
                this.Chart.Report.ClientCalculatedMembers.Add(calc);
            }
        }

        /// <summary>
        /// Mirrors the add: cube reports only.
        /// </summary>
        private void RemoveClientCalculatedMemberExec(ILinkedCalculation calc)
        {
            if(this.Chart.DataSourceType == DataSourceTypes.Cube)
            {
                Chart.Report.ClientCalculatedMembers.Remove(calc);
            }
        }

        /// <summary>
        /// Get the Filter/Slicer members currently array of the selected members in the Filter/Slicer for use in renderscript subtotal filter.
        /// </summary>
        /// <returns>Dict of Hierarchy Uniquename -> Array of member unique names.</returns>
        public Dictionary<String, List<String>> GetFilterMembersLookup()
        {
            // Dictionary.Add throws if the engine's list repeats a hierarchy name.
            return GetFilterMembers(dimsAndFilts =>
            {
                var filterMembers = new Dictionary<String, List<String>>();
                foreach(var dimAndFilt in dimsAndFilts)
                {
                    filterMembers.Add(dimAndFilt.Item1, dimAndFilt.Item2);
                }
                return filterMembers;
            });
        }

        /// <summary>
        /// Get the Filter/Slicer members currently array of the selected members in the Filter/Slicer for use in renderscript subtotal filter.
        /// </summary>
        /// <returns>List of the member unique names selected per Filter/Slicer.</returns>
        public List<List<String>> GetFilterMembers()
        {
            // Keeps only the member lists, in the order the engine returns the hierarchies.
            return GetFilterMembers(dimsAndFilts => dimsAndFilts.Select(x => x.Item2)).ToList();
        }

        /// <summary>
        /// Passes the Filter/Slicer hierarchies of the chart's report, each with its selected member unique names, to the given selector.
        /// </summary>
        private T GetFilterMembers<T>(Func<List<(string hierarchy, List<string> members)>, T> select)
        {
            // The chart's report is queried for filter hierarchies and their selected members, and
            // the selector shapes the result.
            return select(DataEngine.GetFilterHierarchiesAndMembers(Chart.Report, false));
        }

        #region Drillable attribute hierarchies

        /// <summary> /// Configures this instance of the Small Multiple Chart controller and underlying Chart instance to  use/not  use attribute drill paths. /// </summary> 
        /// <param name="useDrillableAttrs">if set to <c>true</c> then use the Chart.Report's attribute drill paths</param>
        public void ConfigureForDrillableAttributePaths(bool useDrillableAttrs)
        {
            // The flag is stored on the report, where DimensionsSetupStoreReportXml and
            // DrillIntoMembers read it.
            if(useDrillableAttrs)
            {
                Report.UseDrillableAttributePaths = true;
            }
            else
            {
                Report.UseDrillableAttributePaths = false;
            }
        }
        #endregion
    }
}
