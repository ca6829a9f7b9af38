/*
 * Declares a web-view form that Init sets up with a single Range.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IInsertLink : IVueForm
	{
		void Init(Range range);
	}
}
