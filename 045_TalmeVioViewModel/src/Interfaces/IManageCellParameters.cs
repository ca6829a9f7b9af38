/*
 * Declares an IVueForm whose Init receives the workbook.
 */
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Interfaces;

public interface IManageCellParameters : IVueForm
{
	void Init(Workbook workbook);
}
