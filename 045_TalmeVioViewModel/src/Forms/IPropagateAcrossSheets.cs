/*
 * Declares a web-view form that is initialised with a workbook, a report and a default dimension,
 * and returns the chosen dimension, a member list and four output options.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IPropagateAcrossSheets : IVueForm
	{
		void Init(Workbook book, Report report, Dimension defaultDim);

		string Dimension { get; }

		List<string> MemberList { get; }
		bool AsValues { get; }
		bool KeepGridsActive { get; }
		bool MoveGridRanges { get; }
		bool NewWorkbook { get; }
	}
}
