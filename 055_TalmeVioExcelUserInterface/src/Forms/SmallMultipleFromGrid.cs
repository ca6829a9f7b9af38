/*
 * Collects the settings for building a small multiple chart from an existing grid. The constructor
 * reads the grid's column and row axes. Their last hierarchies become the fixed category and
 * series and are shown as labels, and when an axis holds more than one hierarchy, the one before
 * last preselects the matching combo. SetupSmallMultiple then builds a fresh report on the grid's
 * connection, moves the chosen hierarchies onto report axes with the grid's settings, copies
 * matching filters and fills the chart's four axes. The radio buttons decide whether the rows
 * combo supplies chart area rows or the chart areas wrap.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Resources;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Form.ShowIcon' is unsupported on: 'ios', 'maccatalyst', 'tvos'

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Summary description for SmallMultipleFromGrid.
	/// </summary>
	public class SmallMultipleFromGrid : BaseForm
	{
		#region Fields
		private WorkbookSet _wbs;
		private Workbook _book;
		private TalmeVio.Model.Grid _grid;
		/// <summary>
		/// Unique names of the last column and last row hierarchies, or null when that axis is
		/// empty.
		/// </summary>
		private string columnsHierUn;
		private string rowsHierUn;

		private HierarchyTreeViewComboBoxWithMeasureGroup hierPages;
		private HierarchyTreeViewComboBoxWithMeasureGroup hierSections;
		private Button cancel;
		private Button ok;
		private Label label1;
		private Label label2;
		private RadioButton rdSectionsHierarchy;
		private RadioButton rdPagesWrap;
		private Label label3;
		private Label label4;
		private Label lblColumns;
		private Label lblRows;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		protected override string HelpUrl
		{
			get
			{
				return "https://help.example/design-a-dynamic-chart-97f9c7bd-fb66-401e-84ce-cbb02756dde6";
			}
		}

		#endregion

		#region Construction
		public SmallMultipleFromGrid(WorkbookSet wbs, Workbook book, TalmeVio.Model.Grid grid)
		{
			InitializeComponent();

			_wbs = wbs;
			_book = book;
			_grid = grid;

			// Both combos get their data context before SetupAxis may assign a UniqueName to them.
			hierPages.SetOlapContext(wbs.DataEngine, grid.Report.Connection, wbs.UserSettings);
			hierSections.SetOlapContext(wbs.DataEngine, grid.Report.Connection, wbs.UserSettings);

			SetupAxis(grid, TalmeVio.Data.ReportDefinition.Axes.Columns, lblColumns, hierPages, out columnsHierUn);
			SetupAxis(grid, TalmeVio.Data.ReportDefinition.Axes.Rows, lblRows, hierSections, out rowsHierUn);
		}

		/// <summary>
		/// Example: an axis holding A, B, C shows C's caption, returns C's unique name and
		/// preselects B in the combo. A single hierarchy A shows A and leaves the combo untouched.
		/// No hierarchies blanks the label and returns null.
		/// </summary>
		private static void SetupAxis(TalmeVio.Model.Grid grid, TalmeVio.Data.ReportDefinition.Axes axes, Label lbl, HierarchyTreeViewComboBoxWithMeasureGroup hier, out string LabelHierUn)
		{
			LabelHierUn = null;

			TalmeVio.Data.ReportDefinition.Axis a = grid.Report.Axes[axes];

			switch (a.Dimensions.Count)
			{
				case 0:
					//for small multiples, it is possible that the
					// row of column axis are empty
					lbl.Text = "";
					break;

				case 1:
					lbl.Text = a.Dimensions[0].Caption;
					LabelHierUn = a.Dimensions[0].UniqueName;
					break;

				default:
					lbl.Text = a.Dimensions[a.Dimensions.Count - 1].Caption;
					LabelHierUn = a.Dimensions[a.Dimensions.Count - 1].UniqueName;
					hier.UniqueName = a.Dimensions[a.Dimensions.Count - 2].UniqueName;
					break;
			}
		}
		#endregion

		#region Controller Logic
		/// <summary>
		/// Both radio buttons share this handler; the rows combo is usable only while the hierarchy
		/// option is checked.
		/// </summary>
		private void WrapControl_CheckedChanged(object sender, EventArgs e)
		{
			hierSections.Enabled = rdSectionsHierarchy.Checked;
		}

		/// <summary>
		/// A null or empty name sets the axis hierarchies to null rather than to an empty list.
		/// </summary>
		private static void SetHierarchy(TalmeVio.Model.SmallMultipleChart.Axis smcAxis, string un)
		{
			if (String.IsNullOrEmpty(un))
			{
				smcAxis.Hierarchies = null;
			}
			else
			{
				smcAxis.Hierarchies = new System.Collections.Generic.List<string>();
				smcAxis.Hierarchies.Add(un);
			}
		}

		/// <summary>
		/// Gives the chart a report on the grid's connection: the grid's filters and the hierarchies used
		/// keep the grid's selections; the grid's last column hierarchy gives the categories, its last row
		/// hierarchy the series, the two combos the chart area columns and (unless wrapping) rows.
		/// </summary>
		public void SetupSmallMultiple(TalmeVio.Excel.Model.SmallMultipleChart smc)
		{
			// Null when wrapping, so no hierarchy goes to the Chapters axis and the chart area row
			// axis is cleared.
			string sectionsHierUn = rdSectionsHierarchy.Checked ? hierSections.UniqueName : null;
			var report = _wbs.DataEngine.BuildReport(_grid.Report.Connection, false);
			// Each pair is a hierarchy name and its target axis in the new report; the grid's
			// column hierarchy goes to Rows and its row hierarchy to Columns. Empty names and
			// hierarchies the new report lacks are skipped. Settings are copied from the grid's
			// dimension before the move.
			foreach (var use in new[] { (columnsHierUn, Axes.Rows), (rowsHierUn, Axes.Columns), (hierPages.UniqueName, Axes.Pages), (sectionsHierUn, Axes.Chapters) })
			{
				if (!String.IsNullOrEmpty(use.Item1) && report.TryFindDimension(use.Item1, out Dimension dim))
				{
					dim.CopyFrom(_grid.Report.FindDimension(use.Item1));
					dim.Move(use.Item2);
				}
			}
			// Only filters whose hierarchy exists in the new report are copied, and they are not
			// moved to another axis.
			foreach (Dimension filter in _grid.Report.Axes[Axes.Filters].Dimensions)
			{
				if (report.TryFindDimension(filter.UniqueName, out Dimension dim))
					dim.CopyFrom(filter);
			}
			smc.Report = report;

			SetHierarchy(smc.CategoryAxis, columnsHierUn);
			SetHierarchy(smc.SeriesAxis, rowsHierUn);
			SetHierarchy(smc.ChartAreaColumnAxis, hierPages.UniqueName);
			SetHierarchy(smc.ChartAreaRowAxis, sectionsHierUn);
			smc.WrapChartAreas = rdPagesWrap.Checked;
		}
		#endregion

		#region Standard Stuff
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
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
			hierPages = new HierarchyTreeViewComboBoxWithMeasureGroup();
			hierSections = new HierarchyTreeViewComboBoxWithMeasureGroup();
			cancel = new System.Windows.Forms.Button();
			ok = new System.Windows.Forms.Button();
			label1 = new System.Windows.Forms.Label();
			label2 = new System.Windows.Forms.Label();
			rdSectionsHierarchy = new System.Windows.Forms.RadioButton();
			rdPagesWrap = new System.Windows.Forms.RadioButton();
			label3 = new System.Windows.Forms.Label();
			label4 = new System.Windows.Forms.Label();
			lblColumns = new System.Windows.Forms.Label();
			lblRows = new System.Windows.Forms.Label();
			SuspendLayout();
			// 
			// hierPages
			// 
			hierPages.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			hierPages.DropDownHeight = 159;
			hierPages.FormattingEnabled = true;
			hierPages.IntegralHeight = false;
			hierPages.Location = new System.Drawing.Point(85, 66);
			hierPages.Name = "hierPages";
			hierPages.Size = new System.Drawing.Size(187, 21);
			hierPages.TabIndex = 100000;
			// 
			// hierSections
			// 
			hierSections.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			hierSections.DropDownHeight = 159;
			hierSections.FormattingEnabled = true;
			hierSections.IntegralHeight = false;
			hierSections.Location = new System.Drawing.Point(85, 93);
			hierSections.Name = "hierSections";
			hierSections.Size = new System.Drawing.Size(187, 21);
			hierSections.TabIndex = 100001;
			// 
			// cancel
			// 
			cancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			cancel.Location = new System.Drawing.Point(197, 229);
			cancel.Name = "cancel";
			cancel.Size = new System.Drawing.Size(75, 23);
			cancel.TabIndex = 100002;
			cancel.Text = "Cancel";
			cancel.UseVisualStyleBackColor = true;
			// 
			// ok
			// 
			ok.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			ok.Location = new System.Drawing.Point(116, 229);
			ok.Name = "ok";
			ok.Size = new System.Drawing.Size(75, 23);
			ok.TabIndex = 100003;
			ok.Text = "OK";
			ok.UseVisualStyleBackColor = true;
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new System.Drawing.Point(12, 69);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(47, 13);
			label1.TabIndex = 100004;
			label1.Text = "Columns";
			// 
			// label2
			// 
			label2.AutoSize = true;
			label2.Location = new System.Drawing.Point(12, 96);
			label2.Name = "label2";
			label2.Size = new System.Drawing.Size(34, 13);
			label2.TabIndex = 100005;
			label2.Text = "Rows";
			// 
			// rdSectionsHierarchy
			// 
			rdSectionsHierarchy.AutoSize = true;
			rdSectionsHierarchy.Checked = true;
			rdSectionsHierarchy.Location = new System.Drawing.Point(65, 96);
			rdSectionsHierarchy.Name = "rdSectionsHierarchy";
			rdSectionsHierarchy.Size = new System.Drawing.Size(14, 13);
			rdSectionsHierarchy.TabIndex = 100006;
			rdSectionsHierarchy.TabStop = true;
			rdSectionsHierarchy.UseVisualStyleBackColor = true;
			rdSectionsHierarchy.CheckedChanged += WrapControl_CheckedChanged;
			// 
			// rdPagesWrap
			// 
			rdPagesWrap.AutoSize = true;
			rdPagesWrap.Location = new System.Drawing.Point(65, 120);
			rdPagesWrap.Name = "rdPagesWrap";
			rdPagesWrap.Size = new System.Drawing.Size(94, 17);
			rdPagesWrap.TabIndex = 100007;
			rdPagesWrap.Text = "Wrap Columns";
			rdPagesWrap.UseVisualStyleBackColor = true;
			rdPagesWrap.CheckedChanged += WrapControl_CheckedChanged;
			// 
			// label3
			// 
			label3.AutoSize = true;
			label3.Location = new System.Drawing.Point(12, 17);
			label3.Name = "label3";
			label3.Size = new System.Drawing.Size(57, 13);
			label3.TabIndex = 100008;
			label3.Text = "Categories";
			// 
			// label4
			// 
			label4.AutoSize = true;
			label4.Location = new System.Drawing.Point(11, 40);
			label4.Name = "label4";
			label4.Size = new System.Drawing.Size(36, 13);
			label4.TabIndex = 100009;
			label4.Text = "Series";
			// 
			// lblColumns
			// 
			lblColumns.AutoSize = true;
			lblColumns.Location = new System.Drawing.Point(81, 17);
			lblColumns.Name = "lblColumns";
			lblColumns.Size = new System.Drawing.Size(46, 13);
			lblColumns.TabIndex = 100010;
			lblColumns.Text = "columns";
			// 
			// lblRows
			// 
			lblRows.AutoSize = true;
			lblRows.Location = new System.Drawing.Point(82, 40);
			lblRows.Name = "lblRows";
			lblRows.Size = new System.Drawing.Size(29, 13);
			lblRows.TabIndex = 100011;
			lblRows.Text = "rows";
			// 
			// SmallMultipleFromGrid
			// 
			AcceptButton = ok;
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			CancelButton = cancel;
			ClientSize = new System.Drawing.Size(284, 264);
			Controls.Add(lblRows);
			Controls.Add(lblColumns);
			Controls.Add(label4);
			Controls.Add(label3);
			Controls.Add(rdPagesWrap);
			Controls.Add(rdSectionsHierarchy);
			Controls.Add(label2);
			Controls.Add(label1);
			Controls.Add(ok);
			Controls.Add(cancel);
			Controls.Add(hierSections);
			Controls.Add(hierPages);
			Name = "SmallMultipleFromGrid";
			Text = "SmallMultipleFromGrid";
			Controls.SetChildIndex(hierPages, 0);
			Controls.SetChildIndex(hierSections, 0);
			Controls.SetChildIndex(cancel, 0);
			Controls.SetChildIndex(ok, 0);
			Controls.SetChildIndex(label1, 0);
			Controls.SetChildIndex(label2, 0);
			Controls.SetChildIndex(rdSectionsHierarchy, 0);
			Controls.SetChildIndex(rdPagesWrap, 0);
			Controls.SetChildIndex(label3, 0);
			Controls.SetChildIndex(label4, 0);
			Controls.SetChildIndex(lblColumns, 0);
			Controls.SetChildIndex(lblRows, 0);
			ResumeLayout(false);
			PerformLayout();
		}
		#endregion
		#endregion
	}
}
