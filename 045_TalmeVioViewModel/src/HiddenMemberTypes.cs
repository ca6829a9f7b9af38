/*
 * Defines three hidden member states; None comes first, so it is the enum's default value of 0.
 */
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data;


using TalmeVio.Model;


namespace TalmeVio.ViewModel
{
	public enum HiddenMemberTypes
	{
		None,
		Created,
		Deleted
	}
}
