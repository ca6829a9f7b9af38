/*
 * Declares a form that is set up with a connection, a hierarchy and preselected levels, and
 * returns the selected levels as a list.
 */
using System.Collections.Generic;
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms
{
	public interface ILevelPicker : TalmeVio.ViewModel.Forms.IForm
	{
		void SetupForm(Connection conn, string hierarchy, IEnumerable<string> selectedlevels);

		List<string> GetSelectedLevels();
	}
}
