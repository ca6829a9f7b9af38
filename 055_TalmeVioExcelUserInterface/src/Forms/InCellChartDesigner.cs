/*
 * Holds the private state of the in-cell chart designer form, which derives from BaseForm. A
 * handful of working fields come first: the workbook set, the selected micro chart type (starting
 * as StackedBar), a pair of dictionaries between Color values and integers, a list of original
 * parameter strings, the bar chart value-label font, and a heat-map flag for the icon chart.
 * Everything else is a Windows Forms control field, grouped by name prefix into line, column,
 * win/lose, bar, bullet, icon and heat-map icon, horizon, pie, box, dot plot, lolliplot, heat map
 * and compare charts, plus shared reference-line and axis settings. Every field here is private,
 * so only this class's own code can read or set any of it.
 */
namespace TalmeVio.Excel.UserInterface.Forms;

using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RadioButton = System.Windows.Forms.RadioButton;

using Autofac;

using ExcelDna.Integration;


using TalmeVio.Controller;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Model;
using TalmeVio.Repository;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

public partial class InCellChartDesigner : BaseForm
{
    /// <summary>
    /// Typed through the file's WorkbookSet alias, so this is always
    /// TalmeVio.Excel.Model.WorkbookSet and never a WorkbookSet from another imported namespace. It
    /// has no initializer, so it holds null until something assigns it.
    /// </summary>
    private WorkbookSet _workbookset;
    /// <summary>
    /// The initializer makes StackedBar the chart type seen by any read that happens before an
    /// assignment, whatever member the enum's default value happens to be.
    /// </summary>
    private MicroChartTypes _chartType = MicroChartTypes.StackedBar;
    /// <summary>
    /// Keys are System.Drawing.Color, whose equality compares more than the ARGB value: Color.Red
    /// and Color.FromArgb(255, 0, 0) have the same channels but are different keys, so a lookup
    /// with one misses an entry stored under the other. Starts null.
    /// </summary>
    private Dictionary<Color, int> ExcelColorToIndex;
    /// <summary>
    /// Keyed by int; the indexer throws KeyNotFoundException for an absent key while TryGetValue
    /// returns false. Nothing in these declarations keeps this map consistent with the Color-keyed
    /// map above, so whatever fills one must fill the other to match. Starts null.
    /// </summary>
    private Dictionary<int, Color> ExcelIndexToColor;
    /// <summary>
    /// Declared as the IList&lt;string&gt; interface, so an array or a List&lt;string&gt; can be
    /// stored here; it stays null until assigned, and its length and order are whatever the
    /// assigning code supplies.
    /// </summary>
    private IList<string> _originalParams;

    /// <summary>
    /// Starts null; the font name is kept apart from the size below, so either can be set without
    /// the other.
    /// </summary>
    private string _barChart_LabelFontName;
    /// <summary>
    /// Nullable so that "no size chosen" (HasValue false) is distinct from a size of 0f. The type
    /// is float, the same as System.Drawing.Font.Size, so a chosen font's size can be stored
    /// without conversion.
    /// </summary>
    private float? _barChart_LabelFontSize = null;

    /// <summary>
    /// Starts false, so the icon chart is treated as the plain icon mode until code sets this flag.
    /// </summary>
    private bool _iconChart_IsHeatMap = false;

    #region Form Control Declarations

