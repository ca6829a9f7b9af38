/*
 * A user control that chains three pickers: a hierarchy, a member within it, and a selection type
 * built from that member. InitMemberSetControl must run before the pickers are used, because it
 * gives the hierarchy picker its data engine, connection and settings. Picking a hierarchy reloads
 * or clears the member picker. Picking a member reloads or clears the selection picker and then
 * raises MemberSetChanged. A change in the selection picker also raises MemberSetChanged.
 * Hierarchy and Selection read their values straight from the child pickers, so they hold no
 * separate copy.
 */
using System;

using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public class MemberSetControl : BaseUserControl
	{
		#region Fields
		/// <summary>
		/// Null until InitMemberSetControl runs; the selection handlers pass these three fields on
		/// to the child pickers.
		/// </summary>
		private WorkbookSet _workbookSet = null;
		private Workbook _workbook = null;		
		private Connection _connection = null;
		private HierarchyTreeViewComboBoxWithMeasureGroup _hierarchyCombobox;
		private MemberDDLBWithRangePicker _memberCombobox;
		private MemberSelectionTypeDDLB _selectionCombobox;
		#endregion


		#region Events

		public event EventHandler MemberSetChanged;
		protected virtual void OnMemberSetChanged( EventArgs e )
		{
			// Copies the delegate to a local first, so a subscriber that detaches between the null
			// check and the call cannot cause a null invocation.
			var handler = MemberSetChanged;
			if( handler != null )
			{
				handler( this, e );
			}
		}

		#endregion

		public string Hierarchy
		{
			get
			{
				return _hierarchyCombobox.UniqueName;
			}
		}

		public MemberSelection Selection
		{
			get
			{
				return _selectionCombobox.SelectedItem;
			}
		}

		/// <summary>
		/// Whether the member selection control when setting a new selection shows measure number formats as an option. i.e. Manual
		/// </summary>
		[System.ComponentModel.DefaultValue(true)]
		public bool ShowMeasureNumberFormatting
		{
			get
			{
				return _selectionCombobox.ShowMeasureNumberFormatting;
			}

			set
			{
				_selectionCombobox.ShowMeasureNumberFormatting = value;
			}
		}
		private System.ComponentModel.IContainer components = null;

		public MemberSetControl()
		{
			InitializeComponent();
			_hierarchyCombobox.CloseOnFirstClick = true;
		}


		public void InitMemberSetControl( WorkbookSet workbookSet, Workbook workbook, Connection connection )
		{
			_workbookSet = workbookSet;
			_workbook = workbook;
			_connection = connection;
			
			// Dereferences workbookSet with no check, so it must not be null. The cube property
			// lookup result is passed as the only entry of a one-element array.
			_hierarchyCombobox.SetOlapContext( _workbookSet.DataEngine, _connection, _workbookSet.UserSettings, new string[] { _workbookSet.DataEngine.GetCubeProp( _connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" ) } );
		}

		private void _hierarchyCombobox_SelectionChanged( object sender, EventArgs e )
		{
			// An empty or null hierarchy name clears the member list instead of asking the engine
			// for members of no hierarchy.
			if( String.IsNullOrEmpty( _hierarchyCombobox.UniqueName ) )
			{
				_memberCombobox.Clear();
			}
			else
			{
				_memberCombobox.SetOlapContext( _workbookSet, _connection, _hierarchyCombobox.UniqueName, null );
			}
		}

		private void _memberCombobox_SelectionChanged( object sender, EventArgs e )
		{
			// Tests the hierarchy, not the member, so clearing the hierarchy also clears the
			// selection picker.
			if( String.IsNullOrEmpty( _hierarchyCombobox.UniqueName ) )
			{
				_selectionCombobox.Clear();
			}
			else
			{
				MemberSelection oselection = _memberCombobox.GetMemberSelection();
				if( oselection == null )
				{
					_selectionCombobox.Clear();
				}
				else
				{
					// Passes the value ShowMeasureNumberFormatting has at this moment; setting the
					// property later does not rebuild a picker that is already loaded.
					_selectionCombobox.InitMemberSelectionDDLB( oselection, _workbookSet, _workbook, _connection, false, ShowMeasureNumberFormatting, _hierarchyCombobox.UniqueName );
				}
			}
			// Raised after all three branches, so listeners are also told when the set is cleared.
			OnMemberSetChanged( EventArgs.Empty );
		}

		private void _selectionCombobox_MemberSelectionChanged( object sender, EventArgs e )
		{
			OnMemberSetChanged( EventArgs.Empty );
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._hierarchyCombobox = new HierarchyTreeViewComboBoxWithMeasureGroup();
			this._memberCombobox = new MemberDDLBWithRangePicker();
			this._selectionCombobox = new MemberSelectionTypeDDLB();
			System.Windows.Forms.Label _hierarchyLabel;
			System.Windows.Forms.Label _memberLabel;
			System.Windows.Forms.Label _selectionLabel;
			_hierarchyLabel = new System.Windows.Forms.Label();
			_memberLabel = new System.Windows.Forms.Label();
			_selectionLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// _hierarchyLabel
			// 
			_hierarchyLabel.AutoSize = true;
			_hierarchyLabel.Dock = System.Windows.Forms.DockStyle.Top;
			_hierarchyLabel.Location = new System.Drawing.Point(0, 0);
			_hierarchyLabel.Name = "_hierarchyLabel";
			_hierarchyLabel.Padding = new System.Windows.Forms.Padding( 0, 3, 0, 3 );
			_hierarchyLabel.Size = new System.Drawing.Size( 90, 19 );
			_hierarchyLabel.TabIndex = 0;
			_hierarchyLabel.Text = "memSetHierarchy";
			// 
			// _memberLabel
			// 
			_memberLabel.AutoSize = true;
			_memberLabel.Dock = System.Windows.Forms.DockStyle.Top;
			_memberLabel.Location = new System.Drawing.Point(0, 40);
			_memberLabel.Name = "_memberLabel";
			_memberLabel.Padding = new System.Windows.Forms.Padding( 0, 3, 0, 3 );
			_memberLabel.Size = new System.Drawing.Size( 83, 19 );
			_memberLabel.TabIndex = 2;
			_memberLabel.Text = "memSetMember";
			// 
			// _selectionLabel
			// 
			_selectionLabel.AutoSize = true;
			_selectionLabel.Dock = System.Windows.Forms.DockStyle.Top;
			_selectionLabel.Location = new System.Drawing.Point(0, 80);
			_selectionLabel.Name = "_selectionLabel";
			_selectionLabel.Padding = new System.Windows.Forms.Padding( 0, 3, 0, 3 );
			_selectionLabel.Size = new System.Drawing.Size( 61, 19 );
			_selectionLabel.TabIndex = 4;
			_selectionLabel.Text = "memSetSet";
			// 
			// _hierarchyCombobox
			// 
			this._hierarchyCombobox.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
			this._hierarchyCombobox.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
			this._hierarchyCombobox.Dock = System.Windows.Forms.DockStyle.Top;
			this._hierarchyCombobox.DropDownHeight = 159;
			this._hierarchyCombobox.FormattingEnabled = true;
			this._hierarchyCombobox.IntegralHeight = false;
			this._hierarchyCombobox.Location = new System.Drawing.Point(0, 19);
			this._hierarchyCombobox.Name = "_hierarchyCombobox";
			this._hierarchyCombobox.Size = new System.Drawing.Size( 503, 21 );
			this._hierarchyCombobox.TabIndex = 1;
			this._hierarchyCombobox.SelectionChanged += new System.EventHandler( this._hierarchyCombobox_SelectionChanged );
			// 
			// _memberCombobox
			// 
			this._memberCombobox.AutoCompleteCustomSource = null;
			this._memberCombobox.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
			this._memberCombobox.Dock = System.Windows.Forms.DockStyle.Top;
			this._memberCombobox.Location = new System.Drawing.Point(0, 59);
			this._memberCombobox.MaximumSize = new System.Drawing.Size( 30000, 21 );
			this._memberCombobox.MinimumSize = new System.Drawing.Size( 0, 21 );
			this._memberCombobox.Name = "_memberCombobox";
			this._memberCombobox.ShowKpis = false;
			this._memberCombobox.Size = new System.Drawing.Size( 503, 21 );
			this._memberCombobox.TabIndex = 3;
			this._memberCombobox.SelectionChanged += new System.EventHandler( this._memberCombobox_SelectionChanged );
			// 
			// _selectionCombobox
			// 
			this._selectionCombobox.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this._selectionCombobox.Dock = System.Windows.Forms.DockStyle.Top;
			this._selectionCombobox.Location = new System.Drawing.Point(0, 99);
			this._selectionCombobox.MaximumSize = new System.Drawing.Size( 1000, 20 );
			this._selectionCombobox.MinimumSize = new System.Drawing.Size( 4, 20 );
			this._selectionCombobox.Name = "_selectionCombobox";
			this._selectionCombobox.Size = new System.Drawing.Size( 503, 20 );
			this._selectionCombobox.TabIndex = 5;
			this._selectionCombobox.MemberSelectionChanged += new System.EventHandler( this._selectionCombobox_MemberSelectionChanged );
			// 
			// MemberSetControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.Controls.Add( this._selectionCombobox );
			this.Controls.Add( _selectionLabel );
			this.Controls.Add( this._memberCombobox );
			this.Controls.Add( _memberLabel );
			this.Controls.Add( this._hierarchyCombobox );
			this.Controls.Add( _hierarchyLabel );
			this.Name = "MemberSetControl";
			this.Size = new System.Drawing.Size( 503, 128 );
			this.ResumeLayout( false );
			this.PerformLayout();

		}
		#endregion

	}
}
