/*
 * Declares a user control given a report, a dimension and an optional report context, with a Clear
 * method and a DataChanged event.
 */
using System;

using TalmeVio.Data.ReportDefinition;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IAdvancedMemberSelectorCommon : IUserControl
	{
		void SetContext(Report rep, Dimension dim, ReportContext repContext = null);
		void Clear();

		event EventHandler DataChanged;
	}
}
