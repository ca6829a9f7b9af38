/*
 * Dialog for choosing a worksheet range, and whether hidden cells are read, as the data source of
 * a small multiple chart, either a new chart or one passed in for editing. Both constructors go
 * through InitialiseForm to fill in the range picker and the checkbox. After OK, the caller calls
 * GetSmallMultipleChart, which creates the chart if needed and writes the choices into it. OK
 * closes the dialog only when the range has at least two rows and two columns, while Cancel closes
 * it through its preset DialogResult.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Resources;
using TalmeVio.View.DataView;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public class InsertSmallMultipleChartFromRangeForm : BaseForm
    {
        private WorkbookSet _workbookSet;
        /// <summary>
        /// Null for a new chart until GetSmallMultipleChart creates it; the editing constructor
        /// sets it to the chart being edited.
        /// </summary>
        private SmallMultipleChart _smc;

        private TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker _dataSourcePicker;
        private System.Windows.Forms.CheckBox _readDataInHiddenCellsCheckbox;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Button _okButton;

        private System.ComponentModel.IContainer components = null;

        public InsertSmallMultipleChartFromRangeForm(WorkbookSet workbookSet)
        {
            // A new chart starts from the workbook's current selection and reads hidden cells by
            // default.
            InitialiseForm(workbookSet, workbookSet.SelectedRange, true);
        }

        public InsertSmallMultipleChartFromRangeForm(WorkbookSet workbookSet, SmallMultipleChart smc)
        {
            InitialiseForm(workbookSet, (Range)smc.DataRange, smc.DataRangeReadHiddenCells);
            _smc = smc;
        }

        private void InitialiseForm(WorkbookSet workbookSet, Range dataRange, bool readDataInHiddenCells)
        {
            InitializeComponent();
            UpdateForm(this);

            _dataSourcePicker.InitExcelRangePicker(workbookSet);
            _workbookSet = workbookSet;

            _dataSourcePicker.SetSelection(dataRange);

            _readDataInHiddenCellsCheckbox.Checked = readDataInHiddenCells;
        }

        public SmallMultipleChart GetSmallMultipleChart()
        {
            if (_smc == null) _smc = new SmallMultipleChart();
            UpdateSmallMultipleChart();

            return _smc;
        }

        private void UpdateSmallMultipleChart()
        {
            // This flag is set first because the reader below is built with it.
            _smc.DataRangeReadHiddenCells = _readDataInHiddenCellsCheckbox.Checked;

            // A chart with no data range is built from scratch: the selected range is read so the
            // handler can collect column metadata, and the controller uses it to set up the chart.
            // A chart that already has a range only has that range replaced, so its other settings
            // stay.
            if (_smc.DataRange == null)
            {
                MetadataRowsetReaderHandler rdrHandler = new MetadataRowsetReaderHandler();
                ExcelDataReader dataReader = new ExcelDataReader(_dataSourcePicker.SelectionRange, true, _smc.DataRangeReadHiddenCells, System.Threading.Thread.CurrentThread.CurrentCulture, rdrHandler);
                dataReader.ReadAll();

                TalmeVio.Controller.SmallMultipleChartController.SetupNewRangeChart(_smc, _dataSourcePicker.SelectionRange, rdrHandler.Columns);
            }
            else
            {
                _smc.DataRange = _dataSourcePicker.SelectionRange;
            }
        }

        private Boolean ValidateParameters()
        {
            TalmeVio.Model.Range dataRange = _dataSourcePicker.SelectionRange;

            // Example: a selection one column wide and ten rows tall fails here, and the dialog
            // stays open.
            if (dataRange.ColumnCount < 2 || dataRange.RowCount < 2)
            {
                MessageBox.Show(TextResources.GetString("smNeedLargerRange"));
                return false;
            }

            return true;
        }

        private void _okButton_Click(object sender, EventArgs e)
        {
            // The OK button has no preset DialogResult, so leaving it unset on failure keeps the
            // form open.
            if (ValidateParameters())
            {
                DialogResult = DialogResult.OK;
            }
        }
        #region Base Class Overrides
        protected override string HelpUrl => "https://help.example/dynamic-charts-from-ranges";

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this._dataSourcePicker = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
            this._readDataInHiddenCellsCheckbox = new System.Windows.Forms.CheckBox();
            this._cancelButton = new System.Windows.Forms.Button();
            this._okButton = new System.Windows.Forms.Button();
            System.Windows.Forms.Label _dataSourceLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 95);
            // 
            // _dataSourceLabel
            // 
            _dataSourceLabel.AutoSize = true;
            _dataSourceLabel.Location = new System.Drawing.Point(12, 15);
            _dataSourceLabel.Name = "_dataSourceLabel";
            _dataSourceLabel.Size = new System.Drawing.Size(41, 13);
            _dataSourceLabel.TabIndex = 1;
            _dataSourceLabel.Text = "Source";
            // 
            // _dataSourcePicker
            // 
            this._dataSourcePicker.AllowResizeableControlSelection = false;
            this._dataSourcePicker.AutoPickAllData = true;
            this._dataSourcePicker.DialogPrompt = null;
            this._dataSourcePicker.DialogTitle = null;
            this._dataSourcePicker.Enabled = false;
            this._dataSourcePicker.Location = new System.Drawing.Point(91, 12);
            this._dataSourcePicker.Name = "_dataSourcePicker";
            this._dataSourcePicker.ShowTextbox = true;
            this._dataSourcePicker.Size = new System.Drawing.Size(247, 21);
            this._dataSourcePicker.TabIndex = 0;
            // 
            // _readDataInHiddenCellsCheckbox
            // 
            this._readDataInHiddenCellsCheckbox.AutoSize = true;
            this._readDataInHiddenCellsCheckbox.Location = new System.Drawing.Point(15, 54);
            this._readDataInHiddenCellsCheckbox.Name = "_readDataInHiddenCellsCheckbox";
            this._readDataInHiddenCellsCheckbox.Size = new System.Drawing.Size(153, 17);
            this._readDataInHiddenCellsCheckbox.TabIndex = 100000;
            this._readDataInHiddenCellsCheckbox.Text = "smReadDataInHiddenCells";
            this._readDataInHiddenCellsCheckbox.UseVisualStyleBackColor = true;
            // 
            // _cancelButton
            // 
            this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(263, 95);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(75, 23);
            this._cancelButton.TabIndex = 100001;
            this._cancelButton.Text = "Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            // 
            // _okButton
            // 
            this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._okButton.Location = new System.Drawing.Point(182, 95);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(75, 23);
            this._okButton.TabIndex = 100002;
            this._okButton.Text = "OK";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Click += new System.EventHandler(this._okButton_Click);
            // 
            // InsertSmallMultipleChartFromRangeForm
            // 
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(350, 130);
            this.Controls.Add(this._okButton);
            this.Controls.Add(this._cancelButton);
            this.Controls.Add(this._readDataInHiddenCellsCheckbox);
            this.Controls.Add(_dataSourceLabel);
            this.Controls.Add(this._dataSourcePicker);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InsertSmallMultipleChartFromRangeForm";
            this.Text = "InsertSmallMultipleChartFromRangeForm";
            this.Controls.SetChildIndex(this._dataSourcePicker, 0);
            this.Controls.SetChildIndex(_dataSourceLabel, 0);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this._readDataInHiddenCellsCheckbox, 0);
            this.Controls.SetChildIndex(this._cancelButton, 0);
            this.Controls.SetChildIndex(this._okButton, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
