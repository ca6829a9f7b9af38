/*
 * A dialog for choosing members of one hierarchy, with the available members listed on the left
 * and the current selections on the right. Every public constructor sets itself up through
 * SetContext, which saves the hierarchy's XML so that Cancel, or closing the window, can write it
 * back and undo any edits. A double-click copies the list's selected nodes to the right side, and
 * a custom selection is added straight to the hierarchy's MemberSelections. OK updates report
 * links when the picker was opened for a linked report, and publishes the first selection's unique
 * name and caption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.MemberSelections;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public partial class SimpleMemberPicker : BaseForm
    {
        #region Declarations
        /// <summary>
        /// Hierarchy XML saved when the picker opens; CancelChanges restores it.
        /// </summary>
        private string _savedHierarchyXml;
        private TalmeVio.Excel.Model.WorkbookSet _workbookSet;
        private Workbook _workbook;
        /// <summary>
        /// Only set by the linked-report constructor; OK uses it to decide whether links need
        /// updating.
        /// </summary>
        private TalmeVio.Model.ILinkedReport _linkedReport;
        private Dimension _hierarchy;
        private Report _report;
        private IEnumerable<MemberNode> _prepopulatedmems;
        #endregion

        #region Constructor - Dispose
        /// <summary>
        /// Every public constructor chains here, so the controls exist before SetContext configures
        /// them.
        /// </summary>
        private SimpleMemberPicker()
        {
            InitializeComponent();

            UpdateForm(this);
        }
      
        public SimpleMemberPicker(WorkbookSet workbookSet, Workbook workbook, TalmeVio.Model.ILinkedReport linkedReport, Dimension hierarchy) : this()
        {
            _linkedReport = linkedReport;
            // The connection comes from the linked report's own report.
            SetContext(workbookSet, workbook, linkedReport.Report.Connection, hierarchy);
        }

        public SimpleMemberPicker(WorkbookSet wbs, Workbook wb, Connection conn, string hierarchy) : this()
        {
            // The hierarchy is resolved by name through the workbook set's data engine.
            Dimension dim = wbs.DataEngine.InitDimension(conn, hierarchy);
            SetContext(wbs, wb, conn, dim);
        }

        /// <summary>
        /// The given members are added to the selection as if dragged across from the list.
        /// </summary>
        public SimpleMemberPicker(WorkbookSet wbs, Workbook wb, Report report, Dimension dim, IEnumerable<MemberNode> members) : this()
        {
            _workbookSet = wbs;
            _workbook = wb;
            _report = report;
            _hierarchy = dim;
            _prepopulatedmems = members;
            SetContext(wbs, wb, report.Connection, dim);
            // These run after SetContext, so the control already holds the hierarchy's existing
            // selections, and the given members are added after them.
            _selectedMembersControl.AddItems(members.Select(m => new OlapTreeNode(m)).ToArray());
        }

        private void SetContext(WorkbookSet workbookSet, Workbook workbook, Connection conn, Dimension hierarchy)
        {
            // Saved before any control can change the hierarchy.
            _savedHierarchyXml = hierarchy.Xml;

            _hierarchy = hierarchy;

            _workbookSet = workbookSet;
            _workbook = workbook;

            // Appends the caption to the current title, for example "Picker" with caption "Region"
            // becomes "Picker - Region".
            Text = Text + " - " + hierarchy.Caption;

            _simpleOlapMemberList.SetContext(workbookSet, workbook, conn, hierarchy);
            _selectedMembersControl.InitSelectedMembers(workbookSet, workbook, conn, hierarchy, hierarchy.MemberSelections);
        }
        #endregion

        private void _simpleOlapMemberList_DoubleClick(object sender, EventArgs e)
        {
            SimulateDragAcross();
        }
   
        private void SimulateDragAcross()
        {
            // The list selection is cleared after copying, so a later double-click doesn't add the
            // same nodes again.
            _selectedMembersControl.AddItems(_simpleOlapMemberList.GetSelectedNodes());
            _simpleOlapMemberList.ClearSelection();
        }

        private void _simpleOlapMemberList_CustomSelection(object sender, MemberEventArgs e)
        {
            // For a single-member hierarchy, the new selection replaces any earlier one instead of
            // being added to it.
            if (_hierarchy.SingleMembers)
            {
                _hierarchy.MemberSelections.Clear();
            }

            // The selection type is worked out from the unique name, or from the caption when the
            // unique name is empty; the control is then refreshed to show the new selection.
            _hierarchy.MemberSelections.Add(new MemberSelection(e.Item, _hierarchy.MemberSelections.GetNextMemberSelectionType(string.IsNullOrEmpty(e.Item.UniqueName) ? e.Item.Caption : e.Item.UniqueName), 0));
            _selectedMembersControl.UpdateSelectedMembers(null);
        }

        #region Button Clicks
        /// <summary>Puts the hierarchy's selections back as they were when the picker opened.</summary>
        private void CancelChanges()
        {
            // Nothing is restored when SetContext never ran.
            if (_hierarchy != null && _savedHierarchyXml != null)
            {
                // The saved XML is loaded again inside an UnknownElementReader scope built on the
                // workbook's ReadCustomXml.
                using (new TalmeVio.Xml.Serialization.UnknownElementReader(_workbook.ReadCustomXml))
                {
                    _hierarchy.Xml = _savedHierarchyXml;
                }
            }
        }

        private void _cancelButton_Click(object sender, EventArgs e)
        {
            CancelChanges();
        }

        private void SimpleMemberPicker_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing with the window's close box is treated like Cancel and undoes the edits.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                CancelChanges();
            }
        }

        public string SelectedMember { get; private set; }

        public string SelectedCaption { get; private set; }

        private void _okButton_Click(object sender, EventArgs e)
        {
            if (_linkedReport != null)
            {
                ReportLinkController rlc = new ReportLinkController(_workbook);
                rlc.UpdateCustomSelectionLinks(_linkedReport);
            }

            // Only the first selection is published; if there are none, both properties keep their
            // earlier values, which are null unless they were set before.
            var member = _hierarchy.MemberSelections.FirstOrDefault();
            if(member != null)
            {
                SelectedMember = member.Item.UniqueName;
                SelectedCaption = member.Item.Caption;
            }
            // Setting DialogResult closes the form when it is shown modally.
            DialogResult = DialogResult.OK;
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer's components container before the base form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout. The selected-members control starts disabled, and Cancel's
        /// DialogResult.Cancel closes the form after its click handler has undone the edits.
        /// </summary>
        private void InitializeComponent()
        {
            _cancelButton = new System.Windows.Forms.Button();
            _okButton = new System.Windows.Forms.Button();
            _selectedMembersControl = new TalmeVio.Excel.UserInterface.Controls.SelectedMembersControl();
            _splitContainer = new System.Windows.Forms.SplitContainer();
            _simpleOlapMemberList = new TalmeVio.Excel.UserInterface.Controls.MemberSelections.SimpleMemberListWithRangeSelector();
            ((System.ComponentModel.ISupportInitialize)(_splitContainer)).BeginInit();
            _splitContainer.Panel1.SuspendLayout();
            _splitContainer.Panel2.SuspendLayout();
            _splitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 347);
            // 
            // _cancelButton
            // 
            _cancelButton.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            _cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _cancelButton.Location = new System.Drawing.Point(481, 339);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new System.Drawing.Size(75, 23);
            _cancelButton.TabIndex = 2;
            _cancelButton.Text = "Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            _cancelButton.Click += new System.EventHandler(this._cancelButton_Click);
            // 
            // _okButton
            // 
            _okButton.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            _okButton.Location = new System.Drawing.Point(400, 339);
            _okButton.Name = "_okButton";
            _okButton.Size = new System.Drawing.Size(75, 23);
            _okButton.TabIndex = 1;
            _okButton.Text = "OK";
            _okButton.UseVisualStyleBackColor = true;
            _okButton.Click += new System.EventHandler(this._okButton_Click);
            // 
            // _selectedMembersControl
            // 
            _selectedMembersControl.AllowDrop = true;
            _selectedMembersControl.AllowMicroCharts = false;
            _selectedMembersControl.AutoScroll = true;
            _selectedMembersControl.BackColor = System.Drawing.SystemColors.Window;
            _selectedMembersControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _selectedMembersControl.Dock = System.Windows.Forms.DockStyle.Fill;
            _selectedMembersControl.Enabled = false;
            _selectedMembersControl.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            _selectedMembersControl.Location = new System.Drawing.Point(0, 0);
            _selectedMembersControl.Name = "_selectedMembersControl";
            _selectedMembersControl.ShowMeasureNumberFormatting = false;
            _selectedMembersControl.Size = new System.Drawing.Size(307, 321);
            _selectedMembersControl.TabIndex = 0;
            _selectedMembersControl.WrapContents = false;
            // 
            // _splitContainer
            // 
            _splitContainer.Anchor = (System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            _splitContainer.Location = new System.Drawing.Point(12, 12);
            _splitContainer.Name = "_splitContainer";
            // 
            // _splitContainer.Panel1
            // 
            _splitContainer.Panel1.Controls.Add(_simpleOlapMemberList);
            // 
            // _splitContainer.Panel2
            // 
            _splitContainer.Panel2.Controls.Add(_selectedMembersControl);
            _splitContainer.Size = new System.Drawing.Size(544, 321);
            _splitContainer.SplitterDistance = 233;
            _splitContainer.TabIndex = 0;
            // 
            // _simpleOlapMemberList
            // 
            _simpleOlapMemberList.Dock = System.Windows.Forms.DockStyle.Fill;
            _simpleOlapMemberList.Location = new System.Drawing.Point(0, 0);
            _simpleOlapMemberList.Name = "_simpleOlapMemberList";
            _simpleOlapMemberList.Size = new System.Drawing.Size(233, 321);
            _simpleOlapMemberList.TabIndex = 0;
            _simpleOlapMemberList.CustomSelection += new System.EventHandler<MemberEventArgs>(delegate (object sender, MemberEventArgs e) { _simpleOlapMemberList_CustomSelection(sender, e); });
            _simpleOlapMemberList.DoubleClick += new System.EventHandler(this._simpleOlapMemberList_DoubleClick);
            // 
            // SimpleMemberPicker
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(568, 374);
            this.Controls.Add(_splitContainer);
            this.Controls.Add(_okButton);
            this.Controls.Add(_cancelButton);
            this.Name = "SimpleMemberPicker";
            this.Text = "SimpleMemberPicker";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SimpleMemberPicker_FormClosed);
            this.Controls.SetChildIndex(_cancelButton, 0);
            this.Controls.SetChildIndex(_okButton, 0);
            this.Controls.SetChildIndex(_splitContainer, 0);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            _splitContainer.Panel1.ResumeLayout(false);
            _splitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(_splitContainer)).EndInit();
            _splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Designer container that Dispose releases.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Button _okButton;
        private TalmeVio.Excel.UserInterface.Controls.SelectedMembersControl _selectedMembersControl;
        private System.Windows.Forms.SplitContainer _splitContainer;
        private SimpleMemberListWithRangeSelector _simpleOlapMemberList;
    }
}
