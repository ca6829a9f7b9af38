using System;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// A combo box whose drop-down is a tree made by the derived class. Picking a node asks
	/// BeforeSelectionChange first; unless cancelled, UpdateValue takes the node and the drop-down closes.
	/// </summary>
	public abstract class TreeViewComboBoxBase : ContainerComboBox
	{
		protected abstract TreeView CreateTreeView();

		protected override Control CreateContainedControl()
		{
			var tree = CreateTreeView();
			tree.AfterSelect += (s, e) =>
			{
				var ee = new TreeViewCancelEventArgs(e.Node, false, e.Action);
				OnBeforeSelectionChange(ee);
				if (!ee.Cancel)
				{
					UpdateValue(e.Node);
					HideDropDown();
				}
			};
			return tree;
		}

		protected TreeView TreeView => ContainedControl as TreeView;

		protected abstract void UpdateValue(TreeNode selectedNode);

		public event TreeViewCancelEventHandler BeforeSelectionChange;

		protected virtual void OnBeforeSelectionChange(TreeViewCancelEventArgs e)
		{
			BeforeSelectionChange?.Invoke(this, e);
		}

		public event EventHandler SelectionChanged;

		protected virtual void OnSelectionChanged(EventArgs e)
		{
			SelectionChanged?.Invoke(this, e);
		}
	}
}
