/*
 * Declares a search form that is set up with a connection and a hierarchy and can be limited to
 * members below given ones or by a slicer. It can be seeded with initial search text, returns the
 * selected members as strings, and has a settable SingleMembersOnly flag.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IMemberSearch : TalmeVio.ViewModel.Forms.IForm
	{
		bool SingleMembersOnly { get; set; }

		void SetContext(Connection connection, Dimension hierarchy, List<string> limitSearchBelowMembers = null, DimensionSlicer limitSearchSlicer = null);
		void SetInitialSearch(string searchText);

		List<string> SelectedMembers { get; }
	}
}
