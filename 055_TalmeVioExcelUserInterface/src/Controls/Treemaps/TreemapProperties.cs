/*
 * Shows a treemap model's settings in this panel and writes them back to the model. Init must run
 * before UpdateTree, because it stores the model that UpdateTree writes to. Between those calls,
 * edits live only in the controls and in fields: the font and colour picked in the dialog, and a
 * separate ColorGradient object that the gradient picker edits. The model changes only when
 * UpdateTree copies these values back. Each optional range picker is enabled only while its check
 * box is ticked.
 */
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Excel.UserInterface.Controls.Treemaps
{
    using TalmeVio.Excel.Model;
    using TalmeVio.View;

    using Model = TalmeVio.Model.Treemap;
    using ValResMode = TalmeVio.Model.Treemap.ValueResolutionModes;
    using ParPltMode = TalmeVio.Model.Treemap.ParentPlottingModes;
    using static DropDownWrapperItemHelper;
    using static TalmeVio.Model.DetachedUnknownElementReader;
    using static TalmeVio.Resources.TextResources;

    public partial class TreemapProperties : UserControl
    {
        /// <summary>
        /// Model given to Init and written by UpdateTree; null until Init runs.
        /// </summary>
        private Model _tree;
        private ColorGradient _gradient;
        private Font _textFormatFont;
        /// <summary>
        /// Font and colour picked in the font dialog, held here until UpdateTree stores them in the
        /// model's TextFormat.
        /// </summary>
        private Color _textFormatColor;

        public TreemapProperties()
        {
            InitializeComponent();

            // treemapLayout_OrderBySize
            cboResolverType.Items.Add(Create(ValResMode.Split, GetString("treemapLayout_OrderBySize")));
            // treemapLayout_NaturalOrder
            cboResolverType.Items.Add(Create(ValResMode.SplitOrdered, GetString("treemapLayout_NaturalOrder")));
            // treemapLayout_Squares
            cboResolverType.Items.Add(Create(ValResMode.Squarify, GetString("treemapLayout_Squares")));

            // treemapNamePosition_TitleOutside
            cboParentPlotType.Items.Add(Create(ParPltMode.OuterTitle, GetString("treemapNamePosition_TitleOutside")));
            // treemapNamePosition_TitleInside
            cboParentPlotType.Items.Add(Create(ParPltMode.InnerTitle, GetString("treemapNamePosition_TitleInside")));

            // Default selections.
            cboResolverType.SelectedIndex = 0;
            // Selecting the first entries here gives both combos a selected item even before Init
            // sets one from the model.
            cboParentPlotType.SelectedIndex = 0;
        }

        public void Init(WorkbookSet wbs, Model tree)
        {
            _tree = tree;

            gradColor.Init(wbs);
            rngOutput.InitExcelRangePicker(wbs);
            rngLink.InitExcelRangePicker(wbs);
            rngActivateOnSelect.InitExcelRangePicker(wbs);

            txtCaption.Text = _tree.Caption;
            _textFormatFont = _tree.TextFormat.GetFont();
            _textFormatColor = _tree.TextFormat.ForeColor;
            UpdateFont();

            // A box is ticked only when the model already has that range; a null range means the
            // option is off.
            chkOutputRange.Checked = _tree.OutputRange != null;
            chkLinkTo.Checked = _tree.LinkToCell != null;
            chkActivateOnSelect.Checked = _tree.ActivateRangeOnSelection != null;

            rngOutput.SetSelection(_tree.OutputRange);
            rngLink.SetSelection(_tree.LinkToCell);
            rngActivateOnSelect.SetSelection(_tree.ActivateRangeOnSelection);

            // Called directly because setting Checked to its current value raises no
            // CheckedChanged, so the handlers alone might leave a picker's enabled state
            // unmatched.
            EnableRangePicker(chkOutputRange, rngOutput);
            EnableRangePicker(chkLinkTo, rngLink);
            EnableRangePicker(chkActivateOnSelect, rngActivateOnSelect);

            _gradient = new ColorGradient();

            // The gradient moves through its Xml inside this reader scope, so the picker edits its
            // own object and not the model's gradient.
            using (new UnknownElementReader(ReadCustomXml))
            {
                _gradient.Xml = tree.ColorGradient.Xml;
            }

            gradColor.Gradient = _gradient;

            // Resets both combos to their first entry before the model's values are looked up, so
            // a selection from an earlier Init does not carry over.
            cboResolverType.SelectedIndex = 0;
            cboParentPlotType.SelectedIndex = 0;

            DropDownWrapperItemHelper.SetSelectedItem(cboResolverType, _tree.ValueResolutionMode);
            DropDownWrapperItemHelper.SetSelectedItem(cboParentPlotType, _tree.ParentPlottingMode);

            chkDispBackForward.Checked = _tree.DisplayBackForwardControls;
            chkShowClearSelection.Checked = _tree.ShowClearSelection;
        }

        public void UpdateTree()
        {
            _tree.Caption = txtCaption.Text;
            _tree.TextFormat.SetFont(_textFormatFont);
            _tree.TextFormat.ForeColor = _textFormatColor;

            using (new UnknownElementReader(ReadCustomXml))
            {
                _tree.ColorGradient.Xml = _gradient.Xml;
            }

            // The casts rely on every combo item being the wrapper of the matching mode type, as
            // added in the constructor.
            _tree.ValueResolutionMode = ((DropDownWrapperItem<ValResMode>)cboResolverType.SelectedItem).Value;
            _tree.ParentPlottingMode = ((DropDownWrapperItem<ParPltMode>)cboParentPlotType.SelectedItem).Value;
            _tree.DisplayBackForwardControls = chkDispBackForward.Checked;
            _tree.ShowClearSelection = chkShowClearSelection.Checked;
            // An unticked box stores null, which clears the model's range even if the picker still
            // holds a selection.
            _tree.OutputRange = chkOutputRange.Checked ? rngOutput.SelectionRange : null;
            _tree.LinkToCell = chkLinkTo.Checked ? rngLink.SelectionRange : null;
            _tree.ActivateRangeOnSelection = chkActivateOnSelect.Checked ? rngActivateOnSelect.SelectionRange : null;
        }

        private void chkOutputRange_CheckedChanged(object sender, System.EventArgs e)
        {
            EnableRangePicker(chkOutputRange, rngOutput);
        }

        private void chkLinkTo_CheckedChanged(object sender, System.EventArgs e)
        {
            EnableRangePicker(chkLinkTo, rngLink);
        }

        private void chkActivateOnSelect_CheckedChanged(object sender, System.EventArgs e)
        {
            EnableRangePicker(chkActivateOnSelect, rngActivateOnSelect);
        }

        private void EnableRangePicker(CheckBox chk, ExcelRangePicker rng)
        {
            rng.Enabled = chk.Checked;
        }

        private void btnFont_Click(object sender, System.EventArgs e)
        {
            // The dialog opens on the current values; if it is cancelled, the fields and the
            // sample label stay as they were.
            fontDialog1.Font = _textFormatFont;
            fontDialog1.Color = _textFormatColor;

            if (fontDialog1.ShowDialog(ParentForm) == DialogResult.OK)
            {
                _textFormatFont = fontDialog1.Font;
                _textFormatColor = fontDialog1.Color;

                UpdateFont();
            }
        }

        private void UpdateFont()
        {
            // Called from Init and after the dialog returns OK, so the sample label always shows
            // the font and colour held in the fields.
            _lblFontDescription.Text = CaptionGenerator.GetCaption(_textFormatFont, _textFormatColor, null);
        }
    }
}
