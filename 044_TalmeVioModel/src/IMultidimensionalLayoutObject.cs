using System.Collections.Generic;

using TalmeVio.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;


namespace TalmeVio.Model
{
	/// <summary>
	/// Interface for IMultidimensionalLayoutObject.  This object has a layout, it wraps a report calss which matches the internal
	/// representation used by the drill up/down/navigation features and supports Compact Axes with compact dimension levels.
	/// It also has an list of members, these can be input membersof refernce membersas defined by derived types.
	/// </summary>
	public interface IMultidimensionalLayoutObject
	{
		/// <summary>
		/// CompactAxes lists the axes laid out compactly, and CompactLayoutInfo holds the per-axis
		/// details for those same axes.
		/// </summary>
		Report Report { get; }
		MultidimensionalLayouts Layout { get; }
		/// <summary>
		/// Axes whose dimension levels are stacked into a single compact column or row.
		/// </summary>
		HashSet<Axes> CompactAxes { get; }

		Dictionary<Axes, CompactLayoutInformation> CompactLayoutInfo { get; set; }

		/// <summary>
		/// A list of members to be piutput or reference members supplied
		/// </summary>
		List<MemberInfoList> MembersOnColumns { get; }
		List<MemberInfoList> MembersOnRows { get; }
		/// <summary>
		/// Returns the member list for one axis. For the column and row axes this is expected to
		/// match MembersOnColumns and MembersOnRows.
		/// </summary>
		List<MemberInfoList> MembersOnAxis(Axes axis);
	}
}
