/*
 * Declares a serialisable-object form that is set up with a connection or a connection view model
 * and exposes a DatabaseViewModel.
 */
using TalmeVio.Data;
using TalmeVio.ViewModel.PivotDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface IPivotDefinitionDatabaseEditor : ISerialisableObjectForm
	{
		void SetConnection(Connection conn);
		void SetConnection(ConnectionViewModelBase connvm);
		DatabaseViewModel DatabaseVm { get; }
	}
}
