/*
 * Declares a form that is set up with a workbook set, a micro chart type and a parameter list, and
 * returns the chosen type and parameters.
 */
using System.Collections.Generic;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
    public interface IMicrochartConfigForm : IForm
    {
        MicroChartTypes MicroChartType { get; }
        List<string> MicroChartParameters { get; }

        void SetContext(WorkbookSet wbs, MicroChartTypes type, List<string> parameters);
    }
}
