using TalmeVio.Data;

namespace TalmeVio.View
{
	/// <summary>
	/// OlapTreeViewer Node for cube level objects
	/// </summary>
	public class CubeNode : OlapNode
	{

		/// <summary>
		/// Both arrays are held only to pass to CubeTree when children are loaded.
		/// </summary>
		string[] _includedHierarchies;
		string[] _excludedHierarchies;

		///<summary>
		///Constructor
		///</summary>
		///<param name="dataEngine">DataEngine to use to use to retrieve metadata</param>
		///<param name="connection">Connection to use for metadata retrieval</param>
		///<param name="includedHierarchies">Hierarchies to include in the tree</param>
		///<param name="excludedHierarchies">Hierarchies to exclude from the tree</param>
		///<param name="options">Options available for the OlapNode</param>
		public CubeNode(DataEngine dataEngine, Connection connection, string[] includedHierarchies, string[] excludedHierarchies, OlapNodeOptions options)
			: base(dataEngine, connection, options, null)
		{
			// The connection id is used as the unique name, so each connection's cube node has a
			// distinct key.
			UniqueName = connection.Id.ToString();
			Caption = connection.ToString();
			_includedHierarchies = includedHierarchies;
			_excludedHierarchies = excludedHierarchies;
			// Children are not built here; AddChildNodes runs later when the node is expanded.
			FlagForLazyLoading();
		}

		/// <summary>
		/// Gets the object type of the node
		/// </summary>		
		public override OlapObjectType Type
		{
			get { return OlapObjectType.Cube; }
		}

		/// <summary>
		/// Gets the Image type of the node
		/// </summary>		
		public override OlapObjectImageType Image
		{
			get { return OlapObjectImageType.Cube; }
		}

		/// <summary>
		/// Adds Top level nodes for dimensions, named sets, KPI's and freeform mdx
		/// </summary>
		protected override void AddChildNodes()
		{
			Nodes.AddRange(CubeTree.GetTopLevelNodes(DataEngine, Connection, this, Options, _includedHierarchies, _excludedHierarchies));
		}

		/// <summary>
		/// Nodes do not support drag/drop
		/// </summary>
		public override bool AllowDrag
		{
			get { return false; }
		}
	}
}
