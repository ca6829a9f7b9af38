/*
 * Loads the arguments of an existing in-cell chart formula into the designer's controls and
 * rebuilds that argument list from the controls through the Parameters property. Each InitFor...
 * method first adds its chart type's tab pages and calls InitControls, then reads arguments by
 * fixed position from 3 upward. The SetControlValue overloads and the TryGet...Parameter helpers
 * try an invariant-culture literal first and then evaluate the text on the active worksheet. They
 * swallow any exception, so a bad formula just leaves a control at its default. Colours travel as
 * integers: negative for none, a palette index, or an OLE colour plus 100.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RadioButton = System.Windows.Forms.RadioButton;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Model;
using ParameterList = System.Collections.Generic.IList<string>;
using ParameterListList = System.Collections.Generic.IList<System.Collections.Generic.IList<string>>;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public partial class InCellChartDesigner : BaseForm
    {
        private void InitForLineOrAreaChart()
        {
            _tabControl.TabPages.AddRange(new TabPage[] {
                _tabLine_Chart,
                _tabLine_Axis,
                _tabLine_Background,
                _tabCommon_ReferenceLine
            });

            // InitControls runs before any value is loaded, so every assignment below lands on
            // controls that are already set up.
            InitControls(Controls);

            SetControlValue(3, _lineChart_LineColour);
            SetControlValue(4, _lineChart_PointColour);
            SetControlValue(24, _lineChart_NegativePointColour);
            SetControlValue(5, _lineChart_PeriodColour);
            // An unreadable period length falls back to 3 days.
            var periodDays = GetIntParameter(6, 3);
            _lineChart_PeriodLength.Value = periodDays == -1 ? 0 : periodDays;  // cater for UK excel outputting "-1" for the month length !
            // Shading by period needs both a colour and a positive length. A length of -1, mapped
            // to 0 above, therefore leaves it off even when a period colour is set.
            _lineChart_PeriodEnabled.Checked = _lineChart_PeriodColour.Color != Color.Empty && _lineChart_PeriodLength.Value > 0;

            // Any value other than the two named dot styles, including an unreadable argument,
            // selects the plain line.
            switch ((InCellLineType)GetIntParameter(7, 1))  // 1 is the default, ie straight line
            {
                case InCellLineType.Dots:
                    _lineChart_TypePoint.Checked = true;
                    break;
                case InCellLineType.DotsAndLines:
                    _lineChart_TypeLinePoint.Checked = true;
                    break;
                default:
                    _lineChart_TypeLine.Checked = true;
                    break;
            }

            int stretch = GetIntParameter(8, 1);
            // As with the period length, -1 is treated as missing here, and the stretch factor
            // becomes 1.
            _lineChart_StretchFactor.Value = stretch == -1 ? 1 : stretch;

            SetControlValue(9, _lineChart_StartColour);
            SetControlValue(10, _lineChart_EndColour);
            SetControlValue(11, _lineChart_MinColour);
            SetControlValue(12, _lineChart_MaxColour);

            // A normal-range fill is shown only when argument 13 holds a colour. A missing,
            // unreadable or -1 argument leaves every fill radio as InitControls left it.
            if (!IsDisabledOrEmptyParameter(13))
            {
                _lineChart_FillNormal.Checked = true;

                SetControlValue(13, _lineChart_FillNormalColour);

                decimal stdevs;
                // Arguments such as "@AVG-1.5" and "@AVG+1.5" select the standard-deviation mode
                // with 1.5. Anything else, including plain numbers, is loaded as a custom from/to
                // range.
                if (TryParseStDevArgument(14, 15, out stdevs))
                {
                    _lineChart_FillNormalStdevs.Checked = true;
                    _lineChart_FillNormalStdevsValue.Value = stdevs;
                }
                else
                {
                    _lineChart_FillNormalCustom.Checked = true;

                    SetControlValue(14, _lineChart_FillNormalCustomFrom);
                    SetControlValue(15, _lineChart_FillNormalCustomTo);
                }
            }

            // The colour is loaded before the disabled test, so the picker holds whatever argument
            // 16 decodes to, or an empty colour, in either branch.
            SetControlValue(16, _commonChart_ReferenceColour);

            if (IsDisabledOrEmptyParameter(16))
            {
                _commonChart_ReferenceDisabled.Checked = true;
            }
            else
            {
                _commonChart_ReferenceEnabled.Checked = true;

                // GetOriginalParam keeps the argument's surrounding quotes, which
                // IsAverageParameter expects.
                if (IsAverageParameter(GetOriginalParam(17)))
                {
                    _commonChart_ReferenceAverage.Checked = true;
                }
                else
                {
                    _commonChart_ReferenceCustom.Checked = true;
                    
                    SetControlValue(17, _commonChart_ReferenceCustomValue);
                }
            }

            // SetControlValue returns false when argument 18 is missing, unreadable or outside the
            // picker's Minimum–Maximum range. Each of those cases falls back to automatic scaling.
            if (SetControlValue(18, _lineChart_MinCustomValue))
            {
                _lineChart_MinCustom.Checked = true;
            }
            else
            {
                _lineChart_MinAuto.Checked = true;
            }

            if (SetControlValue(19, _lineChart_MaxCustomValue))
            {
                _lineChart_MaxCustom.Checked = true;
            }
            else
            {
                _lineChart_MaxAuto.Checked = true;
            }

            // A -1 colour also returns true here, because SetControlValue only reports whether an
            // integer was read. Only a missing or unreadable argument leaves the fill-area box
            // unchanged.
            if (SetControlValue(20, _lineChart_FillAreaColour))
            {
                _lineChart_FillArea.Checked = true;
            }

            // Values other than Interpolate and Hide, including the default 1, fall through to
            // plotting missing values as zero.
            switch ((InCellMissingValueType)GetIntParameter(21, 1))  // 1 is the default
            {
                case InCellMissingValueType.Interpolate:
                    _lineChart_MissingValuesInterpolate.Checked = true;
                    break;
                case InCellMissingValueType.Hide:
                    _lineChart_MissingValuesHidden.Checked = true;
                    break;
                default:
                    _lineChart_MissingValuesZero.Checked = true;
                    break;
            }

            _lineChart_Title.Text = GetOriginalParamString(22);

            _lineChart_AutoCommonScale.Checked = GetBoolParameter(23, false);
            // The checkbox shows whether argument 25 has any text. The same raw text is then
            // passed to the range picker.
            _lineBand_DataChkbox.Checked = !string.IsNullOrEmpty(GetOriginalParam(25));
            _lineBand_Data.SetSelection(GetOriginalParam(25));

            // Band colours at 26–29 use the colour overload, so a missing argument leaves each
            // picker empty.
            SetControlValue(26, _lineBand_Low);
            SetControlValue(27, _lineBand_Mid);
            SetControlValue(28, _lineBand_Upper);

            SetControlValue(29, _lineBand_Median);

            // Custom percentiles follow the same pattern as the band data: non-empty argument 30
            // ticks the box, and the raw text becomes the picker selection.
            _lineBand_CustomPercentilesChkBox.Checked = !string.IsNullOrEmpty(GetOriginalParam(30));
            _lineBand_CustomPercentiles.SetSelection(GetOriginalParam(30));

            // Argument 14 doubles as the band switch: text starting with "band" turns bands on,
            // even though it was already tried above as the standard-deviation lower bound.
            // "bandfill" clears the max/min band option, and any other "band..." text sets it.
            string title = GetOriginalParamString(14);
            if ((title != null) && title.StartsWith("band", StringComparison.CurrentCultureIgnoreCase))
            {
                _lineChart_Bands.Checked = true;
                _lineBand_MaxMinBandData.Checked = !title.Equals("bandfill", StringComparison.CurrentCultureIgnoreCase);
            }
            // Runs once, after every fill-related checkbox and radio for this chart has been set.
            UpdateLineFillControls();
        }

        private void InitForColumnsChart()
        {
            _tabControl.TabPages.AddRange(new TabPage[] {
                _tabColumn_Chart,
                _tabColumn_Axis,
                _tabCommon_ReferenceLine
            });

            InitControls(Controls);

            SetControlValue(3, _columnChart_Colour);
            SetControlValue(4, _columnChart_NegativeColour);
            SetControlValue(5, _columnChart_PeriodColour);
            SetControlValue(6, _columnChart_NegativePeriodColour);

            // UK Excel can return -1 for the month length, so it is mapped to 0 as for the line
            // chart. A value outside _columnChart_PeriodLength's range falls back to the default.
            var columnPeriodDays = GetIntParameter(7, 3);
            // Example: "-1" becomes "0"; if 0 is outside the control's range, the default 3 is
            // tried next.
            SetControlValue((columnPeriodDays == -1 ? 0 : columnPeriodDays).ToString(System.Globalization.CultureInfo.InvariantCulture), _columnChart_PeriodLength, 3);
            // Unlike the line chart, the period length plays no part here: either period colour
            // being present is enough to enable periods.
            if (!_columnChart_PeriodColour.Color.IsEmpty || !_columnChart_NegativePeriodColour.Color.IsEmpty)
            {
                _columnChart_PeriodEnabled.Checked = true;
            }
            else
            {
                _columnChart_PeriodDisabled.Checked = true;
            }

            SetControlValue(8, _columnChart_StartColour);
            SetControlValue(9, _columnChart_EndColour);
            SetControlValue(10, _columnChart_MinColour);
            SetControlValue(11, _columnChart_MaxColour);

            SetControlValue(12, _commonChart_ReferenceColour);

            // The reference-line block follows the line chart's logic, with the colour at argument
            // 12 and the average-or-custom value at 13.
            if (IsDisabledOrEmptyParameter(12))
            {
                _commonChart_ReferenceDisabled.Checked = true;
            }
            else
            {
                _commonChart_ReferenceEnabled.Checked = true;

                if (IsAverageParameter(GetOriginalParam(13)))
                {
                    _commonChart_ReferenceAverage.Checked = true;
                }
                else
                {
                    _commonChart_ReferenceCustom.Checked = true;

                    SetControlValue(13, _commonChart_ReferenceCustomValue);
                }
            }

            // A missing, unreadable or out-of-range argument selects automatic scaling, as for the
            // line chart.
            if (SetControlValue(14, _columnChart_MinCustomValue))
            {
                _columnChart_MinCustom.Checked = true;
            }
            else
            {
                _columnChart_MinAuto.Checked = true;
            }

            if (SetControlValue(15, _columnChart_MaxCustomValue))
            {
                _columnChart_MaxCustom.Checked = true;
            }
            else
            {
                _columnChart_MaxAuto.Checked = true;
            }
            
            _columnChart_Title.Text = GetOriginalParamString(16);
            _columnChart_AutoCommonScale.Checked = GetBoolParameter(17, false);

            // The column width goes through the NumericUpDown overload with no default, so an
            // unreadable value leaves the control's current value.
            SetControlValue(18, _columnChart_ColumnWidth);
        }

        /// <summary>
        /// Win/lose charts use only three colours, at positions 3–5, and a title at position 6, all
        /// on a single tab.
        /// </summary>
        private void InitForWinLoseChart()
        {
            _tabControl.TabPages.AddRange(new TabPage[] {
                _tabWinLose_Chart
            });

            InitControls(Controls);

            SetControlValue(3, _winLoseChart_WinColour);
            SetControlValue(4, _winLoseChart_LossColour);
            SetControlValue(5, _winLoseChart_DrawColour);
            
            _winLoseChart_Title.Text = GetOriginalParamString(6);
        }

        /// <summary>
        /// Bar charts read stacking at 3, length at 4, eight series colours at 5–12, label settings
        /// at 13–17, zero bars at 18, and axis settings at 19–25.
        /// </summary>
        private void InitForBarChart()
        {
            _tabControl.TabPages.AddRange(new TabPage[] {
                _tabBar_Chart,
                _tabBar_ValueLabels,
                _tabCommon_Axis
            });

            InitControls(Controls);
            // Only an argument of exactly 0 or 1 counts; any other number or unreadable text
            // leaves 100% stacking off.
            _barChart_100Stacked.Checked = GetBoolParameter(3, false);

            // The length checkbox is ticked only when argument 4 loads into the picker within its
            // range.
            _barChart_Length.Checked = SetControlValue(4, _barChart_LengthValue);

            SetControlValue(5, _barChart_Colour1);
            SetControlValue(6, _barChart_Colour2);
            SetControlValue(7, _barChart_Colour3);
            SetControlValue(8, _barChart_Colour4);
            SetControlValue(9, _barChart_Colour5);
            SetControlValue(10, _barChart_Colour6);
            SetControlValue(11, _barChart_Colour7);
            SetControlValue(12, _barChart_Colour8);

            int labelType;
            // With no readable label type, labels are on and placed after the bar. An explicit
            // None turns them off; Right selects the "before" radio; any other value selects
            // "after".
            if (!TryGetIntParameter(13, out labelType))
            {
                _barChart_LabelAfter.Checked = true;
                _barChart_UseValueLabels.Checked = true;
            }
            else
            {
                switch ((InCellBarLabelType)labelType)
                {
                    case InCellBarLabelType.None:
                        _barChart_UseValueLabels.Checked = false;
                        break;
                    case InCellBarLabelType.Right:
                        _barChart_LabelBefore.Checked = true;
                        _barChart_UseValueLabels.Checked = true;
                        break;
                    default:
                        _barChart_LabelAfter.Checked = true;
                        _barChart_UseValueLabels.Checked = true;
                        break;
                }
            }

            SetControlValue(14, _barChart_LabelColour);

            _barChart_LabelNumberFormat.Text = GetOriginalParamString(15);
            // The font name and size go into fields rather than controls; UpdateFontDescription
            // below builds the displayed text from them.
            _barChart_LabelFontName = GetOriginalParamString(16);

            double fontSize;
            // A size that can't be read as a number or a worksheet value leaves
            // _barChart_LabelFontSize null, meaning no size was given.
            if (TryGetDoubleParameter(17, out fontSize))
            {
                try
                {
                    _barChart_LabelFontSize = (float)fontSize;
                }
                catch (OverflowException)
                {
                    _barChart_LabelFontSize = null;
                }
            }
            else
            {
                _barChart_LabelFontSize = null;
            }
            // Called only after both font fields have their final values for this load.
            UpdateFontDescription();

            
            _barChart_ShowZeroBars.Checked = GetBoolParameter(18, false);  // UI should default to off, even if the formula is incomplete

            // Named arguments make the bar chart's positions explicit: title 25, tick position 19,
            // major frequency 22, minor ticks 23, label format 24, min 20, max 21.
            InitCommonAxisControls(titleParameterNumber: 25,
                                   tickPositionParameterNumber: 19, 
                                   majorTickmarkFrequencyParameterNumber: 22, 
                                   minorTicksPerMajorParameterNumber: 23, 
                                   labelNumberFormatParameterNumber: 24, 
                                   useMinMax: true, 
                                   minParameterNumber: 20, 
                                   maxParameterNumber: 21);
        }

        /// <summary>
        /// Binds the shared _commonChart_ axis controls to the horizontal-axis loader. The Y-axis
        /// part is switched off by passing false, zero positions and null controls; the callee's
        /// null checks let those controls be omitted.
        /// </summary>
        private void InitCommonAxisControls(int titleParameterNumber, 
                                            int tickPositionParameterNumber,
                                            int majorTickmarkFrequencyParameterNumber,
                                            int minorTicksPerMajorParameterNumber,
                                            int labelNumberFormatParameterNumber,
                                            bool useMinMax,
                                            int minParameterNumber,
                                            int maxParameterNumber)
        {
            InitHorizontalAxisControls(titleParameterNumber,
                                       _commonChart_Title,
                                       tickPositionParameterNumber,
                                       majorTickmarkFrequencyParameterNumber,
                                       minorTicksPerMajorParameterNumber,
                                       _commonChart_CustomiseAxis,
                                       _commonChart_TickmarksBelow,
                                       _commonChart_TickmarksAbove,
                                       _commonChart_TickmarksDisabled,
                                       _commonChart_MajorTickmarkFrequency,
                                       _commonChart_MajorTickmarkFrequencyValue,
                                       _commonChart_MinorTicksPerMajor,
                                       _commonChart_MinorTicksPerMajorValue,
                                       labelNumberFormatParameterNumber,
                                       _commonChart_ShowLabels,
                                       _commonChart_LabelNumberFormat,
                                       useMinMax,
                                       minParameterNumber,
                                       maxParameterNumber,
                                       _commonChart_CustomMin,
                                       _commonChart_CustomMinValue,
                                       _commonChart_CustomMax,
                                       _commonChart_CustomMaxValue,
                                       false,
                                       0,
                                       0,
                                       null,
                                       null,
                                       null,
                                       null);
        }

        /// <summary>
        /// The title, tick style, tick spacing and label format are always read. X and Y min/max
        /// are read only when their flag is set, and their controls are otherwise hidden. Y
        /// controls may be null when useYMinMax is false, because they are only dereferenced inside
        /// that branch or after a null check.
        /// </summary>
        private void InitHorizontalAxisControls(int titleParameterNumber,
                                                TextBox titleTextBox,
                                                int tickPositionParameterNumber,
                                                int majorTickmarkFrequencyParameterNumber,
                                                int minorTicksPerMajorParameterNumber,
                                                CheckBox customiseAxisCheckBox,
                                                RadioButton tickmarksBelowRadio,
                                                RadioButton tickmarksAboveRadio,
                                                RadioButton tickmarksDisabledRadio,
                                                CheckBox majorTickmarkFrequencyCheckBox,
                                                ExcelRangeDoublePicker majorTickmarkFrequencyPicker,
                                                CheckBox minorTicksPerMajorCheckBox,
                                                ExcelRangeIntPicker minorTicksPerMajorPicker,
                                                int labelNumberFormatParameterNumber,
                                                CheckBox showLabelsCheckBox,
                                                TextBox labelNumberFormatTextBox,
                                                bool useXMinMax,
                                                int xMinParameterNumber,
                                                int xMaxParameterNumber,
                                                CheckBox useCustomXMinCheckBox,
                                                ExcelRangeDoublePicker customXMinPicker,
                                                CheckBox useCustomXMaxCheckBox,
                                                ExcelRangeDoublePicker customXMaxPicker,
                                                bool useYMinMax,
                                                int yMinParameterNumber,
                                                int yMaxParameterNumber,
                                                CheckBox useCustomYMinCheckBox,
                                                ExcelRangeDoublePicker customYMinPicker,
                                                CheckBox useCustomYMaxCheckBox,
                                                ExcelRangeDoublePicker customYMaxPicker)
        {
            titleTextBox.Text = GetOriginalParamString(titleParameterNumber);

            // A missing or unreadable tick position reads as 0 and takes the default branch.
            switch ((InCellAxisLabelStyle)GetIntParameter(tickPositionParameterNumber, 0))
            {
                case InCellAxisLabelStyle.Bottom:
                    customiseAxisCheckBox.Checked = true;
                    tickmarksBelowRadio.Checked = true;
                    showLabelsCheckBox.Checked = false;
                    break;
                case InCellAxisLabelStyle.Top:
                    customiseAxisCheckBox.Checked = true;
                    tickmarksAboveRadio.Checked = true;
                    showLabelsCheckBox.Checked = false;
                    break;
                case InCellAxisLabelStyle.BottomWithLabels:
                    customiseAxisCheckBox.Checked = true;
                    tickmarksBelowRadio.Checked = true;
                    showLabelsCheckBox.Checked = true;
                    break;
                case InCellAxisLabelStyle.TopWithLabels:
                    customiseAxisCheckBox.Checked = true;
                    tickmarksAboveRadio.Checked = true;
                    showLabelsCheckBox.Checked = true;
                    break;
                default:
                    // With no explicit tick style, the axis counts as customised only if it has a
                    // title. In that case tick marks are shown as disabled, and the show-labels
                    // box is left untouched.
                    if (string.IsNullOrEmpty(GetOriginalParamString(titleParameterNumber)))
                    {
                        customiseAxisCheckBox.Checked = false;
                    }
                    else
                    {
                        customiseAxisCheckBox.Checked = true;
                        tickmarksDisabledRadio.Checked = true;
                    }
                    break;
            }

            // Each checkbox mirrors whether its picker received a literal in range or a worksheet
            // range.
            majorTickmarkFrequencyCheckBox.Checked = SetControlValue(majorTickmarkFrequencyParameterNumber, majorTickmarkFrequencyPicker);
            minorTicksPerMajorCheckBox.Checked = SetControlValue(minorTicksPerMajorParameterNumber, minorTicksPerMajorPicker);

            labelNumberFormatTextBox.Text = GetOriginalParamString(labelNumberFormatParameterNumber);

            // The pickers are read only when the axis uses min/max. The visibility updates below
            // run either way, so the pickers are hidden when the flag is off.
            if (useXMinMax)
            {
                useCustomXMinCheckBox.Checked = SetControlValue(xMinParameterNumber, customXMinPicker);
                useCustomXMaxCheckBox.Checked = SetControlValue(xMaxParameterNumber, customXMaxPicker);
            }

            if (useCustomXMinCheckBox != null)
            {
                useCustomXMinCheckBox.Visible = useXMinMax;
            }

            if (customXMinPicker != null)
            {
                customXMinPicker.Visible = useXMinMax;
            }

            if (useCustomXMaxCheckBox != null)
            {
                useCustomXMaxCheckBox.Visible = useXMinMax;
            }

            if (customXMaxPicker != null)
            {
                customXMaxPicker.Visible = useXMinMax;
            }

            if (useYMinMax)
            {
                useCustomYMinCheckBox.Checked = SetControlValue(yMinParameterNumber, customYMinPicker);
                useCustomYMaxCheckBox.Checked = SetControlValue(yMaxParameterNumber, customYMaxPicker);
            }

            if (useCustomYMinCheckBox != null)
            {
                useCustomYMinCheckBox.Visible = useYMinMax;
            }

            if (customYMinPicker != null)
            {
                customYMinPicker.Visible = useYMinMax;
            }

            if (useCustomYMaxCheckBox != null)
            {
                useCustomYMaxCheckBox.Visible = useYMinMax;
            }

            if (customYMaxPicker != null)
            {
                customYMaxPicker.Visible = useYMinMax;
            }
        }

        /// <summary>
        /// Splits an array literal such as "{1, 2;3}" into trimmed items "1", "2" and "3". Commas,
        /// semicolons and '#' all act as separators. Null or text not wrapped in braces gives false
        /// and null, and "{}" gives a single empty item.
        /// </summary>
        private bool TryParseArrayArgument(string argument, out string[] parsedOutput)
        {
            if (argument == null)
            {
                parsedOutput = null;
                return false;
            }

            if (!argument.StartsWith("{") || !argument.EndsWith("}"))
            {
                parsedOutput = null;
                return false;
            }

            parsedOutput = argument.Substring(1, argument.Length - 2).Split(new char[]{',', ';', '#'}).Select(s => s.Trim()).ToArray();

            return true;
        }

        private bool TryParseStDevArgument(int paramNumberFrom, int paramNumberTo, out decimal stdevs)
        {
            var argumentFrom = GetOriginalParamString(paramNumberFrom);
            var argumentTo = GetOriginalParamString(paramNumberTo);

            // A missing argument on either side means the fill is not expressed in standard
            // deviations.
            if (argumentFrom == null || argumentTo == null)
            {
                stdevs = 0;
                return false;
            }

            string fromValue = null;

            if (argumentFrom.StartsWith("@AVG-", StringComparison.CurrentCultureIgnoreCase))
            {
                fromValue = argumentFrom.Substring("@AVG-".Length);
            }
            else if (argumentFrom.StartsWith("Average-", StringComparison.CurrentCultureIgnoreCase))
            {
                fromValue = argumentFrom.Substring("Average-".Length);
            }
            else
            {
                stdevs = 0;
                return false;
            }

            if (!argumentTo.StartsWith("@AVG+", StringComparison.CurrentCultureIgnoreCase) && !argumentTo.StartsWith("Average+", StringComparison.CurrentCultureIgnoreCase))
            {
                stdevs = 0;
                return false;
            }

            // NumberStyles.Any with invariant formatting means a decimal point, not a comma,
            // separates the fraction.
            return decimal.TryParse(fromValue, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out stdevs);
        }

        private bool SetControlValue(int parameterNumber, NumericUpDown control)
        {
            return SetControlValue(parameterNumber, control, null);
        }

        /// <summary>
        /// Looks the argument up by position and forwards it to the string overload, passing on the
        /// optional fallback.
        /// </summary>
        private bool SetControlValue(int parameterNumber, NumericUpDown control, int? defaultValue)
        {
            return SetControlValue(GetOriginalParam(parameterNumber), control, defaultValue);
        }

        private bool SetControlValue(string parameter, NumericUpDown control)
        {
            return SetControlValue(parameter, control, null);
        }

        /// <summary>
        /// First tries the argument as a decimal within the control's Minimum–Maximum, then the
        /// fallback under the same range check. If neither fits, the control keeps its current
        /// value and the method returns false. Example: with range 0–31, "45" fails and a fallback
        /// of 3 is applied, returning true.
        /// </summary>
        private bool SetControlValue(string parameter, NumericUpDown control, int? defaultValue)
        {
            decimal value;
            // TryGetDecimalParameter also accepts a formula that evaluates to a number, so the
            // value may come from a worksheet cell.
            if (TryGetDecimalParameter(parameter, out value) && control.Maximum >= value && control.Minimum <= value)
            {
                control.Value = value;
                return true;
            }

            if (defaultValue.HasValue && control.Maximum >= defaultValue.Value && control.Minimum <= defaultValue.Value)
            {
                control.Value = defaultValue.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// An integer literal within range becomes an IntVariable. Any other non-empty text is
        /// evaluated as a worksheet range and stored as an IntRangeVariable. An out-of-range
        /// literal returns false without clearing the picker, while an empty, unresolvable or
        /// failing argument clears its selection.
        /// </summary>
        private bool SetControlValue(int parameterNumber, ExcelRangeIntPicker picker)
        {
            try
            {
                var argument = GetOriginalParam(parameterNumber);
                if (!string.IsNullOrEmpty(argument))
                {
                    int value;
                    if (int.TryParse(argument, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out value))
                    {
                        if (picker.Maximum >= value && picker.Minimum <= value)
                        {
                            picker.Value = new IntVariable(value);
                            return true;
                        }

                        return false;
                    }

                    // Reached only when the text is not an integer literal.
                    var range = _workbookset.GetWorksheet().EvaluateRange(argument);
                    if (range != null)
                    {
                        picker.Value = new IntRangeVariable((Range)range);
                        return true;
                    }
                }
            }
            catch {}    // probably just a bad formula
            
            picker.SetSelection(string.Empty);
            return false;
        }

        /// <summary>
        /// Works like the integer picker overload, except a trailing '%' scales the number. For
        /// example, "25 %" is trimmed to "25", parsed and stored as 0.25. The range check is
        /// applied to the scaled value.
        /// </summary>
        private bool SetControlValue(int parameterNumber, ExcelRangeDoublePicker picker)
        {
            try
            {
                var argument = GetOriginalParam(parameterNumber);
                if (!string.IsNullOrEmpty(argument))
                {
                    var strValue = argument.Trim();
                    bool isPercent = false;
                    if (strValue.EndsWith("%"))
                    {
                        isPercent = true;
                        strValue = strValue.Substring(0, strValue.Length - 1).Trim();
                    }

                    double value;
                    if (double.TryParse(strValue, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out value))
                    {
                        if (isPercent)
                        {
                            value = value / 100.0;
                        }

                        if (picker.Maximum >= value && picker.Minimum <= value)
                        {
                            picker.Value = new DoubleVariable(value);
                            return true;
                        }

                        return false;
                    }

                    // Text that isn't a plain number, such as a cell reference, is resolved on the
                    // active worksheet.
                    var range = _workbookset.GetWorksheet().EvaluateRange(argument);
                    if (range != null)
                    {
                        picker.Value = new TalmeVio.Model.DoubleRangeVariable((Range)range);
                        return true;
                    }
                }
            }
            catch { }   // probably just a bad formula
            
            picker.SetSelection(string.Empty);
            return false;
        }

        /// <summary>
        /// A colour picker with no usable argument is cleared to Color.Empty.
        /// </summary>
        private bool SetControlValue(int parameterNumber, IColorSelectionControl picker)
        {
            return SetControlValue(parameterNumber, picker, Color.Empty);
        }

        /// <summary>
        /// Returns true whenever the argument reads as an integer, including negative "no colour"
        /// values. Only a missing or unreadable argument applies defaultValue and returns false.
        /// </summary>
        private bool SetControlValue(int parameterNumber, IColorSelectionControl picker, Color defaultValue)
        {
            int iCol;
            if (TryGetIntParameter(parameterNumber, out iCol))
            {
                picker.Color = GetColorFromInt(iCol);
                return true;
            }
            
            picker.Color = defaultValue;
            return false;
        }

        /// <summary>
        /// Decodes the integer colour scheme that GetPickerColor writes. Negative means no colour,
        /// and a value below 100 found in ExcelIndexToColor is a palette colour. Other values up to
        /// 0xFFFFFF + 100 are an OLE colour offset by 100; for example, 355 gives FromOle(255),
        /// which is red.
        /// </summary>
        private Color GetColorFromInt(int iCol)
        {
            Color color;

            if (iCol < 0)
            {
                // this means "No colour"
                color = Color.Empty;
            }
            else if (iCol < 100 && ExcelIndexToColor.TryGetValue(iCol, out color))
            { }
            else if (iCol - 100 <= 0xFFFFFF)
            {
                // Excel RGB colours have red and blue swapped, as VBA
                // expects them in the format &HBBGGRR rather than the .Net value of 0x00RRGGBB.
                color = ColorTranslator.FromOle(iCol - 100);
            }
            else
            { 
                // Values past the OLE range are reduced by 0xFFFFFF + 2 and looked up in the
                // palette; the result is whatever TryGetValue leaves in color.
                ExcelIndexToColor.TryGetValue(iCol - 0xFFFFFF - 2, out color);
            }

            return color;
        }

        /// <summary>
        /// Inverse of GetColorFromInt. An empty colour becomes the disabled argument, and a palette
        /// colour becomes its index when allowColorIndex is true. Anything else is written as its
        /// OLE value plus 100, so an OLE value of 255 is written as 355 and decodes back to the
        /// same colour.
        /// </summary>
        private string GetPickerColor(IColorSelectionControl picker, bool allowColorIndex = true)
        {
            if (picker.Color == Color.Empty)
            {
                return GetDisabledParameter();
            }

            int excelColorIndex;
            if (allowColorIndex && ExcelColorToIndex.TryGetValue(picker.Color, out excelColorIndex))
            {
                return FormatForFormula(excelColorIndex);
            }

            return FormatForFormula(ColorTranslator.ToOle(picker.Color) + 100);
        }

        private bool TryGetDecimalParameter(int parameterNumber, out decimal value)
        {
            return TryGetDecimalParameter(GetOriginalParam(parameterNumber), out value);
        }

        /// <summary>
        /// Accepts an invariant-culture decimal literal, or any formula whose worksheet value is a
        /// double. A string, boolean or error result gives false and 0, as do null input and any
        /// exception.
        /// </summary>
        private bool TryGetDecimalParameter(string parameter, out decimal value)
        {
            try
            {
                if (parameter == null)
                {
                    value = 0;
                    return false;
                }

                decimal output;
                if (decimal.TryParse(parameter, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out output))
                {
                    value = output;
                    return true;
                }

                var resultExcel = _workbookset.GetWorksheet().EvaluateValue(parameter);
                var excelRange = resultExcel as Microsoft.Office.Interop.Excel.Range;
                // A formula that yields an Excel Range is wrapped with CreateRange so its Value
                // can be read like any other result.
                if (excelRange != null) // if they've used the new picker, return a Range
                {
                    resultExcel = ((Range)_workbookset.CreateRange(excelRange)).Value;
                }

                if (resultExcel is double)
                {
                    // The cast from double to decimal keeps the worksheet value; only a double is
                    // accepted, as Excel's numeric results come back that way.
                    value = (decimal)((double)resultExcel);
                    return true;
                }
            }
            catch { }   // probably just a bad formula

            value = 0;
            return false;
        }

        /// <summary>
        /// Same steps as TryGetDecimalParameter but keeps the worksheet's double as is, and looks
        /// the argument up by position itself.
        /// </summary>
        private bool TryGetDoubleParameter(int parameterNumber, out double value)
        {
            try
            {
                var parameter = GetOriginalParam(parameterNumber);
                if (parameter == null)
                {
                    value = 0;
                    return false;
                }

                double output;
                if (double.TryParse(parameter, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out output))
                {
                    value = output;
                    return true;
                }

                var resultExcel = _workbookset.GetWorksheet().EvaluateValue(parameter);
                var excelRange = resultExcel as Microsoft.Office.Interop.Excel.Range;
                if (excelRange != null) // if they've used the new picker, return a Range
                {
                    resultExcel = ((Range)_workbookset.CreateRange(excelRange)).Value;
                }

                if (resultExcel is double)
                {
                    value = (double)resultExcel;
                    return true;
                }
            }
            catch { }   // probably just a bad formula

            value = 0;
            return false;
        }

        /// <summary>
        /// Same steps again, for integers. A worksheet result is cast from double, which truncates
        /// toward zero, so 2.9 yields 2 and -2.9 yields -2.
        /// </summary>
        private bool TryGetIntParameter(int parameterNumber, out int value)
        {
            try
            {
                var parameter = GetOriginalParam(parameterNumber);
                if (parameter == null)
                {
                    value = 0;
                    return false;
                }

                int output;
                if (int.TryParse(parameter, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out output))
                {
                    value = output;
                    return true;
                }

                var resultExcel = _workbookset.GetWorksheet().EvaluateValue(parameter);
                var excelRange = resultExcel as Microsoft.Office.Interop.Excel.Range;
                if (excelRange != null) // if they've used the new picker, return a Range
                {
                    resultExcel = ((Range)_workbookset.CreateRange(excelRange)).Value;
                }

                if (resultExcel is double)
                {
                    value = (int)((double)resultExcel);
                    return true;
                }
            }
            catch { }   // probably just a bad formula

            value = 0;
            return false;
        }

        /// <summary>
        /// Missing, unreadable and non-numeric arguments all give defaultValue; a literal that is
        /// present is returned even if it is -1.
        /// </summary>
        private int GetIntParameter(int parameterNumber, int defaultValue)
        {
            int value;
            if (TryGetIntParameter(parameterNumber, out value))
            {
                return value;
            }

            return defaultValue;
        }

        /// <summary>
        /// Only 1 and 0 are recognised. Example: an argument of 2 with defaultValue false falls to
        /// the default branch and returns false.
        /// </summary>
        private bool GetBoolParameter(int parameterNumber, bool defaultValue)
        {
            var defVal = defaultValue ? 1 : 0;

            switch (GetIntParameter(parameterNumber, defVal))
            {
                case 1:
                    return true;
                case 0:
                    return false;
                default:
                    return defaultValue;
            }
        }

        /// <summary>
        /// The fallback of -1 makes a missing or unreadable argument look the same as an explicit
        /// -1.
        /// </summary>
        private bool IsDisabledOrEmptyParameter(int parameterNumber)
        {
            return GetIntParameter(parameterNumber, -1) == -1;
        }

        private bool IsAverageParameter(string param)
        {
            return string.Equals(param, "\"@AVG\"", StringComparison.CurrentCultureIgnoreCase) || string.Equals(param, "\"Average\"", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Rebuilds Parameters on every access and drops the first three entries; the InitFor...
        /// methods likewise read settings from position 3 onward.
        /// </summary>
        public IList<string> ParametersWithoutFirstThree 
        { 
            get 
            { 
                return Parameters.Skip(3).ToList();
            } 
        }

        /// <summary>
        /// Each get builds a fresh list from the current control state, using the builder for
        /// _chartType. Line, Area and SparkLine share one builder. An unlisted chart type throws
        /// NotImplementedException.
        /// </summary>
        public IList<string> Parameters
        {
            get
            {
                var paramList = new List<string>();

                switch (_chartType)
                {
                    case MicroChartTypes.Line:
                    case MicroChartTypes.Area:
                    case MicroChartTypes.SparkLine:
                        GetParametersForLineOrAreaChart(paramList);
                        break;
                    case MicroChartTypes.Columns:
                        GetParametersForColumnChart(paramList);
                        break;
                    case MicroChartTypes.WinLose:
                        GetParametersForWinLoseChart(paramList);
                        break;
                    case MicroChartTypes.Bar:
                        GetParametersForBarChart(paramList);
                        break;
                    case MicroChartTypes.Bullet:
                        GetParametersForBulletChart(paramList);
                        break;
                    case MicroChartTypes.Icon:
                        GetParametersForIconChart(paramList);
                        break;
                    case MicroChartTypes.Horizon:
                        GetParametersForHorizonChart(paramList);
                        break;
                    case MicroChartTypes.Pie:
                        GetParametersForPieChart(paramList);
                        break;
                    case MicroChartTypes.Box:
                        GetParametersForBoxPlot(paramList);
                        break;
                    case MicroChartTypes.Dot:
                        GetParametersForDotPlot(paramList);
                        break;
                    case MicroChartTypes.Lolliplot:
                        GetParametersForLolliplot(paramList);
                        break;
                    case MicroChartTypes.Heatmap:
                        GetParametersForHeatMap(paramList);
                        break;
                    case MicroChartTypes.Compare:
                        GetParametersForCompareChart(paramList);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                return paramList;
            }
        }
    }
}
