/*
 * Represents a dimension member in the tree. It copies its fields from member metadata and fetches
 * child members lazily from the data engine, either all at once or as a window when a retrieval
 * limit is set. The known child count is reported for large-child handling, and ToString can
 * indent captions by level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.View
{
	public class MemberNode : OlapNode
	{
		public int ChildCount { get; private set; }
		public Dictionary<string, string> Metadata { get; private set; }

		public MemberNode(DataEngine dataEngine, Connection connection, MemberMetadata metadata, OlapNodeOptions options, OlapNode parent = null)
			: base(dataEngine, connection, options, parent)
		{
			// With null metadata the node keeps default values and is never flagged for loading;
			// MeasureNode passes null here.
			if (metadata != null)
			{
				Metadata = metadata.Metadata;
				UniqueName = metadata.UniqueName;
				Caption = metadata.Caption;
				IsCalculated = metadata.IsCalculated ?? false;
				ChildCount = metadata.ChildCount;
				// Unknown child status is treated as having children, so the node stays
				// expandable.
				bool? hasChildren = metadata.HasChildren ?? true;
				LevelNumber = metadata.LevelNumber ?? 0;
                Expression = metadata.Expression;
				// At or past the level cap expansion is turned off, for example level 3 with
				// MaxMemberLevel 3. A member with no level number is never capped.
				if (options.MaxMemberLevel.HasValue && metadata.LevelNumber != null && (metadata.LevelNumber ?? 0) >= (options.MaxMemberLevel ?? 0))
				{
					hasChildren = false;
				}
				if (hasChildren.GetValueOrDefault(false))
				{
					FlagForLazyLoading();
				}
			}
		}

		public override OlapObjectType Type
		{
			get
			{
				return OlapObjectType.Member;
			}
		}

		public override OlapObjectImageType Image
		{
			get
			{
				if (IsCalculated)
				{
					return OlapObjectImageType.MemberCalculated;
				}
				else
				{
					return OlapObjectImageType.Member;
				}
			}
		}

		protected bool IsCalculated { get; set; }

		protected override int GetLargeChildCountCore()
		{
			return ChildCount;
		}

		protected override void AddChildNodes()
		{
			int? childrenToRet = ChildrenToRetrieve;
            if (!childrenToRet.HasValue)
			{
				Nodes.AddRange(DataEngine.GetMemberChildrenMetadata(Connection, UniqueName)
					.Select(memMetadata => new MemberNode(DataEngine, Connection, memMetadata, Options, this)).ToArray());
			}
			else
			{
				// Fetches a window of ChildrenToRetrieve members starting at
				// ChildrenToRetrieveStart; each child gets this node as its parent.
				Nodes.AddRange(DataEngine.GetMemberChildrenMetadata(Connection, UniqueName, childrenToRet.Value, ChildrenToRetrieveStart)
					.Select(memMetadata => new MemberNode(DataEngine, Connection, memMetadata, Options, this)).ToArray());
			}
		}

		public override bool AllowDrag
		{
			get
			{
				return true;
			}
		}

		public int LevelNumber { get; set; }

		public bool Indent { get; set; }

		public string Expression { get; protected set; }

		public override string ToString()
		{
			if (Indent && LevelNumber > 0)
			{
				// Indentation is three spaces per level, so a level 2 member gets six spaces
				// before its caption.
				return "   ".Repeat(LevelNumber) + Caption;
			}
			else
			{
				return Caption;
			}
		}
	}
}
