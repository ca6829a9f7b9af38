/*
 * Declares a form that edits a MemberSetViewModel against a report and a dimension. Six settable
 * flags cover named-set use, hiding slicer or Excel range selection, selections only, micro charts
 * and single members.
 */
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Forms
{
	public interface IMemberSetEditor : TalmeVio.ViewModel.Forms.IForm
	{
		MemberSetViewModel MemberSetViewModel { get; set; }

		Report Report { get; set; }
		Dimension Dimension { get; set; }

		bool ForNamedSet { get; set; }
		bool HideSlicerSelection { get; set; }
		bool HideExcelRangeSelection { get; set; }
		bool MemberSelectionsOnly { get; set; }
		bool AllowMicroCharts { get; set; }
		bool SingleMembersOnly { get; set; }
	}
}
