/*
 * Declares a web-view form that is initialised with a workbook, the connections and a destination,
 * and returns the destination and a formula.
 */
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IInsertMemberNavigate : IVueForm
	{
		void Init(Workbook book, ConnectionCollection connections, Range destination);

		Range Destination { get; }
		string Formula { get; }
	}
}
