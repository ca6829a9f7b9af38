namespace TalmeVio.Excel.UserInterface.Forms
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using TalmeVio.Excel.UserInterface.Controls.Excel;

    partial class InCellChartDesigner
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override string HelpUrl => "https://help.vendor.example/in-cell-chart-designer-0502be0b-8ee5-4428-9013-c465404c6e4f";

        /// <summary>
        /// Creates every control field of the form, captions it from its name and flows the controls
        /// onto one tab page per chart area. Init puts the pages of the chart type in the tab control.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            foreach (var field in typeof(InCellChartDesigner).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!typeof(Component).IsAssignableFrom(field.FieldType))
                    continue;
                var component = (Component)Activator.CreateInstance(field.FieldType);
                field.SetValue(this, component);
                var control = component as Control;
                if (control == null)
                    continue;
                control.Name = field.Name;
                if (control is Label || control is ButtonBase || control is GroupBox || control is TabPage)
                {
                    control.Text = Caption(field.Name);
                    control.AutoSize = !(control is GroupBox || control is TabPage);
                }
                if (control is CheckBox check)
                    check.CheckedChanged += UpdateAllEnablednesses_Event;
                if (control is RadioButton radio)
                    radio.CheckedChanged += UpdateAllEnablednesses_Event;
                if (control is NumericUpDown number)
                {
                    number.Maximum = 10000;
                    number.ValueChanged += UpdateAllEnablednesses_Event;
                }
                if (control is ComboBox combo && !(control is Controls.ColorPickerDDLB))
                    combo.DropDownStyle = ComboBoxStyle.DropDownList;
            }

            label1.Text = "Bar colour"; label2.Text = "Pop colour"; label3.Text = "Negative bar colour"; label4.Text = "Negative pop colour";
            label5.Text = "Length"; label6.Text = "Reference value and colour"; label7.Text = "Median"; label8.Text = "Upper";
            label9.Text = "Mid"; label10.Text = "Low"; label11.Text = "Other values"; label12.Text = "Length"; label13.Text = "Colours";
            label14.Text = "Negative (2nd value)"; label15.Text = "Negative"; label16.Text = "Positive (2nd value)"; label17.Text = "Positive";
            _compareChart0.Text = "Bars"; _compareChart1.Text = "Bar and marker"; _compareChart2.Text = "Variance"; _compareChart3.Text = "Variance %";
            _barChart_100Stacked.Text = "100% stacked";

            foreach (var limits in new[] { _bulletChart_Range1Limit, _bulletChart_Range2Limit, _bulletChart_Range3Limit, _bulletChart_Range4Limit, _bulletChart_Range5Limit, _bulletChart_Range6Limit, _lineChart_FillNormalStdevsValue })
            {
                limits.Minimum = -1000000000; limits.Maximum = 1000000000; limits.DecimalPlaces = 2;
            }
            foreach (var count in new[] { _iconChart_IconCount, _iconChart_HeatMapIconCount, _iconChart_HeatMapColourCount })
            {
                count.Minimum = 2; count.Maximum = 5;
            }
            _bulletChart_QualitativeRangesCount.Minimum = 1; _bulletChart_QualitativeRangesCount.Maximum = 6;
            _lineChart_StretchFactor.Minimum = 1; _horizonChart_StretchFactor.Minimum = 1;
            foreach (var op in new[] { _iconChart_Icon1Operator, _iconChart_Icon2Operator, _iconChart_Icon3Operator, _iconChart_Icon4Operator,
                _iconChart_HeatMapIcon1Operator, _iconChart_HeatMapIcon2Operator, _iconChart_HeatMapIcon3Operator, _iconChart_HeatMapIcon4Operator,
                _iconChart_HeatMapColour1Operator, _iconChart_HeatMapColour2Operator, _iconChart_HeatMapColour3Operator, _iconChart_HeatMapColour4Operator })
            {
                op.Items.AddRange(new object[] { ">=", ">", "<=", "<", "=", "<>" });
                op.SelectedIndex = 0;
            }
            UpdateIconSets(_heatMap_Icon, _iconChart_HeatMapIcon1Type, _iconChart_HeatMapIcon2Type, _iconChart_HeatMapIcon3Type, _iconChart_HeatMapIcon4Type, _iconChart_HeatMapIcon5Type);

            // Line
            Put(_tabLine_Chart, _lineChart_TitleLabel, _lineChart_Title,
                Put(_lineChart_GeneralGroupBox, _lineChart_TypeLine, _lineChart_TypePoint, _lineChart_TypeLinePoint,
                    _lineChart_LineColourLabel, _lineChart_LineColour, _lineChart_PointColourLabel, _lineChart_PointColour,
                    _lineChart_NegativePointColourLabel, _lineChart_NegativePointColour),
                Put(_lineChart_PointHighlightingGroupBox, _lineChart_StartColourLabel, _lineChart_StartColour, _lineChart_EndColourLabel, _lineChart_EndColour,
                    _lineChart_MinColourLabel, _lineChart_MinColour, _lineChart_MaxColourLabel, _lineChart_MaxColour),
                Put(_lineChart_MissingValuesGroupBox, _lineChart_MissingValuesZero, _lineChart_MissingValuesHidden, _lineChart_MissingValuesInterpolate),
                _lineChart_StretchFactorLabel, _lineChart_StretchFactor);
            Put(_tabLine_Axis,
                Put(_lineChart_VerticalScaleGroupBox,
                    Put(_lineChart_MinPanel, _lineChart_MinLabel, _lineChart_MinAuto, _lineChart_MinCustom, _lineChart_MinCustomValue),
                    Put(_lineChartMaxPanel, _lineChart_MaxLabel, _lineChart_MaxAuto, _lineChart_MaxCustom, _lineChart_MaxCustomValue),
                    _lineChart_AutoCommonScale),
                Put(_lineChart_PeriodGroupBox, _lineChart_PeriodDisabled, _lineChart_PeriodEnabled, _lineChart_PeriodLengthLabel, _lineChart_PeriodLength,
                    _lineChart_PeriodColourLabel, _lineChart_PeriodColour));
            Put(_tabLine_Background, _lineChart_FillOff, _lineChart_FillArea, _lineChart_FillNormal, _lineChart_Bands,
                Put(_lineChart_FillAreaGroupBox, _lineChart_FillAreaColourLabel, _lineChart_FillAreaColour),
                Put(_lineChart_FillNormalGroupBox, _lineChart_FillNormalColourLabel, _lineChart_FillNormalColour,
                    _lineChart_FillNormalStdevs, _lineChart_FillNormalStdevsValue, _lineChart_FillNormalCustom,
                    _lineChart_FillNormalCustomFromLabel, _lineChart_FillNormalCustomFrom, _lineChart_FillNormalCustomToLabel, _lineChart_FillNormalCustomTo),
                Put(_lineBand_Group, _lineBand_DataChkbox, _lineBand_Data, _lineBand_MaxMinBandData, _lineBand_CustomPercentilesChkBox, _lineBand_CustomPercentiles,
                    label10, _lineBand_Low, label9, _lineBand_Mid, label8, _lineBand_Upper, label7, _lineBand_Median));

            // Columns
            Put(_tabColumn_Chart,
                Put(_columnChart_TitleGroupBox, _columnChart_TitleLabel, _columnChart_Title, _columnChart_ColourLabel, _columnChart_Colour,
                    _columnChart_NegativeColourLabel, _columnChart_NegativeColour, _columnChart_ColumnWidthLabel, _columnChart_ColumnWidth),
                Put(_columnChart_ColumnHighlightingGroupBox, _columnChart_StartColourLabel, _columnChart_StartColour, _columnChart_EndColourLabel, _columnChart_EndColour,
                    _columnChart_MinColourLabel, _columnChart_MinColour, _columnChart_MaxColourLabel, _columnChart_MaxColour));
            Put(_tabColumn_Axis,
                Put(_columnChart_VerticalScaleGroupBox,
                    Put(_columnChart_MinPanel, _columnChart_MinLabel, _columnChart_MinAuto, _columnChart_MinCustom, _columnChart_MinCustomValue),
                    Put(_columnChart_MaxPanel, _columnChart_MaxLabel, _columnChart_MaxAuto, _columnChart_MaxCustom, _columnChart_MaxCustomValue),
                    _columnChart_AutoCommonScale),
                Put(_columnChart_PeriodGroupBox, _columnChart_PeriodDisabled, _columnChart_PeriodEnabled, _columnChart_PeriodLengthLabel, _columnChart_PeriodLength,
                    _columnChart_PeriodColourLabel, _columnChart_PeriodColour, _columnChart_NegativePeriodColourLabel, _columnChart_NegativePeriodColour));

            // Win/lose, reference line
            Put(_tabWinLose_Chart, _winLoseChart_TitleLabel, _winLoseChart_Title, _winLoseChart_WinColourLabel, _winLoseChart_WinColour,
                _winLoseChart_LossColourLabel, _winLoseChart_LossColour, _winLoseChart_DrawColourLabel, _winLoseChart_DrawColour);
            Put(_tabCommon_ReferenceLine, _commonChart_ReferenceDisabled, _commonChart_ReferenceEnabled,
                Put(_commonChart_ReferencePanel, _commonChart_ReferenceLabel, _commonChart_ReferenceAverage, _commonChart_ReferenceCustom, _commonChart_ReferenceCustomValue),
                _commonChart_ReferenceColourLabel, _commonChart_ReferenceColour);

            // Bar
            Put(_tabBar_Chart, _barChart_Stacked, _barChart_100Stacked, _barChart_Length, _barChart_LengthValue, _barChart_ShowZeroBars,
                _barChart_PositiveColoursLabel,
                _barChart_Colour1Label, _barChart_Colour1, _barChart_Colour2Label, _barChart_Colour2, _barChart_Colour3Label, _barChart_Colour3,
                _barChart_Colour4Label, _barChart_Colour4, _barChart_NegativeColoursLabel, _barChart_Colour5Label, _barChart_Colour5,
                _barChart_Colour6Label, _barChart_Colour6, _barChart_Colour7Label, _barChart_Colour7, _barChart_Colour8Label, _barChart_Colour8);
            Put(_tabBar_ValueLabels, _barChart_UseValueLabels, _barChart_LabelAfter, _barChart_LabelBefore, _barChart_LabelColourLabel, _barChart_LabelColour,
                _barChart_LabelNumberFormatLabel, _barChart_LabelNumberFormat, _barChart_LabelFontLabel, _barChart_LabelFontDescription, _barChart_LabelFontSelectButton);
            _barChart_LabelFontSelectButton.Click += (s, e) => SelectBarLabelFont();

            // Common axis
            Put(_tabCommon_Axis, _commonChart_CustomiseAxis, _commonChart_Title, _commonChart_TickmarksDisabled, _commonChart_TickmarksBelow, _commonChart_TickmarksAbove,
                _commonChart_ShowLabels, _commonChart_LabelNumberFormatLabel, _commonChart_LabelNumberFormat,
                _commonChart_MajorTickmarkFrequency, _commonChart_MajorTickmarkFrequencyValue, _commonChart_MinorTicksPerMajor, _commonChart_MinorTicksPerMajorValue,
                _commonChart_CustomMin, _commonChart_CustomMinValue, _commonChart_CustomMax, _commonChart_CustomMaxValue);

            // Bullet
            Put(_tabBullet_Chart, _bulletChart_MeasureTypeLabel, _bulletChart_MeasureBar, _bulletChart_MeasureDot,
                _bulletChart_MeasureBarColourLabel, _bulletChart_MeasureBarColour, _bulletChart_LengthLabel, _bulletChart_Length,
                _bulletChart_QualitativeRangesLabel, _bulletChart_QualitativeRangesCount, _bulletChart_QualitativeRangesFromRange, _bulletChart_QualitativeRangesRange,
                Row(_bulletChart_Range1Label, _bulletChart_Range1Limit, _bulletChart_Range1Colour), Row(_bulletChart_Range2Label, _bulletChart_Range2Limit, _bulletChart_Range2Colour),
                Row(_bulletChart_Range3Label, _bulletChart_Range3Limit, _bulletChart_Range3Colour), Row(_bulletChart_Range4Label, _bulletChart_Range4Limit, _bulletChart_Range4Colour),
                Row(_bulletChart_Range5Label, _bulletChart_Range5Limit, _bulletChart_Range5Colour), Row(_bulletChart_Range6Label, _bulletChart_Range6Limit),
                _bulletChart_ReverseRangesLabel, _bulletChart_ReverseRanges);
            Put(_tabBullet_ReferenceValues,
                Put(_bulletChart_ReferenceLinesGroupBox, _bulletChart_ReferenceDisabled, _bulletChart_Reference1, _bulletChart_Reference2,
                    _bulletChart_Reference1ValueLabel, _bulletChart_Reference1Value, _bulletChart_Reference1ColourLabel, _bulletChart_Reference1Colour,
                    _bulletChart_Reference2ValueLabel, _bulletChart_Reference2Value, _bulletChart_Reference2ColourLabel, _bulletChart_Reference2Colour),
                Put(_bulletChart_ProjectionBarGroupBox, _bulletChart_ProjectionDisabled, _bulletChart_ProjectionEnabled,
                    _bulletChart_ProjectionValueLabel, _bulletChart_ProjectionValue, _bulletChart_ProjectionColourLabel, _bulletChart_ProjectionColour));

            // Icon
            Put(_tabIcon_Chart, _iconChart_TitleLabel, _iconChart_Title, _iconChart_IconCountLabel, _iconChart_IconCount,
                Row(_iconChart_Icon1Label, _iconChart_Icon1Type, _iconChart_Icon1Colour, _iconChart_Icon1Operator, _iconChart_Icon1Limit),
                Row(_iconChart_Icon2Label, _iconChart_Icon2Type, _iconChart_Icon2Colour, _iconChart_Icon2Operator, _iconChart_Icon2Limit),
                Row(_iconChart_Icon3Label, _iconChart_Icon3Type, _iconChart_Icon3Colour, _iconChart_Icon3Operator, _iconChart_Icon3Limit),
                Row(_iconChart_Icon4Label, _iconChart_Icon4Type, _iconChart_Icon4Colour, _iconChart_Icon4Operator, _iconChart_Icon4Limit),
                Row(_iconChart_Icon5Label, _iconChart_Icon5Type, _iconChart_Icon5Colour),
                _iconChart_ReverseIconOrderLabel, _iconChart_ReverseIconOrder, _iconChart_SeparateIconsColours);
            Put(_tabIcon_HeatMapIcons, _iconChart_HeatMapTitleLabel, _iconChart_HeatMapTitle, _iconChart_HeatMapIconCountLabel, _iconChart_HeatMapIconCount,
                Row(_iconChart_HeatMapIcon1Label, _iconChart_HeatMapIcon1Type, _iconChart_HeatMapIcon1Operator, _iconChart_HeatMapIcon1Limit),
                Row(_iconChart_HeatMapIcon2Label, _iconChart_HeatMapIcon2Type, _iconChart_HeatMapIcon2Operator, _iconChart_HeatMapIcon2Limit),
                Row(_iconChart_HeatMapIcon3Label, _iconChart_HeatMapIcon3Type, _iconChart_HeatMapIcon3Operator, _iconChart_HeatMapIcon3Limit),
                Row(_iconChart_HeatMapIcon4Label, _iconChart_HeatMapIcon4Type, _iconChart_HeatMapIcon4Operator, _iconChart_HeatMapIcon4Limit),
                Row(_iconChart_HeatMapIcon5Label, _iconChart_HeatMapIcon5Type),
                _iconChart_HeatMapReverseIconOrderLabel, _iconChart_HeatMapReverseIconOrder, _iconChart_MergeIconsColours);
            Put(_tabIcon_HeatMapColours, _iconChart_HeatMapColourDataRangeLabel, _iconChart_HeatMapColourDataRange,
                _iconChart_HeatMapColourCountLabel, _iconChart_HeatMapColourCount,
                Row(_iconChart_HeatMapColour1Label, _iconChart_HeatMapColour1Colour, _iconChart_HeatMapColour1Operator, _iconChart_HeatMapColour1Limit),
                Row(_iconChart_HeatMapColour2Label, _iconChart_HeatMapColour2Colour, _iconChart_HeatMapColour2Operator, _iconChart_HeatMapColour2Limit),
                Row(_iconChart_HeatMapColour3Label, _iconChart_HeatMapColour3Colour, _iconChart_HeatMapColour3Operator, _iconChart_HeatMapColour3Limit),
                Row(_iconChart_HeatMapColour4Label, _iconChart_HeatMapColour4Colour, _iconChart_HeatMapColour4Operator, _iconChart_HeatMapColour4Limit),
                Row(_iconChart_HeatMapColour5Label, _iconChart_HeatMapColour5Colour),
                _iconChart_ReverseColourOrderLabel, _iconChart_HeatMapReverseColourOrder);
            _iconChart_SeparateIconsColours.Click += (s, e) => SetIconChartHeatMap(true);
            _iconChart_MergeIconsColours.Click += (s, e) => SetIconChartHeatMap(false);

            // Horizon
            Put(_tabHorizon_Chart,
                Put(_horizonChart_GeneralGroupBox, _horizonChart_TitleLabel, _horizonChart_Title,
                    _horizonChart_PositiveColoursLabel, _horizonChart_Colour1, _horizonChart_Colour2, _horizonChart_Colour3,
                    _horizonChart_NegativeColoursLabel, _horizonChart_NegativeColour1, _horizonChart_NegativeColour2, _horizonChart_NegativeColour3),
                Put(_horizonChart_MissingValuesGroupBox, _horizonChart_MissingValuesZero, _horizonChart_MissingValuesHidden, _horizonChart_MissingValuesInterpolate),
                Put(_horizonChart_LayoutGroupBox, _horizonChart_StretchFactorLabel, _horizonChart_StretchFactor, _horizonChart_FlipNegativeData));
            Put(_tabHorizon_Axis,
                Put(_horizonChart_VerticalScaleGroupBox,
                    Put(_horizonChart_MinPanel, _horizonChart_MinLabel, _horizonChart_MinAuto, _horizonChart_MinCustom, _horizonChart_MinCustomValue),
                    Put(_horizonChart_MaxPanel, _horizonChart_MaxLabel, _horizonChart_MaxAuto, _horizonChart_MaxCustom, _horizonChart_MaxCustomValue),
                    _horizonChart_AutoCommonScale));

            // Pie
            Put(_tabPie_Chart, _pieChart_TitleLabel, _pieChart_Title,
                _pieChart_Colour1Label, _pieChart_Colour1, _pieChart_Colour2Label, _pieChart_Colour2, _pieChart_Colour3Label, _pieChart_Colour3,
                _pieChart_Colour4Label, _pieChart_Colour4, _pieChart_Colour5Label, _pieChart_Colour5, _pieChart_Colour6Label, _pieChart_Colour6,
                _pieChart_Colour7Label, _pieChart_Colour7, _pieChart_Colour8Label, _pieChart_Colour8);

            // Box
            Put(_tabBox_Chart, _boxChart_LengthLabel, _boxChart_Length,
                _boxChart_WhiskerColourLabel, _boxChart_WhiskerColour, _boxChart_BarColourLabel, _boxChart_BarColour, _boxChart_BoxColourLabel, _boxChart_BoxColour,
                _boxChart_MedianColourLabel, _boxChart_MedianColour, _boxChart_BorderColourLabel, _boxChart_BorderColour, _boxChart_MeanColourLabel, _boxChart_MeanColour,
                _boxChart_UpperQuartileColourLabel, _boxChart_UpperQuartileColour, _boxChart_CustomPercentiles, _boxChart_CustomPercentilesRange,
                Row(_boxChart_AdditionalValuesSeries1CheckBox, _boxChart_AdditionalValuesSeries1Range, _boxChart_AdditionalValuesSeries1Colour,
                    _boxChart_AdditionalValuesSeries1TypePoint, _boxChart_AdditionalValuesSeries1TypeLine),
                Row(_boxChart_AdditionalValuesSeries2CheckBox, _boxChart_AdditionalValuesSeries2Range, _boxChart_AdditionalValuesSeries2Colour,
                    _boxChart_AdditionalValuesSeries2TypePoint, _boxChart_AdditionalValuesSeries2TypeLine));

            // Dot plot
            Put(_tabDotPlot_Chart, _dotPlot_LengthLabel, _dotPlot_Length, _dotPlot_PlotTypeLabel, _dotPlot_PlotTypeDot, _dotPlot_PlotTypeCircle,
                Put(_dotPlot_StackingTypeGroupBox, _dotPlot_StackingTypeNone, _dotPlot_StackingTypeYPosition, _dotPlot_StackingTypeColour),
                Put(_dotPlot_StackingValueTypeGroupBox, _dotPlot_StackingValueTypeCount, _dotPlot_StackingValueTypeDataValue, _dotPlot_StackingValueTypeJitter),
                _dotPlot_StackingDataValuesLabel, _dotPlot_StackingDataValuesRange);
            Put(_tabDotPlot_Colours,
                _dotPlot_Colour1Label, _dotPlot_Colour1, _dotPlot_Colour2Label, _dotPlot_Colour2, _dotPlot_Colour3Label, _dotPlot_Colour3,
                _dotPlot_Colour4Label, _dotPlot_Colour4, _dotPlot_Colour5Label, _dotPlot_Colour5, _dotPlot_Colour6Label, _dotPlot_Colour6,
                _dotPlot_Colour7Label, _dotPlot_Colour7, _dotPlot_Colour8Label, _dotPlot_Colour8);
            Put(_tabDotPlot_Axis, _dotPlot_CustomiseAxis, _dotPlot_Title, _dotPlot_TickmarksDisabled, _dotPlot_TickmarksBelow, _dotPlot_TickmarksAbove,
                _dotPlot_ShowLabels, _dotPlot_LabelNumberFormatLabel, _dotPlot_LabelNumberFormat,
                _dotPlot_MajorTickmarkFrequency, _dotPlot_MajorTickmarkFrequencyValue, _dotPlot_MinorTicksPerMajor, _dotPlot_MinorTicksPerMajorValue,
                _dotPlot_CustomXMin, _dotPlot_CustomXMinValue, _dotPlot_CustomXMax, _dotPlot_CustomXMaxValue,
                _dotPlot_CustomYMin, _dotPlot_CustomYMinValue, _dotPlot_CustomYMax, _dotPlot_CustomYMaxValue);

            // Lolliplot, heat map, compare
            Put(_tabLolliplot_Chart, label5, _lolliplot_length, label1, _lolliplot_ColourBar, label2, _lolliplot_ColourPop,
                label3, _lolliplot_ColourNegBar, label4, _lolliplot_ColourNegPop, label6, _lollilplot_RefValue, _lolliplot_ColourRef);
            Put(_tabHeatMap_Chart, _heatMap_TitleLabel, _heatMap_Title, _heatMap_IconLabel, _heatMap_Icon, _heatMap_StepsLabel, _heatMap_Steps,
                _heatMap_LowColourLabel, _heatMap_LowColour, _heatMap_MidColourCheckbox, _heatMap_MidColour, _heatMap_HighColourLabel, _heatMap_HighColour,
                _heatMap_MinimumCheckbox, _heatMap_Minimum, _heatMap_MaximumCheckbox, _heatMap_Maximum);
            Put(_tab_CompareChart, _compareChart0, _compareChart1, _compareChart2, _compareChart3, label11, _compare_othervals, label12, _compare_Length,
                label13, label17, _compare_poscol, label16, _compare_val2pos, label15, _compare_negcol, label14, _compare_val2neg);

            // Form
            _okButton.Text = "OK";
            _okButton.DialogResult = DialogResult.OK;
            _cancelButton.Text = "Cancel";
            _cancelButton.DialogResult = DialogResult.Cancel;
            var buttons = Row(_cancelButton, _okButton);
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Dock = DockStyle.Bottom;
            _tabControl.Dock = DockStyle.Fill;
            Controls.Add(_tabControl);
            Controls.Add(buttons);
            AcceptButton = _okButton;
            CancelButton = _cancelButton;
            ClientSize = new Size(640, 520);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            Text = "In-Cell Chart Designer";
            ResumeLayout(false);
        }

        /// <summary>"_lineChart_PeriodColourLabel" → "Period Colour"; tab pages keep every part: "_tabLine_Axis" → "Line Axis".</summary>
        private static string Caption(string fieldName)
        {
            string name = fieldName.StartsWith("_tab") ? fieldName.Substring(4).Replace("_", " ") : fieldName.Substring(fieldName.LastIndexOf('_') + 1);
            name = Regex.Replace(name, "(Label|GroupBox|CheckBox|Checkbox|ChkBox|Chkbox|Panel)$", string.Empty);
            return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " ").Trim();
        }

        private static FlowLayoutPanel Row(params Control[] children)
        {
            var flow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            flow.Controls.AddRange(children);
            return flow;
        }

        /// <summary>Flows the children top-down in the container: a page scrolls, a group box or panel grows to fit.</summary>
        private static Control Put(Control container, params Control[] children)
        {
            var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown };
            flow.Controls.AddRange(children);
            if (container is TabPage)
            {
                flow.Dock = DockStyle.Fill;
                flow.AutoScroll = true;
            }
            else
            {
                flow.AutoSize = true;
                flow.WrapContents = false;
                flow.Location = new Point(3, container is GroupBox ? 16 : 0);
                container.AutoSize = true;
            }
            container.Controls.Add(flow);
            return container;
        }

        private void UpdateAllEnablednesses_Event(object sender, EventArgs e)
        {
            UpdateAllEnablednesses();
        }
    }
}
