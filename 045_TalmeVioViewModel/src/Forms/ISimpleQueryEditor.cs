/*
 * Declares a serialisable-object form that receives its SqlQuery through SetQuery.
 */
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel.Forms
{
	public interface ISimpleQueryEditor : ISerialisableObjectForm
	{
		void SetQuery(SqlQuery query);
	}
}
