using TalmeVio.Data;
using TalmeVio.Resources;

namespace TalmeVio.View
{
	/// <summary>
	/// OlapTreeViewer Node for dimension, hierarchy and level; "All" valued nodes
	/// </summary>
	public class AllNode : OlapNode
	{

		///<summary>
		///Constructor
		///</summary>
		///<param name="options">Options available for the OlapNode</param>
		///<param name="dataEngine">DataEngine to use to use to retrieve metadata</param>
		///<param name="connection">Connection to use for metadata retrieval</param>
		public AllNode(DataEngine dataEngine, Connection connection, OlapNodeOptions options)
			: base(dataEngine, connection, options, null)
		{
			// Has no unique name; it is recognised by its Custom type instead.
			UniqueName = null;
			// Localised caption taken from the options' language.
			Caption = TextResources.GetString("All", options.LangID);
		}

		/// <summary>
		/// Gets the object type of the node
		/// </summary>		
		public override OlapObjectType Type
		{
			get { return OlapObjectType.Custom; }
		}

		/// <summary>
		/// Gets the Image type of the node
		/// </summary>		
		public override OlapObjectImageType Image
		{
			get { return OlapObjectImageType.Asterisk; }
		}

		/// <summary>
		/// No child nodes to add to the "All" nodes
		/// </summary>
		protected override void AddChildNodes()
		{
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
