/*
 * Declares a form whose SetContext receives a table and one of its linked named ranges.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface ITableNamedRangeEditor : IForm
	{
		void SetContext(Table table, LinkedNamedRange<Table.NamedRangeTypes> namedRange);
	}
}
