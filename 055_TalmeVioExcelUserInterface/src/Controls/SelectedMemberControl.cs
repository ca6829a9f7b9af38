using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// This user control encapsulates information about a MemberSelection along with
	/// UI to change the MemberSelection.  It can be used to create a selection in the
	/// GridDef or related objects.
	/// </summary>
	public class SelectedMemberControl : BaseUserControl
	{
		private System.Windows.Forms.Button butDelete;
		private Button button2;
		private MemberSelectionTypeDDLB ddlbMemberSelection;
		private KpiSelectionTypeDDLB ddlbKpiSelection;
		private ContextMenuStrip mnuPopup;
		private ToolStripMenuItem mnuShowInTree;
		private IContainer components = null;


		/// <summary>Gets the MemberSelection</summary>
		public MemberSelection MemberSelection { get; private set; }

		/// <summary>
		/// Constructs a new SelectedMemberControl.
		/// </summary>
		/// <param name="oMemberSelection">The instance of the MemberSelection to display</param>
		/// <param name="oWorkbookSet">WorkbookSet this control will be used in</param>
		/// <param name="oWorkbook">Workbook this control will be used in</param>
		/// <param name="oConn">The relevant connection for the selection if known.  Used for auto complete and 
		/// for validating the selection is unambigious.</param>
		/// <param name="blnAllowMicrochart">Allow microcharts </param>
		/// <param name="blnShowMeasureNumberFormatting">Show measure number formatting options </param>
		/// <param name="strDimension">The Dimension the member selection belongs to </param>
		/// <param name="blnMemberSelectionsOnly">Only allow single member selections</param>
		/// <param name="blnAllowKpiCharts">Allow KPI charts </param>
		public SelectedMemberControl(MemberSelection oMemberSelection, WorkbookSet oWorkbookSet, Workbook oWorkbook, Connection oConn, bool blnAllowMicrochart, bool blnShowMeasureNumberFormatting, string strDimension, bool blnMemberSelectionsOnly, bool blnAllowKpiCharts)
		{
			InitializeComponent();
			// Needs mnuPopup, so it must follow InitializeComponent.
			BaseForm.UpdateControl(mnuPopup);

			MemberSelection = oMemberSelection;
			// A KPI selection and a member selection use separate drop-downs at the same location,
			// so exactly one is made visible.
			if (KpiSelectionTypeDDLB.IsKpi(oMemberSelection))
			{
				InitKpiDropdown(oWorkbookSet, oWorkbook, oConn, blnAllowKpiCharts);
				ddlbMemberSelection.Visible = false;
				ddlbKpiSelection.Visible = true;
			}
			else
			{
				ddlbMemberSelection.InitMemberSelectionDDLB(oMemberSelection, oWorkbookSet, oWorkbook, oConn, blnAllowMicrochart, blnShowMeasureNumberFormatting, strDimension);
				if (blnMemberSelectionsOnly)
				{
					// Set after the drop-down is initialised; limits the choices to a single
					// member.
					ddlbMemberSelection.ValidSelectionTypes = new List<MemberSelectionType> { MemberSelectionType.Member };
				}
				ddlbMemberSelection.Visible = true;
				ddlbKpiSelection.Visible = false;
			}
			// On very high DPI, the 24-pixel images replace the designer images of the delete and
			// drag buttons.
			if (WorkbookSet.VeryHighDpi)
			{
				butDelete.Image = Properties.Resources.delete_24;
				button2.Image = Properties.Resources.reorder_24;
			}
		}

		/// <summary>Gets or sets whether number formatting of measures is allowed</summary>
		[DefaultValue(true)]
		public bool ShowMeasureNumberFormatting
		{
			// Applies only to the member drop-down; the KPI drop-down does not read this setting.
			get => ddlbMemberSelection.ShowMeasureNumberFormatting;
			set => ddlbMemberSelection.ShowMeasureNumberFormatting = value;
		}

		/// <summary>
		/// Updates the user interface.
		/// </summary>
		public void UpdateControl()
		{
			// For items that are not a Member, the BackColor is left as it is.
			if (MemberSelection.Item is Member) //might be a GridMemberInfo class in which case we will ignore it.
			{
				Member member = (Member)MemberSelection.Item;
				if (member.IsValid)
				{
					// "Window" is the system colour, the same as the designer default
					// SystemColors.Window.
					BackColor = Color.FromName("Window");
				}
				else
				{
					BackColor = Color.Red;
				}
			}
		}

		//Allow dragging the control.
		private void button2_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				// The control itself is the drag data, so drop targets receive this
				// SelectedMemberControl. DoDragDrop blocks until the drop ends.
				DoDragDrop(this, DragDropEffects.Copy | DragDropEffects.Move);
			}
		}

		/// <summary>Occurs when the MemberSelection changes</summary>
		public event EventHandler MemberSelectionChanged;

		/// <summary>Raised to indicate that the MemberSelection changed</summary>
		/// <param name="e">Event arguments</param>
		protected virtual void OnMemberSelectionChanged(EventArgs e)
		{
			MemberSelectionChanged?.Invoke(this, e);
		}

		/// <summary>Occurs when the MemberSelection is deleted by the user</summary>
		public event EventHandler MemberSelectionDeleted;

		/// <summary>Raised to indicate to indicate the MemberSelection has been deleted</summary>
		/// <param name="e">Event arguments</param>
		protected virtual void OnMemberSelectionDeleted(EventArgs e)
		{
			MemberSelectionDeleted?.Invoke(this, e);
		}

		//Raise an event if the delete button is clicked.
		private void butDelete_Click(object sender, EventArgs e)
		{
			OnMemberSelectionDeleted(EventArgs.Empty);
		}

		//This event signifies that the menber selection has been updated.
		private void memberSelectionDDLB1_MemberSelectionChanged(object sender, EventArgs e)
		{
			// The existing MemberSelection is updated in place, so holders of the reference see
			// the change. The event is raised only after all four fields are set.
			MemberSelection.SelectionType = ddlbMemberSelection.SelectedItem.SelectionType;
			MemberSelection.Offset = ddlbMemberSelection.SelectedItem.Offset;
			MemberSelection.Offset2 = ddlbMemberSelection.SelectedItem.Offset2;
			MemberSelection.Item = ddlbMemberSelection.SelectedItem.Item;

			OnMemberSelectionChanged(EventArgs.Empty);
		}

		private void InitKpiDropdown(WorkbookSet oWorkbookSet, Workbook oWorkbook, Connection oConn, bool blnAllowKpiCharts)
		{
			ddlbKpiSelection.SetupKpi(oWorkbookSet, oConn, MemberSelection, blnAllowKpiCharts);
		}

		private void UpdateKpiSelection(object sender, EventArgs e)
		{
			// Only forwards the event; unlike the member path, no fields are copied here.
			OnMemberSelectionChanged(EventArgs.Empty);
		}

		/// <summary>Raised when the user wants to show a member selection in the filter manager</summary>
		public event EventHandler ShowInTree;
		private void OnShowInTree() 
		{
			ShowInTree?.Invoke(this, new EventArgs());
		}

		private void mnuPopup_Opening(object sender, CancelEventArgs e)
		{
			// Uses the same Member check as UpdateControl, so other item types cannot be shown in
			// the tree.
			mnuShowInTree.Enabled = MemberSelection.Item is Member;
		}

		private void mnuShowInTree_Click(object sender, EventArgs e)
		{
			OnShowInTree();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
			button2 = new Button();
			butDelete = new Button();
			ddlbMemberSelection = new MemberSelectionTypeDDLB();
			mnuPopup = new ContextMenuStrip(components);
			mnuShowInTree = new ToolStripMenuItem();
			ddlbKpiSelection = new KpiSelectionTypeDDLB();
			mnuPopup.SuspendLayout();
			SuspendLayout();
			// 
			// button2
			// 
			button2.BackColor = SystemColors.ButtonFace;
			button2.Dock = DockStyle.Right;
			button2.Image = Properties.Resources.drag;
			button2.Location = new Point(264, 0);
			button2.Name = "button2";
			button2.Size = new Size(21, 23);
			button2.TabIndex = 2;
			button2.UseVisualStyleBackColor = false;
			button2.MouseMove += new MouseEventHandler(button2_MouseMove);
			// 
			// butDelete
			// 
			butDelete.BackColor = SystemColors.ButtonFace;
			butDelete.Dock = DockStyle.Right;
			butDelete.Image = Properties.Resources.delete2;
			butDelete.Location = new Point(244, 0);
			butDelete.Name = "butDelete";
			butDelete.Size = new Size(20, 23);
			butDelete.TabIndex = 1;
			butDelete.UseVisualStyleBackColor = false;
			butDelete.Click += new EventHandler(butDelete_Click);
			// 
			// ddlbMemberSelection
			// 
			ddlbMemberSelection.BorderStyle = BorderStyle.Fixed3D;
			ddlbMemberSelection.ContextMenuStrip = mnuPopup;
			ddlbMemberSelection.Dock = DockStyle.Fill;
			ddlbMemberSelection.Location = new Point(0, 0);
			ddlbMemberSelection.MaximumSize = new Size(1000, 1000);
			ddlbMemberSelection.MinimumSize = new Size(4, 4);
			ddlbMemberSelection.Name = "ddlbMemberSelection";
			ddlbMemberSelection.Size = new Size(244, 23);
			ddlbMemberSelection.TabIndex = 3;
			ddlbMemberSelection.MemberSelectionChanged += new EventHandler(memberSelectionDDLB1_MemberSelectionChanged);
			// 
			// mnuPopup
			// 
			mnuPopup.Items.AddRange(new ToolStripItem[] { mnuShowInTree });
			mnuPopup.Name = "mnuPopup";
			mnuPopup.Size = new Size(161, 26);
			mnuPopup.Opening += new CancelEventHandler(mnuPopup_Opening);
			// 
			// mnuShowInTree
			// 
			mnuShowInTree.Name = "mnuShowInTree";
			mnuShowInTree.Size = new Size(160, 22);
			mnuShowInTree.Text = "mnuShowInTree";
			mnuShowInTree.Click += new EventHandler(mnuShowInTree_Click);
			// 
			// ddlbKpiSelection
			// 
			ddlbKpiSelection.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			ddlbKpiSelection.Location = new Point(0, 0);
			ddlbKpiSelection.MaximumSize = new Size(1000, 1000);
			ddlbKpiSelection.MinimumSize = new Size(4, 0);
			ddlbKpiSelection.Name = "ddlbKpiSelection";
			ddlbKpiSelection.Size = new Size(239, 21);
			ddlbKpiSelection.TabIndex = 4;
			ddlbKpiSelection.MemberSelectionChanged += new EventHandler(UpdateKpiSelection);
			// 
			// SelectedMemberControl
			// 
			AutoScaleDimensions = new SizeF(6f, 13f);
			BackColor = SystemColors.Window;
			Controls.Add(ddlbMemberSelection);
			Controls.Add(butDelete);
			Controls.Add(button2);
			Controls.Add(ddlbKpiSelection);
			Margin = new Padding(0);
			Name = "SelectedMemberControl";
			Size = new Size(285, 23);
			mnuPopup.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}
