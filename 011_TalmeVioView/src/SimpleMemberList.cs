/*
 * Shows a flat list of given members from one hierarchy as tree nodes. Each becomes a measure node
 * or a member node depending on whether the hierarchy is the cube's measures hierarchy.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.View
{
	public class SimpleMemberList : OlapTree
	{
		string _hierarchyUniqueName;
		string[] _memberUniqueNames;

		public SimpleMemberList(int langID)
			: base(langID)
		{
		}

		/// <summary>
		/// Must be called before the top-level nodes are inserted, since insertion reads these
		/// fields.
		/// </summary>
		public void SetOlapContext(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, string[] memberUniqueNames)
		{
			DataEngine = dataEngine;
			Connection = connection;
			_hierarchyUniqueName = hierarchyUniqueName;
			_memberUniqueNames = memberUniqueNames;
		}

		protected override void InsertTopLevelNodes()
		{
			// Decided once for the whole list, because all members share one hierarchy.
			bool isMeasure = _hierarchyUniqueName == DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			Nodes.AddRange(_memberUniqueNames.Select(m => GetNodeForMemberUniqueName(m, isMeasure)).ToArray());
		}

		private OlapNode GetNodeForMemberUniqueName(string memberUniqueName, bool isMeasure)
		{
			if (isMeasure)
				return new MeasureNode(DataEngine, Connection, DataEngine.GetMeasurePropsMetadata(Connection, memberUniqueName), Options);

			return new MemberNode(DataEngine, Connection, DataEngine.GetMemberPropsMetadata(Connection, memberUniqueName), Options, null);
		}
	}
}
