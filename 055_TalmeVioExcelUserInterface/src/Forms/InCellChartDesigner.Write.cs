/*
 * Builds the parameter list of an in-cell chart formula from the designer's controls. Each chart
 * kind has its own GetParametersFor* method, which writes values at fixed positions through Set;
 * Set grows the list with empty strings, so positions can be filled out of order. The first three
 * parameters are copied unchanged from the original formula. Values become formula text in
 * invariant culture: text is quoted with inner quotes doubled, booleans become 1 or 0, a disabled
 * colour becomes -1, and an unchecked option leaves its parameter empty. The rest of the file
 * keeps control enabled and visible states in step with the choices, and loads bullet chart ranges
 * and the bar label font.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RadioButton = System.Windows.Forms.RadioButton;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// The controls written back into the formula's parameters, at the positions the InitFor*
    /// methods read them from; and the enabled/visible states that follow the choices.
    /// </summary>
    public partial class InCellChartDesigner
    {
        /// <summary>Writes the value at the index, padding skipped positions with empty parameters.</summary>
        private static void Set(IList<string> p, int index, string value)
        {
            // The list is padded until the index is valid. For example, writing position 13 into a
            // list of 10 adds empty strings at 10 to 13 and then overwrites 13. A null value is
            // stored as an empty parameter.
            while (p.Count <= index)
                p.Add(string.Empty);
            p[index] = value ?? string.Empty;
        }

        /// <summary>The workbook, sheet and range parameters are kept as they came in.</summary>
        private void SetFirstThree(IList<string> p)
        {
            // GetOriginalParam returns null past the end of the original list, so if the formula
            // had fewer than three parameters, the missing ones are written as empty strings.
            for (int i = 0; i < 3; i++)
                Set(p, i, GetOriginalParam(i));
        }

        /// <summary>
        /// Null or empty text gives an empty parameter rather than an empty quoted literal. Inner
        /// quotes are doubled, so text reading a "b" is written as "a ""b""", which
        /// GetOriginalParamString turns back into the same text.
        /// </summary>
        private static string Quote(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Options written as flags use 1 for checked and 0 for unchecked.
        /// </summary>
        private static string Bool(bool value)
        {
            return value ? "1" : "0";
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot in the formula, so 1.5 is never written
        /// as 1,5 under a comma culture.
        /// </summary>
        private static string Number(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A typed number, or the address of the selected range; empty when nothing is given.</summary>
        private static string GetPickerValue(ExcelRangeDoublePicker picker)
        {
            // Blank typed text gives an empty parameter. A range keeps its typed address, trimmed.
            // A number is written in the round-trip "R" format, so the value read back equals the
            // double the picker holds.
            if (string.IsNullOrWhiteSpace(picker.TypedText))
                return string.Empty;
            return picker.IsRange ? picker.TypedText.Trim() : picker.Value.Value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The integer picker writes its selection address when it holds a range, empty if there is
        /// none. Otherwise it writes its number in invariant culture.
        /// </summary>
        private string GetPickerValue(ExcelRangeIntPicker picker)
        {
            return picker.IsRange ? picker.SelectionAddress ?? string.Empty : FormatForFormula(picker.Value.Value);
        }

        /// <summary>
        /// The plain range picker writes its typed text, trimmed; null text becomes an empty
        /// parameter.
        /// </summary>
        private static string GetPickerValue(ExcelRangePicker picker)
        {
            return picker.TypedText?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// When the option is off, the colour position gets -1, which the reader treats as
        /// disabled, instead of the picker's colour.
        /// </summary>
        private string ColourIf(bool enabled, IColorSelectionControl picker)
        {
            return enabled ? GetPickerColor(picker) : GetDisabledParameter();
        }

        /// <summary>
        /// All the combos go into one quoted parameter joined by pipes. Three combos showing A,
        /// nothing and C give "A||C". An unselected combo leaves an empty slot, so later entries
        /// keep their positions.
        /// </summary>
        private static string Piped(params ComboBox[] combos)
        {
            return Quote(string.Join("|", combos.Select(c => c.SelectedItem?.ToString() ?? string.Empty)));
        }

        /// <summary>
        /// Colours go to consecutive positions in the order the pickers are passed. A first
        /// position of 9 with four pickers fills 9, 10, 11 and 12.
        /// </summary>
        private void SetColours(IList<string> p, int first, params IColorSelectionControl[] pickers)
        {
            for (int i = 0; i < pickers.Length; i++)
                Set(p, first + i, GetPickerColor(pickers[i]));
        }

        /// <summary>
        /// Hide takes precedence over Interpolate. With neither button checked, ReplaceZero is
        /// chosen, and the enum's integer value is written.
        /// </summary>
        private string GetMissingValueType(RadioButton hidden, RadioButton interpolate)
        {
            return FormatForFormula((int)(hidden.Checked ? InCellMissingValueType.Hide
                : interpolate.Checked ? InCellMissingValueType.Interpolate : InCellMissingValueType.ReplaceZero));
        }

        private void SetReferenceLine(IList<string> p, int colourNumber, int valueNumber)
        {
            Set(p, colourNumber, ColourIf(_commonChart_ReferenceEnabled.Checked, _commonChart_ReferenceColour));
            if (_commonChart_ReferenceEnabled.Checked)
                Set(p, valueNumber, _commonChart_ReferenceAverage.Checked ? Quote("@AVG") : GetPickerValue(_commonChart_ReferenceCustomValue));
        }

        /// <summary>
        /// Line and area charts share this layout. Positions 3 to 4 are the line and point colours,
        /// 5 to 7 the period, 8 the stretch factor, 9 to 12 the start, end, min and max colours, 13
        /// to 15 the fill, 16 to 17 the reference line, and 18 to 24 the scale, fill area, missing
        /// values, title, common scale and negative colour. Positions 25 to 30 are the bands.
        /// </summary>
        private void GetParametersForLineOrAreaChart(IList<string> p)
        {
            SetFirstThree(p);
            Set(p, 3, GetPickerColor(_lineChart_LineColour));
            Set(p, 4, GetPickerColor(_lineChart_PointColour));
            Set(p, 5, ColourIf(_lineChart_PeriodEnabled.Checked, _lineChart_PeriodColour));
            Set(p, 6, Number(_lineChart_PeriodLength.Value));
            // Points only gives Dots, line with points gives DotsAndLines, and anything else gives
            // Lines.
            Set(p, 7, FormatForFormula((int)(_lineChart_TypePoint.Checked ? InCellLineType.Dots
                : _lineChart_TypeLinePoint.Checked ? InCellLineType.DotsAndLines : InCellLineType.Lines)));
            Set(p, 8, Number(_lineChart_StretchFactor.Value));
            SetColours(p, 9, _lineChart_StartColour, _lineChart_EndColour, _lineChart_MinColour, _lineChart_MaxColour);

            // The normal-range fill colour is -1 whenever that fill is off, including when bands
            // are chosen instead.
            Set(p, 13, ColourIf(_lineChart_FillNormal.Checked, _lineChart_FillNormalColour));
            // With standard deviations, the bounds are written as quoted expressions around the
            // average. A value of 1.5 gives "@AVG-1.5" at 14 and "@AVG+1.5" at 15.
            if (_lineChart_FillNormal.Checked && _lineChart_FillNormalStdevs.Checked)
            {
                Set(p, 14, Quote("@AVG-" + Number(_lineChart_FillNormalStdevsValue.Value)));
                Set(p, 15, Quote("@AVG+" + Number(_lineChart_FillNormalStdevsValue.Value)));
            }
            else if (_lineChart_FillNormal.Checked)
            {
                // With a custom normal range, the from and to pickers supply positions 14 and 15.
                Set(p, 14, GetPickerValue(_lineChart_FillNormalCustomFrom));
                Set(p, 15, GetPickerValue(_lineChart_FillNormalCustomTo));
            }
            else if (_lineChart_Bands.Checked)
            {
                // Parameter 14 marks the band fill: "band" with the max/min band data, "bandfill" without.
                Set(p, 14, Quote(_lineBand_MaxMinBandData.Checked ? "band" : "bandfill"));
            }

            // With no fill option chosen, 14 and 15 are not written above; the write to 16 here
            // pads them empty when the list is shorter.
            SetReferenceLine(p, 16, 17);
            Set(p, 18, _lineChart_MinCustom.Checked ? GetPickerValue(_lineChart_MinCustomValue) : string.Empty);
            Set(p, 19, _lineChart_MaxCustom.Checked ? GetPickerValue(_lineChart_MaxCustomValue) : string.Empty);
            Set(p, 20, _lineChart_FillArea.Checked ? GetPickerColor(_lineChart_FillAreaColour) : string.Empty);
            Set(p, 21, GetMissingValueType(_lineChart_MissingValuesHidden, _lineChart_MissingValuesInterpolate));
            Set(p, 22, Quote(_lineChart_Title.Text));
            Set(p, 23, Bool(_lineChart_AutoCommonScale.Checked));
            Set(p, 24, GetPickerColor(_lineChart_NegativePointColour));
            // The band parameters follow only when bands are on: band data at 25, the low, mid,
            // upper and median colours at 26 to 29, and custom percentiles at 30.
            if (_lineChart_Bands.Checked)
            {
                Set(p, 25, _lineBand_DataChkbox.Checked ? GetPickerValue(_lineBand_Data) : string.Empty);
                SetColours(p, 26, _lineBand_Low, _lineBand_Mid, _lineBand_Upper, _lineBand_Median);
                Set(p, 30, _lineBand_CustomPercentilesChkBox.Checked ? GetPickerValue(_lineBand_CustomPercentiles) : string.Empty);
            }
        }

        /// <summary>
        /// Column charts put positive and negative colours at 3 to 4. Positions 5 to 7 are the
        /// period colours and length, with both colours -1 when the period is off. Then come marker
        /// colours at 8 to 11, the reference line at 12 to 13, min and max at 14 to 15, the title
        /// at 16, the common scale at 17 and the column width at 18.
        /// </summary>
        private void GetParametersForColumnChart(IList<string> p)
        {
            SetFirstThree(p);
            SetColours(p, 3, _columnChart_Colour, _columnChart_NegativeColour);
            Set(p, 5, ColourIf(_columnChart_PeriodEnabled.Checked, _columnChart_PeriodColour));
            Set(p, 6, ColourIf(_columnChart_PeriodEnabled.Checked, _columnChart_NegativePeriodColour));
            Set(p, 7, Number(_columnChart_PeriodLength.Value));
            SetColours(p, 8, _columnChart_StartColour, _columnChart_EndColour, _columnChart_MinColour, _columnChart_MaxColour);
            SetReferenceLine(p, 12, 13);
            Set(p, 14, _columnChart_MinCustom.Checked ? GetPickerValue(_columnChart_MinCustomValue) : string.Empty);
            Set(p, 15, _columnChart_MaxCustom.Checked ? GetPickerValue(_columnChart_MaxCustomValue) : string.Empty);
            Set(p, 16, Quote(_columnChart_Title.Text));
            Set(p, 17, Bool(_columnChart_AutoCommonScale.Checked));
            Set(p, 18, Number(_columnChart_ColumnWidth.Value));
        }

        /// <summary>
        /// Win/lose charts carry only the win, loss and draw colours at 3 to 5 and the title at 6.
        /// </summary>
        private void GetParametersForWinLoseChart(IList<string> p)
        {
            SetFirstThree(p);
            SetColours(p, 3, _winLoseChart_WinColour, _winLoseChart_LossColour, _winLoseChart_DrawColour);
            Set(p, 6, Quote(_winLoseChart_Title.Text));
        }

        /// <summary>
        /// Bar charts use the 100% stacked flag at 3, an optional length at 4 and eight colours at
        /// 5 to 12, followed by the label settings and the shared axis parameters.
        /// </summary>
        private void GetParametersForBarChart(IList<string> p)
        {
            SetFirstThree(p);
            Set(p, 3, Bool(_barChart_100Stacked.Checked));
            // The length stays empty unless its check box is on.
            Set(p, 4, _barChart_Length.Checked ? Number(_barChart_LengthValue.Value) : string.Empty);
            SetColours(p, 5, _barChart_Colour1, _barChart_Colour2, _barChart_Colour3, _barChart_Colour4,
                _barChart_Colour5, _barChart_Colour6, _barChart_Colour7, _barChart_Colour8);
            // Labels off gives None; labels before gives Right; otherwise Left.
            Set(p, 13, FormatForFormula((int)(!_barChart_UseValueLabels.Checked ? InCellBarLabelType.None
                : _barChart_LabelBefore.Checked ? InCellBarLabelType.Right : InCellBarLabelType.Left)));
            Set(p, 14, GetPickerColor(_barChart_LabelColour));
            Set(p, 15, Quote(_barChart_LabelNumberFormat.Text));
            Set(p, 16, Quote(_barChart_LabelFontName));
            // The font size is written in invariant culture; with no size chosen the null becomes
            // an empty parameter.
            Set(p, 17, _barChart_LabelFontSize?.ToString(CultureInfo.InvariantCulture));
            Set(p, 18, Bool(_barChart_ShowZeroBars.Checked));
            // The axis title goes at 25, tick position at 19, major at 22, minor at 23, label
            // format at 24, and custom min and max at 20 and 21.
            GetCommonAxisParameters(p, 25, 19, 22, 23, 24, true, 20, 21);
        }

        /// <summary>
        /// Bullet charts write every reference and projection colour at the same position whether
        /// or not the option is on. Only the matching values are left empty when the option is off.
        /// </summary>
        private void GetParametersForBulletChart(IList<string> p)
        {
            SetFirstThree(p);
            Set(p, 3, GetPickerColor(_bulletChart_MeasureBarColour));
            var limits = new[] { _bulletChart_Range1Limit, _bulletChart_Range2Limit, _bulletChart_Range3Limit, _bulletChart_Range4Limit, _bulletChart_Range5Limit, _bulletChart_Range6Limit };
            // Ranges from a range give its address. Otherwise the first N limit values form an
            // array constant, where N is the count control. A count of 3 with limits 10, 20 and 30
            // gives {10,20,30}.
            Set(p, 4, _bulletChart_QualitativeRangesFromRange.Checked ? GetPickerValue(_bulletChart_QualitativeRangesRange)
                : "{" + string.Join(",", limits.Take((int)_bulletChart_QualitativeRangesCount.Value).Select(l => Number(l.Value))) + "}");
            SetColours(p, 5, _bulletChart_Range1Colour, _bulletChart_Range2Colour, _bulletChart_Range3Colour, _bulletChart_Range4Colour, _bulletChart_Range5Colour);
            // The measure is drawn as a dot only when the dot option is checked; otherwise it is a
            // bar.
            Set(p, 10, FormatForFormula((int)(_bulletChart_MeasureDot.Checked ? InCellBulletType.Dot : InCellBulletType.Bar)));
            Set(p, 11, Number(_bulletChart_Length.Value));
            Set(p, 12, GetPickerColor(_bulletChart_Reference1Colour));
            Set(p, 13, _bulletChart_Reference1.Checked ? GetPickerValue(_bulletChart_Reference1Value) : string.Empty);
            Set(p, 14, GetPickerColor(_bulletChart_ProjectionColour));
            Set(p, 15, _bulletChart_ProjectionEnabled.Checked ? GetPickerValue(_bulletChart_ProjectionValue) : string.Empty);
            Set(p, 16, GetPickerColor(_bulletChart_Reference2Colour));
            Set(p, 17, _bulletChart_Reference2.Checked ? GetPickerValue(_bulletChart_Reference2Value) : string.Empty);
            Set(p, 18, GetPickerValue(_bulletChart_ReverseRanges));
            // Bullet charts have no custom min and max, so useMinMax is false and the zero
            // positions passed are never written.
            GetCommonAxisParameters(p, 23, 19, 20, 21, 22, false, 0, 0);
        }

        /// <summary>
        /// Both icon layouts share positions 3 to 16. The plain layout stops at 16. The heat-map
        /// layout reads from its own controls and adds the colour data range and colour bands at 17
        /// to 24.
        /// </summary>
        private void GetParametersForIconChart(IList<string> p)
        {
            SetFirstThree(p);
            if (!_iconChart_IsHeatMap)
            {
                // Five icon types but only four operators, because the last icon takes every value
                // past the fourth limit; the visibility update hides its operator row to match.
                Set(p, 3, Piped(_iconChart_Icon1Type, _iconChart_Icon2Type, _iconChart_Icon3Type, _iconChart_Icon4Type, _iconChart_Icon5Type));
                Set(p, 4, Piped(_iconChart_Icon1Operator, _iconChart_Icon2Operator, _iconChart_Icon3Operator, _iconChart_Icon4Operator));
                Set(p, 5, Number(_iconChart_IconCount.Value));
                Set(p, 6, GetPickerValue(_iconChart_Icon1Limit));
                Set(p, 7, GetPickerValue(_iconChart_Icon2Limit));
                Set(p, 8, GetPickerValue(_iconChart_Icon3Limit));
                Set(p, 9, GetPickerValue(_iconChart_Icon4Limit));
                SetColours(p, 10, _iconChart_Icon1Colour, _iconChart_Icon2Colour, _iconChart_Icon3Colour, _iconChart_Icon4Colour, _iconChart_Icon5Colour);
                Set(p, 15, GetPickerValue(_iconChart_ReverseIconOrder));
                Set(p, 16, Quote(_iconChart_Title.Text));
                return;
            }

            // Heat-map icons follow the same 3 to 16 layout as plain icons, using the heat-map
            // tab's controls.
            Set(p, 3, Piped(_iconChart_HeatMapIcon1Type, _iconChart_HeatMapIcon2Type, _iconChart_HeatMapIcon3Type, _iconChart_HeatMapIcon4Type, _iconChart_HeatMapIcon5Type));
            Set(p, 4, Piped(_iconChart_HeatMapIcon1Operator, _iconChart_HeatMapIcon2Operator, _iconChart_HeatMapIcon3Operator, _iconChart_HeatMapIcon4Operator));
            Set(p, 5, Number(_iconChart_HeatMapIconCount.Value));
            Set(p, 6, GetPickerValue(_iconChart_HeatMapIcon1Limit));
            Set(p, 7, GetPickerValue(_iconChart_HeatMapIcon2Limit));
            Set(p, 8, GetPickerValue(_iconChart_HeatMapIcon3Limit));
            Set(p, 9, GetPickerValue(_iconChart_HeatMapIcon4Limit));
            SetColours(p, 10, _iconChart_HeatMapColour1Colour, _iconChart_HeatMapColour2Colour, _iconChart_HeatMapColour3Colour, _iconChart_HeatMapColour4Colour, _iconChart_HeatMapColour5Colour);
            Set(p, 15, GetPickerValue(_iconChart_HeatMapReverseIconOrder));
            Set(p, 16, Quote(_iconChart_HeatMapTitle.Text));
            // Positions 17 to 24 repeat the icon pattern for colours: data range, piped operators,
            // count, four limits and the reverse-order flag.
            Set(p, 17, GetPickerValue(_iconChart_HeatMapColourDataRange));
            Set(p, 18, Piped(_iconChart_HeatMapColour1Operator, _iconChart_HeatMapColour2Operator, _iconChart_HeatMapColour3Operator, _iconChart_HeatMapColour4Operator));
            Set(p, 19, Number(_iconChart_HeatMapColourCount.Value));
            Set(p, 20, GetPickerValue(_iconChart_HeatMapColour1Limit));
            Set(p, 21, GetPickerValue(_iconChart_HeatMapColour2Limit));
            Set(p, 22, GetPickerValue(_iconChart_HeatMapColour3Limit));
            Set(p, 23, GetPickerValue(_iconChart_HeatMapColour4Limit));
            Set(p, 24, GetPickerValue(_iconChart_HeatMapReverseColourOrder));
        }

        /// <summary>
        /// Horizon charts write three positive colours and then three negative colours at 3 to 8,
        /// followed by the scale and display options at 9 to 15.
        /// </summary>
        private void GetParametersForHorizonChart(IList<string> p)
        {
            SetFirstThree(p);
            SetColours(p, 3, _horizonChart_Colour1, _horizonChart_Colour2, _horizonChart_Colour3,
                _horizonChart_NegativeColour1, _horizonChart_NegativeColour2, _horizonChart_NegativeColour3);
            Set(p, 9, Number(_horizonChart_StretchFactor.Value));
            Set(p, 10, _horizonChart_MinCustom.Checked ? GetPickerValue(_horizonChart_MinCustomValue) : string.Empty);
            Set(p, 11, _horizonChart_MaxCustom.Checked ? GetPickerValue(_horizonChart_MaxCustomValue) : string.Empty);
            Set(p, 12, Bool(_horizonChart_AutoCommonScale.Checked));
            Set(p, 13, GetMissingValueType(_horizonChart_MissingValuesHidden, _horizonChart_MissingValuesInterpolate));
            Set(p, 14, Bool(_horizonChart_FlipNegativeData.Checked));
            Set(p, 15, Quote(_horizonChart_Title.Text));
        }

        /// <summary>
        /// Pie charts hold eight slice colours at 3 to 10 and the title at 11.
        /// </summary>
        private void GetParametersForPieChart(IList<string> p)
        {
            SetFirstThree(p);
            SetColours(p, 3, _pieChart_Colour1, _pieChart_Colour2, _pieChart_Colour3, _pieChart_Colour4,
                _pieChart_Colour5, _pieChart_Colour6, _pieChart_Colour7, _pieChart_Colour8);
            Set(p, 11, Quote(_pieChart_Title.Text));
        }

        /// <summary>
        /// The box plot's axis title goes at 18, ticks at 14, major at 15, minor at 16, format at
        /// 17, and min and max at 12 and 13. Positions 19 and 20 are not written, so writing 21
        /// pads them empty when the list is shorter.
        /// </summary>
        private void GetParametersForBoxPlot(IList<string> p)
        {
            SetFirstThree(p);
            Set(p, 3, Number(_boxChart_Length.Value));
            SetColours(p, 4, _boxChart_WhiskerColour, _boxChart_BarColour, _boxChart_BoxColour, _boxChart_MedianColour,
                _boxChart_BorderColour, _boxChart_MeanColour, _boxChart_UpperQuartileColour);
            Set(p, 11, _boxChart_CustomPercentiles.Checked ? GetPickerValue(_boxChart_CustomPercentilesRange) : string.Empty);
            GetCommonAxisParameters(p, 18, 14, 15, 16, 17, true, 12, 13);
            Set(p, 21, _boxChart_AdditionalValuesSeries1CheckBox.Checked ? GetPickerValue(_boxChart_AdditionalValuesSeries1Range) : string.Empty);
            Set(p, 22, GetPickerColor(_boxChart_AdditionalValuesSeries1Colour));
            Set(p, 23, _boxChart_AdditionalValuesSeries2CheckBox.Checked ? GetPickerValue(_boxChart_AdditionalValuesSeries2Range) : string.Empty);
            Set(p, 24, GetPickerColor(_boxChart_AdditionalValuesSeries2Colour));
            Set(p, 25, Bool(_boxChart_AdditionalValuesSeries1TypeLine.Checked));
            Set(p, 26, Bool(_boxChart_AdditionalValuesSeries2TypeLine.Checked));
        }

        /// <summary>
        /// Dot plots use their own axis controls rather than the common ones, and have separate X
        /// and Y min and max.
        /// </summary>
        private void GetParametersForDotPlot(IList<string> p)
        {
            SetFirstThree(p);
            Set(p, 3, Number(_dotPlot_Length.Value));
            Set(p, 4, Bool(_dotPlot_PlotTypeCircle.Checked));
            // The stacking type is 1 for Y position, 2 for colour and 0 for none. The value type
            // at 6 uses 1 for data values, 2 for jitter and 0 otherwise.
            Set(p, 5, _dotPlot_StackingTypeYPosition.Checked ? "1" : _dotPlot_StackingTypeColour.Checked ? "2" : "0");
            Set(p, 6, _dotPlot_StackingValueTypeDataValue.Checked ? "1" : _dotPlot_StackingValueTypeJitter.Checked ? "2" : "0");
            Set(p, 7, GetPickerValue(_dotPlot_StackingDataValuesRange));
            SetColours(p, 8, _dotPlot_Colour1, _dotPlot_Colour2, _dotPlot_Colour3, _dotPlot_Colour4,
                _dotPlot_Colour5, _dotPlot_Colour6, _dotPlot_Colour7, _dotPlot_Colour8);
            // The dot plot's axis title goes at 24, tick position at 20, major at 21, minor at 22
            // and label format at 23.
            GetHorizontalAxisParameters(p, 24, _dotPlot_Title, 20, 21, 22, _dotPlot_CustomiseAxis, _dotPlot_TickmarksBelow, _dotPlot_TickmarksAbove,
                _dotPlot_MajorTickmarkFrequency, _dotPlot_MajorTickmarkFrequencyValue, _dotPlot_MinorTicksPerMajor, _dotPlot_MinorTicksPerMajorValue,
                23, _dotPlot_ShowLabels, _dotPlot_LabelNumberFormat);
            // The X min and max go at 16 and 17; the Y min and max at 18 and 19.
            SetMinMax(p, 16, _dotPlot_CustomXMin, _dotPlot_CustomXMinValue, 17, _dotPlot_CustomXMax, _dotPlot_CustomXMaxValue);
            SetMinMax(p, 18, _dotPlot_CustomYMin, _dotPlot_CustomYMinValue, 19, _dotPlot_CustomYMax, _dotPlot_CustomYMaxValue);
        }

        /// <summary>
        /// Lolliplots write bar and pop colours, positive then negative, at 4 to 7. Min and max go
        /// at 8 and 9, axis settings at 10 to 14, and the reference value and colour at 15 and 16.
        /// </summary>
        private void GetParametersForLolliplot(IList<string> p)
        {
            SetFirstThree(p);
            Set(p, 3, Number(_lolliplot_length.Value));
            SetColours(p, 4, _lolliplot_ColourBar, _lolliplot_ColourPop, _lolliplot_ColourNegBar, _lolliplot_ColourNegPop);
            GetCommonAxisParameters(p, 14, 10, 11, 12, 13, true, 8, 9);
            Set(p, 15, GetPickerValue(_lollilplot_RefValue));
            Set(p, 16, GetPickerColor(_lolliplot_ColourRef));
        }

        private void GetParametersForHeatMap(IList<string> p)
        {
            SetFirstThree(p);
            // With no icon selected, Quote turns the null into an empty parameter.
            Set(p, 3, Quote(_heatMap_Icon.SelectedItem?.ToString()));
            SetColours(p, 4, _heatMap_HighColour, _heatMap_LowColour);
            Set(p, 6, Number(_heatMap_Steps.Value));
            // The mid colour and the bounds stay empty unless their check boxes are on, so only a
            // chosen mid colour is written.
            Set(p, 7, _heatMap_MidColourCheckbox.Checked ? GetPickerColor(_heatMap_MidColour) : string.Empty);
            Set(p, 8, _heatMap_MinimumCheckbox.Checked ? GetPickerValue(_heatMap_Minimum) : string.Empty);
            Set(p, 9, _heatMap_MaximumCheckbox.Checked ? GetPickerValue(_heatMap_Maximum) : string.Empty);
            Set(p, 10, Quote(_heatMap_Title.Text));
        }

        private void GetParametersForCompareChart(IList<string> p)
        {
            SetFirstThree(p);
            // Options 1, 2 and 3 are tried in order; none checked writes 0.
            Set(p, 3, _compareChart1.Checked ? "1" : _compareChart2.Checked ? "2" : _compareChart3.Checked ? "3" : "0");
            Set(p, 4, GetPickerValue(_compare_othervals));
            Set(p, 5, Number(_compare_Length.Value));
            SetColours(p, 6, _compare_poscol, _compare_val2pos, _compare_negcol, _compare_val2neg);
            GetCommonAxisParameters(p, 16, 12, 13, 14, 15, true, 10, 11);
        }

        /// <summary>
        /// The common axis controls are shared by bar, bullet, box, lolliplot and compare charts.
        /// Each chart passes its own positions, and min and max are written only when useMinMax is
        /// true.
        /// </summary>
        private void GetCommonAxisParameters(IList<string> p, int titleNumber, int tickPositionNumber, int majorNumber, int minorNumber,
            int labelNumberFormatNumber, bool useMinMax, int minNumber, int maxNumber)
        {
            GetHorizontalAxisParameters(p, titleNumber, _commonChart_Title, tickPositionNumber, majorNumber, minorNumber,
                _commonChart_CustomiseAxis, _commonChart_TickmarksBelow, _commonChart_TickmarksAbove,
                _commonChart_MajorTickmarkFrequency, _commonChart_MajorTickmarkFrequencyValue, _commonChart_MinorTicksPerMajor, _commonChart_MinorTicksPerMajorValue,
                labelNumberFormatNumber, _commonChart_ShowLabels, _commonChart_LabelNumberFormat);
            if (useMinMax)
                SetMinMax(p, minNumber, _commonChart_CustomMin, _commonChart_CustomMinValue, maxNumber, _commonChart_CustomMax, _commonChart_CustomMaxValue);
        }

        /// <summary>The reverse of InitHorizontalAxisControls for the title, tick marks, labels and tick frequencies.</summary>
        private void GetHorizontalAxisParameters(IList<string> p, int titleNumber, TextBox title, int tickPositionNumber, int majorNumber, int minorNumber,
            CheckBox customise, RadioButton below, RadioButton above, CheckBox majorCheck, ExcelRangeDoublePicker major,
            CheckBox minorCheck, ExcelRangeIntPicker minor, int labelNumberFormatNumber, CheckBox showLabels, TextBox labelNumberFormat)
        {
            // The style stays None unless the axis is customised and a tick position is chosen.
            // For example, customised, below and labels shown gives BottomWithLabels; the
            // tick-marks-disabled option leaves None.
            var style = InCellAxisLabelStyle.None;
            if (customise.Checked && below.Checked)
                style = showLabels.Checked ? InCellAxisLabelStyle.BottomWithLabels : InCellAxisLabelStyle.Bottom;
            else if (customise.Checked && above.Checked)
                style = showLabels.Checked ? InCellAxisLabelStyle.TopWithLabels : InCellAxisLabelStyle.Top;

            // The title is written only when customising, but the label number format is always
            // written; empty text gives an empty parameter.
            Set(p, titleNumber, customise.Checked ? Quote(title.Text) : string.Empty);
            Set(p, tickPositionNumber, FormatForFormula((int)style));
            Set(p, majorNumber, majorCheck.Checked ? GetPickerValue(major) : string.Empty);
            Set(p, minorNumber, minorCheck.Checked ? GetPickerValue(minor) : string.Empty);
            Set(p, labelNumberFormatNumber, Quote(labelNumberFormat.Text));
        }

        /// <summary>
        /// Each bound is written only when its check box is on; otherwise it is left empty.
        /// </summary>
        private static void SetMinMax(IList<string> p, int minNumber, CheckBox minCheck, ExcelRangeDoublePicker min,
            int maxNumber, CheckBox maxCheck, ExcelRangeDoublePicker max)
        {
            Set(p, minNumber, minCheck.Checked ? GetPickerValue(min) : string.Empty);
            Set(p, maxNumber, maxCheck.Checked ? GetPickerValue(max) : string.Empty);
        }

        private void SetupBulletChartForValueBasedQualitativeRanges(string[] values)
        {
            // Loading value-based ranges switches off the range source and fills the limit
            // controls in order.
            _bulletChart_QualitativeRangesFromRange.Checked = false;
            var limits = new[] { _bulletChart_Range1Limit, _bulletChart_Range2Limit, _bulletChart_Range3Limit, _bulletChart_Range4Limit, _bulletChart_Range5Limit, _bulletChart_Range6Limit };
            // At most six values are used. The count is raised to the control's Minimum, so an
            // empty array with a Minimum of 1 shows one range whose limit keeps its earlier value.
            int count = System.Math.Min(values.Length, limits.Length);
            _bulletChart_QualitativeRangesCount.Value = System.Math.Max(count, (int)_bulletChart_QualitativeRangesCount.Minimum);
            for (int i = 0; i < count; i++)
                SetControlValue(values[i], limits[i]);
        }

        private void SetupBulletChartForRangeBasedQualitativeRanges(string address)
        {
            // The range source is ticked only for a non-empty address; a null address clears the
            // selection to empty.
            _bulletChart_QualitativeRangesFromRange.Checked = !string.IsNullOrEmpty(address);
            _bulletChart_QualitativeRangesRange.SetSelection(address ?? string.Empty);
        }

        private void UpdateFontDescription()
        {
            // The description is empty when neither name nor size is set. Otherwise it shows the
            // name and size, such as "Arial 9", in the user's culture. Trim removes the space left
            // when one part is missing.
            _barChart_LabelFontDescription.Text = string.IsNullOrEmpty(_barChart_LabelFontName) && !_barChart_LabelFontSize.HasValue
                ? string.Empty
                : (_barChart_LabelFontName + " " + _barChart_LabelFontSize?.ToString(CultureInfo.CurrentCulture)).Trim();
        }

        private void SelectBarLabelFont()
        {
            // The dialog starts from the chosen font only when a name exists, using 8 points if no
            // size was set.
            if (!string.IsNullOrEmpty(_barChart_LabelFontName))
                _selectFontDialog.Font = new System.Drawing.Font(_barChart_LabelFontName, _barChart_LabelFontSize ?? 8f);
            // Only OK stores the new name and size in points; Cancel keeps the previous font.
            if (_selectFontDialog.ShowDialog(this) == DialogResult.OK)
            {
                _barChart_LabelFontName = _selectFontDialog.Font.Name;
                _barChart_LabelFontSize = _selectFontDialog.Font.SizeInPoints;
                UpdateFontDescription();
            }
        }

        /// <summary>Switches the icon chart between plain icons and icons with separate heat-map colours.</summary>
        private void SetIconChartHeatMap(bool heatMap)
        {
            // The flag is set first because GetParametersForIconChart branches on it. The tab
            // pages are then swapped so that only the chosen layout's tabs show.
            _iconChart_IsHeatMap = heatMap;
            _tabControl.TabPages.Clear();
            if (heatMap)
                _tabControl.TabPages.AddRange(new[] { _tabIcon_HeatMapIcons, _tabIcon_HeatMapColours });
            else
                _tabControl.TabPages.Add(_tabIcon_Chart);
            InitControls(Controls);
            UpdateIconChartControlsVisibility();
        }

        /// <summary>
        /// Row i is shown when i is less than count, and null entries are skipped. A count of 3
        /// over five rows shows rows 0 to 2 and hides 3 and 4; a count of 0 or less hides them all.
        /// </summary>
        private static void ShowRows(int count, params Control[][] rows)
        {
            for (int i = 0; i < rows.Length; i++)
                foreach (var control in rows[i])
                    if (control != null)
                        control.Visible = i < count;
        }

        /// <summary>Rows past the icon (or colour) count are hidden; the last shown row has no limit.</summary>
        private void UpdateIconChartControlsVisibility()
        {
            // With N icons, N type rows show but only N-1 operator and limit rows. With 3 icons,
            // types 1 to 3 and limits 1 to 2 are visible.
            int icons = (int)_iconChart_IconCount.Value;
            ShowRows(icons, new Control[] { _iconChart_Icon1Type.Parent }, new Control[] { _iconChart_Icon2Type.Parent }, new Control[] { _iconChart_Icon3Type.Parent },
                new Control[] { _iconChart_Icon4Type.Parent }, new Control[] { _iconChart_Icon5Type.Parent });
            ShowRows(icons - 1, new Control[] { _iconChart_Icon1Operator, _iconChart_Icon1Limit }, new Control[] { _iconChart_Icon2Operator, _iconChart_Icon2Limit },
                new Control[] { _iconChart_Icon3Operator, _iconChart_Icon3Limit }, new Control[] { _iconChart_Icon4Operator, _iconChart_Icon4Limit });

            // The heat-map icon rows and colour rows follow their own counts by the same rule.
            icons = (int)_iconChart_HeatMapIconCount.Value;
            ShowRows(icons, new Control[] { _iconChart_HeatMapIcon1Type.Parent }, new Control[] { _iconChart_HeatMapIcon2Type.Parent }, new Control[] { _iconChart_HeatMapIcon3Type.Parent },
                new Control[] { _iconChart_HeatMapIcon4Type.Parent }, new Control[] { _iconChart_HeatMapIcon5Type.Parent });
            ShowRows(icons - 1, new Control[] { _iconChart_HeatMapIcon1Operator, _iconChart_HeatMapIcon1Limit }, new Control[] { _iconChart_HeatMapIcon2Operator, _iconChart_HeatMapIcon2Limit },
                new Control[] { _iconChart_HeatMapIcon3Operator, _iconChart_HeatMapIcon3Limit }, new Control[] { _iconChart_HeatMapIcon4Operator, _iconChart_HeatMapIcon4Limit });

            int colours = (int)_iconChart_HeatMapColourCount.Value;
            ShowRows(colours, new Control[] { _iconChart_HeatMapColour1Colour.Parent }, new Control[] { _iconChart_HeatMapColour2Colour.Parent }, new Control[] { _iconChart_HeatMapColour3Colour.Parent },
                new Control[] { _iconChart_HeatMapColour4Colour.Parent }, new Control[] { _iconChart_HeatMapColour5Colour.Parent });
            ShowRows(colours - 1, new Control[] { _iconChart_HeatMapColour1Operator, _iconChart_HeatMapColour1Limit }, new Control[] { _iconChart_HeatMapColour2Operator, _iconChart_HeatMapColour2Limit },
                new Control[] { _iconChart_HeatMapColour3Operator, _iconChart_HeatMapColour3Limit }, new Control[] { _iconChart_HeatMapColour4Operator, _iconChart_HeatMapColour4Limit });
        }

        private static void Enable(bool enabled, params Control[] controls)
        {
            foreach (var control in controls)
                control.Enabled = enabled;
        }

        /// <summary>
        /// Each group box follows its option, and the inner controls follow their own check boxes.
        /// A disabled group box also disables everything it contains.
        /// </summary>
        private void UpdateLineFillControls()
        {
            Enable(_lineChart_FillArea.Checked, _lineChart_FillAreaGroupBox);
            Enable(_lineChart_FillNormal.Checked, _lineChart_FillNormalGroupBox);
            Enable(_lineChart_Bands.Checked, _lineBand_Group);
            Enable(_lineChart_FillNormalStdevs.Checked, _lineChart_FillNormalStdevsValue);
            Enable(_lineChart_FillNormalCustom.Checked, _lineChart_FillNormalCustomFrom, _lineChart_FillNormalCustomTo);
            Enable(_lineBand_DataChkbox.Checked, _lineBand_Data);
            Enable(_lineBand_CustomPercentilesChkBox.Checked, _lineBand_CustomPercentiles);
        }

        /// <summary>Each value control is enabled only while the option it belongs to is chosen.</summary>
        private void UpdateAllEnablednesses()
        {
            UpdateLineFillControls();
            Enable(_lineChart_PeriodEnabled.Checked, _lineChart_PeriodLength, _lineChart_PeriodColour);
            Enable(_columnChart_PeriodEnabled.Checked, _columnChart_PeriodLength, _columnChart_PeriodColour, _columnChart_NegativePeriodColour);
            Enable(_lineChart_MinCustom.Checked, _lineChart_MinCustomValue);
            Enable(_lineChart_MaxCustom.Checked, _lineChart_MaxCustomValue);
            Enable(_columnChart_MinCustom.Checked, _columnChart_MinCustomValue);
            Enable(_columnChart_MaxCustom.Checked, _columnChart_MaxCustomValue);
            Enable(_horizonChart_MinCustom.Checked, _horizonChart_MinCustomValue);
            Enable(_horizonChart_MaxCustom.Checked, _horizonChart_MaxCustomValue);
            Enable(_commonChart_ReferenceEnabled.Checked, _commonChart_ReferencePanel, _commonChart_ReferenceColour);
            Enable(_commonChart_ReferenceCustom.Checked, _commonChart_ReferenceCustomValue);
            Enable(_barChart_Length.Checked, _barChart_LengthValue);
            Enable(_barChart_UseValueLabels.Checked, _barChart_LabelAfter, _barChart_LabelBefore, _barChart_LabelColour, _barChart_LabelNumberFormat, _barChart_LabelFontSelectButton);
            Enable(_bulletChart_Reference1.Checked, _bulletChart_Reference1Value, _bulletChart_Reference1Colour);
            Enable(_bulletChart_Reference2.Checked, _bulletChart_Reference2Value, _bulletChart_Reference2Colour);
            Enable(_bulletChart_ProjectionEnabled.Checked, _bulletChart_ProjectionValue, _bulletChart_ProjectionColour);
            Enable(_bulletChart_QualitativeRangesFromRange.Checked, _bulletChart_QualitativeRangesRange);
            // The limits and their count are enabled exactly when the range picker is not, so only
            // one source of ranges can be edited.
            Enable(!_bulletChart_QualitativeRangesFromRange.Checked, _bulletChart_QualitativeRangesCount, _bulletChart_Range1Limit, _bulletChart_Range2Limit,
                _bulletChart_Range3Limit, _bulletChart_Range4Limit, _bulletChart_Range5Limit, _bulletChart_Range6Limit);
            UpdateAxisEnablednesses(_commonChart_CustomiseAxis, _commonChart_TickmarksDisabled, _commonChart_ShowLabels, _commonChart_LabelNumberFormat,
                _commonChart_MajorTickmarkFrequency, _commonChart_MajorTickmarkFrequencyValue, _commonChart_MinorTicksPerMajor, _commonChart_MinorTicksPerMajorValue,
                _commonChart_Title, _commonChart_TickmarksBelow, _commonChart_TickmarksAbove);
            UpdateAxisEnablednesses(_dotPlot_CustomiseAxis, _dotPlot_TickmarksDisabled, _dotPlot_ShowLabels, _dotPlot_LabelNumberFormat,
                _dotPlot_MajorTickmarkFrequency, _dotPlot_MajorTickmarkFrequencyValue, _dotPlot_MinorTicksPerMajor, _dotPlot_MinorTicksPerMajorValue,
                _dotPlot_Title, _dotPlot_TickmarksBelow, _dotPlot_TickmarksAbove);
            Enable(_commonChart_CustomMin.Checked, _commonChart_CustomMinValue);
            Enable(_commonChart_CustomMax.Checked, _commonChart_CustomMaxValue);
            Enable(_dotPlot_CustomXMin.Checked, _dotPlot_CustomXMinValue);
            Enable(_dotPlot_CustomXMax.Checked, _dotPlot_CustomXMaxValue);
            Enable(_dotPlot_CustomYMin.Checked, _dotPlot_CustomYMinValue);
            Enable(_dotPlot_CustomYMax.Checked, _dotPlot_CustomYMaxValue);
            // The stacking value options apply only when some stacking type other than none is
            // chosen.
            Enable(!_dotPlot_StackingTypeNone.Checked, _dotPlot_StackingValueTypeGroupBox);
            Enable(_dotPlot_StackingValueTypeDataValue.Checked, _dotPlot_StackingDataValuesRange);
            Enable(_boxChart_CustomPercentiles.Checked, _boxChart_CustomPercentilesRange);
            Enable(_boxChart_AdditionalValuesSeries1CheckBox.Checked, _boxChart_AdditionalValuesSeries1Range, _boxChart_AdditionalValuesSeries1Colour,
                _boxChart_AdditionalValuesSeries1TypeLine, _boxChart_AdditionalValuesSeries1TypePoint);
            Enable(_boxChart_AdditionalValuesSeries2CheckBox.Checked, _boxChart_AdditionalValuesSeries2Range, _boxChart_AdditionalValuesSeries2Colour,
                _boxChart_AdditionalValuesSeries2TypeLine, _boxChart_AdditionalValuesSeries2TypePoint);
            Enable(_heatMap_MidColourCheckbox.Checked, _heatMap_MidColour);
            Enable(_heatMap_MinimumCheckbox.Checked, _heatMap_Minimum);
            Enable(_heatMap_MaximumCheckbox.Checked, _heatMap_Maximum);
            // The icon rows are refreshed together with the enabled states, so counts and
            // visibility stay in step.
            UpdateIconChartControlsVisibility();
        }

        private static void UpdateAxisEnablednesses(CheckBox customise, RadioButton tickmarksDisabled, CheckBox showLabels, TextBox labelNumberFormat,
            CheckBox majorCheck, Control major, CheckBox minorCheck, Control minor, params Control[] axisControls)
        {
            // The tick controls need both customisation and a tick position other than disabled.
            // The label format also needs labels shown: with customise on, ticks below and labels
            // off, the format box is disabled.
            bool ticks = customise.Checked && !tickmarksDisabled.Checked;
            Enable(customise.Checked, axisControls);
            Enable(customise.Checked, tickmarksDisabled);
            Enable(ticks, showLabels, majorCheck, minorCheck);
            Enable(ticks && showLabels.Checked, labelNumberFormat);
            Enable(ticks && majorCheck.Checked, major);
            Enable(ticks && minorCheck.Checked, minor);
        }
    }
}