    /// <summary>
    /// This is the only TabControl field. Like every control field below, it is a reference with no
    /// initializer, so it is null until assigned, and touching any member of it before then throws
    /// NullReferenceException.
    /// </summary>
    private TabControl _tabControl;
    private TabPage _tabLine_Chart;
    private Button _okButton;
    private Button _cancelButton;
    private GroupBox _lineChart_GeneralGroupBox;
    /// <summary>
    /// RadioButton resolves through the file's alias to System.Windows.Forms.RadioButton, which
    /// keeps it from clashing with any RadioButton type in the other imported namespaces.
    /// </summary>
    private RadioButton _lineChart_TypeLinePoint;
    private RadioButton _lineChart_TypePoint;
    private RadioButton _lineChart_TypeLine;
    /// <summary>
    /// ColorPickerDDLB is a project control type from the imported TalmeVio UI namespaces; the line
    /// chart has one for the line and one for the points.
    /// </summary>
    private ColorPickerDDLB _lineChart_LineColour;
    private ColorPickerDDLB _lineChart_PointColour;
    /// <summary>
    /// Four colour pickers (max, end, start, min), each paired with its own label field, make up
    /// the point highlighting settings.
    /// </summary>
    private GroupBox _lineChart_PointHighlightingGroupBox;
    private ColorPickerDDLB _lineChart_MaxColour;
    private ColorPickerDDLB _lineChart_EndColour;
    private ColorPickerDDLB _lineChart_StartColour;
    private ColorPickerDDLB _lineChart_MinColour;
    /// <summary>
    /// These labels use the fully qualified System.Windows.Forms.Label name, which pins them to the
    /// Windows Forms type regardless of any other Label visible through the using directives.
    /// </summary>
    private System.Windows.Forms.Label _lineChart_EndColourLabel;
    private System.Windows.Forms.Label _lineChart_StartColourLabel;
    private System.Windows.Forms.Label _lineChart_MaxColourLabel;
    private System.Windows.Forms.Label _lineChart_MinColourLabel;
    private System.Windows.Forms.Label _lineChart_PointColourLabel;
    private System.Windows.Forms.Label _lineChart_LineColourLabel;
    private TextBox _lineChart_Title;
    private System.Windows.Forms.Label _lineChart_TitleLabel;
    private TabPage _tabLine_Axis;
    /// <summary>
    /// Each vertical-scale bound is built the same way: an Auto radio button, a Custom radio
    /// button, an ExcelRangeDoublePicker for the custom value and a label, all inside a
    /// bound-specific Panel. Automatic radio buttons only uncheck siblings that share the same
    /// parent, so when the min and max sets sit in separate panels, each pair is its own exclusive
    /// choice.
    /// </summary>
    private GroupBox _lineChart_VerticalScaleGroupBox;
    private Panel _lineChart_MinPanel;
    private RadioButton _lineChart_MinAuto;
    private System.Windows.Forms.Label _lineChart_MinLabel;
    private ExcelRangeDoublePicker _lineChart_MinCustomValue;
    private RadioButton _lineChart_MinCustom;
    /// <summary>
    /// The period settings pair Enabled and Disabled radio buttons with a length, a colour and
    /// labels for both.
    /// </summary>
    private GroupBox _lineChart_PeriodGroupBox;
    private RadioButton _lineChart_PeriodDisabled;
    /// <summary>
    /// NumericUpDown.Value is a decimal that must lie between Minimum and Maximum. Those default to
    /// 0 and 100 with no decimal places unless they are set otherwise, and assigning Value outside
    /// the range throws ArgumentOutOfRangeException.
    /// </summary>
    private NumericUpDown _lineChart_PeriodLength;
    private RadioButton _lineChart_PeriodEnabled;
    private System.Windows.Forms.Label _lineChart_PeriodLengthLabel;
    private System.Windows.Forms.Label _lineChart_PeriodColourLabel;
    private ColorPickerDDLB _lineChart_PeriodColour;
    /// <summary>
    /// The background tab offers three fill choices (Off, Area and Normal, declared at the end of
    /// this block). Area has one colour, while Normal has a colour plus either a standard-deviation
    /// count or a custom from/to pair.
    /// </summary>
    private TabPage _tabLine_Background;
    private GroupBox _lineChart_FillNormalGroupBox;
    private System.Windows.Forms.Label _lineChart_FillNormalCustomToLabel;
    /// <summary>
    /// The custom band's bounds use the same ExcelRangeDoublePicker type as the custom axis bounds,
    /// not NumericUpDown.
    /// </summary>
    private ExcelRangeDoublePicker _lineChart_FillNormalCustomTo;
    private System.Windows.Forms.Label _lineChart_FillNormalCustomFromLabel;
    private ExcelRangeDoublePicker _lineChart_FillNormalCustomFrom;
    private RadioButton _lineChart_FillNormalCustom;
    /// <summary>
    /// Being a NumericUpDown, this count holds whole numbers unless DecimalPlaces is raised, so a
    /// value such as 1.5 needs that property set before it can be entered.
    /// </summary>
    private NumericUpDown _lineChart_FillNormalStdevsValue;
    private RadioButton _lineChart_FillNormalStdevs;
    private System.Windows.Forms.Label _lineChart_FillNormalColourLabel;
    private ColorPickerDDLB _lineChart_FillNormalColour;
    private GroupBox _lineChart_FillAreaGroupBox;
    private System.Windows.Forms.Label _lineChart_FillAreaColourLabel;
    private ColorPickerDDLB _lineChart_FillAreaColour;
    private RadioButton _lineChart_FillNormal;
    private RadioButton _lineChart_FillArea;
    private RadioButton _lineChart_FillOff;
    private TabPage _tabColumn_Chart;
    /// <summary>
    /// The line chart's max-bound group follows the same Auto/Custom/value/label layout as the
    /// min-bound group declared earlier.
    /// </summary>
    private Panel _lineChartMaxPanel;
    private RadioButton _lineChart_MaxAuto;
    private System.Windows.Forms.Label _lineChart_MaxLabel;
    private ExcelRangeDoublePicker _lineChart_MaxCustomValue;
    private RadioButton _lineChart_MaxCustom;
    /// <summary>
    /// The line stretch factor is a NumericUpDown, so it inherits the range and decimal-place
    /// limits described above.
    /// </summary>
    private NumericUpDown _lineChart_StretchFactor;
    private System.Windows.Forms.Label _lineChart_StretchFactorLabel;
    /// <summary>
    /// The column highlighting group repeats the line chart's four-colour max/min/start/end set,
    /// but for columns.
    /// </summary>
    private GroupBox _columnChart_ColumnHighlightingGroupBox;
    private System.Windows.Forms.Label _columnChart_EndColourLabel;
    private System.Windows.Forms.Label _columnChart_StartColourLabel;
    private System.Windows.Forms.Label _columnChart_MaxColourLabel;
    private System.Windows.Forms.Label _columnChart_MinColourLabel;
    private ColorPickerDDLB _columnChart_EndColour;
    private ColorPickerDDLB _columnChart_StartColour;
    private ColorPickerDDLB _columnChart_MinColour;
    private ColorPickerDDLB _columnChart_MaxColour;
    private GroupBox _columnChart_TitleGroupBox;
    private TextBox _columnChart_Title;
    private System.Windows.Forms.Label _columnChart_TitleLabel;
    /// <summary>
    /// Unlike the line chart's single line colour, columns get separate pickers for ordinary and
    /// negative values.
    /// </summary>
    private System.Windows.Forms.Label _columnChart_NegativeColourLabel;
    private System.Windows.Forms.Label _columnChart_ColourLabel;
    private ColorPickerDDLB _columnChart_Colour;
    private ColorPickerDDLB _columnChart_NegativeColour;
    /// <summary>
    /// The column axis tab repeats the Auto/Custom panel layout for each vertical-scale bound.
    /// </summary>
    private TabPage _tabColumn_Axis;
    private GroupBox _columnChart_VerticalScaleGroupBox;
    private Panel _columnChart_MaxPanel;
    private RadioButton _columnChart_MaxAuto;
    private System.Windows.Forms.Label _columnChart_MaxLabel;
    private ExcelRangeDoublePicker _columnChart_MaxCustomValue;
    private RadioButton _columnChart_MaxCustom;
    private Panel _columnChart_MinPanel;
    private RadioButton _columnChart_MinAuto;
    private System.Windows.Forms.Label _columnChart_MinLabel;
    private ExcelRangeDoublePicker _columnChart_MinCustomValue;
    private RadioButton _columnChart_MinCustom;
    /// <summary>
    /// The column period group adds a negative period colour, which the line chart's period group
    /// has no field for.
    /// </summary>
    private GroupBox _columnChart_PeriodGroupBox;
    private System.Windows.Forms.Label _columnChart_NegativePeriodColourLabel;
    private ColorPickerDDLB _columnChart_NegativePeriodColour;
    private RadioButton _columnChart_PeriodDisabled;
    private NumericUpDown _columnChart_PeriodLength;
    private RadioButton _columnChart_PeriodEnabled;
    private System.Windows.Forms.Label _columnChart_PeriodLengthLabel;
    private System.Windows.Forms.Label _columnChart_PeriodColourLabel;
    private ColorPickerDDLB _columnChart_PeriodColour;
    /// <summary>
    /// The win/lose chart has exactly three colour pickers (draw, win, loss), each with its own
    /// label, plus a title.
    /// </summary>
    private TabPage _tabWinLose_Chart;
    private TextBox _winLoseChart_Title;
    private System.Windows.Forms.Label _winLoseChart_TitleLabel;
    private System.Windows.Forms.Label _winLoseChart_DrawColourLabel;
    private System.Windows.Forms.Label _winLoseChart_LossColourLabel;
    private System.Windows.Forms.Label _winLoseChart_WinColourLabel;
    private ColorPickerDDLB _winLoseChart_DrawColour;
    private ColorPickerDDLB _winLoseChart_WinColour;
    private ColorPickerDDLB _winLoseChart_LossColour;
    /// <summary>
    /// The shared reference line has Enabled/Disabled radio buttons, then a choice between the
    /// average and a custom value taken from an ExcelRangeDoublePicker, plus a colour.
    /// </summary>
    private TabPage _tabCommon_ReferenceLine;
    private Panel _commonChart_ReferencePanel;
    private ExcelRangeDoublePicker _commonChart_ReferenceCustomValue;
    private RadioButton _commonChart_ReferenceCustom;
    private RadioButton _commonChart_ReferenceAverage;
    private System.Windows.Forms.Label _commonChart_ReferenceLabel;
    private RadioButton _commonChart_ReferenceDisabled;
    private RadioButton _commonChart_ReferenceEnabled;
    private System.Windows.Forms.Label _commonChart_ReferenceColourLabel;
    private ColorPickerDDLB _commonChart_ReferenceColour;
    /// <summary>
    /// The bar chart's length is a CheckBox paired with a NumericUpDown, so the number is only one
    /// part of the setting, alongside whether the box is checked.
    /// </summary>
    private TabPage _tabBar_Chart;
    private NumericUpDown _barChart_LengthValue;
    private CheckBox _barChart_Length;
    /// <summary>
    /// Stacked and 100% stacked are the two bar layout radio buttons declared here.
    /// </summary>
    private RadioButton _barChart_100Stacked;
    private RadioButton _barChart_Stacked;
    private System.Windows.Forms.Label _barChart_PositiveColoursLabel;
    private CheckBox _barChart_ShowZeroBars;
    /// <summary>
    /// The value-label tab holds the number format text, a colour and a before/after placement. Its
    /// font is shown in a description label and chosen through a button and the FontDialog below.
    /// </summary>
    private TabPage _tabBar_ValueLabels;
    private System.Windows.Forms.Label _barChart_LabelFontDescription;
    private Button _barChart_LabelFontSelectButton;
    private ColorPickerDDLB _barChart_LabelColour;
    private TextBox _barChart_LabelNumberFormat;
    private System.Windows.Forms.Label _barChart_LabelFontLabel;
    private System.Windows.Forms.Label _barChart_LabelColourLabel;
    private System.Windows.Forms.Label _barChart_LabelNumberFormatLabel;
    private CheckBox _barChart_UseValueLabels;
    private RadioButton _barChart_LabelAfter;
    private RadioButton _barChart_LabelBefore;
    /// <summary>
    /// A FontDialog's Font property carries both the name and the size, which line up with the
    /// separate string and float? font fields at the top of the class.
    /// </summary>
    private FontDialog _selectFontDialog;
    /// <summary>
    /// The bullet chart's measure can be drawn as a bar or a dot (two radio buttons) and has one
    /// colour picker. Its length and qualitative range count are NumericUpDown fields.
    /// </summary>
    private TabPage _tabBullet_Chart;
    private NumericUpDown _bulletChart_Length;
    private NumericUpDown _bulletChart_QualitativeRangesCount;
    private System.Windows.Forms.Label _bulletChart_LengthLabel;
    private System.Windows.Forms.Label _bulletChart_QualitativeRangesLabel;
    private ColorPickerDDLB _bulletChart_MeasureBarColour;
    private System.Windows.Forms.Label _bulletChart_MeasureBarColourLabel;
    private RadioButton _bulletChart_MeasureDot;
    private RadioButton _bulletChart_MeasureBar;
    private System.Windows.Forms.Label _bulletChart_MeasureTypeLabel;
    /// <summary>
    /// On the bullet reference tab, the projection bar has Enabled/Disabled radios, a value and a
    /// colour. Reference lines choose between disabled, one or two lines, and each line has its own
    /// value and colour.
    /// </summary>
    private TabPage _tabBullet_ReferenceValues;
    private GroupBox _bulletChart_ProjectionBarGroupBox;
    private ExcelRangeDoublePicker _bulletChart_ProjectionValue;
    private RadioButton _bulletChart_ProjectionEnabled;
    private RadioButton _bulletChart_ProjectionDisabled;
    private System.Windows.Forms.Label _bulletChart_ProjectionValueLabel;
    private System.Windows.Forms.Label _bulletChart_ProjectionColourLabel;
    private ColorPickerDDLB _bulletChart_ProjectionColour;
    private GroupBox _bulletChart_ReferenceLinesGroupBox;
    private ExcelRangeDoublePicker _bulletChart_Reference2Value;
    private ExcelRangeDoublePicker _bulletChart_Reference1Value;
    private System.Windows.Forms.Label _bulletChart_Reference2ValueLabel;
    private System.Windows.Forms.Label _bulletChart_Reference1ValueLabel;
    private System.Windows.Forms.Label _bulletChart_Reference2ColourLabel;
    private ColorPickerDDLB _bulletChart_Reference2Colour;
    private System.Windows.Forms.Label _bulletChart_Reference1ColourLabel;
    private ColorPickerDDLB _bulletChart_Reference1Colour;
    private RadioButton _bulletChart_Reference2;
    private RadioButton _bulletChart_Reference1;
    private RadioButton _bulletChart_ReferenceDisabled;
    /// <summary>
    /// The common axis settings pair each optional number with a CheckBox: the minor ticks per
    /// major use an ExcelRangeIntPicker, while the major tick frequency uses an
    /// ExcelRangeDoublePicker. Tick marks can be above, below or disabled.
    /// </summary>
    private TabPage _tabCommon_Axis;
    private ExcelRangeIntPicker _commonChart_MinorTicksPerMajorValue;
    private CheckBox _commonChart_MinorTicksPerMajor;
    private ExcelRangeDoublePicker _commonChart_MajorTickmarkFrequencyValue;
    private CheckBox _commonChart_MajorTickmarkFrequency;
    private TextBox _commonChart_LabelNumberFormat;
    private System.Windows.Forms.Label _commonChart_LabelNumberFormatLabel;
    private CheckBox _commonChart_ShowLabels;
    private RadioButton _commonChart_TickmarksBelow;
    private RadioButton _commonChart_TickmarksAbove;
    private CheckBox _commonChart_CustomiseAxis;
    private RadioButton _commonChart_TickmarksDisabled;
    /// <summary>
    /// The eight bar colours are declared from 8 down to 1, each with a label. The order of
    /// declaration has no effect on how the fields are used.
    /// </summary>
    private ColorPickerDDLB _barChart_Colour8;
    private System.Windows.Forms.Label _barChart_Colour8Label;
    private ColorPickerDDLB _barChart_Colour7;
    private System.Windows.Forms.Label _barChart_Colour7Label;
    private ColorPickerDDLB _barChart_Colour6;
    private System.Windows.Forms.Label _barChart_Colour6Label;
    private ColorPickerDDLB _barChart_Colour5;
    private System.Windows.Forms.Label _barChart_Colour5Label;
    private ColorPickerDDLB _barChart_Colour4;
    private System.Windows.Forms.Label _barChart_Colour4Label;
    private ColorPickerDDLB _barChart_Colour3;
    private System.Windows.Forms.Label _barChart_Colour3Label;
    private ColorPickerDDLB _barChart_Colour2;
    private System.Windows.Forms.Label _barChart_Colour2Label;
    private ColorPickerDDLB _barChart_Colour1;
    private System.Windows.Forms.Label _barChart_Colour1Label;
    /// <summary>
    /// Missing line values can be hidden, drawn as zero or interpolated; the horizon chart repeats
    /// these three radio buttons further down.
    /// </summary>
    private GroupBox _lineChart_MissingValuesGroupBox;
    private RadioButton _lineChart_MissingValuesInterpolate;
    private RadioButton _lineChart_MissingValuesZero;
    private RadioButton _lineChart_MissingValuesHidden;
    /// <summary>
    /// The custom min and max for the shared axis follow the checkbox-plus-value pattern, each
    /// being a CheckBox beside an ExcelRangeDoublePicker.
    /// </summary>
    private TextBox _commonChart_Title;
    private ExcelRangeDoublePicker _commonChart_CustomMaxValue;
    private CheckBox _commonChart_CustomMax;
    private ExcelRangeDoublePicker _commonChart_CustomMinValue;
    private CheckBox _commonChart_CustomMin;
    /// <summary>
    /// The icon chart declares five type combo boxes and five colour pickers, but only four limit
    /// pickers and four operator combo boxes, so the limit and operator sets always have one fewer
    /// entry than the icons.
    /// </summary>
    private TabPage _tabIcon_Chart;
    private TextBox _iconChart_Title;
    private System.Windows.Forms.Label _iconChart_TitleLabel;
    private NumericUpDown _iconChart_IconCount;
    private System.Windows.Forms.Label _iconChart_IconCountLabel;
    private ComboBox _iconChart_Icon1Type;
    private System.Windows.Forms.Label _iconChart_Icon1Label;
    private ColorPickerDDLB _iconChart_Icon1Colour;
    /// <summary>
    /// The reverse icon order setting uses ExcelRangeIntPicker, the same type as the minor-tick
    /// count, rather than a CheckBox.
    /// </summary>
    private ExcelRangeIntPicker _iconChart_ReverseIconOrder;
    private System.Windows.Forms.Label _iconChart_ReverseIconOrderLabel;
    private ExcelRangeDoublePicker _iconChart_Icon4Limit;
    private ExcelRangeDoublePicker _iconChart_Icon3Limit;
    private ExcelRangeDoublePicker _iconChart_Icon2Limit;
    private ExcelRangeDoublePicker _iconChart_Icon1Limit;
    private System.Windows.Forms.Label _iconChart_Icon5Label;
    private System.Windows.Forms.Label _iconChart_Icon4Label;
    private System.Windows.Forms.Label _iconChart_Icon3Label;
    private System.Windows.Forms.Label _iconChart_Icon2Label;
    private ColorPickerDDLB _iconChart_Icon5Colour;
    private ColorPickerDDLB _iconChart_Icon4Colour;
    private ColorPickerDDLB _iconChart_Icon3Colour;
    private ColorPickerDDLB _iconChart_Icon2Colour;
    private ComboBox _iconChart_Icon4Operator;
    private ComboBox _iconChart_Icon3Operator;
    private ComboBox _iconChart_Icon2Operator;
    private ComboBox _iconChart_Icon1Operator;
    private ComboBox _iconChart_Icon5Type;
    private ComboBox _iconChart_Icon4Type;
    private ComboBox _iconChart_Icon3Type;
    private ComboBox _iconChart_Icon2Type;
    /// <summary>
    /// The heat-map icons tab mirrors the icon tab's five types with four limits and four
    /// operators, but it declares no colour pickers.
    /// </summary>
    private TabPage _tabIcon_HeatMapIcons;
    private TextBox _iconChart_HeatMapTitle;
    private System.Windows.Forms.Label _iconChart_HeatMapTitleLabel;
    private NumericUpDown _iconChart_HeatMapIconCount;
    private System.Windows.Forms.Label _iconChart_HeatMapIconCountLabel;
    private ComboBox _iconChart_HeatMapIcon1Type;
    private System.Windows.Forms.Label _iconChart_HeatMapIcon1Label;
    private ExcelRangeIntPicker _iconChart_HeatMapReverseIconOrder;
    private System.Windows.Forms.Label _iconChart_HeatMapReverseIconOrderLabel;
    private ExcelRangeDoublePicker _iconChart_HeatMapIcon4Limit;
    private ExcelRangeDoublePicker _iconChart_HeatMapIcon3Limit;
    private ExcelRangeDoublePicker _iconChart_HeatMapIcon2Limit;
    private ExcelRangeDoublePicker _iconChart_HeatMapIcon1Limit;
    private System.Windows.Forms.Label _iconChart_HeatMapIcon5Label;
    private System.Windows.Forms.Label _iconChart_HeatMapIcon4Label;
    private System.Windows.Forms.Label _iconChart_HeatMapIcon3Label;
    private System.Windows.Forms.Label _iconChart_HeatMapIcon2Label;
    private ComboBox _iconChart_HeatMapIcon4Operator;
    private ComboBox _iconChart_HeatMapIcon3Operator;
    private ComboBox _iconChart_HeatMapIcon2Operator;
    private ComboBox _iconChart_HeatMapIcon1Operator;
    private ComboBox _iconChart_HeatMapIcon5Type;
    private ComboBox _iconChart_HeatMapIcon4Type;
    private ComboBox _iconChart_HeatMapIcon3Type;
    private ComboBox _iconChart_HeatMapIcon2Type;
    /// <summary>
    /// The heat-map colours tab is the other half: five colour pickers with four limits and four
    /// operators, and no icon type combo boxes.
    /// </summary>
    private TabPage _tabIcon_HeatMapColours;
    private NumericUpDown _iconChart_HeatMapColourCount;
    private System.Windows.Forms.Label _iconChart_HeatMapColourCountLabel;
    private System.Windows.Forms.Label _iconChart_HeatMapColour1Label;
    private ColorPickerDDLB _iconChart_HeatMapColour1Colour;
    private ExcelRangeIntPicker _iconChart_HeatMapReverseColourOrder;
    private System.Windows.Forms.Label _iconChart_ReverseColourOrderLabel;
    private ExcelRangeDoublePicker _iconChart_HeatMapColour4Limit;
    private ExcelRangeDoublePicker _iconChart_HeatMapColour3Limit;
    private ExcelRangeDoublePicker _iconChart_HeatMapColour2Limit;
    private ExcelRangeDoublePicker _iconChart_HeatMapColour1Limit;
    private System.Windows.Forms.Label _iconChart_HeatMapColour5Label;
    private System.Windows.Forms.Label _iconChart_HeatMapColour4Label;
    private System.Windows.Forms.Label _iconChart_HeatMapColour3Label;
    private System.Windows.Forms.Label _iconChart_HeatMapColour2Label;
    private ColorPickerDDLB _iconChart_HeatMapColour5Colour;
    private ColorPickerDDLB _iconChart_HeatMapColour4Colour;
    private ColorPickerDDLB _iconChart_HeatMapColour3Colour;
    private ColorPickerDDLB _iconChart_HeatMapColour2Colour;
    private ComboBox _iconChart_HeatMapColour4Operator;
    private ComboBox _iconChart_HeatMapColour3Operator;
    private ComboBox _iconChart_HeatMapColour2Operator;
    private ComboBox _iconChart_HeatMapColour1Operator;
    /// <summary>
    /// The bullet range limits are NumericUpDown fields rather than ExcelRangeDoublePicker ones.
    /// There are six limits (Range1 to Range6) and six labels, but only five range colour pickers.
    /// </summary>
    private NumericUpDown _bulletChart_Range4Limit;
    private NumericUpDown _bulletChart_Range3Limit;
    private NumericUpDown _bulletChart_Range2Limit;
    private NumericUpDown _bulletChart_Range1Limit;
    private System.Windows.Forms.Label _bulletChart_Range5Label;
    private System.Windows.Forms.Label _bulletChart_Range4Label;
    private System.Windows.Forms.Label _bulletChart_Range3Label;
    private System.Windows.Forms.Label _bulletChart_Range2Label;
    private System.Windows.Forms.Label _bulletChart_Range1Label;
    private ColorPickerDDLB _bulletChart_Range5Colour;
    private ColorPickerDDLB _bulletChart_Range4Colour;
    private ColorPickerDDLB _bulletChart_Range3Colour;
    private ColorPickerDDLB _bulletChart_Range2Colour;
    private ColorPickerDDLB _bulletChart_Range1Colour;
    private ExcelRangeIntPicker _bulletChart_ReverseRanges;
    private System.Windows.Forms.Label _bulletChart_ReverseRangesLabel;
    /// <summary>
    /// An ExcelRangePicker without a Double or Int qualifier holds the qualitative ranges. It is
    /// declared next to the reverse-ranges int picker and goes with the "from range" checkbox
    /// below.
    /// </summary>
    private ExcelRangePicker _bulletChart_QualitativeRangesRange;
    private NumericUpDown _bulletChart_Range5Limit;
    private NumericUpDown _bulletChart_Range6Limit;
    private System.Windows.Forms.Label _bulletChart_Range6Label;
    /// <summary>
    /// The line and column charts each have an auto common scale checkbox, and the horizon chart
    /// gets its own further down.
    /// </summary>
    private CheckBox _lineChart_AutoCommonScale;
    private CheckBox _columnChart_AutoCommonScale;
    private System.Windows.Forms.Label _barChart_NegativeColoursLabel;
    private CheckBox _bulletChart_QualitativeRangesFromRange;
    /// <summary>
    /// The horizon chart declares three positive and three negative colour pickers, a stretch
    /// factor, missing-value radio buttons and a title.
    /// </summary>
    private TabPage _tabHorizon_Chart;
    private NumericUpDown _horizonChart_StretchFactor;
    private System.Windows.Forms.Label _horizonChart_StretchFactorLabel;
    private RadioButton _horizonChart_MissingValuesInterpolate;
    private RadioButton _horizonChart_MissingValuesZero;
    private RadioButton _horizonChart_MissingValuesHidden;
    private GroupBox _horizonChart_GeneralGroupBox;
    private TextBox _horizonChart_Title;
    private System.Windows.Forms.Label _horizonChart_TitleLabel;
    private System.Windows.Forms.Label _horizonChart_PositiveColoursLabel;
    private ColorPickerDDLB _horizonChart_Colour1;
    private ColorPickerDDLB _horizonChart_Colour2;
    private System.Windows.Forms.Label _horizonChart_NegativeColoursLabel;
    private ColorPickerDDLB _horizonChart_NegativeColour1;
    private ColorPickerDDLB _horizonChart_NegativeColour3;
    private ColorPickerDDLB _horizonChart_NegativeColour2;
    private ColorPickerDDLB _horizonChart_Colour3;
    /// <summary>
    /// The column width is a NumericUpDown, so it obeys the same Minimum/Maximum range rule as the
    /// other numeric fields.
    /// </summary>
    private System.Windows.Forms.Label _columnChart_ColumnWidthLabel;
    private NumericUpDown _columnChart_ColumnWidth;
    /// <summary>
    /// The line chart's negative point colour sits here, apart from the general line colours
    /// declared near the top.
    /// </summary>
    private System.Windows.Forms.Label _lineChart_NegativePointColourLabel;
    private ColorPickerDDLB _lineChart_NegativePointColour;
    /// <summary>
    /// The pie chart has eight colour pickers, declared from 8 down to 1, each with a label, plus a
    /// title.
    /// </summary>
    private TabPage _tabPie_Chart;
    private TextBox _pieChart_Title;
    private System.Windows.Forms.Label _pieChart_TitleLabel;
    private ColorPickerDDLB _pieChart_Colour8;
    private System.Windows.Forms.Label _pieChart_Colour8Label;
    private ColorPickerDDLB _pieChart_Colour7;
    private System.Windows.Forms.Label _pieChart_Colour7Label;
    private ColorPickerDDLB _pieChart_Colour6;
    private System.Windows.Forms.Label _pieChart_Colour6Label;
    private ColorPickerDDLB _pieChart_Colour5;
    private System.Windows.Forms.Label _pieChart_Colour5Label;
    private ColorPickerDDLB _pieChart_Colour4;
    private System.Windows.Forms.Label _pieChart_Colour4Label;
    private ColorPickerDDLB _pieChart_Colour3;
    private System.Windows.Forms.Label _pieChart_Colour3Label;
    private ColorPickerDDLB _pieChart_Colour2;
    private System.Windows.Forms.Label _pieChart_Colour2Label;
    private ColorPickerDDLB _pieChart_Colour1;
    private System.Windows.Forms.Label _pieChart_Colour1Label;
    /// <summary>
    /// The heat-map colour data range uses the plain ExcelRangePicker. The two buttons declared
    /// after it are the only buttons in the icon chart fields.
    /// </summary>
    private System.Windows.Forms.Label _iconChart_HeatMapColourDataRangeLabel;
    private ExcelRangePicker _iconChart_HeatMapColourDataRange;
    private Button _iconChart_MergeIconsColours;
    private Button _iconChart_SeparateIconsColours;
    /// <summary>
    /// The horizon axis tab repeats the Auto/Custom panel layout for the min and max bounds and
    /// adds a flip-negative-data checkbox.
    /// </summary>
    private GroupBox _horizonChart_MissingValuesGroupBox;
    private GroupBox _horizonChart_LayoutGroupBox;
    private TabPage _tabHorizon_Axis;
    private GroupBox _horizonChart_VerticalScaleGroupBox;
    private CheckBox _horizonChart_AutoCommonScale;
    private Panel _horizonChart_MaxPanel;
    private RadioButton _horizonChart_MaxAuto;
    private System.Windows.Forms.Label _horizonChart_MaxLabel;
    private ExcelRangeDoublePicker _horizonChart_MaxCustomValue;
    private RadioButton _horizonChart_MaxCustom;
    private Panel _horizonChart_MinPanel;
    private RadioButton _horizonChart_MinAuto;
    private System.Windows.Forms.Label _horizonChart_MinLabel;
    private ExcelRangeDoublePicker _horizonChart_MinCustomValue;
    private RadioButton _horizonChart_MinCustom;
    private CheckBox _horizonChart_FlipNegativeData;
    /// <summary>
    /// The box chart has seven named colour pickers, each with its own label, and a NumericUpDown
    /// length.
    /// </summary>
    private TabPage _tabBox_Chart;
    private ColorPickerDDLB _boxChart_UpperQuartileColour;
    private System.Windows.Forms.Label _boxChart_UpperQuartileColourLabel;
    private ColorPickerDDLB _boxChart_MeanColour;
    private System.Windows.Forms.Label _boxChart_MeanColourLabel;
    private ColorPickerDDLB _boxChart_BorderColour;
    private System.Windows.Forms.Label _boxChart_BorderColourLabel;
    private ColorPickerDDLB _boxChart_MedianColour;
    private System.Windows.Forms.Label _boxChart_MedianColourLabel;
    private ColorPickerDDLB _boxChart_BoxColour;
    private System.Windows.Forms.Label _boxChart_BoxColourLabel;
    private ColorPickerDDLB _boxChart_BarColour;
    private System.Windows.Forms.Label _boxChart_BarColourLabel;
    private ColorPickerDDLB _boxChart_WhiskerColour;
    private System.Windows.Forms.Label _boxChart_WhiskerColourLabel;
    /// <summary>
    /// Custom percentiles follow the checkbox-plus-range pattern, with a CheckBox paired with a
    /// plain ExcelRangePicker.
    /// </summary>
    private ExcelRangePicker _boxChart_CustomPercentilesRange;
    private CheckBox _boxChart_CustomPercentiles;
    private NumericUpDown _boxChart_Length;
    private System.Windows.Forms.Label _boxChart_LengthLabel;
    /// <summary>
    /// The dot plot's axis fields copy the common axis field suffixes one for one, but it has
    /// separate X and Y min/max checkbox-plus-value pairs instead of a single min/max pair.
    /// </summary>
    private TabPage _tabDotPlot_Chart;
    private TabPage _tabDotPlot_Axis;
    private NumericUpDown _dotPlot_Length;
    private System.Windows.Forms.Label _dotPlot_LengthLabel;
    private RadioButton _dotPlot_PlotTypeCircle;
    private RadioButton _dotPlot_PlotTypeDot;
    private System.Windows.Forms.Label _dotPlot_PlotTypeLabel;
    private ExcelRangeIntPicker _dotPlot_MinorTicksPerMajorValue;
    private CheckBox _dotPlot_MinorTicksPerMajor;
    private ExcelRangeDoublePicker _dotPlot_MajorTickmarkFrequencyValue;
    private CheckBox _dotPlot_MajorTickmarkFrequency;
    private TextBox _dotPlot_LabelNumberFormat;
    private System.Windows.Forms.Label _dotPlot_LabelNumberFormatLabel;
    private CheckBox _dotPlot_ShowLabels;
    private RadioButton _dotPlot_TickmarksBelow;
    private RadioButton _dotPlot_TickmarksAbove;
    private CheckBox _dotPlot_CustomiseAxis;
    private RadioButton _dotPlot_TickmarksDisabled;
    private TextBox _dotPlot_Title;
    private ExcelRangeDoublePicker _dotPlot_CustomXMaxValue;
    private CheckBox _dotPlot_CustomXMax;
    private ExcelRangeDoublePicker _dotPlot_CustomXMinValue;
    private CheckBox _dotPlot_CustomXMin;
    private ExcelRangeDoublePicker _dotPlot_CustomYMaxValue;
    private CheckBox _dotPlot_CustomYMax;
    private ExcelRangeDoublePicker _dotPlot_CustomYMinValue;
    private CheckBox _dotPlot_CustomYMin;
    /// <summary>
    /// The dot plot colours mirror the bar and pie sets: eight colour pickers, each with a label.
    /// </summary>
    private TabPage _tabDotPlot_Colours;
    private ColorPickerDDLB _dotPlot_Colour8;
    private ColorPickerDDLB _dotPlot_Colour7;
    private System.Windows.Forms.Label _dotPlot_Colour8Label;
    private System.Windows.Forms.Label _dotPlot_Colour7Label;
    private ColorPickerDDLB _dotPlot_Colour6;
    private System.Windows.Forms.Label _dotPlot_Colour6Label;
    private ColorPickerDDLB _dotPlot_Colour5;
    private System.Windows.Forms.Label _dotPlot_Colour5Label;
    private ColorPickerDDLB _dotPlot_Colour4;
    private System.Windows.Forms.Label _dotPlot_Colour4Label;
    private ColorPickerDDLB _dotPlot_Colour3;
    private System.Windows.Forms.Label _dotPlot_Colour3Label;
    private ColorPickerDDLB _dotPlot_Colour2;
    private System.Windows.Forms.Label _dotPlot_Colour2Label;
    /// <summary>
    /// Stacking is configured by two groups: the stacking type (none, y position or colour) and the
    /// stacking value type (count, data value or jitter), plus a data-values range.
    /// </summary>
    private ExcelRangePicker _dotPlot_StackingDataValuesRange;
    private System.Windows.Forms.Label _dotPlot_StackingDataValuesLabel;
    private GroupBox _dotPlot_StackingValueTypeGroupBox;
    private RadioButton _dotPlot_StackingValueTypeJitter;
    private RadioButton _dotPlot_StackingValueTypeDataValue;
    private RadioButton _dotPlot_StackingValueTypeCount;
    private GroupBox _dotPlot_StackingTypeGroupBox;
    private RadioButton _dotPlot_StackingTypeColour;
    private RadioButton _dotPlot_StackingTypeYPosition;
    private RadioButton _dotPlot_StackingTypeNone;
    private ColorPickerDDLB _dotPlot_Colour1;
    private System.Windows.Forms.Label _dotPlot_Colour1Label;
    /// <summary>
    /// The lolliplot fields use generically numbered labels (label1 to label6) next to five colour
    /// pickers, a NumericUpDown length and an ExcelRangeDoublePicker reference value.
    /// </summary>
    private TabPage _tabLolliplot_Chart;
    private System.Windows.Forms.Label label4;
    private ColorPickerDDLB _lolliplot_ColourNegPop;
    private System.Windows.Forms.Label label3;
    private ColorPickerDDLB _lolliplot_ColourNegBar;
    private System.Windows.Forms.Label label2;
    private ColorPickerDDLB _lolliplot_ColourPop;
    private System.Windows.Forms.Label label1;
    private ColorPickerDDLB _lolliplot_ColourBar;
    private NumericUpDown _lolliplot_length;
    private System.Windows.Forms.Label label5;
    private ExcelRangeDoublePicker _lollilplot_RefValue;
    private ColorPickerDDLB _lolliplot_ColourRef;
    private System.Windows.Forms.Label label6;
    /// <summary>
    /// Bands is a fourth radio button alongside the line, point and line-point chart types declared
    /// earlier.
    /// </summary>
    private RadioButton _lineChart_Bands;
    /// <summary>
    /// The line band group declares two ExcelRangePicker fields (data and custom percentiles), each
    /// with a CheckBox, four colour pickers and a max/min band-data checkbox.
    /// </summary>
    private GroupBox _lineBand_Group;
    private ExcelRangePicker _lineBand_Data;
    private ExcelRangePicker _lineBand_CustomPercentiles;
    private CheckBox _lineBand_CustomPercentilesChkBox;
    private ColorPickerDDLB _lineBand_Median;
    private System.Windows.Forms.Label label7;
    private ColorPickerDDLB _lineBand_Upper;
    private System.Windows.Forms.Label label8;
    private ColorPickerDDLB _lineBand_Mid;
    private System.Windows.Forms.Label label9;
    private ColorPickerDDLB _lineBand_Low;
    private System.Windows.Forms.Label label10;
    private CheckBox _lineBand_DataChkbox;
    private CheckBox _lineBand_MaxMinBandData;
    /// <summary>
    /// The box chart's two additional value series are declared side by side, and each has a
    /// checkbox, a range, a colour and Line/Point radio buttons.
    /// </summary>
    private ExcelRangePicker _boxChart_AdditionalValuesSeries2Range;
    private ExcelRangePicker _boxChart_AdditionalValuesSeries1Range;
    private ColorPickerDDLB _boxChart_AdditionalValuesSeries2Colour;
    private ColorPickerDDLB _boxChart_AdditionalValuesSeries1Colour;
    private RadioButton _boxChart_AdditionalValuesSeries2TypePoint;
    private RadioButton _boxChart_AdditionalValuesSeries2TypeLine;
    private RadioButton _boxChart_AdditionalValuesSeries1TypePoint;
    private RadioButton _boxChart_AdditionalValuesSeries1TypeLine;
    private CheckBox _boxChart_AdditionalValuesSeries2CheckBox;
    private CheckBox _boxChart_AdditionalValuesSeries1CheckBox;
    /// <summary>
    /// In the heat map chart, the minimum and maximum each pair a CheckBox with an
    /// ExcelRangeDoublePicker, and the mid colour has its own checkbox beside the low and high
    /// pickers.
    /// </summary>
    private TabPage _tabHeatMap_Chart;
    private NumericUpDown _heatMap_Steps;
    private ExcelRangeDoublePicker _heatMap_Maximum;
    private ExcelRangeDoublePicker _heatMap_Minimum;
    private CheckBox _heatMap_MaximumCheckbox;
    private CheckBox _heatMap_MinimumCheckbox;
    private ColorPickerDDLB _heatMap_HighColour;
    private ColorPickerDDLB _heatMap_MidColour;
    private ColorPickerDDLB _heatMap_LowColour;
    private CheckBox _heatMap_MidColourCheckbox;
    /// <summary>
    /// These labels use the short name Label, which resolves through the file's using directives
    /// instead of being pinned to System.Windows.Forms.Label like the earlier label fields.
    /// </summary>
    private Label _heatMap_HighColourLabel;
    private Label _heatMap_LowColourLabel;
    private Label _heatMap_StepsLabel;
    private Label _heatMap_IconLabel;
    private TextBox _heatMap_Title;
    private Label _heatMap_TitleLabel;
    private ComboBox _heatMap_Icon;
    /// <summary>
    /// The compare chart has four numbered radio buttons (declared 0, 3, 2, 1), four colour
    /// pickers, a length and an ExcelRangeDoublePicker for the other values.
    /// </summary>
    private TabPage _tab_CompareChart;
    private ExcelRangeDoublePicker _compare_othervals;
    private Label label11;
    private NumericUpDown _compare_Length;
    private Label label12;
    private Label label13;
    private ColorPickerDDLB _compare_val2neg;
    private Label label14;
    private ColorPickerDDLB _compare_negcol;
    private Label label15;
    private ColorPickerDDLB _compare_val2pos;
    private Label label16;
    private ColorPickerDDLB _compare_poscol;
    private RadioButton _compareChart0;
    private RadioButton _compareChart3;
    private RadioButton _compareChart2;
    private RadioButton _compareChart1;
    private Label label17;

    #endregion
}
