/*
 * Declares a hosted control with a settable ColorGradient that is initialised from a workbook set.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.HostedControls
{
	public interface IGradientPicker : IHostedControl
	{
		TalmeVio.Model.ColorGradient Gradient { get; set; }
		void Init(WorkbookSet wbs);
	}
}
