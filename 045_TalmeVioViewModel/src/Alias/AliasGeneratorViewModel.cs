/*
 * Base editor for alias generators: Generator is the inherited EditingObject cast to
 * IAliasGenerator, so both name one stored value.
 */
using TalmeVio.Data.Alias;

namespace TalmeVio.ViewModel.Alias
{
    public class AliasGeneratorViewModel : SerialisableObjectViewModelBase
    {
		public AliasGeneratorViewModel(ApplicationContext ctx):base(ctx)
		{
		}

		public IAliasGenerator Generator { get => (IAliasGenerator)EditingObject; set => EditingObject = value; }
    }
}
