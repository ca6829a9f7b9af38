/*
 * Declares a serialisable-object form that gets and sets an ITableQuery through Query.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface IQueryParameterEditor : ISerialisableObjectForm
	{
		TalmeVio.Data.ITableQuery Query { get; set; }
	}
}
