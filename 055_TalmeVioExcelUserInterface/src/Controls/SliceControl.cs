using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.Model;
using TalmeVio.View;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// Select slicer dimensions and members.
	/// </summary>
	public partial class SliceControl
		: UserControl
	{
		private TalmeVio.Excel.Model.WorkbookSet m_oWorkbookSet;
		private TalmeVio.Data.Connection m_oConn;
		private TalmeVioLogger _logger;
		private bool _allowEditingDimensionality = true;

		/// <summary>Instantiate the control.</summary>
		public SliceControl()
			: base()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();

			ServiceProvider.Current.TryGetInstance(out _logger);

			if (WorkbookSet.VeryHighDpi)
			{
				// At very high DPI the delete column is widened by 1.75 and given a larger icon,
				// so the 21 pixel designer width becomes 36 (21 × 1.75 = 36.75, truncated by the
				// cast).
				DeleteButtonColumn.Width = (int)(DeleteButtonColumn.Width * 1.75);
				DeleteButtonColumn.Image = Properties.Resources.delete_24;
			}
		}

		#region Public methods and properties
		/// <summary>A property to allow the range selector UI to be hidden</summary>
		[System.ComponentModel.Category("Behavior")]
		public bool HideRangeSelector { get; set; }

		/// <summary>If true then only clicking on a cell will select its contents</summary>
		[System.ComponentModel.Category("Behavior")]
		[System.ComponentModel.DefaultValue(false)]
		public bool SingleCellSelection
		{
			get
			{
				return colMember.SingleCellSelection;
			}
			set
			{
				colMember.SingleCellSelection = value;
			}
		}

		/// <summary>Show KPIs in the slicer member selections (add after member is selected)</summary>
		[System.ComponentModel.Category("Behavior")]
		[System.ComponentModel.DefaultValue(true)]
		public bool ShowKpis
		{
			get
			{
				return colMember.ShowKpis;
			}
			set
			{
				colMember.ShowKpis = value;
			}
		}

		/// <summary>Whether the values can be changed or not.</summary>
		public new bool Enabled
		{
			get
			{
				return gridSlice.Enabled;
			}
			set
			{
				gridSlice.Enabled = value;
				gridSlice.ForeColor = value ? System.Drawing.SystemColors.WindowText : System.Drawing.SystemColors.GrayText;
				gridSlice.DefaultCellStyle.ForeColor = value ? System.Drawing.SystemColors.WindowText : System.Drawing.SystemColors.GrayText;
				gridSlice.DefaultCellStyle.BackColor = value ? System.Drawing.SystemColors.Window : System.Drawing.SystemColors.ButtonFace;
				colDimension.HeaderCell.Style.ForeColor = value ? System.Drawing.SystemColors.WindowText : System.Drawing.SystemColors.GrayText;
				// Header visual styles have to be off, or the header colours set here and on the
				// hierarchy column are not drawn.
				gridSlice.EnableHeadersVisualStyles = false;
				gridSlice.ColumnHeadersDefaultCellStyle.ForeColor = gridSlice.ForeColor;
			}
		}

		/// <summary>Initialise the control, providing the <see cref="TalmeVio.Excel.Model.WorkbookSet"/> and <see cref="Data.Connection"/> being used.</summary>
		internal void InitSlice(TalmeVio.Excel.Model.WorkbookSet oWorkbookSet, TalmeVio.Data.Connection connection)
		{
			// SetupSlice and the Slice setter resolve names through this workbook set and
			// connection, so InitSlice must run before them.
			m_oWorkbookSet = oWorkbookSet;
			m_oConn = connection;
			// Clear all the filter options and stuff.
			gridSlice.Initialise(oWorkbookSet, connection, HideRangeSelector);
			gridSlice.Rows.Clear();
		}

		/// <summary>Configure the slice with a list of <see cref="SelectionItem"/>s and their dimensions</summary>
		/// <param name="oSelections">A list of selections</param>
		/// <param name="oDims">Their dimensions</param>
		public void SetupSlice(List<SelectionItem> oSelections, string[] oDims)
		{
			DimensionCollection oSlice = new DimensionCollection("slice");
			// Selection i goes to dimension i. Dimensions past the end of the selection list get
			// no selection, and extra selections are ignored.
			for (int i = 0; i < oDims.GetLength(0); i++)
			{
				string strDim = oDims[i];
				Dimension oDim = m_oWorkbookSet.DataEngine.InitDimension(m_oConn, strDim);
				
				if (i < oSelections.Count)
				{
					MemberSelection isel = new MemberSelection(oSelections[i], MemberSelectionType.Member);
					oDim.MemberSelections.Add(isel);
				}
				oSlice.Add(oDim);
			}
			this.Slice = oSlice;
		}
		/// <summary>Configure the slice with a list of members. The dimensions of the members will be looked up</summary>
		/// <param name="oMembers">A list of members</param>
		public void SetupSlice(List<string> oMembers)
		{
			DimensionCollection oSlice = new DimensionCollection("slice");
			foreach (string mem in oMembers)
			{
				string strDim = m_oWorkbookSet.DataEngine.GetMemberProp(m_oConn, mem, "HIERARCHY_UNIQUE_NAME");
				Dimension oDim = m_oWorkbookSet.DataEngine.InitDimension(m_oConn, strDim);
				MemberSelection ms = CreateMemberSelection(mem);
				// A null selection still adds the hierarchy as a row with an empty Selection cell.
				if (ms != null)
				{
					oDim.MemberSelections.Add(ms);
				}
				oSlice.Add(oDim);
			}
			this.Slice = oSlice;
		}

		/// <summary>Configure the control from a dictionary of dimension names and selections</summary>
		/// <param name="newSelection"></param>
		public void SetupSlice(Dictionary<IVariable<string>, IVariable<string>> newSelection)
		{
			DimensionCollection oSlice = new DimensionCollection("slice");
			foreach (KeyValuePair<IVariable<string>, IVariable<string>> kvp in newSelection)
			{
				// A MetadataException drops only this entry, so an unknown hierarchy or member
				// leaves the rest of the slice intact. Other exceptions propagate.
				try
				{
					Dimension oDim = m_oWorkbookSet.DataEngine.InitDimension(m_oConn, kvp.Key.Value);
					MemberSelection ms;

					// Range variables keep the cell range as the selection rather than resolving a
					// member name.
					if (kvp.Value is RangeVariable<string> range)
					{
						ms = new MemberSelection(new RangeSelectionItem(range.Range), MemberSelectionType.Member);
					}
					else
					{
						ms = CreateMemberSelection(kvp.Value.Value);
					}
					if (ms != null)
					{
						oDim.MemberSelections.Add(ms);
					}
					oSlice.Add(oDim);
				}
				catch (MetadataException)
				{ /* do nothing */ }
			}
			this.Slice = oSlice;
		}

		private MemberSelection CreateMemberSelection(string memberName)
		{
			// A null or empty name means no selection, not an error.
			if(String.IsNullOrEmpty(memberName))
			{
				return null;
			}

			try
			{
				return new MemberSelection(m_oWorkbookSet.DataEngine.InitMember(m_oConn, memberName), MemberSelectionType.Member);
			}
			catch (MetadataException ex)
			{
				// Returning null after logging lets callers keep the hierarchy row without a
				// member.
				_logger.Error(ex, "{memberName} was not found.", memberName);
				return null;
			}
		}

		/// <summary>Pass the enabled state on to the grid</summary>
		protected override void OnEnabledChanged(EventArgs e)
		{
			base.OnEnabledChanged(e);
			gridSlice.Enabled = this.Enabled;
		}

		/// <summary>Get and set the slice as a DimensionCollection</summary>
		public DimensionCollection Slice
		{
			// Only rows with both a hierarchy and a selection are returned. The Dimension held in
			// the grid cell is changed in place, so its selections end up holding just the
			// Selection column's item.
			get
			{
				DimensionCollection dims = new DimensionCollection("slice");
				foreach (DataGridViewRow oRow in gridSlice.Rows)
				{
					// Column 0 holds the hierarchy, column 1 the selection. The new-row
					// placeholder has null in both and is skipped.
					Dimension oDim = oRow.Cells[0].Value as Dimension;
					if (oDim != null)
					{
						SelectionItem cell = oRow.Cells[1].Value as SelectionItem;
						if (cell != null)
						{
							oDim.MemberSelections.Clear();
							oDim.MemberSelections.Add(new MemberSelection(cell, MemberSelectionType.Member));
							dims.Add(oDim);
						}
					}
				}
				return dims;
			}

			set
			{
				// Each hierarchy is re-initialised from its unique name, so the grid never holds
				// the caller's Dimension objects. Only the first member selection of each is
				// carried over.
				gridSlice.Rows.Clear();
				foreach (Dimension dimNew in value)
				{
					Dimension oDim = m_oWorkbookSet.DataEngine.InitDimension(m_oConn, dimNew.UniqueName);
					SelectionItem cell = null;
					if (dimNew.MemberSelections.Count > 0)
					{
						// The selection is copied so edits in the grid do not reach the caller's
						// MemberSelection.
						MemberSelection sl = new MemberSelection();
						sl.CopyFrom(dimNew.MemberSelections[0]);
						cell = sl.Item;
						oDim.MemberSelections.Add(sl);
					}
					gridSlice.Rows.Add(new object[] { oDim, cell });
				}
			}
		}

		#region SliceChanged

		/// <summary>Event triggered when the dimensionality of the slicer changes (providing the dimension, and if provided, its selection.</summary>
		public event System.EventHandler<SliceChangedEventArgs> SliceChanged;
		/// <summary>Event handler for the dimension and/or selection member change event.</summary>
		/// <param name="sender">The object on which the event handler is used</param>
		/// <param name="e">Event arguments</param>
		protected void OnSliceChanged(object sender, DataGridViewCellEventArgs e)
		{
			// Reading the delegate into a local first means a handler removed after the null check
			// cannot cause a null call.
			System.EventHandler<SliceChangedEventArgs> evSliceChanged = this.SliceChanged;
			if (evSliceChanged != null)
			{
				Dimension oDim = gridSlice[0, e.RowIndex].Value as Dimension;
				SelectionItem cell = gridSlice[1, e.RowIndex].Value as SelectionItem;
				// A row with no hierarchy raises nothing. A row with a hierarchy raises the event
				// even when its selection is null.
				if (oDim != null)
				{
					evSliceChanged(this, new SliceChangedEventArgs(e.RowIndex, oDim, cell));
				}
			}
		}

		private void gridSlice_CellValueChanged(object sender, DataGridViewCellEventArgs e)
		{

		}

		/// <summary>Occurs when the edit is completed. If the dimension is changed
		/// but a member was not picked, the member is now deleted.</summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void gridSlice_CellEndEdit(object sender, DataGridViewCellEventArgs e)
		{
			// This only applies when the hierarchy column was edited. Header cells have a row
			// index of -1.
			if (e.ColumnIndex == 0 && gridSlice.ColumnCount > 1 && e.RowIndex >= 0)
			{
				// Have edited the dimension.
				if (gridSlice[1, e.RowIndex].Value != null)
				{
					// Clear the value.
					Dimension oDim = gridSlice[0, e.RowIndex].Value as Dimension;
					Member oMem = gridSlice[1, e.RowIndex].Value as Member;

					if (oMem != null && oDim != null)
					{
						// Make sure that the Value is not a member of the Dimension, then clear it.
						bool blnClear = true;
						// The member is kept only when its hierarchy matches the newly chosen one.
						// If the lookup fails or the name is empty, it is cleared. Selections that
						// are not a Member, such as ranges, are left alone.
						if (!string.IsNullOrEmpty(oMem.UniqueName))
						{
							try
							{
								if (m_oWorkbookSet.DataEngine.GetMemberProp(m_oConn, oMem.UniqueName, "HIERARCHY_UNIQUE_NAME") == oDim.UniqueName)
								{
									blnClear = false;
								}
							}
							catch (MetadataException)
							{/*just want to know it exists.*/}
						}
						if (blnClear)
						{
							gridSlice[1, e.RowIndex].Value = null;
						}
					}
				}
			}
		}

		/// <summary>Validation ended, will have to check if the value has changed</summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void gridSlice_CellValidated(object sender, DataGridViewCellEventArgs e)
		{
			// This fires after any cell validates, whether or not its value changed.
			if (e.RowIndex > -1 && e.ColumnIndex > -1)
			{
				OnSliceChanged(sender, e);
			}
		}

		#endregion  //SliceChanged

		#endregion  //Public methods and properties

		#region Delete Button
		private void gridSlice_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.ColumnIndex == DeleteButtonColumn.Index && e.RowIndex > -1)
			{
				// When the delete button cell has been clicked.
				DataGridViewRow oRowCurr = gridSlice.Rows[e.RowIndex];
				// The uncommitted new row cannot be removed from a DataGridView, so clicks on its
				// delete cell are ignored.
				if (!oRowCurr.IsNewRow)
					gridSlice.Rows.Remove(oRowCurr);
			}
		}
		#endregion  //Delete Button

		/// <summary>A class to hole the slice changed argument </summary>
		public class SliceChangedEventArgs
			: EventArgs
		{
			/// <summary>The index of the row of the slice changed</summary>
			public int Index { get; private set; }
			/// <summary>The dimension selected</summary>
			public Dimension Dimension { get; private set; }
			/// <summary>The member selection if set</summary>
			public SelectionItem SelectionItem { get; private set; }

			/// <summary>New instance of SliceChangedEventArgs</summary>
			/// <param name="idx">The row that was updated</param>
			/// <param name="dim">The dimension</param>
			/// <param name="sel">The member selection</param>
			internal SliceChangedEventArgs(int idx, Dimension dim, SelectionItem sel)
			{
				Index = idx;
				Dimension = dim;
				SelectionItem = sel;
			}
		}

		/// <summary>Whether or not to show delete and add rows buttons.</summary>
		public bool AllowEditingDimensionality
		{
			get { return _allowEditingDimensionality; }
			set
			{
				_allowEditingDimensionality = value;
				gridSlice.AllowUserToAddRows = _allowEditingDimensionality;
				// The indexes follow the designer's column order: 0 is the hierarchy, 2 is the
				// delete button.
				gridSlice.Columns[0].ReadOnly = !_allowEditingDimensionality;
				gridSlice.Columns[2].Visible = _allowEditingDimensionality;
			}
		}

		/// <summary>Fired when either an hierarchy or member selection is clicked to set the options for said selection.</summary>
		public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated
		{
			add
			{
				// A single subscription is attached to both columns, so remove must detach from
				// both as well.
				colDimension.OptionsUpdated += value;
				colMember.OptionsUpdated += value;
			}
			remove
			{
				colDimension.OptionsUpdated -= value;
				colMember.OptionsUpdated -= value;
			}
		}
	}
}
