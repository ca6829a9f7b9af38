/*
 * A dialog that builds an XL3MemberLookup worksheet formula from a chosen connection, hierarchy,
 * member and alias, and writes it into a destination range. InitInsertMemberAlias must run first,
 * because it stores the WorkbookSet that every other method uses. Choosing a connection rebuilds
 * m_oReport, the hierarchy list and the alias list. Choosing a hierarchy refreshes the member and
 * alias lists. EditExisting fills the controls from an existing formula's arguments, and OK writes
 * the assembled formula back.
 */
namespace TalmeVio.Excel.UserInterface.Forms
{
	using System;
	using System.Windows.Forms;

	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Excel.Model;

	public class InsertMemberAlias : BaseForm
	{
		/// <summary>
		/// Rebuilt for the selected connection by UpdateDimensionDDLB and null until then; it
		/// supplies dimension lookup, the alias query connection and the connection id written into
		/// the formula.
		/// </summary>
		private Report m_oReport = null;

		private WorkbookSet m_oWorkbookSet = null;

		private Button butCancel;

		private Button butOK;

		private ConnectionsComboBox ddlbConnection;

		private TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker oDestRange;

		private MemberDDLBWithRangePicker ddlbMem;

		private Label label3;

		private ComboBox ddlbAlias;

		private Label label1;

		private Label label2;

		private Label label4;

		private Label label5;

		private HierarchyTreeViewComboBoxWithMeasureGroup ddlbDimension;

		private System.ComponentModel.IContainer components = null;

		public InsertMemberAlias()
		{
			this.InitializeComponent();

			UpdateForm(this);

			this.ddlbDimension.CloseOnFirstClick = true;
		}

		/// <summary>
		/// Steps run in order: the connection is selected and the report built before
		/// FindDimension, and the hierarchy is set before the member list is refreshed. Formula
		/// argument 1 is used as a key into Connections, argument 2 is the hierarchy name and
		/// argument 4 is the alias.
		/// </summary>
		public void EditExisting(Range oTarget)
		{
			this.oDestRange.SetSelection(oTarget);
			int nConnId = this.m_oWorkbookSet.GetFormulaValInt(oTarget, 1);

			this.ddlbConnection.SelectedItem = this.m_oWorkbookSet.GetWorkbook().Connections[nConnId];

			this.UpdateDimensionDDLB();

			string sDim = this.m_oWorkbookSet.GetFormulaValString(oTarget, 2);
			Dimension oDim = this.m_oReport.FindDimension(sDim);

			this.ddlbDimension.SelectedItem = oDim;

			this.UpdateMemberDDLB();

			string sAlias = this.m_oWorkbookSet.GetFormulaValString(oTarget, 4);

			this.ddlbAlias.SelectedItem = sAlias;
		}

		public void InitInsertMemberAlias(WorkbookSet oWorkbookSet)
		{
			this.m_oWorkbookSet = oWorkbookSet;
			this.oDestRange.InitExcelRangePicker(this.m_oWorkbookSet);
			this.ddlbConnection.DataEngine = this.m_oWorkbookSet.DataEngine;

			this.ddlbConnection.Connections = this.m_oWorkbookSet.GetWorkbook().Connections;

			this.UpdateDimensionDDLB();
		}

		/// <summary>
		/// Lists each row's ALIAS_NAME for the current hierarchy and preselects the first so OK has
		/// a value; with no hierarchy or no aliases the list stays empty.
		/// </summary>
		private void UpdateAliasDDLB()
		{
			this.ddlbAlias.Items.Clear();
			if (!string.IsNullOrEmpty(this.ddlbDimension.UniqueName))
			{
				var dl = this.m_oWorkbookSet.DataEngine.GetHierAliases(this.m_oReport.Connection, this.ddlbDimension.UniqueName);

				foreach (var d in dl)
				{
					this.ddlbAlias.Items.Add(d["ALIAS_NAME"]);
				}

				if (dl.Count > 0)
				{
					this.ddlbAlias.SelectedIndex = 0;
				}
			}
		}

