/*
 * Declares a serialisable-object form that gets and sets a RestQuery.
 */
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel.Forms
{
	public interface IRestQueryEditor : ISerialisableObjectForm
	{
		RestQuery Query { get; set; }
	}
}
