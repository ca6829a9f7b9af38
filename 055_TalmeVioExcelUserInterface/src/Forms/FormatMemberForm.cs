using TalmeVio.Excel.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Opens the member format form (IFormatMemberForm) for one member of a hierarchy.
	/// </summary>
	public static class FormatMemberForm
	{
		/// <summary>True when the user confirmed a format.</summary>
		public static bool ShowFormatForm(string hierarchyUniqueName, string memberUniqueName, WorkbookSet workbookSet, bool formatMember, bool formatData)
		{
			return FormExtensions.ShowDialog<IFormatMemberForm>(f => f.Initialise(hierarchyUniqueName, memberUniqueName, formatMember, formatData), owner: workbookSet.Hwnd) == true;
		}
	}
}