		private void UpdateDimensionDDLB()
		{
			if (this.ddlbConnection.SelectedItem != null)
			{
				Data.Connection oConnection = this.ddlbConnection.SelectedItem;
				this.ddlbDimension.SetOlapContext(this.m_oWorkbookSet.DataEngine, oConnection, this.m_oWorkbookSet.UserSettings);

				// Rebuilt on every connection change so later lookups match that connection.
				this.m_oReport = this.m_oWorkbookSet.DataEngine.BuildReport(oConnection, false);

				this.UpdateAliasDDLB();
			}
		}

		private void UpdateMemberDDLB()
		{
			if (this.ddlbConnection.SelectedItem != null && !string.IsNullOrEmpty(this.ddlbDimension.UniqueName))
			{
				this.ddlbMem.SetOlapContext(
					this.m_oWorkbookSet,
					this.ddlbConnection.SelectedItem,
					this.ddlbDimension.UniqueName,
					null);
			}
			else
			{
				this.ddlbMem.Clear();
			}
		}

		/// <summary>
		/// Writes only when report, hierarchy and alias are all set; otherwise the button's
		/// DialogResult still closes the dialog with nothing written.
		/// </summary>
		private void butOK_Click(object sender, EventArgs e)
		{
			if (this.m_oReport != null
				&& !string.IsNullOrEmpty(this.ddlbDimension.UniqueName)
				&& this.ddlbAlias.SelectedItem != null)
			{
				Data.Connection selectedConnection = this.ddlbConnection.SelectedItem;
				Dimension selectedDimension = this.m_oReport.FindDimension(ddlbDimension.UniqueName);

				// For example, connection id 3, hierarchy [Time] and alias Long give
				// =XL3MemberLookup(3,"[Time]",member,"Long"), where the member text comes unquoted
				// from GetSelectionForFormula.
				string nFormula = "=XL3MemberLookup(" + this.m_oReport.Connection.Id.ToString() + ",";

				nFormula += "\"" + selectedDimension.UniqueName + "\",";
				nFormula += this.ddlbMem.GetSelectionForFormula() + ",";
				nFormula += "\"" + this.ddlbAlias.SelectedItem.ToString() + "\")";

				this.m_oWorkbookSet.SetFormula(this.oDestRange.SelectionAddress, nFormula);
			}
		}

		private void ddlbConnection_SelectedItemChanged(object sender, CustomItemComboBox<Data.Connection>.ItemEventArgs e)
		{
			this.UpdateDimensionDDLB();
		}

		private void ddlbRankMem_Load(object sender, EventArgs e)
		{
		}

