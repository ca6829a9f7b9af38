/*
 * Declares a form that works on the Workbook assigned to its read-write property.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IEditWorkbookSlicersLayout : TalmeVio.ViewModel.Forms.IForm
	{
		Workbook Workbook { get; set; }
	}
}
