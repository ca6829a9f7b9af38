/*
 * Declares a form that is initialised with a micro chart type, a parameter list and a flag saying
 * whether the list includes the first three parameters.
 */
using System.Collections.Generic;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IInCellChartDesigner : TalmeVio.ViewModel.Forms.IForm
	{
		IList<string> ParametersWithoutFirstThree { get; }

		void Init(MicroChartTypes ChartType, IList<string> Parameters, bool hasFirstThreeParams);
	}
}
