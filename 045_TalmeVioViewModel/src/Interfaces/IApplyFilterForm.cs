/*
 * Declares an IVueForm initialised with a dimension and a report, which exposes a Filter.
 */
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IApplyFilterForm : IVueForm
	{
		void Init(Dimension dim, Report rep);
		Filter Filter { get; }
	}
}
