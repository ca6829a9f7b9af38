/*
 * Declares a form that works on a settable QueryGenerator.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IQueryGeneratorPropertiesEditor : TalmeVio.ViewModel.Forms.IForm
	{
		QueryGenerator QueryGenerator { get; set; }
	}
}
