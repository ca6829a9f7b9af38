/*
 * Declares a form that is initialised with a hierarchy and a member unique name. By default it
 * formats the data but not the member, and it exposes all four values back as read-only
 * properties.
 */
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IFormatMemberForm : TalmeVio.ViewModel.Forms.IForm
	{
		string HierarchyUniqueName { get; }
		string MemberUniqueName { get; }

		bool FormatMember { get; }
		bool FormatData { get; }

		void Initialise(string hierarchyUniqueName, string memberUniqueName, bool formatMember = false, bool formatData = true);
	}
}
