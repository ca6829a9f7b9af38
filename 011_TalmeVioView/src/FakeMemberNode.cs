/*
 * A member node built from just a unique name and caption, with no engine or connection passed to
 * the base, no children, and always draggable.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View
{
	public class FakeMemberNode : MemberNode
	{
		public FakeMemberNode(string uniqueName, string caption)
			: base(null, null, null, new OlapNodeOptions(0), null)
		{
			UniqueName = uniqueName;
			Caption = caption;
		}

		protected override void AddChildNodes() { }

		public override bool AllowDrag
		{
			get
			{
				return true;
			}
		}
	}
}
