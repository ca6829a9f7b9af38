/*
 * Declares a form given a slicer and candidate OLAP members, which exposes the selected member
 * names as strings.
 */
using System.Collections.Generic;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel.Forms
{
	public interface ISlicerMemberSelector : IForm
	{
		IEnumerable<string> SelectedMembers { get; }

		void SetContext(DimensionSlicer slicer, IEnumerable<OlapNode> members);
	}
}
