/*
 * Form contract extending IVueForm with an Init method that takes a Workbook.
 */
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface IAddCellParameter:IVueForm
    {
        void Init(Workbook workbook);
    }
}
