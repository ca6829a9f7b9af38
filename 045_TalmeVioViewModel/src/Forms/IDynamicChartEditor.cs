/*
 * Declares a form that is set up with a workbook set, a workbook and a
 * SmallMultipleChartController.
 */
using TalmeVio.Model;
using TalmeVio.Controller;

namespace TalmeVio.ViewModel.Forms
{
    public interface IDynamicChartEditor : IForm
    {
        void SetContext(WorkbookSet wbs, Workbook book, SmallMultipleChartController controller);
    }
}
