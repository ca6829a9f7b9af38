/*
 * Declares a form that gets and sets a TableChart.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms;

public interface ITableChartEditor : IForm
{
	TableChart Chart { get; set; }
}
