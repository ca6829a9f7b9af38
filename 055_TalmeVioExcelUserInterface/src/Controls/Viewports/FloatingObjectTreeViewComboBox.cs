using System;
using System.ComponentModel;
using System.Windows.Forms;
using Workbook = TalmeVio.Excel.Model.Workbook;

namespace TalmeVio.Excel.UserInterface.Controls.Viewports
{
	/// <summary>
	/// A combo whose drop-down is a FloatingObjectTreeView. Items holds the picked object's node as
	/// a DropDownWrapperItem&lt;TreeNode&gt;.
	/// </summary>
	public class FloatingObjectTreeViewComboBox : ContainerComboBox
	{
		private Workbook _workbook;

		private FloatingObjectTreeView Tree => (FloatingObjectTreeView)ContainedControl;

		/// <summary>The workbook whose objects are listed; setting it fills the tree.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Workbook Workbook
		{
			get { return _workbook; }
			set
			{
				_workbook = value;
				Items.Clear();
				Tree.Populate(value);
			}
		}

		protected override Control CreateContainedControl()
		{
			var tree = new FloatingObjectTreeView { BorderStyle = BorderStyle.None };
			tree.FloatingObjectSelected += (s, e) =>
			{
				SetSelectedItem(tree.SelectedNode);
				HideDropDown();
			};
			return tree;
		}

		/// <summary>Selects the object with the id on the named sheet; clears the selection when there is none.</summary>
		public void SetSelectedNode(string sheetName, string id)
		{
			TreeNode node = Tree.FindFloatingObjectNode(sheetName, id);
			Tree.SelectedNode = node;
			SetSelectedItem(node);
		}

		private void SetSelectedItem(TreeNode node)
		{
			Items.Clear();
			if (node != null)
			{
				Items.Add(DropDownWrapperItemHelper.Create(node, node.Text));
				SelectedIndex = 0;
			}
		}
	}
}
