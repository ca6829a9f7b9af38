namespace TalmeVio.View.TabularObjectTree
{
	public abstract class Node
	{
		/// <summary>
		/// HasChildren is set only here and never changes afterwards.
		/// </summary>
		public Node(bool hasChildren)
		{
			HasChildren = hasChildren;
		}

		/// <summary>
		/// Tells whether this node has more child nodes to display
		/// </summary>
		public bool HasChildren { get; private set; }
	}
}
