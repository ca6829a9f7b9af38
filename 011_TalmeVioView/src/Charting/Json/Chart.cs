using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.Model.Charting;

namespace TalmeVio.View.Charting.Json
{
#pragma warning disable 649

    /// <summary>
    /// Field names become the JSON keys read by the browser library, so they must keep their
    /// current spelling and case.
    /// </summary>
    internal class Chart
    {
		public Guid guid;
        public bool isXY;
		public bool hasY2;
		public RetrievedMembers members;
        public Series[] series;
		public ChartArea[] chartAreas;
		public Layout layout;
        public Legend legend;
        public Interactivity interactivity;
        public Map map;
        public Appearance appearance;

        public int customType;

        //Hints the renderer as to the business chart type
        public int businessChartType;

        public Category[] categories;
        //this is used to put a spacer either side of the categories so it is easy to see when a subtotal is clicked by adding a vertical gridline. 
        public int[] categorySpaceAfterIndexes;

        public Overlay[] overlays;

        public Title title;
        public Footnotes footnotes;

        //Pixel size of the chart, for rendering on a grid, needs to account of overlays and other dynamic Titles, Footnotes etc
        public Size size;

        public string isoCurrencySymbol;
    }

    internal class Appearance
    {
        public string backColor;
        public string areaBackColor;
        /// <summary>
        /// One colour per chart area, arranged as a grid.
        /// </summary>
        public string[][] areaBackColorGrid;
        public string customChartType;
        public bool useCategoryColors;
        public string[] categoryColors;

        public string[] categoryBorderColors;

        public AxisAppearance xAxis;
        public AxisAppearance yAxis;
        public AxisAppearance y2Axis;

        public bool animateNewData;

        public Format tooltipFormat;
        public Format tooltipDataFormat;

        public bool useV10FontSizeConversion;

        public string areaSepLineColor;

        public bool fillBehindSeries;

        public int indentSize;
        public string drillIndicatorStyle;
        public string drillIndicatorColor;

        public bool spaceAfterTotals;
    }

    internal class AxisAppearance
    {
        public bool tooltipEnabled;
        public bool datalabelEnabled;
        public Format datalabelFormat;
        public int datalabelDisplaySelector;
        public bool datalabelDisplayOverlap;
        public AxisLineFormat[] lineFormats;

        /// <summary>
        /// There is one crossing value per chart on the page, in chart order.
        /// </summary>
        public int[] crossingPositions;
        //This is the (Y) axis crossing position above each chart. Must match number of charts on page.
        //Can be null or shorter than chart number, in which case defaults to axis min or zero. 

    }
    internal class AxisLineFormat
    {
        public double value;
        public Format.Border format;
    }

    internal class Font
    {
        public string fontName;
        public int fontSize;
        public string foreColor;
        /// <summary>
        /// Null font attributes are left out, so the client applies its own defaults instead of
        /// receiving null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string fontWeight;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string fontStyle;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string textDecoration;
    }
    internal class Format : Font
    {
        public string backColor;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string horizontalAlignment;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string verticalAlignment;
        /// <summary>
        /// When there are no borders, the key is left out of the JSON entirely.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, Border> borders;

        internal class Border
        {
            public int style;//border style
            public int weight;//border weight
            public string color;//border color
        }
    }

    internal class Interactivity
    {
        public bool showBackForward;
        public bool canUndo;
        public bool canRedo;
        public bool showClearSelections;
        public bool fireOutputs;
        public Permissions permissions;
        public bool syncPointsByCategory;
        public bool showZoomReset;
    }

    internal class Permissions
    {
        public bool menus;
        public bool dimNavigation;
        public bool design;
        /// <summary>
        /// Holds integer axis values.
        /// </summary>
        public int[] axes;
    }

    internal class Layout
    {
        public int titleHeight;
        public int topPaddingPx;
        public int bottomPaddingPx;

        public int xMemberLabelPanelHeight;
        public Font xMemberLabelFont;
        public int xTitleAlignment;
        public int xLabelHeight;
        public int xAxisLabelPanelHeight;

        public int yMemberLabelPanelWidth;
        public Font yMemberLabelFont;
        public int yLabelWidth;

        public int y2MemberLabelPanelWidth;
        public int y2LabelWidth;

        public bool isWrapOn;
        public bool wrapAreas;
        public bool wrapAreasForSeries;

        public Size gridSize;
        public Size gapBetweenCharts;

        public string zoomMode;
        public int zoomHeight; //Height (or width for columns/bars) for zoom mode scrollable.
        public bool zoomOnSlide;
        public bool zoomOnCharts;
        public bool dragMultiSelect;
        public string zoomOnCategoryChartsZoomValues;

        public bool animated;
        public int animationHeight;
        public int animationDuration;
        public string animationType;
    }

    internal class Map
    {
        public int mapType;
        public string geocodeLocationHint;
    }

    internal class Legend
    {
        public bool enabled;
        public int position;
        public int width;
        public int height;
        public Font font;
        public LegendItem[] items;

        public bool autoLayout;
        public bool integrated;
    }

    internal class LegendItem
    {
        public string type;
        public string color;
        public string text;
        /// <summary>
        /// This is the legend's index into the series, and it can differ from the position in items
        /// when the series are reversed.
        /// </summary>
        public int index; // used when the series are reversed for stacked charts

