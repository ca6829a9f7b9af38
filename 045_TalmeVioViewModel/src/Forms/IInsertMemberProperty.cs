/*
 * Declares a web-view form that is initialised with a workbook, the connections and a destination,
 * and whose GenerateFormula returns a formula string on request.
 */
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IInsertMemberProperty : IVueForm
	{
		void Init(Workbook book, ConnectionCollection connections, Range destinationAddress);

		string GenerateFormula();

		Range Destination { get; }
	}
}
