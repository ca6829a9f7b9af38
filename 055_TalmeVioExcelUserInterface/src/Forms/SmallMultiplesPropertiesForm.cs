using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Manage the properties of a small multiple chart, allowing them to be set / displayed.
    /// </summary>
    public partial class SmallMultiplesPropertiesForm : BaseForm
    {
        /// <summary>
        /// Called when the form has closed. Disposes any fonts still open.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Each font is nulled after disposal, so a repeated call finds nothing left to
            // dispose.
            if (_verticalAxisTitleFont != null)
            {
                _verticalAxisTitleFont.Dispose();
                _verticalAxisTitleFont = null;
            }

            if (_verticalAxisLabelFont != null)
            {
                _verticalAxisLabelFont.Dispose();
                _verticalAxisLabelFont = null;
            }

            if (_horizontalAxisTitleFont != null)
            {
                _horizontalAxisTitleFont.Dispose();
                _horizontalAxisTitleFont = null;
            }

            if (_horizontalAxisLabelFont != null)
            {
                _horizontalAxisLabelFont.Dispose();
                _horizontalAxisLabelFont = null;
            }

            if (_legendFont != null)
            {
                _legendFont.Dispose();
                _legendFont = null;
            }

            if (_datalabelFont != null)
            {
                _datalabelFont.Dispose();
                _datalabelFont = null;
            }

            // The base call comes after the fonts are freed, so Closed handlers must not use them.
            base.OnClosed(e);
        }

        /// <summary>
        /// Custom category label button click event, which updates the associated axis label control.
        /// </summary>
        void catLabelCustom_CheckedChanged(object sender, EventArgs e)
        {
            this.catLabelCustomValue.Enabled = this.catLabelCustom.Checked;
        }

        /// <summary>
        /// Vertical axis label staggering check changed updates the choice.
        /// </summary>
        void _verticalAxisLabelStaggered_CheckedChanged(object sender, EventArgs e)
        {
            // Staggered labels turn off both the angle control and its box in one chained
            // assignment.
            this._verticalAxisLabelAngle.Enabled = this._verticalAxisLabelAngleBox.Enabled = !this._verticalAxisLabelStaggered.Checked;
        }

        /// <summary>
        /// Horizontal axis label staggering check changed updates the choice.
        /// </summary>
        void _horizontalAxisLabelStaggered_CheckedChanged(object sender, EventArgs e)
        {
            this._horizontalAxisLabelAngle.Enabled = this._horizontalAxisLabelAngleBox.Enabled = !this._horizontalAxisLabelStaggered.Checked;
        }

        /// <summary>
        /// Vertical primary axis label format override changed updates the associated textbox.
        /// </summary>
        void _verticalPrimaryAxisLabelFormatOverride_CheckedChanged(object sender, EventArgs e)
        {
            this._verticalPrimaryAxisLabelFormat.Enabled = this._verticalPrimaryAxisLabelFormatOverride.Checked;
        }

        /// <summary>
        /// Vertical secondary axis label format override changed updates the associated textbox.
        /// </summary>
        void _verticalSecondaryAxisLabelFormatOverride_CheckedChanged(object sender, EventArgs e)
        {
            this._verticalSecondaryAxisLabelFormat.Enabled = this._verticalSecondaryAxisLabelFormatOverride.Checked;
        }

        /// <summary>
        /// Horizontal primary axis label format override changed updates the associated textbox.
        /// </summary>
        void _horizontalPrimaryAxisLabelFormatOverride_CheckedChanged(object sender, EventArgs e)
        {
            this._horizontalPrimaryAxisLabelFormat.Enabled = this._horizontalPrimaryAxisLabelFormatOverride.Checked;
        }

        /// <summary>
        /// X Axis min check changed; updates the corresponding min / max control state.
        /// </summary>
        void chkXAxisMin_CheckedChanged(object sender, EventArgs e)
        {
            UpdateAxisMinMaxCtrls(this.chkXAxisMin, this.dblXAxisMin);
        }

        /// <summary>
        /// X Axis max check changed; updates the corresponding min / max control state.
        /// </summary>
        void chkXAxisMax_CheckedChanged(object sender, EventArgs e)
        {
            UpdateAxisMinMaxCtrls(this.chkXAxisMax, this.dblXAxisMax);
        }

        /// <summary>
        /// Y Axis Cross check changed; updates the corresponding cross / max control state.
        /// </summary>
        void chkAxisYCross_CheckedChanged(object sender, EventArgs e)
        {
            UpdateAxisMinMaxCtrls(this.chkAxisYCross, this.dblAxisYCross);
        }

        /// <summary>
        /// X Axis Cross check changed; updates the corresponding cross / max control state.
        /// </summary>
        void chkAxisXCross_CheckedChanged(object sender, EventArgs e)
        {
            UpdateAxisMinMaxCtrls(this.chkAxisXCross, this.dblAxisXCross);
        }

        /// <summary>
        /// Copy the user settings defaults to the current chart.
        /// </summary>
        void btnLoadDefaults_Click(object sender, EventArgs e)
        {
            // When no defaults exist yet, one is built and stored in the user settings, so only
            // the first load creates it.
            if (_workbookSet.UserSettings.SmallMultipleChartDefaults == null)
            {
                TalmeVio.Excel.Model.SmallMultipleChart chart = new TalmeVio.Excel.Model.SmallMultipleChart();
                SmallMultipleChartController controller = new SmallMultipleChartController(_workbookSet.DataEngine, _workbook, chart);
                // The colour palette is picked from the series type of the new chart's own
                // template.
                controller.SetupDefaultAppearance(ChartBuilder.GetColorPalette(chart.Template.ChartArea.AxisY.SeriesTemplate.Type),
                                                  ChartBuilder.AxisLineColor, ChartBuilder.GridLineColor);
                _workbookSet.UserSettings.SmallMultipleChartDefaults = chart;
            }

            // Settings flow from the defaults into _chart. SetupForm then reloads the controls so
            // they show the loaded values.
            SmallMultipleChartController.CopySettings(_workbookSet.UserSettings.SmallMultipleChartDefaults, _chart);
            SetupForm();
        }

        /// <summary>
        /// Copy the chart settings to the user settings defaults.
        /// </summary>
        void btnSaveDefaults_Click(object sender, EventArgs e)
        {
            // UpdateChart must run first. Without it, edits still sitting in the controls would be
            // missing from the saved defaults.
            UpdateChart();

            TalmeVio.Excel.Model.SmallMultipleChart chart = new TalmeVio.Excel.Model.SmallMultipleChart();
            // The stored defaults are always cube-typed with a fresh Report, whatever the data
            // source of the chart being saved.
            chart.DataSourceType = DataSourceTypes.Cube;
            chart.Report = new Report();
            SmallMultipleChartController.CopySettings(_chart, chart);
            // A new object replaces the stored defaults each time, so the previous defaults object
            // is no longer held here.
            _workbookSet.UserSettings.SmallMultipleChartDefaults = chart;
        }

        /// <summary>
        /// Change the axis X auto flag.
        /// </summary>
        void chkAxisXTitleAuto_CheckedChanged(object sender, EventArgs e)
        {
            this.txtAxisXTitle.Enabled = !chkAxisXTitleAuto.Checked;
        }

        /// <summary>
        /// Change the axis Y auto flag.
        /// </summary>
        void chkAxisYTitleAuto_CheckedChanged(object sender, EventArgs e)
        {
            this.txtAxisYTitle.Enabled = !chkAxisYTitleAuto.Checked;
        }

        /// <summary>
        /// Change the axis Y2 auto flag.
        /// </summary>
        void chkAxisY2TitleAuto_CheckedChanged(object sender, EventArgs e)
        {
            this.txtAxisY2Title.Enabled = !chkAxisY2TitleAuto.Checked;
        }

        /// <summary>
        /// Change the enabled state of the range section.
        /// </summary>
        void enableRange_CheckedChanged(object sender, EventArgs e)
        {
            this.grpRange.Enabled = this.enableRange.Checked;
        }

        /// <summary>
        /// Change the enabled state of the mdx property range workings.
        /// </summary>
        void chkMdxColonDefs_CheckedChanged(object sender, EventArgs e)
        {
            this.rngMdxColonDefs.Enabled = this.chkMdxColonDefs.Checked;
        }

        /// <summary>
        /// Gets / sets the chart
        /// </summary>
        public TalmeVio.Model.SmallMultipleChart Chart
        {
            get { return _chart; }
            set
            {
                // The setter casts to the Excel model type, so passing any other
                // SmallMultipleChart subtype throws InvalidCastException.
                _chart = (TalmeVio.Excel.Model.SmallMultipleChart)value;

                // The output type choice only applies to cube charts.
                cboOutputType.Visible = _chart.DataSourceType == DataSourceTypes.Cube;

                // For non-cube charts the lockdown and MDX pages are removed from the tab control,
                // not hidden. Nothing here adds them back, so a later cube chart set on the same
                // form will not show them.
                if (!IsCubeBased)
                {
                    _colourTab.TabPages.Remove(smPropTabLockdown);
                    _colourTab.TabPages.Remove(smPropTabMdx);
                }

                // SetupForm runs last, after _chart is assigned and the tabs are trimmed, so it
                // fills controls from the new chart.
                SetupForm();
            }
        }

        /// <summary>
        /// Apply the spacing to the small multiple control.
        /// </summary>
        void butApplySpacing_Click(object sender, EventArgs e)
        {
            // The live chart is found by matching Guid. If none is found, UpdateSpacing is skipped
            // as well, so the spacing is not written to _chart.
            ISmallMultipleChart chartView = this._workbook.GetOleObject<ISmallMultipleChart>(smc => smc.Guid == _chart.Guid);
            if (chartView != null)
            {
                UpdateSpacing();

                // The redraw comes after UpdateSpacing so the view draws with the new spacing.
                chartView.RedrawChart(EventArgs.Empty);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components is null when the designer created no components.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