        public string bordercolor;
        public int borderwidth;
        /// <summary>
        /// These defaults are serialised whenever the builder leaves them unset.
        /// </summary>
        public string fillstyle = "Solid";
        public string borderstyle = "none";
    }

    internal class RetrievedMembers
    {

        /// <summary>Category axis member captions  orientated as Catgeory[axisIndex][memberIndex] </summary>
        public MemberAxis categories;

        /// <summary> Series axis member captions  orientated as Series[axisIndex][memberIndex] </summary>
        public MemberAxis series;

        public MemberAxis columns;
        public MemberAxis rows;
        public MemberAxis animations;

        public MemberWithFormat yMember;
        public MemberWithFormat xMember;
        public MemberWithFormat zMember;
        public MemberWithFormat[] tooltipMembers;
    }


    /// <summary>
    /// Representation of one axis of Members
    /// </summary>
    internal class MemberAxis
    {
        public string[] labels;

        /// <summary>
        ///  captions  orientated as Members[axisIndex][memberIndex]
        ///  1 axisIndex per axis line (there is one per axis)
        ///  And 1 memberIndex per member in the axis
        ///  eg ["[product].[product].[all]","[product].[product].[all]"],
        ///  has, one axis, with two members
        /// </summary>
        public Member[][] members;

        /// <summary> Measures to display </summary>
        public MemberWithFormat[] calculations;
    }

    internal class Member
    {
        public string un;
        public string cap;
    }

    internal class MemberWithFormat : Member
    {
        public string format;
    }

    internal class ChartAxis
    {
        public bool enabled;
        public string measure;
        public string color;

        public double min;
        public double max;
        /// <summary>
        /// A null value is serialised as JSON null; the client then picks its own default crossing.
        /// </summary>
        public double? crossing;
        public double interval;

        public string formatString;
        public string formatStringExcel;

        public bool reverse;

        public bool gridlines;
        public string gridlineColor;
        public bool ticklines;
        public string ticklineColor;

        public bool labelEnabled;
        public Format format;
        public int orientation;
        public double labelInterval;
        public bool labelStaggered;
        public bool labelNextToAxis;
        public double barPercentage;
        public double categoryPercentage;

        //"Match Y Scale To" option
        public string matchScaleTo; //name of matched chart's axis
        /// <summary>
        /// Used together with matchScaleTo so that matched charts share the same scale.
        /// </summary>
        public double? valuePerPixel;
        public double? datamin;
        public double? datamax;
    }
    internal class ChartArea
    {
        public string name;
        public int page;
        public int section;

        public ChartAxis xAxis;
        public ChartAxis yAxis;
        public ChartAxis y2Axis;

        /// <summary>
        /// Left out of the JSON when the area has no bump labels.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public BumpInfo bumpInfo;


        internal class BumpInfo
        {
            public string[] yLabels;
            public string[] y2Labels;
        }

        public Rectangle rect;
    }


    /// <summary>
    /// This class maps the chart model series
    /// </summary>
    internal class Series
    {
        public string seriesType;
        public string type;
        public string typeEx;
        public string chartarea;

        public int yaxis;
        public int xaxis;

        public string name;
        public string label;
        public int index;

        //These values provide defaults for styling the series.
        //There will be only one defined style for an ordinary series, but a Column or HorizontalBar series with calculations will have up to three:
        //	* "Series" for the style of the actual data series,
        //	* "Positive" and "Negative" for the two 'calculation' series.
        public string color;
        public string borderColor;
        public string borderStyle;
        public int borderWidth;
        public string markerStyle;
        public string markerStyleEx;
        public string markerColor;
        public string markerBorderColor;
        public int markerBorderWidth;
        public int markerSize;

        public string backStyle; //normal, solid, 25percent.... 50percent etc.  we translate this to css in client side less file

        /// <summary>
        /// The per-point arrays parallel the points and override the single-value defaults above.
        /// </summary>
        public string[] colors;
        public string[] borderColors;
        public string[] borderStyles;
        public int[] borderWidths;
        public string[] markerStyles;
        public string[] markerColors;
        public string[] markerBorderColors;
        public int[] markerBorderWidths;
        public int[] markerSizes;

        public double?[] yvalues;
        public double?[] xvalues;
        public double?[] zvalues;
        public double?[][] tooltipvalues;
        public MemberWithFormat[] tooltipMembers;

        public int fillPattern;
        public int[] fillPatterns;

        /// <summary>
        /// These are per-point type flags; pointTypeInfos, when it is present, has the same length.
        /// </summary>
        public int[] pointTypes;

        public string fillColor;
        public string[] fillColors;
        /// <summary>
        /// Left out unless at least one subtotal point has a positive count.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public PointTypeInfo[] pointTypeInfos;

        public string tooltipText;
        public string datalabelText;
        public bool datalabelHideZero;
        public bool datalabelHideNull;
        public bool dataLabelStackedTotals;

        public string tooltipHtml;

        public string tooltipHtmlBackColor;

        public Animation animation;

        public AttributeCollection customAttrs;
    }

    internal class PointTypeInfo
    {
        /// <summary>
        /// A positive count of members under the subtotal; points that have no count stay null in
        /// the array.
        /// </summary>
        public int subtotalcount;
    }

    internal class Category
    {
        public string name;
        public Format format;
        public bool negateValueForText; //Negate value for text effect like used for Text Stroke

        public int indent;

        /// <summary>
        /// A null value means the drill state is unknown or does not apply.
        /// </summary>
        public bool? drillDown;


    }

#pragma warning restore 649
}
