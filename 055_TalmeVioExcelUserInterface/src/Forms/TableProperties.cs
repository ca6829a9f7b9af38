#if !REPORTER
using System;
using System.Windows.Forms;
using DialogResult = System.Windows.Forms.DialogResult;

using TalmeVio.Excel.Model;

using TalmeVio.Model;
using TalmeVio.Controller;
using TalmeVio.Data;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Summary description for TableProperties.
	/// </summary>
	public class TableProperties : BaseForm
	{
		protected override string HelpUrl => @"https://help.example/table-properties-ff5b5398-4260-41eb-b536-aab3f156eacc";

		WorkbookSet _wbs;

		Workbook _wb;
		Table _tbl;
		private TalmeVio.Excel.UserInterface.Controls.Table.TablePropertiesBase tablePropertiesBase1;
		private System.Windows.Forms.Button cancel;
		private System.Windows.Forms.Button ok;
		private System.Windows.Forms.Button btnSaveDefaults;
		private System.Windows.Forms.Button btnLoadDefaults;
		private System.ComponentModel.IContainer components = null;

		public TableProperties(WorkbookSet wbs, Workbook wb, Table tbl)
		{
			_wbs = wbs;
			_wb = wb;
			_tbl = tbl;
			InitializeComponent();

			BaseForm.UpdateForm(this);

			tablePropertiesBase1.Init(wbs,wb,tbl);
		}

		private void ok_Click(object sender, System.EventArgs e)
		{
			if(tablePropertiesBase1.TryAcceptChanges())
			{
				DialogResult = DialogResult.OK;
			}
		}

		private void btnLoadDefaults_Click(object sender, EventArgs e)
		{
			if(_wbs.UserSettings.TableDefaults == null)
			{
				var tableDefaults = new Table();
				TableController.InitTableDefaults(tableDefaults);
				_wbs.UserSettings.TableDefaults = tableDefaults;
			}

			if(_wbs.UserSettings.TabularDefaults == null)
			{
				var tabularDefaults = new TalmeVio.Data.TabularDefinition.TabularReport();
				TableController.InitQueryDefaults(tabularDefaults);
				_wbs.UserSettings.TabularDefaults = tabularDefaults;
			}

			TableController.CopySettings(
				_wbs.UserSettings.TableDefaults, _wbs.UserSettings.TableDefaults.Report, _wbs.UserSettings.TabularDefaults, 
				_tbl, _tbl.Report, _tbl.Query);

			tablePropertiesBase1.Init(_wbs,_wb,_tbl);
		}

		private void btnSaveDefaults_Click(object sender, EventArgs e)
		{
			if(tablePropertiesBase1.TryAcceptChanges())
			{
				var tableDefaults = new Table();
				var reportDefinition = new TalmeVio.Data.ReportDefinition.Report();
				var tabularReport = new TalmeVio.Data.TabularDefinition.TabularReport();

				TableController.CopySettings(_tbl, _tbl.Report, _tbl.Query, tableDefaults, reportDefinition, tabularReport);
				tableDefaults.Report = reportDefinition;

				_wbs.UserSettings.TableDefaults = tableDefaults;
				_wbs.UserSettings.TabularDefaults = tabularReport;
			}
		}

		#region Windows Form Designer generated code
		
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.tablePropertiesBase1 = new TalmeVio.Excel.UserInterface.Controls.Table.TablePropertiesBase();
			this.cancel = new System.Windows.Forms.Button();
			this.ok = new System.Windows.Forms.Button();
			this.btnSaveDefaults = new System.Windows.Forms.Button();
			this.btnLoadDefaults = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 470);
			// 
			// tablePropertiesBase1
			// 
			this.tablePropertiesBase1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.tablePropertiesBase1.Location = new System.Drawing.Point(12, 12);
			this.tablePropertiesBase1.Name = "tablePropertiesBase1";
			this.tablePropertiesBase1.Size = new System.Drawing.Size(507, 452);
			this.tablePropertiesBase1.TabIndex = 0;
			// 
			// cancel
			// 
			this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel.Location = new System.Drawing.Point(444, 470);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(75, 23);
			this.cancel.TabIndex = 2;
			this.cancel.Text = "Cancel";
			this.cancel.UseVisualStyleBackColor = true;
			// 
			// ok
			// 
			this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.ok.Location = new System.Drawing.Point(363, 470);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(75, 23);
			this.ok.TabIndex = 1;
			this.ok.Text = "OK";
			this.ok.UseVisualStyleBackColor = true;
			this.ok.Click += new System.EventHandler(this.ok_Click);
			// 
			// btnSaveDefaults
			// 
			this.btnSaveDefaults.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnSaveDefaults.Location = new System.Drawing.Point(164, 470);
			this.btnSaveDefaults.Name = "btnSaveDefaults";
			this.btnSaveDefaults.Size = new System.Drawing.Size(127, 23);
			this.btnSaveDefaults.TabIndex = 100001;
			this.btnSaveDefaults.Text = "SaveDefaults";
			this.btnSaveDefaults.UseVisualStyleBackColor = true;
			this.btnSaveDefaults.Click += new System.EventHandler(this.btnSaveDefaults_Click);
			// 
			// btnLoadDefaults
			// 
			this.btnLoadDefaults.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnLoadDefaults.Location = new System.Drawing.Point(31, 470);
			this.btnLoadDefaults.Name = "btnLoadDefaults";
			this.btnLoadDefaults.Size = new System.Drawing.Size(127, 23);
			this.btnLoadDefaults.TabIndex = 100000;
			this.btnLoadDefaults.Text = "LoadDefaults";
			this.btnLoadDefaults.UseVisualStyleBackColor = true;
			this.btnLoadDefaults.Click += new System.EventHandler(this.btnLoadDefaults_Click);
			// 
			// TableProperties
			// 
			this.AcceptButton = this.ok;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancel;
			this.ClientSize = new System.Drawing.Size(531, 505);
			this.Controls.Add(this.btnSaveDefaults);
			this.Controls.Add(this.btnLoadDefaults);
			this.Controls.Add(this.tablePropertiesBase1);
			this.Controls.Add(this.ok);
			this.Controls.Add(this.cancel);
			this.Name = "TableProperties";
			this.Text = "TableProperties";
			this.Controls.SetChildIndex(this.cancel, 0);
			this.Controls.SetChildIndex(this.ok, 0);
			this.Controls.SetChildIndex(this.tablePropertiesBase1, 0);
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.btnLoadDefaults, 0);
			this.Controls.SetChildIndex(this.btnSaveDefaults, 0);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
#endif
