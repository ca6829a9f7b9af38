/*
 * Edits a grid cell holding a Dimension through a hierarchy tree drop-down. When the grid
 * attaches, the OLAP context is taken from its workbook set and connection. Setting Value loads
 * the current Dimension and hides the hierarchies already chosen in the same column. Each later
 * selection builds a fresh Dimension, rebuilt by the data engine, which the grid then reads back
 * as the formatted value.
 */
namespace TalmeVio.Excel.UserInterface
{
	using System.Collections.Generic;
	using System.Windows.Forms;

	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.View;

	public class DataGridViewHierarchyEditingControl : HierarchyTreeViewComboBox, IDataGridViewEditingControl
	{
		internal bool hooked = false;
		private ConnectionAwareDataGridView _editingControlDataGridView;
		private Dimension m_oDimension;

		public DataGridViewHierarchyEditingControl()
		{
			// Closes the drop-down on the first click inside it.
			CloseOnFirstClick = true;
		}

		public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
		{
			this.Font = dataGridViewCellStyle.Font;
			this.ForeColor = dataGridViewCellStyle.ForeColor;
			this.BackColor = dataGridViewCellStyle.BackColor;
		}

		public DataGridView EditingControlDataGridView
		{
			get
			{
				return _editingControlDataGridView;
			}
			set
			{
				// A grid that is not a ConnectionAwareDataGridView is stored as null, so the
				// getter then returns null.
				_editingControlDataGridView = value as ConnectionAwareDataGridView;
					var xlGrid = value as ConnectionAwareDataGridView;

				// The OLAP context is set only when both the workbook set and the connection are
				// available.
				if (xlGrid != null && xlGrid.WorkbookSet != null && xlGrid.Connection != null)
				{
					SetOlapContext(xlGrid.WorkbookSet.DataEngine, xlGrid.Connection, xlGrid.WorkbookSet.UserSettings);
				}

				// A control narrower than 200 still gets a drop-down 200 wide.
				if (Width < 200)
				{
					DropDownWidth = 200;
				}
			}
		}

		/// <summary>
		/// Requires the grid and its CurrentCell. For example, with three rows, current row 1, and
		/// rows 0 and 2 holding Dimensions named [A] and [B], both [A] and [B] are excluded from
		/// the tree.
		/// </summary>
		public object Value
		{
			set
			{
				m_oDimension = (Dimension)value;
				if(m_oDimension != null)
				{
					SetUniqueNameAndCaption(m_oDimension.UniqueName, m_oDimension.Caption);
				}
				else
				{
					SetUniqueNameAndCaption(null, null);
				}

				var lstValuesChosen = new List<string>();

				int nColumn = _editingControlDataGridView.CurrentCell.ColumnIndex;

				for (int nLoop = 0; nLoop < _editingControlDataGridView.RowCount; nLoop++)
				{
					// This is the current row, so we don't care about it
					if (nLoop != _editingControlDataGridView.CurrentCell.RowIndex)
					{
						object oValueTemp = _editingControlDataGridView[nColumn, nLoop].Value;

						var dimValueTemp = oValueTemp as Dimension;
						if (oValueTemp != null && dimValueTemp != null)
						{
							lstValuesChosen.Add(dimValueTemp.UniqueName);
						}
					}
				}

				// Set the hierarchies not to include those that have already been chosen
				SetExcludedHierarchies(lstValuesChosen.ToArray());

                TreeView.UpdateTreeView();
            }
		}

		public object EditingControlFormattedValue
		{
			get
			{
				return m_oDimension;
			}
			set
			{
				// Expects a non-null Dimension; any other type throws InvalidCastException.
				m_oDimension = (Dimension)value;
				UniqueName = m_oDimension.UniqueName;
			}
		}

		public int EditingControlRowIndex { get; set; }

		public bool EditingControlValueChanged { get; set; }

		public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
		{
			// Claims no keys, so the grid handles all keyboard input while this editor is open.
			return false;

		}

		public Cursor EditingPanelCursor
		{
			get { return System.Windows.Forms.Cursors.IBeam; }
		}

		public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
		{
			return EditingControlFormattedValue;
		}

		public void PrepareEditingControlForEdit(bool selectAll)
		{
		}

		public bool RepositionEditingControlOnValueChange
		{
			get { return false; }
		}

		protected override void OnSelectionChanged(System.EventArgs e)
		{
			EditingControlValueChanged = true;
			EditingControlDataGridView.NotifyCurrentCellDirty(true);

			// A new instance is built on each selection, so the Dimension previously handed to the
			// grid is left unchanged. It is rebuilt only when a hierarchy name is set.
			m_oDimension = new Dimension();
			m_oDimension.UniqueName = UniqueName;
			m_oDimension.Caption = Text;

			if (!string.IsNullOrEmpty(m_oDimension.UniqueName))
			{
				DataEngine.RebuildDimension(Connection, m_oDimension);
			}
			
			base.OnSelectionChanged(e);
		}

		protected override OlapTreeView CreateTreeView()
		{
			return new CubeTreeView();
		}
	}
}
