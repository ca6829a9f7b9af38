/*
 * Declares a form that is set up with a hierarchy, a connection and a sequence of member strings.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface IGroupMembersForm : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(Dimension hierarchy, Connection connection, IEnumerable<string> memberList);
	}
}
