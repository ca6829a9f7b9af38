using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface
{
	public static class TreeNodeExtensions
	{
		/// <summary>
		/// Returns true if this **node** is an ancestor of the **possibleDescendant**
		/// </summary>
		public static bool IsAncestorOf(this TreeNode node, TreeNode possibleDescendant)
		{
			// A node is never its own ancestor. Both arguments must be non-null.
			while (possibleDescendant.Parent != null)
			{
				if (possibleDescendant.Parent == node)
					return true;

				possibleDescendant = possibleDescendant.Parent;
			}

			return false;
		}

		/// <summary>
		/// Returns true if the **possibleAncestor** is an ancestor of this **node**
		/// </summary>
		public static bool IsDescendantOf(this TreeNode node, TreeNode possibleAncestor)
		{
			return possibleAncestor.IsAncestorOf(node);
		}
	}
}
