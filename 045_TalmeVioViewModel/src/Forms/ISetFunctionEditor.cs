/*
 * Declares a form with settable SetFunction, Report, Dimension and ReportContext properties; all
 * of them except the context come from the report definition model.
 */
using System.Windows;

using TalmeVio.View.DataView;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface ISetFunctionEditor : IForm
	{
		TalmeVio.Data.ReportDefinition.SetFunction SetFunction { get; set; }
		TalmeVio.Data.ReportDefinition.Report Report { get; set; }
		TalmeVio.Data.ReportDefinition.Dimension Dimension { get; set; }
		ReportContext ReportContext { get; set; }
	}
}
