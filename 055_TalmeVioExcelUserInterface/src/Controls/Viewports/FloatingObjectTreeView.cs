using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Resources;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using Shape = TalmeVio.Excel.Model.Shapes.Shape;

namespace TalmeVio.Excel.UserInterface.Controls.Viewports
{
	/// <summary>
	/// The workbook's floating objects a viewport can show, by sheet: a node per user worksheet
	/// (Name = sheet name, Tag = worksheet), under it groups of charts and pictures (Name = shape
	/// name, Tag = shape), dynamic charts and treemaps (Name = Guid, Tag = the object).
	/// </summary>
	public class FloatingObjectTreeView : TreeView
	{
		public event EventHandler FloatingObjectSelected;

		public void Populate(Workbook workbook)
		{
			BeginUpdate();
			try
			{
				Nodes.Clear();
				if (workbook == null)
					return;
				foreach (Worksheet worksheet in workbook.Worksheets.UserWorksheets)
				{
					var sheetNode = new TreeNode(worksheet.Name) { Name = worksheet.Name, Tag = worksheet };
					AddGroup(sheetNode, TextResources.GetString("Excel Charts"),
						worksheet.Shapes.OfType<Shape>().Select(s => new TreeNode(s.Name) { Name = s.Name, Tag = s }));
					AddGroup(sheetNode, TextResources.GetString("Dynamic Charts"),
						worksheet.SmallMultipleCharts.Select(c => new TreeNode(c.GetCaption(workbook)) { Name = c.Guid.ToString(), Tag = c }));
					AddGroup(sheetNode, TextResources.GetString("Treemaps"),
						worksheet.Treemaps.Select(t => new TreeNode(t.GetCaption(workbook)) { Name = t.Guid.ToString(), Tag = t }));
					Nodes.Add(sheetNode);
				}
			}
			finally
			{
				EndUpdate();
			}
		}

		private static void AddGroup(TreeNode sheetNode, string caption, System.Collections.Generic.IEnumerable<TreeNode> items)
		{
			var children = items.ToArray();
			if (children.Length > 0)
			{
				var group = new TreeNode(caption);
				group.Nodes.AddRange(children);
				sheetNode.Nodes.Add(group);
			}
		}

		/// <summary>The node of a floating object, or null.</summary>
		public TreeNode FindFloatingObjectNode(string sheetName, string id)
		{
			var sheetNode = Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Name == sheetName);
			return sheetNode?.Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>()).FirstOrDefault(n => n.Name == id);
		}

		/// <summary>The worksheet node above the node, or null when the node is not under a sheet.</summary>
		public static TreeNode GetParentWorksheetNode(TreeNode node)
		{
			for (TreeNode n = node?.Parent; n != null; n = n.Parent)
			{
				if (n.Tag is Worksheet)
					return n;
			}
			return null;
		}

		protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
		{
			base.OnNodeMouseClick(e);
			// Only the objects themselves can be picked, not sheets or groups.
			if (e.Node.Nodes.Count == 0 && GetParentWorksheetNode(e.Node) != null)
			{
				SelectedNode = e.Node;
				FloatingObjectSelected?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
