/*
 * Dialog that chooses where drillthrough output goes, whether to cap its row count, and whether
 * strings get a leading apostrophe. The caller reads the results through MaxRows, Range and
 * UseApostropheInFrontOfStrings after ShowDialog. The constructor keeps the insert range's
 * workbook so that the new-sheet button can add sheets to it, and it preselects that range in the
 * picker.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Resources;
using TalmeVio.Data.Access;
using TalmeVio.Excel.UserInterface.Serialisers;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public class DrillthroughForm : BaseForm
	{
		/// <summary>
		/// The workbook of the initial insert range. New sheets are added here, even if the user
		/// later picks a range elsewhere.
		/// </summary>
		private Workbook _workbook;

		protected override string HelpUrl
		{
			get { return "https://help.vendor.example/drillthrough-reporting"; }
		}


		#region Windows Form Designer generated code
		private ExcelRangePicker range;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.NumericUpDown maxrows;
		private System.Windows.Forms.Button btnNewSheet;
		private System.Windows.Forms.CheckBox chkUseApos;
		private System.Windows.Forms.CheckBox chkLimitRows;
		private System.ComponentModel.IContainer components = null;

		public DrillthroughForm(WorkbookSet wbs, Range oInsertRange)
		{
			InitializeComponent();
			UpdateForm(this);

			_workbook = oInsertRange.Worksheet.Workbook;
			range.InitExcelRangePicker(wbs);
			range.SetSelection(oInsertRange);
		}

		/// <summary>
		/// Null when the limit box is unchecked; otherwise the spinner value. The designer bounds
		/// the spinner to 1 through 200000 and starts it at 1000, so an untouched dialog returns
		/// 1000.
		/// </summary>
		public int? MaxRows
		{
			get
			{
				int? result;
				if (!this.chkLimitRows.Checked)
				{
					int? maxvalue = null;
					result = maxvalue;
                }
				else 
					result = (int)maxrows.Value;

				return result;
			}
		}

		public bool UseApostropheInFrontOfStrings
		{
			get
			{
				return chkUseApos.Checked;
			}
		}

		/// <summary>
		/// The getter may return null when nothing is selected, and callers check for that.
		/// </summary>
		public Range Range
		{
			get { return range.ExcelSelectionRange; }
			set { range.SetSelection(value); }
		}

		/// <summary>
		/// Empty or cancelled input does nothing. A failed add shows a message and leaves the
		/// current selection alone. On success, the new sheet is activated and its first cell
		/// becomes the destination.
		/// </summary>
		private void btnNewSheet_Click(object sender, EventArgs e)
		{
			string strIn = PromptText.ShowPrompt(TextResources.GetString("drillThroughNewSheetPrompt"), false);
			Worksheet sheetNew = null;
			if (!string.IsNullOrEmpty(strIn))
			{
				try
				{
					sheetNew = (Worksheet) _workbook.Worksheets.Add(_workbook.GetUserFriendlySheetName(strIn));
				}
				catch
				{
					MessageBox.Show("The worksheet could not be created.");
				}
			}

			if(sheetNew != null)
			{
				sheetNew.Activate();
				range.SetSelection(sheetNew.Cells[0, 0]);
			}
		}

		private void chkLimitRows_CheckedChanged(object sender, EventArgs e)
		{
			// Keeps the spinner usable only while the limit applies. The box starts checked, so
			// the spinner starts enabled.
			maxrows.Enabled = chkLimitRows.Checked;
		}

		/// <summary>
		/// Form design version
		/// </summary>
		protected override Version FormDesignChangeVersion
		{
			get => new Version(8, 1);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.range = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
			this.label1 = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.maxrows = new System.Windows.Forms.NumericUpDown();
			this.btnNewSheet = new System.Windows.Forms.Button();
			this.chkUseApos = new System.Windows.Forms.CheckBox();
			this.chkLimitRows = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.maxrows)).BeginInit();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 137);
			// 
			// range
			// 
			this.range.AllowResizeableControlSelection = false;
			this.range.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.range.Enabled = false;
			this.range.Location = new System.Drawing.Point(15, 25);
			this.range.Name = "range";
			this.range.ShowTextbox = true;
			this.range.SingleCellSelection = true;
			this.range.Size = new System.Drawing.Size(235, 20);
			this.range.TabIndex = 1;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(84, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "drillThroughDest";
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(289, 137);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 6;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// btnOK
			// 
			this.btnOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(208, 137);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 5;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			// 
			// maxrows
			// 
			this.maxrows.Location = new System.Drawing.Point(15, 78);
			this.maxrows.Maximum = new decimal(new int[] {200000, 0, 0, 0});
			this.maxrows.Minimum = new decimal(new int[] {1, 0, 0, 0});
			this.maxrows.Name = "maxrows";
			this.maxrows.Size = new System.Drawing.Size(139, 20);
			this.maxrows.TabIndex = 4;
			this.maxrows.Value = new decimal(new int[] {1000, 0, 0, 0});
			// 
			// btnNewSheet
			// 
			this.btnNewSheet.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.btnNewSheet.Location = new System.Drawing.Point(256, 22);
			this.btnNewSheet.Name = "btnNewSheet";
			this.btnNewSheet.Size = new System.Drawing.Size(108, 23);
			this.btnNewSheet.TabIndex = 2;
			this.btnNewSheet.Text = "drillThroughNewSheet";
			this.btnNewSheet.UseVisualStyleBackColor = true;
			this.btnNewSheet.Click += new System.EventHandler(this.btnNewSheet_Click);
			// 
			// chkUseApos
			// 
			this.chkUseApos.AutoSize = true;
			this.chkUseApos.Location = new System.Drawing.Point(15, 114);
			this.chkUseApos.Name = "chkUseApos";
			this.chkUseApos.Size = new System.Drawing.Size(87, 17);
			this.chkUseApos.TabIndex = 100000;
			this.chkUseApos.Text = "chkUseApos";
			this.chkUseApos.UseVisualStyleBackColor = true;
			// 
			// chkLimitRows
			// 
			this.chkLimitRows.AutoSize = true;
			this.chkLimitRows.Checked = true;
			this.chkLimitRows.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkLimitRows.Location = new System.Drawing.Point(15, 61);
			this.chkLimitRows.Name = "chkLimitRows";
			this.chkLimitRows.Size = new System.Drawing.Size(109, 17);
			this.chkLimitRows.TabIndex = 100001;
			this.chkLimitRows.Text = "drillThroughCount";
			this.chkLimitRows.UseVisualStyleBackColor = true;
			this.chkLimitRows.CheckedChanged += new System.EventHandler(this.chkLimitRows_CheckedChanged);
			// 
			// DrillthroughForm
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(376, 172);
			this.Controls.Add(this.chkUseApos);
			this.Controls.Add(this.maxrows);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnNewSheet);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.range);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.chkLimitRows);
			this.Name = "DrillthroughForm";
			this.Text = "Drillthrough";
			this.Controls.SetChildIndex(this.chkLimitRows, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.range, 0);
			this.Controls.SetChildIndex(this.btnCancel, 0);
			this.Controls.SetChildIndex(this.btnNewSheet, 0);
			this.Controls.SetChildIndex(this.btnOK, 0);
			this.Controls.SetChildIndex(this.maxrows, 0);
			this.Controls.SetChildIndex(this.chkUseApos, 0);
			((System.ComponentModel.ISupportInitialize)(this.maxrows)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		#endregion
	}
}