		private void ddlbDimension_SelectionChanged(object sender, EventArgs e)
		{
			// Hierarchy changes before any connection has built a report are ignored.
			if (this.m_oReport != null)
			{
				this.UpdateMemberDDLB();
				this.UpdateAliasDDLB();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.butCancel = new Button();
			this.butOK = new Button();
			this.ddlbConnection = new ConnectionsComboBox();
			this.oDestRange = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
			this.ddlbMem = new MemberDDLBWithRangePicker();
			this.label3 = new Label();
			this.ddlbAlias = new ComboBox();
			this.label1 = new Label();
			this.label2 = new Label();
			this.label4 = new Label();
			this.label5 = new Label();
			this.ddlbDimension = new HierarchyTreeViewComboBoxWithMeasureGroup();
			this.SuspendLayout();

			this.butBaseHelp.Location = new System.Drawing.Point(3, 280);

			this.butCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.butCancel.DialogResult = DialogResult.Cancel;
			this.butCancel.Location = new System.Drawing.Point(310, 272);
			this.butCancel.Name = "butCancel";
			this.butCancel.Size = new System.Drawing.Size(75, 23);
			this.butCancel.TabIndex = 12;
			this.butCancel.Text = "Cancel";
			this.butCancel.UseVisualStyleBackColor = true;

			this.butOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.butOK.DialogResult = DialogResult.OK;
			this.butOK.Location = new System.Drawing.Point(229, 272);
			this.butOK.Name = "butOK";
			this.butOK.Size = new System.Drawing.Size(75, 23);
			this.butOK.TabIndex = 11;
			this.butOK.Text = "OK";
			this.butOK.UseVisualStyleBackColor = true;
			this.butOK.Click += new EventHandler(this.butOK_Click);

			this.ddlbConnection.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.ddlbConnection.Location = new System.Drawing.Point(12, 80);
			this.ddlbConnection.Name = "ddlbConnection";
			this.ddlbConnection.Size = new System.Drawing.Size(371, 21);
			this.ddlbConnection.TabIndex = 4;
			this.ddlbConnection.SelectedItemChanged += new EventHandler<CustomItemComboBox<Data.Connection>.ItemEventArgs>(this.ddlbConnection_SelectedItemChanged);

			this.oDestRange.AllowResizeableControlSelection = false;
			this.oDestRange.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.oDestRange.Enabled = false;
			this.oDestRange.Location = new System.Drawing.Point(12, 30);
			this.oDestRange.Name = "oDestRange";
			this.oDestRange.ShowTextbox = true;
			this.oDestRange.Size = new System.Drawing.Size(372, 21);
			this.oDestRange.TabIndex = 2;

			this.ddlbMem.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.ddlbMem.AutoCompleteCustomSource = null;
			this.ddlbMem.AutoCompleteMode = AutoCompleteMode.None;
			this.ddlbMem.BackColor = System.Drawing.SystemColors.Window;
			this.ddlbMem.Location = new System.Drawing.Point(10, 180);
			this.ddlbMem.MaximumSize = new System.Drawing.Size(30000, 21);
			this.ddlbMem.MinimumSize = new System.Drawing.Size(0, 21);
			this.ddlbMem.Name = "ddlbMem";
			this.ddlbMem.RangeSelectorVisible = true;
			this.ddlbMem.ShowKpis = false;
			this.ddlbMem.Size = new System.Drawing.Size(371, 21);
			this.ddlbMem.TabIndex = 8;

			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 9);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(73, 13);
			this.label3.TabIndex = 1;
			this.label3.Text = "insertLocation";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

			this.ddlbAlias.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.ddlbAlias.DropDownStyle = ComboBoxStyle.DropDownList;
			this.ddlbAlias.FormattingEnabled = true;
			this.ddlbAlias.Location = new System.Drawing.Point(12, 230);
			this.ddlbAlias.Name = "ddlbAlias";
			this.ddlbAlias.Size = new System.Drawing.Size(371, 21);
			this.ddlbAlias.TabIndex = 10;

			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 59);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(86, 13);
			this.label1.TabIndex = 3;
			this.label1.Text = "insertConnection";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 109);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(77, 13);
			this.label2.TabIndex = 5;
			this.label2.Text = "insertHierarchy";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(12, 159);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(70, 13);
			this.label4.TabIndex = 7;
			this.label4.Text = "insertMember";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(12, 209);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(54, 13);
			this.label5.TabIndex = 9;
			this.label5.Text = "insertAlias";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

			this.ddlbDimension.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.ddlbDimension.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
			this.ddlbDimension.AutoCompleteSource = AutoCompleteSource.CustomSource;
			this.ddlbDimension.DropDownHeight = 159;
			this.ddlbDimension.FormattingEnabled = true;
			this.ddlbDimension.IntegralHeight = false;
			this.ddlbDimension.Location = new System.Drawing.Point(12, 130);
			this.ddlbDimension.Name = "ddlbDimension";
			this.ddlbDimension.Size = new System.Drawing.Size(371, 21);
			this.ddlbDimension.TabIndex = 6;
			this.ddlbDimension.SelectionChanged += new EventHandler(this.ddlbDimension_SelectionChanged);

			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(393, 307);
			this.Controls.Add(this.ddlbDimension);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.ddlbAlias);
			this.Controls.Add(this.ddlbMem);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.oDestRange);
			this.Controls.Add(this.ddlbConnection);
			this.Controls.Add(this.butCancel);
			this.Controls.Add(this.butOK);
			this.DoubleBuffered = true;
			this.Name = "InsertMemberAlias";
			this.Text = "Insert Member Alias";
			this.Controls.SetChildIndex(this.butOK, 0);
			this.Controls.SetChildIndex(this.butCancel, 0);
			this.Controls.SetChildIndex(this.ddlbConnection, 0);
			this.Controls.SetChildIndex(this.oDestRange, 0);
			this.Controls.SetChildIndex(this.label3, 0);
			this.Controls.SetChildIndex(this.ddlbMem, 0);
			this.Controls.SetChildIndex(this.ddlbAlias, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.label2, 0);
			this.Controls.SetChildIndex(this.label4, 0);
			this.Controls.SetChildIndex(this.label5, 0);
			this.Controls.SetChildIndex(this.ddlbDimension, 0);
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
