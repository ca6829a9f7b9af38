/*
 * Declares an IVueForm initialised from an AliasManagerContext, which exposes a Template string.
 */
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IAliasManager : IVueForm
	{
		void Init(AliasManagerContext ctx);
		string Template { get; }
	}
}
