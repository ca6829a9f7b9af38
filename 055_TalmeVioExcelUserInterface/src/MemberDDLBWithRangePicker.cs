/*
 * Combines a member tree combo box with an Excel range-picker button, so the selection is either
 * an OLAP member or a worksheet range. IsRange records which one: picking from the tree clears it,
 * while picking a range or setting Range sets it and copies the address into the combo text. Typed
 * text is checked as an address on validation. Text and the selection getters branch on IsRange,
 * and GetSelectionItem returns null until SetOlapContext has stored a workbook set and a
 * connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Model;
using TalmeVio.View;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface
{
	public class MemberDDLBWithRangePicker : UserControl
	{
		/// <summary>
		/// The combo text at the last tree pick; CheckIfRangeWasTyped compares the current text
		/// against it to tell whether the user has typed since.
		/// </summary>
		private string _lastTreePickedMemberCaption;
		private MemberTreeViewComboBox ddlbMemberTree;
		private ExcelRangePicker butRange;
		protected WorkbookSet WorkbookSet { get; private set; } 
		protected Connection Connection { get; private set; }
		private IContainer components = null;

		public MemberDDLBWithRangePicker() 
		{
			InitializeComponent();
			ddlbMemberTree.CloseOnFirstClick = true;
		}

		public void SetOlapContext(WorkbookSet oWorkbookSet, Connection connection, string hierarchyUniqueName, Workbook workbook = null)
		{
			WorkbookSet = oWorkbookSet;
			Connection = connection;
			ddlbMemberTree.SetOlapContext(oWorkbookSet.DataEngine, connection, hierarchyUniqueName, oWorkbookSet.UserSettings, workbook);
			butRange.InitExcelRangePicker(oWorkbookSet, true);
		}

		public List<OlapObjectType> UnselectableNodeTypes
		{
			get
			{
				return ddlbMemberTree.TreeView.UnselectableNodeTypes;
			}
		}

		/// <summary>
		/// Is the range selector visible at all?
		/// </summary>
		[DefaultValue(true)]
		public bool RangeSelectorVisible
		{
			get
			{
				return butRange.Visible;
			}
			set
			{
				butRange.Visible = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to show the KPIs in the hierarchies.
		/// </summary>
		[DefaultValue(true)]
		public bool ShowKpis
		{
			get
			{
				return ddlbMemberTree.ShowKpis;
			}
			set
			{
				ddlbMemberTree.ShowKpis = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to show the Slicers.
		/// </summary>
		[DefaultValue(false)]
		public bool ShowSlicers
		{
			get
			{
				return ddlbMemberTree.ShowSlicers;
			}
			set
			{
				ddlbMemberTree.ShowSlicers = value;
			}
		}

		/// <summary>
		/// Can we select just a single cell in the ExcelRangePicker?
		/// </summary>
		[DefaultValue(false)]
		public bool SingleCellSelection
		{
			get
			{
				return butRange.SingleCellSelection;
			}
			set
			{
				butRange.SingleCellSelection = value;
			}
		}

		public OlapAutoCompleteSource AutoCompleteCustomSource
		{
			get
			{
				return ddlbMemberTree.AutoCompleteCustomSource;
			}
			set
			{
				ddlbMemberTree.AutoCompleteCustomSource = value;
			}
		}

		public AutoCompleteMode AutoCompleteMode
		{
			get
			{
				return ddlbMemberTree.AutoCompleteMode;
			}
			set
			{
				ddlbMemberTree.AutoCompleteMode = value;
			}
		}

		public void Clear()
		{
			ddlbMemberTree.Clear();
			butRange.Clear();
			IsRange = false;
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsRange { get; private set; }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override string Text
		{
			get
			{
				// In range mode the getter returns the picker's address, otherwise the combo text;
				// the setter writes only the combo and leaves IsRange unchanged.
				return IsRange ? butRange.SelectionAddress : ddlbMemberTree.Text;
			}
			set
			{
				ddlbMemberTree.Text = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string UniqueName
		{
			get
			{
				return ddlbMemberTree.UniqueName;
			}
			internal set
			{
				ddlbMemberTree.UniqueName = value;
			}
		}

		public event EventHandler SelectionChanged;
		protected virtual void OnSelectionChanged()
		{
			if (SelectionChanged != null)
			{
				SelectionChanged(this, EventArgs.Empty);
			}
		}

		protected void SetDropDownWidth(int width)
		{
			ddlbMemberTree.DropDownWidth = width;
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TalmeVio.Model.Range Range
		{
			get
			{
				return butRange.SelectionRange;
			}
			set
			{
				// A null value is ignored, so any earlier range and range mode are kept; a
				// non-null value is converted to the Excel model range before it goes to the
				// picker.
				if (value != null)
				{
					Excel.Model.Range excelRange = Excel.Model.Range.Convert(value);
					butRange.SetSelection(excelRange);
					IsRange = true;
					ddlbMemberTree.Text = butRange.SelectionAddress;
				}
			}
		}

		public bool HasSelection
		{
			get
			{
				// True when a member unique name is set or when in range mode.
				return !string.IsNullOrEmpty(UniqueName) || IsRange;
			}
		}

		private void ddlbMemberTree_SelectionChanged(object sender, EventArgs e)
		{
			// Remembers the picked caption so that validation later skips the range check unless
			// the text has been edited.
			_lastTreePickedMemberCaption = ddlbMemberTree.Text;
			IsRange = false;
			OnSelectionChanged();
		}

		private void butRange_RangeSelected(object sender, EventArgs e)
		{
			IsRange = true;
			// Shows the address in the combo so that Text and the visible box agree.
			ddlbMemberTree.Text = butRange.SelectionAddress;
			OnSelectionChanged();
		}

		public void CheckIfRangeWasTyped()
		{
			// Unchanged text skips the check, so a member caption that only looks like an address
			// is not taken as a range.
			if (_lastTreePickedMemberCaption == ddlbMemberTree.Text)
			{
				// didn't type, so do nothing
			}
			else
			{
				// text has changed, check to see if it is a range
				butRange.CheckTypedAddress(ddlbMemberTree.Text);
			}
		}

		private void ddlbMemberTree_Validating(object sender, CancelEventArgs e)
		{
			CheckIfRangeWasTyped();
		}

		private void ddlbMemberTree_KeyDown(object sender, KeyEventArgs e)
		{
			// In range mode F4 cycles the $ markers of the typed address, writes the address back
			// using the new row and column flags, and re-checks it.
			if (e.KeyCode == Keys.F4)
			{
				//check to see valid range has been selected and ddl is in range selection mode
				if (RangeSelectorVisible && IsRange && !string.IsNullOrEmpty(Text))
				{
					Excel.Model.Worksheet sheet = WorkbookSet.GetWorksheet();
					TalmeVio.Model.Range rng = sheet.EvaluateRangeAndDollaring(Text);
					if (rng != null)
					{
						rng.CycleDollaring();

						ddlbMemberTree.Text = rng.GetAddress(rng.RowAbsolute, rng.ColumnAbsolute, rng.SheetNameInAddress);
						
						// update the selection
						CheckIfRangeWasTyped();

						if (IsRange)
						{
							// The key is marked handled only while range mode holds, so the
							// combo's own F4 handling does not also run.
							e.Handled = true;
						}
					}
				}
			}
		}

		/// <summary>Gets the options that determine which OLAP objects are returned in the tree structure.</summary>
		public OlapNodeOptions Options
		{
			get
			{
				return ddlbMemberTree?.Options;
			}
		}

		/// <summary>Occurs when the options are updated.</summary>
		public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated
		{
			add
			{
				ddlbMemberTree.OptionsUpdated += value;
			}
			remove
			{
				ddlbMemberTree.OptionsUpdated -= value;
			}
		}

		internal SelectionItem GetSelectionItem()
		{
			// Returns null until SetOlapContext has supplied both a workbook set and a connection.
			if (WorkbookSet == null || Connection == null)
			{
				return null;
			}
			else if (IsRange)
			{
				return new RangeSelectionItem(Range);
			}
			else
			{
				return ddlbMemberTree.GetSelectionItem();
			}
		}

		internal void SetSelectionItem(SelectionItem selectionItem)
		{
			if (selectionItem == null)
			{
				// A null item clears the member unique name.
				UniqueName = null;
			}
			else if (selectionItem is RangeSelectionItem)
			{
				Range = ((RangeSelectionItem)selectionItem).Range;
			}
			else
			{
				ddlbMemberTree.SetSelectionItem(selectionItem);
			}
		}

		internal MemberSelection GetMemberSelection()
		{
			SelectionItem sel = GetSelectionItem();
			if (sel == null)
			{
				return null;
			}
			else
			{
				return new MemberSelection(sel, MemberSelectionType.Member, 0);
			}
		}

		internal IVariable<string> GetSelectionAsStringVariable()
		{
			if (IsRange)
			{
				return new StringRangeVariable(Range);
			}
			else
			{
				return new StringVariable(UniqueName);
			}
		}

		internal string GetSelectionForFormula()
		{
			if (IsRange)
			{
				// All three flags are true, giving an address with the sheet name and absolute row
				// and column, such as Sheet1!$A$1.
				return Range.GetAddress(true, true, true);
			}
			else
			{
				return SpreadsheetCommon.MakeStringForFormula(UniqueName);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The combo fills the control, and a 25-pixel button that starts disabled is docked on the
		/// right; equal minimum and maximum heights keep the control 21 pixels high.
		/// </summary>
		private void InitializeComponent()
		{
			this.ddlbMemberTree = new TalmeVio.Excel.UserInterface.MemberTreeViewComboBox();
			this.butRange = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
			this.SuspendLayout();
			// 
			// ddlbMemberTree
			// 
			this.ddlbMemberTree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ddlbMemberTree.DropDownHeight = 159;
            this.ddlbMemberTree.FormattingEnabled = true;
			this.ddlbMemberTree.IntegralHeight = false;
			this.ddlbMemberTree.Location = new System.Drawing.Point(0, 0);
			this.ddlbMemberTree.Name = "ddlbMemberTree";
			this.ddlbMemberTree.Size = new System.Drawing.Size(139, 21);
			this.ddlbMemberTree.TabIndex = 0;
			this.ddlbMemberTree.SelectionChanged += new System.EventHandler(this.ddlbMemberTree_SelectionChanged);
			this.ddlbMemberTree.Validating += new System.ComponentModel.CancelEventHandler(this.ddlbMemberTree_Validating);
			this.ddlbMemberTree.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ddlbMemberTree_KeyDown);
			// 
			// butRange
			// 
			this.butRange.AllowResizeableControlSelection = false;
			this.butRange.Dock = System.Windows.Forms.DockStyle.Right;
			this.butRange.Enabled = false;
			this.butRange.Location = new System.Drawing.Point(139, 0);
			this.butRange.Name = "butRange";
			this.butRange.ShowTextbox = false;
			this.butRange.Size = new System.Drawing.Size(25, 21);
			this.butRange.TabIndex = 1;
			this.butRange.RangeSelected += new System.EventHandler(this.butRange_RangeSelected);
			// 
			// MemberDDLBWithRangePicker
			// 
			this.Controls.Add(this.ddlbMemberTree);
			this.Controls.Add(this.butRange);
			this.MaximumSize = new System.Drawing.Size(30000, 21);
			this.MinimumSize = new System.Drawing.Size(0, 21);
			this.Name = "MemberDDLBWithRangePicker";
			this.Size = new System.Drawing.Size(164, 21);
			this.ResumeLayout(false);

		}
	}
}
