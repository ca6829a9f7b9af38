/*
 * Declares a serialisable-object form that is set up with a SqlQuery.
 */
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel.Forms
{
	public interface IPivotViewParameterEditor : ISerialisableObjectForm
	{
		void SetContext(SqlQuery query);
	}
}
