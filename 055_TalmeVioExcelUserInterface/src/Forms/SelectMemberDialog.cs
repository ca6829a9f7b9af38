/*
 * Shows a hierarchy tree so the user can pick a single level or member and get back its unique
 * name. Selecting a level or member node records its unique name and enables OK, and any other
 * node disables OK. Search opens MemberSearch in single-select mode on the tree's current
 * connection and hierarchy, and a pick there closes this dialog with OK. Callers read the result
 * from UniqueName or from ShowDialog's out parameter. The tree gets its content only after the
 * OLAP context is set, either by the four-argument constructor or by SetOlapContext.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Excel.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public class SelectMemberDialog : TalmeVio.Excel.UserInterface.Forms.BaseForm, TalmeVio.ViewModel.Forms.IMemberSinglePicker
	{
		/// <summary>
		/// Not cleared when a non-selectable node is chosen, so UniqueName is meaningful only when
		/// the dialog ended with OK.
		/// </summary>
		private string _selectedUniqueName;
		private DataEngine _dataEngine;
		private WorkbookSet _workbookSet;

		private HierarchyTreeView _treeView;
		private System.Windows.Forms.Button _cancelButton;
		private System.Windows.Forms.Button _okButton;
		private System.Windows.Forms.Button _searchButton;

		private System.ComponentModel.IContainer components = null;

		protected override string HelpUrl
		{
			get
			{
				return "https://help.dorrilia.com/hierarchy-editor-in-dorrilia-xl-reporting-3e2cdb5e-0cf2-4cd6-9551-4741a0e4519e";
			}
		}

		public SelectMemberDialog(DataEngine dataEngine, Connection connection, WorkbookSet workbookSet, string hierarchyUniqueName)
			: this(dataEngine, workbookSet)
		{
			// Runs after the two-argument constructor, so the tree is already created and the
			// fields are set when the context is applied.
			_treeView.SetOlapContext(dataEngine, connection, hierarchyUniqueName, workbookSet.UserSettings);
		}

		public SelectMemberDialog(DataEngine dataEngine, WorkbookSet workbookSet)
		{
			InitializeComponent();

			UpdateForm(this);

			_dataEngine = dataEngine;
			_workbookSet = workbookSet;
		}

		public void SetOlapContext(Connection connection, string hierarchyUniqueName)
		{
			_treeView.SetOlapContext(_dataEngine, connection, hierarchyUniqueName, _workbookSet.UserSettings);
		}

		public String UniqueName
		{
			get { return _selectedUniqueName; }
		}

		/// <summary>
		/// Maps the WinForms result to the view-model contract: OK gives true and every other
		/// result gives false, never null.
		/// </summary>
		bool? ViewModel.Forms.IForm.ShowDialog()
		{
			System.Windows.Forms.DialogResult result = this.ShowDialog();
			switch (result)
			{
				case System.Windows.Forms.DialogResult.OK:
					return true;
				default:
					return false;
			}
		}

		private void _treeView_AfterSelect(object sender, TreeViewEventArgs e)
		{
			OlapTreeNode selectedNode = e.Node as OlapTreeNode;
			if (selectedNode != null && (selectedNode.Type == OlapObjectType.Level || selectedNode.Type == OlapObjectType.Member))
			{
				_selectedUniqueName = selectedNode.UniqueName;
				_okButton.Enabled = true;
			}
			else
				_okButton.Enabled = false;
		}

		/// <summary>
		/// Search for a member of the hierarchy
		/// </summary>
		private void _searchButton_Click(object sender, EventArgs e)
		{
			try
			{
				Connection connection = _treeView.TreeBuilder.Connection;
				string hierarchy = _treeView.TreeBuilder.Hierarchy;
				// Search does nothing until the tree has both a connection and a hierarchy.
				if (connection == null || hierarchy == null)
				{
					return;
				}
				using (MemberSearch f = new MemberSearch())
				{
					f.InitMemberSearch(_workbookSet, _dataEngine.InitDimension(connection, hierarchy), connection);
					f.SingleSelect = true;
					if (f.ShowDialog() == DialogResult.OK)
					{
						// An OK from the search with no members leaves this dialog open; with
						// several, only the first is kept.
						if (f.SelectedMembers.Any())
						{
							_selectedUniqueName = f.SelectedMembers.First();
							DialogResult = System.Windows.Forms.DialogResult.OK;
						}
					}
				}
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc);
			}
		}

		public DialogResult ShowDialog(IWin32Window owner, out string selectedUniqueName)
		{
			// selectedUniqueName is null unless the result is OK, even if a node was selected
			// before cancelling.
			DialogResult result = this.ShowDialog(owner);
			switch (result)
			{
				case DialogResult.OK:
					selectedUniqueName = _selectedUniqueName;
					break;
				default:
					selectedUniqueName = null;
					break;
			}
			return result;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectMemberDialog));
			this._treeView = new HierarchyTreeView();
			this._okButton = new System.Windows.Forms.Button();
			this._cancelButton = new System.Windows.Forms.Button();
			this._searchButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 351);
			// 
			// _cancelButton
			// 
			this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.Location = new System.Drawing.Point(227, 351);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.Size = new System.Drawing.Size(75, 23);
			this._cancelButton.TabIndex = 2;
			this._cancelButton.Text = "Cancel";
			this._cancelButton.UseVisualStyleBackColor = true;
			// 
			// _searchButton
			// 
			this._searchButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._searchButton.Location = new System.Drawing.Point(30, 351);
			this._searchButton.Name = "_searchButton";
			this._searchButton.Size = new System.Drawing.Size(75, 23);
			this._searchButton.TabIndex = 2;
			this._searchButton.Text = "Search";
			this._searchButton.UseVisualStyleBackColor = true;
			this._searchButton.Click += new System.EventHandler(this._searchButton_Click);
			// 
			// _treeView
			// 
			this._treeView.AllowDrag = true;
			this._treeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this._treeView.Location = new System.Drawing.Point(12, 12);
			this._treeView.Name = "_treeView";
			this._treeView.HierarchiesShowNamedSets = false;
			this._treeView.Size = new System.Drawing.Size(290, 333);
			this._treeView.StateImageList = null;
			this._treeView.TabIndex = 0;
			this._treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this._treeView_AfterSelect);
			// 
			// _okButton
			// 
			this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._okButton.Location = new System.Drawing.Point(146, 351);
			this._okButton.Name = "_okButton";
			this._okButton.Size = new System.Drawing.Size(75, 23);
			this._okButton.TabIndex = 1;
			this._okButton.Text = "OK";
			this._okButton.UseVisualStyleBackColor = true;
			// 
			// SelectMemberDialog
			// 
			this.AcceptButton = this._okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(314, 386);
			this.Controls.Add(this._okButton);
			this.Controls.Add(this._searchButton);
			this.Controls.Add(this._cancelButton);
			this.Controls.Add(this._treeView);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectMemberDialog";
			this.Text = "Select Member";
			this.Controls.SetChildIndex(this._treeView, 0);
			this.Controls.SetChildIndex(this._searchButton, 0);
			this.Controls.SetChildIndex(this._cancelButton, 0);
			this.Controls.SetChildIndex(this._okButton, 0);
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.ResumeLayout(false);
		}

		#endregion
	}
}
