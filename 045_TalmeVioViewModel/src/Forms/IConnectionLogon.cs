/*
 * Declares a serialisable-object form whose connection is held as an untyped object property.
 */
using TalmeVio.Data;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IConnectionLogon : ISerialisableObjectForm
	{
		object Connection { get; set; }
	}
}
