using TalmeVio.Data;

namespace TalmeVio.View
{
	/// <summary>
	/// OlapTreeViewer Node for custom MDX expressions
	/// </summary>
	public class CustomMdxNode : OlapNode
	{
		/// <summary>
		/// The expression is held as a variable, so its value is read at use rather than fixed at
		/// construction.
		/// </summary>
		private IVariable<string> _mdx;
		///<summary>
		///Constructor
		///</summary>
		///<param name="dataEngine">DataEngine to use to use to retrieve metadata</param>
		///<param name="connection">Connection to use for metadata retrieval</param>
		///<param name="mdx">MDX expression to attach to this node</param>
		///<param name="options">Options available for the OlapNode</param>
		public CustomMdxNode(DataEngine dataEngine, Connection connection, IVariable<string> mdx, OlapNodeOptions options)
			: base(dataEngine, connection, options, null)
		{
			_mdx = mdx;
			Caption = "MDX";
		}

		/// <summary>
		/// Gets the object type of the node
		/// </summary>		
		public override OlapObjectType Type
		{
			get { return OlapObjectType.CustomMdx; }
		}

		/// <summary>
		/// Gets the Image type of the node
		/// </summary>		
		public override OlapObjectImageType Image
		{
			// Shares the named set icon.
			get { return OlapObjectImageType.NamedSet; }
		}

		/// <summary>
		/// No child nodes to add to custom mdx nodes
		/// </summary>
		protected override void AddChildNodes()
		{
		}

		/// <summary>
		/// Nodes support drag/drop
		/// </summary>
		public override bool AllowDrag
		{
			// Unlike the other nodes here, this one can be dragged onto a report.
			get { return true; }
		}
	}
}
