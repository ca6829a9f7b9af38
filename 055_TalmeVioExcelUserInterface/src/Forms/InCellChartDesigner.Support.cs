/*
 * Builds the designer dialog for one in-cell chart and fills its controls from the chart's
 * existing formula parameters. The constructor creates and lays out every control, loads the icon
 * names, sets the initial enabled states and reads the active workbook's colour palette into two
 * lookup maps. Init must be called next. It pads the parameter list so index 3 is always the first
 * chart-specific value, keeps a copy, shows only the tab pages of the chosen chart type and
 * initialises the pickers on those pages against the workbook set. Each InitFor method then writes
 * parameters, by fixed index, into its controls. Pipe-separated icon and operator lists are
 * consumed left to right, one part per row.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RadioButton = System.Windows.Forms.RadioButton;

using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public partial class InCellChartDesigner : BaseForm
    {
        /// <summary>
        /// Create a new Designer form to use with the workbook set
        /// </summary>
        /// <param name="workbookset"></param>
        public InCellChartDesigner(WorkbookSet workbookset)
        {
            // Stored first; StoreExcelColours below and InitControls in Init both read this
            // workbook set.
            _workbookset = workbookset;
            // InitializeComponent creates every control field by reflection, so no statement
            // before this call may touch a control.
            InitializeComponent();

            // Only the five standard icon-type combos are filled here; InitializeComponent already
            // filled the heat-map icon picker and the five heat-map icon combos.
            UpdateIconSets(
                _iconChart_Icon1Type,
                _iconChart_Icon2Type,
                _iconChart_Icon3Type,
                _iconChart_Icon4Type,
                _iconChart_Icon5Type);

            // Runs once so the first enabled states match the default checks and values. After
            // this, the CheckedChanged and ValueChanged handlers wired in InitializeComponent call
            // it again on each change.
            UpdateAllEnablednesses();

            // Store Excel Colors - for the ColorPicker Controls
            StoreExcelColours();
        }

        /// <summary>
        /// Init the Icon Sets
        /// </summary>
        private void UpdateIconSets(params ComboBox[] combos)
        {
            // The order of the items fixes the SelectedIndex each name gets. InitIconCombo matches
            // saved names against these items regardless of case, so "circle" selects "Circle".
            foreach (var c in combos)
            {
                // Clearing first means a repeated call leaves each combo with exactly the 20 names
                // below, with no duplicates.
                c.Items.Clear();
                c.Items.AddRange(new object[]
                    {
                        "Circle",
                        "Square",
                        "ArrowUp",
                        "ArrowDown",
                        "Rhomb",
                        "Asterisks",
                        "X",
                        "Checkmark",
                        "Triangle",

                        "Circle20",
                        "Circle40",
                        "Circle60",
                        "Circle80",
                        "Circle100",

                        "Square20",
                        "Square40",
                        "Square60",
                        "Square80",
                        "Square100",

                        "None",
                    });
            }
        }

        /// <summary>
        /// Store Excel Colours
        /// </summary>
        private void StoreExcelColours()
        {
            // Both maps are rebuilt on each call, and palette positions are counted from 1.
            ExcelColorToIndex = new Dictionary<Color, int>();
            ExcelIndexToColor = new Dictionary<int, Color>();
            System.Array colors;
            
            // The active workbook's Colors property is read inside the scope returned by
            // ExcelSafeLocale.BeginSafeLocale; the using covers only this one statement.
            using (ExcelSafeLocale.BeginSafeLocale())
                colors = (System.Array)((Microsoft.Office.Interop.Excel._Application)_workbookset.Application)
                    .ActiveWorkbook.get_Colors(System.Type.Missing);

            int i = 1;
            // Each element is an OLE colour number held as a double. The foreach converts each
            // element to double, and the int cast followed by ColorTranslator.FromOle turns it
            // into a Color.
            foreach (double c in colors)
            {
                Color col = ColorTranslator.FromOle((int)c);

                // When a colour appears more than once, the colour-to-index map keeps its first
                // position. A colour at positions 5 and 12 maps to 5, while the index-to-colour
                // map holds both 5 and 12.
                if (!ExcelColorToIndex.ContainsKey(col))
                    ExcelColorToIndex.Add(col, i);

                if (!ExcelIndexToColor.ContainsKey(i))
                    ExcelIndexToColor.Add(i, col);
                i++;
            }
        }

        /// <summary>
        /// Give a list of controls, iterates recursively through them, calling Init
        /// If they are of a known type
        /// </summary>
        /// <param name="controls"></param>
        private void InitControls(Control.ControlCollection controls)
        {
            // Walks the control tree depth first. A control that matches a picker type is
            // initialised, and its own children are not visited. Any other control is searched for
            // pickers inside it, which reaches the FlowLayoutPanels that Put placed inside group
            // boxes, panels and tab pages.
            foreach (Control control in controls)
            {
                // The tests run in this order and the first match wins. A control that passes more
                // than one test gets only the first matching initialisation.
                if (control is ColorPickerDDLB)
                    (control as ColorPickerDDLB).Init(_workbookset);
                else if (control is ColorPicker)
                    (control as ColorPicker).Init(_workbookset.Application);
                else if (control is ExcelRangeDoublePicker)
                    (control as ExcelRangeDoublePicker).InitExcelRangePicker(_workbookset, null);
                else if (control is ExcelRangeIntPicker)
                    (control as ExcelRangeIntPicker).InitExcelRangePicker(_workbookset, null);
                else if (control is ExcelRangePicker)
                    (control as ExcelRangePicker).InitExcelRangePicker(_workbookset);
                else
                {
                    // Allow Controls within Tabs on a TabControl,
                    // GroupBoxes, etc
                    if (control is TabControl)
                    {
                        // Pages are reached through TabPages. After Init, that holds only the
                        // current chart type's pages, so pickers on pages that are not shown stay
                        // uninitialised.
                        foreach (TabPage page in ((TabControl)control).TabPages)
                            InitControls(page.Controls);
                    }
                    else
                        InitControls(control.Controls);
                }
            }
        }

        /// <summary>
        /// Init the form
        /// call this straight after the constructor
        /// </summary>
        public void Init(MicroChartTypes ChartType, IList<string> Parameters, bool hasFirstThreeParams)
        {
            // insert nulls for the first three parameters (workbook, sheet, range) if we need to
            if (!hasFirstThreeParams)
            {
                // Every InitFor method reads fixed indices from 3 upward, and these only line up
                // after this padding. Example: ["x","y"] becomes [null,null,null,"x","y"], so "x"
                // is read as parameter 3.
                var newParameters = new List<string> { null, null, null };
                newParameters.AddRange(Parameters);
                Parameters = newParameters;
            }

            // Store these, so we can cancel our changes
            _chartType = ChartType;
            // Copying into a new array means later changes to the caller's list do not alter the
            // saved parameters.
            var paramsCopy = new string[Parameters.Count];
            Parameters.CopyTo(paramsCopy, 0);
            _originalParams = paramsCopy;

            // Clear the Tab Control pages
            _tabControl.TabPages.Clear();

            // Line, Area and SparkLine share one layout. Any chart type not listed throws
            // NotImplementedException before UpdateForm runs, and the tab control is left empty.
            switch (_chartType)
            {
                case MicroChartTypes.Line:
                case MicroChartTypes.Area:
                case MicroChartTypes.SparkLine:
                    InitForLineOrAreaChart();
                    break;

                case MicroChartTypes.Columns:
                    InitForColumnsChart();
                    break;

                case MicroChartTypes.WinLose:
                    InitForWinLoseChart();
                    break;

                case MicroChartTypes.Bar:
                    InitForBarChart();
                    break;

                case MicroChartTypes.Bullet:
                    InitForBulletChart();
                    break;

                case MicroChartTypes.Icon:
                    InitForIconChart();
                    break;

                case MicroChartTypes.Horizon:
                    InitForHorizonChart();
                    break;

                case MicroChartTypes.Pie:
                    InitForPieChart();
                    break;

                case MicroChartTypes.Box:
                    InitForBoxPlot();
                    break;

                case MicroChartTypes.Dot:
                    InitForDotPlot();
                    break;

                case MicroChartTypes.Lolliplot:
                    InitForLolliplot();
                    break;

                case MicroChartTypes.Heatmap:
                    InitForHeatMap();
                    break;

                case MicroChartTypes.Compare:
                    InitForCompareChart();
                    break;

                default:
                    throw new System.NotImplementedException();
            }

            // Runs only after the chosen InitFor method has written every parameter into its
            // controls.
            UpdateForm(this);
        }

        private void InitForHeatMap()
        {
            // Each InitFor method keeps this order. It adds its pages first, so that InitControls
            // can reach the pickers on them, and only then writes parameter values into the
            // controls.
            _tabControl.TabPages.AddRange(new[] { _tabHeatMap_Chart });
            InitControls(Controls);

            // Parameter 3 names the icon. A null value becomes empty, which matches no item and
            // leaves the combo's selection unchanged.
            InitIconCombo(_heatMap_Icon, GetOriginalParamString(3) ?? string.Empty);
            // Parameter 4 is the high colour and 5 the low colour, with Green and Red passed as
            // the third argument; parameter 6 is the step count, with 10 passed.
            SetControlValue(4, _heatMap_HighColour, Color.Green);
            SetControlValue(5, _heatMap_LowColour, Color.Red);

            SetControlValue(6, _heatMap_Steps, 10);

            // Parameters 7 to 9 are optional. Each checkbox takes the bool that SetControlValue
            // returns for its value control, and a change in the check fires the enabledness
            // update.
            _heatMap_MidColourCheckbox.Checked = SetControlValue(7, _heatMap_MidColour);
            _heatMap_MinimumCheckbox.Checked = SetControlValue(8, _heatMap_Minimum);
            _heatMap_MaximumCheckbox.Checked = SetControlValue(9, _heatMap_Maximum);

            // Parameter 10 is the title text.
            _heatMap_Title.Text = GetOriginalParamString(10);
        }

        private void InitForCompareChart()
        {
            _tabControl.TabPages.AddRange(new[] { _tab_CompareChart, _tabCommon_Axis });
            InitControls(Controls);

            // Parameter 3 is compared as text. Only "0" to "3" check a radio button, so any other
            // value, null included, leaves all four as they were.
            switch (GetOriginalParam(3))
            {
                case "0":
                    _compareChart0.Checked = true;
                    break;
                case "1":
                    _compareChart1.Checked = true;
                    break;
                case "2":
                    _compareChart2.Checked = true;
                    break;
                case "3":
                    _compareChart3.Checked = true;
                    break;
            }
            // Parameters 4 to 9 fill the other-values, length and colour controls in the order
            // they are laid out on the compare page.
            SetControlValue(4, _compare_othervals);
            SetControlValue(5, _compare_Length);
            SetControlValue(6, _compare_poscol);
            SetControlValue(7, _compare_val2pos);
            SetControlValue(8, _compare_negcol);
            SetControlValue(9, _compare_val2neg);

            // Parameters 10 to 16 belong to the shared axis page.
            InitCommonAxisControls(16, 12, 13, 14, 15, true, 10, 11);
        }

        private void InitForLolliplot()
        {
            _tabControl.TabPages.AddRange(new[] { _tabLolliplot_Chart, _tabCommon_Axis });
            InitControls(Controls);

            // Parameter 3 is the length and 4 to 7 are the bar and pop colours. The reference
            // value and its colour sit at 15 and 16, after the axis parameters 8 to 14 that are
            // passed below.
            SetControlValue(3, _lolliplot_length);
            SetControlValue(4, _lolliplot_ColourBar, Color.Black);
            SetControlValue(5, _lolliplot_ColourPop, Color.Black);
            SetControlValue(6, _lolliplot_ColourNegBar, Color.Red);
            SetControlValue(7, _lolliplot_ColourNegPop, Color.Red);
            SetControlValue(15, _lollilplot_RefValue);
            SetControlValue(16, _lolliplot_ColourRef);

            InitCommonAxisControls(14, 10, 11, 12, 13, true, 8, 9);
        }

        private void InitForPieChart()
        {
            _tabControl.TabPages.AddRange(new[] { _tabPie_Chart });
            InitControls(Controls);

            // Parameters 3 to 10 are the eight slice colours, and 11 is the title.
            SetControlValue(3, _pieChart_Colour1);
            SetControlValue(4, _pieChart_Colour2);
            SetControlValue(5, _pieChart_Colour3);
            SetControlValue(6, _pieChart_Colour4);
            SetControlValue(7, _pieChart_Colour5);
            SetControlValue(8, _pieChart_Colour6);
            SetControlValue(9, _pieChart_Colour7);
            SetControlValue(10, _pieChart_Colour8);

            _pieChart_Title.Text = GetOriginalParamString(11);
        }

        private void InitForHorizonChart()
        {
            _tabControl.TabPages.AddRange(new[] { _tabHorizon_Chart, _tabHorizon_Axis });
            InitControls(Controls);

            // Parameters 3 to 5 are the positive band colours and 6 to 8 the negative ones.
            SetControlValue(3, _horizonChart_Colour1);
            SetControlValue(4, _horizonChart_Colour2);
            SetControlValue(5, _horizonChart_Colour3);

            SetControlValue(6, _horizonChart_NegativeColour1);
            SetControlValue(7, _horizonChart_NegativeColour2);
            SetControlValue(8, _horizonChart_NegativeColour3);

            // A result of -1 is shown as 1. The stretch-factor box has a minimum of 1, set in
            // InitializeComponent, and NumericUpDown throws ArgumentOutOfRangeException for a
            // value below its minimum.
            var stretchFactor = GetIntParameter(9, 1);
            _horizonChart_StretchFactor.Value = stretchFactor == -1 ? 1 : stretchFactor;

            // For each of parameters 10 (minimum) and 11 (maximum), a value that takes selects the
            // custom option; otherwise the auto option is selected.
            if (SetControlValue(10, _horizonChart_MinCustomValue))
                _horizonChart_MinCustom.Checked = true;
            else
                _horizonChart_MinAuto.Checked = true;

            if (SetControlValue(11, _horizonChart_MaxCustomValue))
                _horizonChart_MaxCustom.Checked = true;
            else
                _horizonChart_MaxAuto.Checked = true;

            _horizonChart_AutoCommonScale.Checked = GetBoolParameter(12, false);
            // Parameter 13 is cast to InCellMissingValueType, with 1 passed as the fallback. Hide
            // and Interpolate select their own buttons, and any other value selects Zero.
            switch ((InCellMissingValueType)GetIntParameter(13, 1))
            {
                case InCellMissingValueType.Hide:
                    _horizonChart_MissingValuesHidden.Checked = true;
                    break;

                case InCellMissingValueType.Interpolate:
                    _horizonChart_MissingValuesInterpolate.Checked = true;
                    break;

                default:
                    _horizonChart_MissingValuesZero.Checked = true;
                    break;
            }

            // Parameter 14 sets the flip option and 15 is the title.
            _horizonChart_FlipNegativeData.Checked = GetBoolParameter(14, false);
            _horizonChart_Title.Text = GetOriginalParamString(15);
        }

        private void InitForIconChart()
        {
            // A non-empty parameter 17, the heat-map colour data range, switches to the two
            // heat-map pages; otherwise the single standard icon page is used.
            _iconChart_IsHeatMap = !string.IsNullOrEmpty(GetOriginalParam(17));

            if (_iconChart_IsHeatMap)
                InitForIconChart_HeatMap();
            else
                InitForIconChart_Standard();

        }

        private void InitForIconChart_Standard()
        {
            _tabControl.TabPages.AddRange(new[] { _tabIcon_Chart });
            InitControls(Controls);

            // The count is set before the visibility update. The box accepts only 2 to 5, set in
            // InitializeComponent, and NumericUpDown throws for a value outside that range.
            _iconChart_IconCount.Value = GetIntParameter(5, 3);
            UpdateIconChartControlsVisibility();

            // A missing list becomes empty because GetNextPipedParameterPart calls IndexOf on it.
            string iconsParameter = GetOriginalParamString(3) ?? string.Empty;
            string operatorsParameter = GetOriginalParamString(4) ?? string.Empty;

            // Each row takes the next icon and operator part. Example: icons "Circle|Square" and
            // operators ">=|<" give row 1 Circle with ">=" and row 2 Square with "<"; rows 3 to 5
            // get empty parts. Limit parameters are 6 to 9 and colour parameters 10 to 14.
            InitStandardIconRow(ref iconsParameter, ref operatorsParameter, 6, 10, _iconChart_Icon1Type, _iconChart_Icon1Colour, _iconChart_Icon1Operator, _iconChart_Icon1Limit);
            InitStandardIconRow(ref iconsParameter, ref operatorsParameter, 7, 11, _iconChart_Icon2Type, _iconChart_Icon2Colour, _iconChart_Icon2Operator, _iconChart_Icon2Limit);
            InitStandardIconRow(ref iconsParameter, ref operatorsParameter, 8, 12, _iconChart_Icon3Type, _iconChart_Icon3Colour, _iconChart_Icon3Operator, _iconChart_Icon3Limit);
            InitStandardIconRow(ref iconsParameter, ref operatorsParameter, 9, 13, _iconChart_Icon4Type, _iconChart_Icon4Colour, _iconChart_Icon4Operator, _iconChart_Icon4Limit);
            // The fifth row passes -1 and nulls. It still consumes an operator part, but with no
            // operator combo and no limit box, the -1 is never read.
            InitStandardIconRow(ref iconsParameter, ref operatorsParameter, -1, 14, _iconChart_Icon5Type, _iconChart_Icon5Colour, null, null);

            // When parameter 15 gives no value, the reverse-order control is set to 1.
            if (!SetControlValue(15, _iconChart_ReverseIconOrder))
                _iconChart_ReverseIconOrder.Value = new IntVariable(1);
            _iconChart_Title.Text = GetOriginalParamString(16);
        }

        private void InitStandardIconRow(ref string iconsParameter, ref string operatorsParameter,
            int limitParameterNumber, int colourParameterNumber, ComboBox typeCombo, ColorPickerDDLB colourControl,
            ComboBox operatorCombo, ExcelRangeDoublePicker limitBox)
        {
            // get the icon param and find this in the combo
            var iconParam = GetNextPipedParameterPart(ref iconsParameter);
            // The icon name is matched by InitIconCombo; an empty or unknown name leaves the
            // selection unchanged.
            InitIconCombo(typeCombo, iconParam);

            // get the colour
            SetControlValue(colourParameterNumber, colourControl);

            // get the operator and find it in the combo
            var currentOperator = GetNextPipedParameterPart(ref operatorsParameter);
            // Operators are matched by exact text. An unmatched part, such as an empty one, keeps
            // the current selection, which InitializeComponent set to index 0 (">=").
            if (operatorCombo != null)
            {
                for (int i = 0; i < operatorCombo.Items.Count; ++i)
                {
                    if (operatorCombo.Items[i].ToString() == currentOperator)
                    {
                        operatorCombo.SelectedIndex = i;
                        break;
                    }
                }
            }

            // get the text
            if (limitBox != null)
                SetControlValue(limitParameterNumber, limitBox);
        }

        private void InitIconCombo(ComboBox typeCombo, string iconParam)
        {
            for (int i = 0; i < typeCombo.Items.Count; ++i)
            {
                // The comparison is invariant and ignores case, and a null iconParam matches no
                // item.
                if (string.Equals(typeCombo.Items[i].ToString(), iconParam, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    typeCombo.SelectedIndex = i;
                    break;
                }
            }
        }

        private string GetNextPipedParameterPart(ref string pipedParameter)
        {
            string thisPart = string.Empty;
            // The input must not be null. Callers replace a null parameter with string.Empty
            // first.
            var pipePosition = pipedParameter.IndexOf('|');

            // With no pipe, the whole text is returned and nothing remains. Example: "X" returns
            // "X", and "" returns "" again.
            if (pipePosition == -1)
            {
                thisPart = pipedParameter;
                pipedParameter = string.Empty;
            }
            else
            {
                // Example: "a|b|c" returns "a" and leaves "b|c"; "a|" returns "a" and leaves "".
                thisPart = pipedParameter.Substring(0, pipePosition);
                if (pipePosition == pipedParameter.Length - 1)
                    pipedParameter = string.Empty;
                else
                    pipedParameter = pipedParameter.Substring(pipePosition + 1);
            }

            return thisPart;
        }

        private void InitForIconChart_HeatMap()
        {
            // The heat-map layout replaces the standard icon page with two pages, one for icons
            // and one for colours.
            _tabControl.TabPages.AddRange(new[] { _tabIcon_HeatMapIcons, _tabIcon_HeatMapColours });
            InitControls(Controls);

            // Parameter 5 is the icon count, as in the standard layout, and the same 2 to 5 range
            // applies.
            _iconChart_HeatMapIconCount.Value = GetIntParameter(5, 3);

            string iconsParameter = GetOriginalParamString(3) ?? string.Empty;
            string operatorsParameter = GetOriginalParamString(4) ?? string.Empty;

            InitHeatMapIconRow(ref iconsParameter, ref operatorsParameter, 6, _iconChart_HeatMapIcon1Type, _iconChart_HeatMapIcon1Operator, _iconChart_HeatMapIcon1Limit);
            InitHeatMapIconRow(ref iconsParameter, ref operatorsParameter, 7, _iconChart_HeatMapIcon2Type, _iconChart_HeatMapIcon2Operator, _iconChart_HeatMapIcon2Limit);
            InitHeatMapIconRow(ref iconsParameter, ref operatorsParameter, 8, _iconChart_HeatMapIcon3Type, _iconChart_HeatMapIcon3Operator, _iconChart_HeatMapIcon3Limit);
            InitHeatMapIconRow(ref iconsParameter, ref operatorsParameter, 9, _iconChart_HeatMapIcon4Type, _iconChart_HeatMapIcon4Operator, _iconChart_HeatMapIcon4Limit);
            InitHeatMapIconRow(ref iconsParameter, ref operatorsParameter, -1, _iconChart_HeatMapIcon5Type, null, null);

            if (!SetControlValue(15, _iconChart_HeatMapReverseIconOrder))
                _iconChart_HeatMapReverseIconOrder.Value = new IntVariable(1);
            _iconChart_HeatMapTitle.Text = GetOriginalParamString(16);
            // Parameter 17, the value that chose this layout, becomes the selection of the colour
            // data range picker.
            _iconChart_HeatMapColourDataRange.SetSelection(GetOriginalParam(17));
            // Parameter 19 is the colour count, which is also limited to 2 to 5.
            _iconChart_HeatMapColourCount.Value = GetIntParameter(19, 3);

            // Parameter 18 holds the pipe-separated operators of the colour rows. Those rows take
            // their limits from 20 to 23 and their colours from 10 to 14, the same colour slots
            // the standard layout uses.
            string colourParameter = GetOriginalParamString(18) ?? string.Empty;

            InitHeatMapColourRow(ref colourParameter, 20, 10, _iconChart_HeatMapColour1Colour, _iconChart_HeatMapColour1Operator, _iconChart_HeatMapColour1Limit);
            InitHeatMapColourRow(ref colourParameter, 21, 11, _iconChart_HeatMapColour2Colour, _iconChart_HeatMapColour2Operator, _iconChart_HeatMapColour2Limit);
            InitHeatMapColourRow(ref colourParameter, 22, 12, _iconChart_HeatMapColour3Colour, _iconChart_HeatMapColour3Operator, _iconChart_HeatMapColour3Limit);
            InitHeatMapColourRow(ref colourParameter, 23, 13, _iconChart_HeatMapColour4Colour, _iconChart_HeatMapColour4Operator, _iconChart_HeatMapColour4Limit);
            InitHeatMapColourRow(ref colourParameter, -1, 14, _iconChart_HeatMapColour5Colour, null, null);

            // Parameter 24 is the colour reverse order, and 1 is used when it gives no value.
            if (!SetControlValue(24, _iconChart_HeatMapReverseColourOrder))
                _iconChart_HeatMapReverseColourOrder.Value = new IntVariable(1);

            // Runs last, after both the icon count and the colour count are set.
            UpdateIconChartControlsVisibility();
        }

        private void InitHeatMapIconRow(ref string iconsParameter, ref string operatorsParameter,
            int limitParameterNumber, ComboBox typeCombo,
            ComboBox operatorCombo, ExcelRangeDoublePicker limitBox)
        {
            // get the icon param and find this in the combo
            var iconParam = GetNextPipedParameterPart(ref iconsParameter);
            // The icon is matched the same way as in InitIconCombo, regardless of case, and no
            // match leaves the selection unchanged.
            for (int i = 0; i < typeCombo.Items.Count; ++i)
            {
                if (string.Equals(typeCombo.Items[i].ToString(), iconParam, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    typeCombo.SelectedIndex = i;
                    break;
                }
            }

            // get the operator and find it in the combo
            var currentOperator = GetNextPipedParameterPart(ref operatorsParameter);
            if (operatorCombo != null)
            {
                for (int i = 0; i < operatorCombo.Items.Count; ++i)
                {
                    if (operatorCombo.Items[i].ToString() == currentOperator)
                    {
                        operatorCombo.SelectedIndex = i;
                        break;
                    }
                }
            }

            // get the text
            if (limitBox != null)
                SetControlValue(limitParameterNumber, limitBox);
        }

        /// <summary>
        /// The single piped list here is the colour-operator string from parameter 18. There is no
        /// icon part, so each row consumes exactly one part.
        /// </summary>
        private void InitHeatMapColourRow(ref string operatorsParameter,
            int limitParameterNumber, int colourParameterNumber, ColorPickerDDLB colourControl,
            ComboBox operatorCombo, ExcelRangeDoublePicker limitBox)
        {
            // get the colour
            SetControlValue(colourParameterNumber, colourControl);

            // get the operator and find it in the combo
            var currentOperator = GetNextPipedParameterPart(ref operatorsParameter);
            if (operatorCombo != null)
            {
                for (int i = 0; i < operatorCombo.Items.Count; ++i)
                {
                    if (operatorCombo.Items[i].ToString() == currentOperator)
                    {
                        operatorCombo.SelectedIndex = i;
                        break;
                    }
                }
            }

            // get the text
            if (limitBox != null)
                SetControlValue(limitParameterNumber, limitBox);
        }

        private void InitForBoxPlot()
        {
            _tabControl.TabPages.AddRange(new[] { _tabBox_Chart, _tabCommon_Axis });
            InitControls(Controls);

            SetControlValue(3, _boxChart_Length);
            SetControlValue(4, _boxChart_WhiskerColour);
            SetControlValue(5, _boxChart_BarColour);
            SetControlValue(6, _boxChart_BoxColour);
            SetControlValue(7, _boxChart_MedianColour);
            SetControlValue(8, _boxChart_BorderColour);
            SetControlValue(9, _boxChart_MeanColour);
            SetControlValue(10, _boxChart_UpperQuartileColour);
            // Parameter 11 both checks the custom-percentiles box, when it is non-empty, and
            // becomes the range selection.
            _boxChart_CustomPercentiles.Checked = !string.IsNullOrEmpty(GetOriginalParam(11));
            _boxChart_CustomPercentilesRange.SetSelection(GetOriginalParam(11));

            // Parameters 12 to 18 go to the shared axis page.
            InitCommonAxisControls(18, 14, 15, 16, 17, true, 12, 13);
            // Series 1 uses range 21, colour 22 and type 25; series 2 uses 23, 24 and 26.
            InitBoxPlotAdditionalSeriesControls(21, _boxChart_AdditionalValuesSeries1CheckBox, _boxChart_AdditionalValuesSeries1Range, 22, _boxChart_AdditionalValuesSeries1Colour, 25, _boxChart_AdditionalValuesSeries1TypePoint, _boxChart_AdditionalValuesSeries1TypeLine);
            InitBoxPlotAdditionalSeriesControls(23, _boxChart_AdditionalValuesSeries2CheckBox, _boxChart_AdditionalValuesSeries2Range, 24, _boxChart_AdditionalValuesSeries2Colour, 26, _boxChart_AdditionalValuesSeries2TypePoint, _boxChart_AdditionalValuesSeries2TypeLine);
        }
        
        private void InitBoxPlotAdditionalSeriesControls(
            int rangeParamNumber, CheckBox enabledCheckBox, ExcelRangePicker rangePicker,
            int colourParamNumber, ColorPickerDDLB colourPicker,
            int typeParamNumber, RadioButton pointTypeRadio, RadioButton lineTypeRadio)
        {
            // The series checkbox is checked exactly when its range parameter is non-empty.
            enabledCheckBox.Checked = !string.IsNullOrEmpty(GetOriginalParam(rangeParamNumber));
            rangePicker.SetSelection(GetOriginalParam(rangeParamNumber));
            SetControlValue(colourParamNumber, colourPicker);

            // Only the text "1" selects the line type; any other value, null included, selects the
            // point type.
            if (GetOriginalParam(typeParamNumber) == "1")
                lineTypeRadio.Checked = true;
            else
                pointTypeRadio.Checked = true;
        }

        private void InitForDotPlot()
        {
            _tabControl.TabPages.AddRange(new[] { _tabDotPlot_Chart, _tabDotPlot_Colours, _tabDotPlot_Axis });
            InitControls(Controls);

            SetControlValue(3, _dotPlot_Length);

            // Parameter 4 picks circle for 1 and dot for anything else. Parameters 5 and 6 pick
            // the stacking options the same way, and unknown values select the first option.
            switch (GetIntParameter(4, 0))
            {
                case 1:
                    _dotPlot_PlotTypeCircle.Checked = true;
                    break;

                case 0:
                default:
                    _dotPlot_PlotTypeDot.Checked = true;
                    break;
            }

            switch (GetIntParameter(5, 0))
            {
                case 1:
                    _dotPlot_StackingTypeYPosition.Checked = true;
                    break;

                case 2:
                    _dotPlot_StackingTypeColour.Checked = true;
                    break;

                case 0:
                default:
                    _dotPlot_StackingTypeNone.Checked = true;
                    break;
            }

            switch (GetIntParameter(6, 0))
            {
                case 1:
                    _dotPlot_StackingValueTypeDataValue.Checked = true;
                    break;

                case 2:
                    _dotPlot_StackingValueTypeJitter.Checked = true;
                    break;

                case 0:
                default:
                    _dotPlot_StackingValueTypeCount.Checked = true;
                    break;
            }

            // Parameter 7 is the range of the stacking data values.
            _dotPlot_StackingDataValuesRange.SetSelection(GetOriginalParam(7));

            // Parameters 8 to 15 are the eight dot colours.
            SetControlValue(8, _dotPlot_Colour1);
            SetControlValue(9, _dotPlot_Colour2);
            SetControlValue(10, _dotPlot_Colour3);
            SetControlValue(11, _dotPlot_Colour4);
            SetControlValue(12, _dotPlot_Colour5);
            SetControlValue(13, _dotPlot_Colour6);
            SetControlValue(14, _dotPlot_Colour7);
            SetControlValue(15, _dotPlot_Colour8);

            // Axis parameters run from 16 to 24: X minimum and maximum at 16 and 17, Y at 18 and
            // 19, tick settings at 20 to 22, the label format at 23 and the title at 24.
            InitHorizontalAxisControls(24, _dotPlot_Title, 20, 21, 22, _dotPlot_CustomiseAxis, _dotPlot_TickmarksBelow, _dotPlot_TickmarksAbove, _dotPlot_TickmarksDisabled, _dotPlot_MajorTickmarkFrequency, _dotPlot_MajorTickmarkFrequencyValue, _dotPlot_MinorTicksPerMajor, _dotPlot_MinorTicksPerMajorValue, 23, _dotPlot_ShowLabels, _dotPlot_LabelNumberFormat, true, 16, 17, _dotPlot_CustomXMin, _dotPlot_CustomXMinValue, _dotPlot_CustomXMax, _dotPlot_CustomXMaxValue, true, 18, 19, _dotPlot_CustomYMin, _dotPlot_CustomYMinValue, _dotPlot_CustomYMax, _dotPlot_CustomYMaxValue);
        }

        private void InitForBulletChart()
        {
            _tabControl.TabPages.AddRange(new[] { _tabBullet_Chart, _tabBullet_ReferenceValues, _tabCommon_Axis });
            InitControls(Controls);

            SetControlValue(3, _bulletChart_MeasureBarColour);

            // Parameter 4 is tried first as an array argument. If it parses, its strings drive
            // value-based ranges; otherwise the raw text goes to the range-based setup.
            if (TryParseArrayArgument(GetOriginalParam(4), out string[] qualitativeColours))
                SetupBulletChartForValueBasedQualitativeRanges(qualitativeColours);
            else
                SetupBulletChartForRangeBasedQualitativeRanges(GetOriginalParam(4));
            
            // Parameters 5 to 9 colour ranges 1 to 5; range 6 has no colour control.
            SetControlValue(5, _bulletChart_Range1Colour);
            SetControlValue(6, _bulletChart_Range2Colour);
            SetControlValue(7, _bulletChart_Range3Colour);
            SetControlValue(8, _bulletChart_Range4Colour);
            SetControlValue(9, _bulletChart_Range5Colour);

            // Parameter 10 is cast to InCellBulletType, and any value other than Dot selects the
            // bar measure.
            switch ((InCellBulletType)GetIntParameter(10, 0))
            {
                case InCellBulletType.Dot:
                    _bulletChart_MeasureDot.Checked = true;
                    break;

                case InCellBulletType.Bar:
                default:
                    _bulletChart_MeasureBar.Checked = true;
                    break;
            }

            // 16 is passed as the fallback; the box's maximum is 10000, set in
            // InitializeComponent.
            _bulletChart_Length.Value = GetIntParameter(11, 16);
            // Stays true only when neither reference value (13 or 17) takes a value; in that case
            // the disabled option is checked below.
            var disabled = true;

            SetControlValue(12, _bulletChart_Reference1Colour);
            if (SetControlValue(13, _bulletChart_Reference1Value))
            {
                _bulletChart_Reference1.Checked = true;
                disabled = false;
            }

            SetControlValue(14, _bulletChart_ProjectionColour);
            // Parameter 15 is the projection value. If it takes a value, projection is enabled;
            // otherwise it is disabled.
            if (SetControlValue(15, _bulletChart_ProjectionValue))
                _bulletChart_ProjectionEnabled.Checked = true;
            else
                _bulletChart_ProjectionDisabled.Checked = true;

            SetControlValue(16, _bulletChart_Reference2Colour);
            if (SetControlValue(17, _bulletChart_Reference2Value))
            {
                _bulletChart_Reference2.Checked = true;
                disabled = false;
            }

            if (disabled)
                _bulletChart_ReferenceDisabled.Checked = true;

            // When parameter 18 gives no value, the reverse-ranges control is set to 1.
            if (!SetControlValue(18, _bulletChart_ReverseRanges))
                _bulletChart_ReverseRanges.Value = new IntVariable(1);

            // Parameters 19 to 23 go to the shared axis page; false with 0 and 0 leaves out the
            // custom minimum and maximum indices that the other charts pass.
            InitCommonAxisControls(23, 19, 20, 21, 22, false, 0, 0);
        }
    }
}
