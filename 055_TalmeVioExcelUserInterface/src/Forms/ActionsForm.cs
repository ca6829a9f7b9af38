/*
 * Lists the actions available for a grid cell, a grid member or a worksheet lookup cell, and runs
 * the one the user picks. One of the Init methods must run before the form is shown. Each builds
 * the ActionsController through InitActions, sets the point where drillthrough output is proposed,
 * and fills the grid through UpdateActions. On OK, butOK_Click reads the checked radio row and
 * takes the action object from the hidden fourth column. A drillthrough action goes through
 * DoDrillthrough, which asks for a destination in DrillthroughForm and serialises the built
 * instructions there; a website or command-line action starts a process for each statement.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using System.ServiceModel;
using Range = TalmeVio.Excel.Model.Range;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using Grid = TalmeVio.Model.Grid;
using Point = System.Drawing.Point;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Resources;
using TalmeVio.Data.Access;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Controller;
using TalmeVio.Excel.UserInterface.Controls;
using AnchorStyles = System.Windows.Forms.AnchorStyles;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public class ActionsForm : BaseForm
	{
		private WorkbookSet m_oWorkbookSet;
		private Connection m_oConn;
		private ActionsController m_oController = null;
		/// <summary>
		/// Set only by the five-argument grid overload. When true, butOK_Click queries the actions
		/// again with multi-members included and swaps in the matching one.
		/// </summary>
		private bool m_blnMultiMembersIgnored = false;
		/// <summary>
		/// Cell proposed as the drillthrough destination. It is set by InitGridActions or
		/// InitCellActions and read in DoDrillthrough.
		/// </summary>
		private Point m_InsertPoint;
		/// <summary>
		/// m_oGrid, m_nX and m_nY are kept only by the five-argument overload, so that the OK
		/// handler can repeat the cell query. They stay null and zero for the other Init paths.
		/// </summary>
		private Grid m_oGrid;
		private int m_nX;
		private int m_nY;

		protected override string HelpUrl
		{
			get { return "https://help.vendor.example/grid-actions-reporting"; }
		}

		#region Windows Form Designer generated code

		private System.Windows.Forms.DataGridView gridActions;
		private System.Windows.Forms.Button butCancel;
		private System.Windows.Forms.Button butOK;
		private System.ComponentModel.IContainer components = null;
		private DataGridViewTextBoxColumn colName;
		private DataGridViewTextBoxColumn colType;
		private DataGridViewRadioButtonColumn colView;
		private DataGridViewTextBoxColumn colAction;

		public ActionsForm()
		{
			InitializeComponent();
			UpdateForm(this);
		}

		public void InitActions(WorkbookSet oWorkbookSet, Connection oConn)
		{
			m_oWorkbookSet = oWorkbookSet;
			m_oConn = oConn;

			m_oController = new ActionsController(oWorkbookSet.DataEngine, m_oConn, oWorkbookSet.GetWorkbook());
		}

		public void InitGridActions(WorkbookSet oWorkbookSet, Grid oGrid)
		{
			InitActions(oWorkbookSet, oGrid.Report.Connection);
			// Proposes the first row below the grid's data, in the grid's own column. For example,
			// a data origin at Y 5 with a data height of 10 gives Y 16.
			m_InsertPoint = new Point(oGrid.Position.X, oGrid.GetDataOrigin().Y + oGrid.DataHeight + 1);
		}

		public void InitGridActions(WorkbookSet oWorkbookSet, Grid oGrid, int nX, int nY, bool blnIgnoreMultiMembers)
		{
			InitGridActions(oWorkbookSet, oGrid);

			m_blnMultiMembersIgnored = blnIgnoreMultiMembers;
			m_oGrid = oGrid;
			m_nX = nX;
			m_nY = nY;
			UpdateActions(m_oController.GetAllCellActions(oGrid, nX, nY, blnIgnoreMultiMembers));
		}

		public void InitGridActions(WorkbookSet oWorkbookSet, Grid oGrid, string strMember)
		{
			InitGridActions(oWorkbookSet, oGrid);
			UpdateActions(m_oController.GetAllMemberActions(strMember));
		}

		public void InitCellActions(WorkbookSet oWorkbookSet, Range cell)
		{
			Workbook oBook = cell.Worksheet.Workbook;

			int nConnectionIndex;
			string[] rowfieldnames;
			string[] colfieldnames;

			// The formula name picks the argument parser. If either parser returns false, the
			// method returns before InitActions, so there is no controller and the grid stays
			// empty.
			if (cell.Formula.Contains("xl3lookuprw", StringComparison.CurrentCultureIgnoreCase))
			{
				if (!oBook.ArgumentSniffer.EvaluateXL3LookupRWArguments(cell, out nConnectionIndex, out rowfieldnames, out colfieldnames))
					return;
			}
			else
			{
				if (!oBook.ArgumentSniffer.EvaluateXL3LookupArguments(cell, out nConnectionIndex, out rowfieldnames, out colfieldnames))
					return;
			}

			Connection oConn = oBook.Connections[nConnectionIndex];
			InitActions(oWorkbookSet, oConn);

            // Three columns to the right of the formula cell, on the same row. For example, a cell
            // at (2,7) gives (5,7).
            m_InsertPoint = new Point(cell.Location.X + 3, cell.Location.Y);

            UpdateActions(m_oController.GetAllCellActions(rowfieldnames, colfieldnames));
		}

		/// <summary>
		/// Rebuilds the grid from scratch. Each ActionType is mapped to a localised label, and any
		/// type not listed keeps the "Other" label.
		/// </summary>
		private void UpdateActions(List<ActionsController.Action> oActions)
		{
			gridActions.Rows.Clear();
			foreach (var act in oActions)
			{
				var type = TextResources.GetString("Other");

				switch (act.Type)
				{
					case ActionType.Report:
					case ActionType.CrossTab:
						type = TextResources.GetString("Drillthrough");
						break;
					case ActionType.Website:
						type = TextResources.GetString("Website");
						break;
					case ActionType.CommandLine:
						type = TextResources.GetString("CommandLine");
						break;
					case ActionType.Procedure:
						if (act.Description != null && act.Description.ToLower() == "talmevioactionproc")
						{
							type = "Drillthrough";
						}
						break;
				}

				// The values follow the column order name, type, view, action. Only the first row
				// gets true, so the first action is preselected. The Action object itself goes
				// into the hidden column that butOK_Click reads back at index 3.
				gridActions.Rows.Add(
					act.Caption,
					type,
					gridActions.Rows.Count == 0,
					act);
			}

		}

		private void DoDrillthrough(List<string> strStatements)
		{
            using (DrillthroughForm dlg = new DrillthroughForm(m_oWorkbookSet, m_oWorkbookSet.ActiveCell))
			{
                // The stored insert point is only a proposal on the active worksheet; the user can
                // change it in the dialog.
                Range oRange = (Range)m_oWorkbookSet.GetWorksheet().Cells[m_InsertPoint];
                dlg.Range = oRange;
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					// An empty destination ends the drillthrough without writing anything.
					if (dlg.Range == null)
						return;

                    var nMaxRows = dlg.MaxRows;
                    bool useAposInFrontOfStrings = dlg.UseApostropheInFrontOfStrings;

					Worksheet sheet = dlg.Range.Worksheet;
					Workbook book = sheet.Workbook;

					// Create the instructions
					List<CustomInstruction> instructions = new List<CustomInstruction>();

					foreach (string stmt in strStatements)
					{
						string strInstruction = stmt;
						// Only statements that start with the keyword and carry no MaxRows option
						// get the limit. For example, a limit of 1000 turns "Drillthrough SELECT
						// x" into "Drillthrough MaxRows 1000 SELECT x". A null limit leaves every
						// statement unchanged.
						if (nMaxRows != null && strInstruction.StartsWith("Drillthrough ", StringComparison.InvariantCultureIgnoreCase) && !strInstruction.Contains("MaxRows", StringComparison.InvariantCultureIgnoreCase))
						{
							// Add the maxrows option - NB. this is just a string change, so its not localised.
							strInstruction = "Drillthrough MaxRows " + nMaxRows.ToString() + " " + strInstruction.Substring("Drillthrough ".Length);
						}
						instructions.Add(m_oWorkbookSet.DataEngine.CreateInstruction(m_oConn, strInstruction));
					}

					ExcelDrillthroughSerialiser serialiser = new ExcelDrillthroughSerialiser(
						  m_oWorkbookSet.DataEngine,
						  m_oConn,
						  instructions.ToArray(),
						  book,
						  sheet,
						  dlg.Range.Location,
                          m_oWorkbookSet
					   );

                    serialiser.UseApostropheInFrontOfStrings = useAposInFrontOfStrings;

					// The format sheet is ensured and the formats updated before Serialise. All
					// three steps run inside the ExcelHideUpdate scope, which is disposed even if
					// Serialise throws.
					using (ExcelHideUpdate h = new ExcelHideUpdate(m_oWorkbookSet.Application))
					{
						m_oWorkbookSet.EnsureFormatSheetExists(book);
						book.UpdateFormats();

						serialiser.Serialise();
					}
				}
			}
		}

		private void butOK_Click(object sender, EventArgs e)
		{
			try
			{
				// -1 means no radio cell is checked, and then nothing runs. The button's
				// DialogResult still closes the form.
				int nSelectedIndex = colView.CheckedRowIndex;

				if (nSelectedIndex != -1)
				{
					ActionsController.Action oAction = (ActionsController.Action) gridActions[3, nSelectedIndex].Value;

                    // The action is matched again by Name and Type in the query that includes
                    // multi-members. If nothing matches, the action chosen from the list is used.
                    if (m_blnMultiMembersIgnored && m_oGrid != null)
                    {
                        var dynamicActions = m_oController.GetAllCellActions(m_oGrid, m_nX, m_nY, false);
                        var dynamicAction = dynamicActions.FirstOrDefault(act => act.Name == oAction.Name && act.Type == oAction.Type);
                        if (dynamicAction != null)
                        {
                            oAction = dynamicAction;
                        }
                    }

                    switch (oAction.Type)
					{
						case ActionType.Report:
						case ActionType.CrossTab:
							DoDrillthrough(oAction.Statements);
							break;
						case ActionType.Website:
						case ActionType.CommandLine:
							// Each statement is handed to Process.Start on its own, so an action
							// with several statements starts several processes.
							foreach (string strStatement in oAction.Statements)
								System.Diagnostics.Process.Start(strStatement);
							break;
						default:
							MessageBox.Show(TextResources.GetString("ActionNotSupported"));
							break;
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure from lookup, drillthrough or process start is shown to the user
				// instead of propagating.
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The designer container is disposed only on an explicit Dispose, not from a
			// finaliser.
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
			this.gridActions = new System.Windows.Forms.DataGridView();
			this.colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colType = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colView = new TalmeVio.Excel.UserInterface.Controls.DataGridViewRadioButtonColumn();
			this.colAction = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.butCancel = new System.Windows.Forms.Button();
			this.butOK = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.gridActions)).BeginInit();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 284);
			// 
			// gridActions
			// 
			this.gridActions.AllowUserToAddRows = false;
			this.gridActions.AllowUserToDeleteRows = false;
			this.gridActions.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
						| AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.gridActions.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.gridActions.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colName,
            this.colType,
            this.colView,
            this.colAction});
			this.gridActions.Location = new System.Drawing.Point(12, 12);
			this.gridActions.MultiSelect = false;
			this.gridActions.Name = "gridActions";
			this.gridActions.RowHeadersVisible = false;
			this.gridActions.ShowCellErrors = false;
			this.gridActions.ShowCellToolTips = false;
			this.gridActions.ShowEditingIcon = false;
			this.gridActions.ShowRowErrors = false;
			this.gridActions.Size = new System.Drawing.Size(462, 258);
			this.gridActions.TabIndex = 0;
			// 
			// colName
			// 
			this.colName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.colName.HeaderText = "Name";
			this.colName.Name = "colName";
			// 
			// colType
			// 
			this.colType.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
			this.colType.HeaderText = "Type";
			this.colType.Name = "colType";
			this.colType.Width = 56;
			// 
			// colView
			// 
			this.colView.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
			this.colView.HeaderText = "View";
			this.colView.Name = "colView";
			this.colView.Resizable = System.Windows.Forms.DataGridViewTriState.True;
			this.colView.Width = 36;
			// 
			// colAction
			// 
			this.colAction.HeaderText = "Action";
			this.colAction.Name = "colAction";
			this.colAction.Visible = false;
			// 
			// butCancel
			// 
			this.butCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.butCancel.Location = new System.Drawing.Point(398, 276);
			this.butCancel.Name = "butCancel";
			this.butCancel.Size = new System.Drawing.Size(75, 23);
			this.butCancel.TabIndex = 2;
			this.butCancel.Text = "Cancel";
			this.butCancel.UseVisualStyleBackColor = true;
			// 
			// butOK
			// 
			this.butOK.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.butOK.Location = new System.Drawing.Point(317, 276);
			this.butOK.Name = "butOK";
			this.butOK.Size = new System.Drawing.Size(75, 23);
			this.butOK.TabIndex = 1;
			this.butOK.Text = "OK";
			this.butOK.UseVisualStyleBackColor = true;
			this.butOK.Click += new System.EventHandler(this.butOK_Click);
			// 
			// ActionsForm
			// 
			this.AcceptButton = this.butOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.ClientSize = new System.Drawing.Size(486, 311);
			this.Controls.Add(this.butOK);
			this.Controls.Add(this.butCancel);
			this.Controls.Add(this.gridActions);
			this.Name = "ActionsForm";
			this.Text = "GridActionsForm";
			this.Controls.SetChildIndex(this.gridActions, 0);
			this.Controls.SetChildIndex(this.butCancel, 0);
			this.Controls.SetChildIndex(this.butOK, 0);
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			((System.ComponentModel.ISupportInitialize)(this.gridActions)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
		#endregion

	}

}
