/*
 * Declares a form that reads and writes a DateTimeAliasGenerator through one property.
 */
using TalmeVio.Data.Alias;

namespace TalmeVio.ViewModel.Forms
{
	public interface IAliasDateTimeEditor : TalmeVio.ViewModel.Forms.IForm
	{
		DateTimeAliasGenerator Generator { get; set; }
	}
}
