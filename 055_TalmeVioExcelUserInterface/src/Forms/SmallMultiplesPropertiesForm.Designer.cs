using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// The controls of the chart properties form and the moves between them and the chart: titles,
    /// scale, label layout and formats, fonts, data labels, output type, spacing, permissions and
    /// the chart's MDX.
    /// </summary>
    public partial class SmallMultiplesPropertiesForm
    {
        private System.ComponentModel.IContainer components = null;

        private WorkbookSet _workbookSet;
        private Workbook _workbook;
        private TalmeVio.Excel.Model.SmallMultipleChart _chart;

        private Font _verticalAxisTitleFont, _verticalAxisLabelFont, _horizontalAxisTitleFont, _horizontalAxisLabelFont, _legendFont, _datalabelFont;

        private TabControl _colourTab;
        private TabPage smPropTabAxes, smPropTabLabels, smPropTabLockdown, smPropTabMdx;
        private CheckBox chkAxisXTitleAuto, chkAxisYTitleAuto, chkAxisY2TitleAuto;
        private TextBox txtAxisXTitle, txtAxisYTitle, txtAxisY2Title;
        private CheckBox chkXAxisMin, chkXAxisMax, chkAxisYCross, chkAxisXCross;
        private ExcelRangeDoublePicker dblXAxisMin, dblXAxisMax, dblAxisYCross, dblAxisXCross;
        private CheckBox _verticalAxisLabelStaggered, _horizontalAxisLabelStaggered;
        private NumericUpDown _verticalAxisLabelAngle, _horizontalAxisLabelAngle;
        private Label _verticalAxisLabelAngleBox, _horizontalAxisLabelAngleBox;
        private CheckBox _verticalPrimaryAxisLabelFormatOverride, _verticalSecondaryAxisLabelFormatOverride, _horizontalPrimaryAxisLabelFormatOverride;
        private TextBox _verticalPrimaryAxisLabelFormat, _verticalSecondaryAxisLabelFormat, _horizontalPrimaryAxisLabelFormat;
        private CheckBox catLabelCustom;
        private TextBox catLabelCustomValue;
        private CheckBox enableRange, chkMdxColonDefs;
        private GroupBox grpRange;
        private TextBox rngMdxColonDefs;
        private ComboBox cboOutputType;
        private NumericUpDown _spacingX, _spacingY;
        private PermissionCollectionControl _permissions;
        private TextBox txtMDX;

        protected override string HelpUrl => "https://help.vendor.example/small-multiple-properties";

        public SmallMultiplesPropertiesForm(WorkbookSet workbookSet, Workbook workbook, TalmeVio.Model.SmallMultipleChart chart)
        {
            _workbookSet = workbookSet;
            _workbook = workbook;
            InitializeComponent();
            Chart = chart;
        }

        /// <summary>Only charts on a cube have an output type, lockdown and MDX.</summary>
        private bool IsCubeBased => _chart.DataSourceType == DataSourceTypes.Cube;

        private AxisTemplate AxisX => _chart.Template.ChartArea.AxisX;
        private AxisWithScaleTemplate AxisY => _chart.Template.ChartArea.AxisY;
        private AxisWithScaleTemplate AxisY2 => _chart.Template.ChartArea.AxisY2;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            Text = "Chart Properties";
            ClientSize = new Size(560, 480);
            _colourTab = new TabControl { Dock = DockStyle.Fill };
            smPropTabAxes = AddPage("Axes");
            smPropTabLabels = AddPage("Labels");
            smPropTabLockdown = AddPage("Lockdown");
            smPropTabMdx = AddPage("MDX");

            var axes = AddFlow(smPropTabAxes);
            chkAxisXTitleAuto = AddCheck(axes, "Horizontal title automatic", chkAxisXTitleAuto_CheckedChanged); txtAxisXTitle = AddText(axes);
            chkAxisYTitleAuto = AddCheck(axes, "Vertical title automatic", chkAxisYTitleAuto_CheckedChanged); txtAxisYTitle = AddText(axes);
            chkAxisY2TitleAuto = AddCheck(axes, "Secondary title automatic", chkAxisY2TitleAuto_CheckedChanged); txtAxisY2Title = AddText(axes);
            chkXAxisMin = AddCheck(axes, "Minimum", chkXAxisMin_CheckedChanged); dblXAxisMin = AddPicker(axes);
            chkXAxisMax = AddCheck(axes, "Maximum", chkXAxisMax_CheckedChanged); dblXAxisMax = AddPicker(axes);
            chkAxisYCross = AddCheck(axes, "Vertical axis crosses at", chkAxisYCross_CheckedChanged); dblAxisYCross = AddPicker(axes);
            chkAxisXCross = AddCheck(axes, "Horizontal axis crosses at", chkAxisXCross_CheckedChanged); dblAxisXCross = AddPicker(axes);
            _spacingX = AddNumber(axes, 0, 500); _spacingY = AddNumber(axes, 0, 500);
            axes.Controls.Add(NewButton("Apply spacing", butApplySpacing_Click));

            var labels = AddFlow(smPropTabLabels);
            _verticalAxisLabelStaggered = AddCheck(labels, "Vertical labels staggered", _verticalAxisLabelStaggered_CheckedChanged);
            _verticalAxisLabelAngle = AddNumber(labels, -90, 90); _verticalAxisLabelAngleBox = AddLabel(labels, "°");
            _horizontalAxisLabelStaggered = AddCheck(labels, "Horizontal labels staggered", _horizontalAxisLabelStaggered_CheckedChanged);
            _horizontalAxisLabelAngle = AddNumber(labels, -90, 90); _horizontalAxisLabelAngleBox = AddLabel(labels, "°");
            _verticalPrimaryAxisLabelFormatOverride = AddCheck(labels, "Vertical format", _verticalPrimaryAxisLabelFormatOverride_CheckedChanged); _verticalPrimaryAxisLabelFormat = AddText(labels);
            _verticalSecondaryAxisLabelFormatOverride = AddCheck(labels, "Secondary format", _verticalSecondaryAxisLabelFormatOverride_CheckedChanged); _verticalSecondaryAxisLabelFormat = AddText(labels);
            _horizontalPrimaryAxisLabelFormatOverride = AddCheck(labels, "Horizontal format", _horizontalPrimaryAxisLabelFormatOverride_CheckedChanged); _horizontalPrimaryAxisLabelFormat = AddText(labels);
            catLabelCustom = AddCheck(labels, "Custom data label", catLabelCustom_CheckedChanged); catLabelCustomValue = AddText(labels);
            labels.Controls.Add(NewButton("Vertical label font", (s, e) => PickFont(ref _verticalAxisLabelFont)));
            labels.Controls.Add(NewButton("Horizontal label font", (s, e) => PickFont(ref _horizontalAxisLabelFont)));
            labels.Controls.Add(NewButton("Legend font", (s, e) => PickFont(ref _legendFont)));
            labels.Controls.Add(NewButton("Data label font", (s, e) => PickFont(ref _datalabelFont)));
            cboOutputType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cboOutputType.Items.AddRange(System.Enum.GetValues(typeof(MemberSelectedOutputTypes)).Cast<object>().ToArray());
            labels.Controls.Add(cboOutputType);
            enableRange = AddCheck(labels, "Range", enableRange_CheckedChanged);
            grpRange = new GroupBox { Text = "Range", AutoSize = true };
            labels.Controls.Add(grpRange);
            chkMdxColonDefs = AddCheck(labels, "MDX definitions", chkMdxColonDefs_CheckedChanged); rngMdxColonDefs = AddText(labels);

            _permissions = new PermissionCollectionControl { Dock = DockStyle.Fill };
            smPropTabLockdown.Controls.Add(_permissions);
            txtMDX = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
            smPropTabMdx.Controls.Add(txtMDX);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var ok = NewButton("OK", (s, e) => UpdateChart());
            ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            var cancel = NewButton("Cancel", null);
            cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            buttons.Controls.AddRange(new Control[] { cancel, ok, NewButton("Save defaults", btnSaveDefaults_Click), NewButton("Load defaults", btnLoadDefaults_Click) });
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(_colourTab);
            Controls.Add(buttons);
        }

        private TabPage AddPage(string text)
        {
            var page = new TabPage(text);
            _colourTab.TabPages.Add(page);
            return page;
        }

        private static FlowLayoutPanel AddFlow(TabPage page)
        {
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            page.Controls.Add(flow);
            return flow;
        }

        private static CheckBox AddCheck(FlowLayoutPanel parent, string text, EventHandler changed)
        {
            var box = new CheckBox { Text = text, AutoSize = true };
            box.CheckedChanged += changed;
            parent.Controls.Add(box);
            return box;
        }

        private static TextBox AddText(FlowLayoutPanel parent)
        {
            var box = new TextBox { Width = 150 };
            parent.Controls.Add(box);
            parent.SetFlowBreak(box, true);
            return box;
        }

        private static ExcelRangeDoublePicker AddPicker(FlowLayoutPanel parent)
        {
            var picker = new ExcelRangeDoublePicker { Width = 150 };
            parent.Controls.Add(picker);
            parent.SetFlowBreak(picker, true);
            return picker;
        }

        private static NumericUpDown AddNumber(FlowLayoutPanel parent, int min, int max)
        {
            var box = new NumericUpDown { Minimum = min, Maximum = max, Width = 60 };
            parent.Controls.Add(box);
            return box;
        }

        private static Label AddLabel(FlowLayoutPanel parent, string text)
        {
            var label = new Label { Text = text, AutoSize = true };
            parent.Controls.Add(label);
            parent.SetFlowBreak(label, true);
            return label;
        }

        private static Button NewButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            if (click != null)
                button.Click += click;
            return button;
        }

        private void PickFont(ref Font font)
        {
            using (var dialog = new FontDialog { Font = font ?? Font })
            {
                if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    font?.Dispose();
                    font = (Font)dialog.Font.Clone();
                }
            }
        }

        private static Font GetFont(CellFormat format) => format?.FontFamily == null ? null : new Font(format.FontFamily, format.FontSize > 0 ? format.FontSize : 8);

        private static void SetFont(CellFormat format, Font font)
        {
            if (format == null || font == null)
                return;
            format.FontFamily = font.FontFamily.Name;
            format.FontSize = (int)Math.Round(font.SizeInPoints);
        }

        /// <summary>The value box follows its check box.</summary>
        private static void UpdateAxisMinMaxCtrls(CheckBox check, Control value)
        {
            value.Enabled = check.Checked;
        }

        private void SetTitle(AxisTemplate axis, CheckBox auto, TextBox text)
        {
            auto.Checked = axis.TitleIsAuto;
            text.Text = axis.TitleOverride;
            text.Enabled = !auto.Checked;
        }

        private void SetScale(IVariable<double> value, CheckBox check, ExcelRangeDoublePicker picker)
        {
            picker.InitExcelRangePicker(_workbookSet, value);
            check.Checked = value != null;
            UpdateAxisMinMaxCtrls(check, picker);
        }

        private static void SetFormat(LabelTemplate label, CheckBox overridden, TextBox format)
        {
            overridden.Checked = !string.IsNullOrEmpty(label.FormatString);
            format.Text = label.FormatString;
            format.Enabled = overridden.Checked;
        }

        /// <summary>Fills the controls from the chart.</summary>
        private void SetupForm()
        {
            SetTitle(AxisX, chkAxisXTitleAuto, txtAxisXTitle);
            SetTitle(AxisY, chkAxisYTitleAuto, txtAxisYTitle);
            SetTitle(AxisY2, chkAxisY2TitleAuto, txtAxisY2Title);
            SetScale(AxisX.Minimum, chkXAxisMin, dblXAxisMin);
            SetScale(AxisX.Maximum, chkXAxisMax, dblXAxisMax);
            SetScale(AxisY.Crossing, chkAxisYCross, dblAxisYCross);
            SetScale(AxisX.Crossing, chkAxisXCross, dblAxisXCross);
            _verticalAxisLabelStaggered.Checked = AxisY.LabelStyle.IsStaggered;
            _horizontalAxisLabelStaggered.Checked = AxisX.LabelStyle.IsStaggered;
            _verticalAxisLabelAngle.Value = Math.Max(-90, Math.Min(90, AxisY.LabelStyle.Format?.Orientation ?? 0));
            _horizontalAxisLabelAngle.Value = Math.Max(-90, Math.Min(90, AxisX.LabelStyle.Format?.Orientation ?? 0));
            SetFormat(AxisY.LabelStyle, _verticalPrimaryAxisLabelFormatOverride, _verticalPrimaryAxisLabelFormat);
            SetFormat(AxisY2.LabelStyle, _verticalSecondaryAxisLabelFormatOverride, _verticalSecondaryAxisLabelFormat);
            SetFormat(AxisX.LabelStyle, _horizontalPrimaryAxisLabelFormatOverride, _horizontalPrimaryAxisLabelFormat);
            catLabelCustom.Checked = AxisY.SeriesTemplate.LabelText != null;
            catLabelCustomValue.Text = AxisY.SeriesTemplate.LabelText;
            catLabelCustomValue.Enabled = catLabelCustom.Checked;
            _verticalAxisLabelFont = GetFont(AxisY.LabelStyle.Format);
            _horizontalAxisLabelFont = GetFont(AxisX.LabelStyle.Format);
            _legendFont = GetFont(_chart.Template.Legend.Format);
            _datalabelFont = GetFont(AxisY.SeriesTemplate.LabelFormat);
            cboOutputType.SelectedItem = _chart.OutputType;
            _spacingX.Value = (decimal)Math.Max(0, Math.Min(500, _chart.XChartAreaPaddingPx));
            _spacingY.Value = (decimal)Math.Max(0, Math.Min(500, _chart.YChartAreaPaddingPx));
            grpRange.Enabled = enableRange.Checked;
            rngMdxColonDefs.Enabled = chkMdxColonDefs.Checked;
            _permissions.InitPermissionCollectionControl(_chart.Permissions);
            if (IsCubeBased)
                UpdateMdxText();
        }

        /// <summary>Writes the controls back into the chart.</summary>
        private void UpdateChart()
        {
            AxisX.TitleIsAuto = chkAxisXTitleAuto.Checked; AxisX.TitleOverride = txtAxisXTitle.Text;
            AxisY.TitleIsAuto = chkAxisYTitleAuto.Checked; AxisY.TitleOverride = txtAxisYTitle.Text;
            AxisY2.TitleIsAuto = chkAxisY2TitleAuto.Checked; AxisY2.TitleOverride = txtAxisY2Title.Text;
            AxisX.Minimum = chkXAxisMin.Checked ? dblXAxisMin.Value : null;
            AxisX.Maximum = chkXAxisMax.Checked ? dblXAxisMax.Value : null;
            AxisY.Crossing = chkAxisYCross.Checked ? dblAxisYCross.Value : null;
            AxisX.Crossing = chkAxisXCross.Checked ? dblAxisXCross.Value : null;
            AxisY.LabelStyle.IsStaggered = _verticalAxisLabelStaggered.Checked;
            AxisX.LabelStyle.IsStaggered = _horizontalAxisLabelStaggered.Checked;
            if (AxisY.LabelStyle.Format != null)
                AxisY.LabelStyle.Format.Orientation = (int)_verticalAxisLabelAngle.Value;
            if (AxisX.LabelStyle.Format != null)
                AxisX.LabelStyle.Format.Orientation = (int)_horizontalAxisLabelAngle.Value;
            AxisY.LabelStyle.FormatString = _verticalPrimaryAxisLabelFormatOverride.Checked ? _verticalPrimaryAxisLabelFormat.Text : null;
            AxisY2.LabelStyle.FormatString = _verticalSecondaryAxisLabelFormatOverride.Checked ? _verticalSecondaryAxisLabelFormat.Text : null;
            AxisX.LabelStyle.FormatString = _horizontalPrimaryAxisLabelFormatOverride.Checked ? _horizontalPrimaryAxisLabelFormat.Text : null;
            AxisY.SeriesTemplate.LabelText = catLabelCustom.Checked ? catLabelCustomValue.Text : null;
            SetFont(AxisY.LabelStyle.Format, _verticalAxisLabelFont);
            SetFont(AxisX.LabelStyle.Format, _horizontalAxisLabelFont);
            SetFont(_chart.Template.Legend.Format, _legendFont);
            SetFont(AxisY.SeriesTemplate.LabelFormat, _datalabelFont);
            if (cboOutputType.SelectedItem is MemberSelectedOutputTypes outputType)
                _chart.OutputType = outputType;
            _permissions.SavePermissions();
            UpdateSpacing();
        }

        /// <summary>Writes the spacing between the chart areas into the chart.</summary>
        private void UpdateSpacing()
        {
            _chart.XChartAreaPaddingPx = (float)_spacingX.Value;
            _chart.YChartAreaPaddingPx = (float)_spacingY.Value;
        }
    }
}
