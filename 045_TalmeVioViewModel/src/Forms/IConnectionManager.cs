/*
 * Declares a serialisable-object form that is loaded asynchronously with a multidimensional
 * connection collection and a relational one, and exposes the selected connection of each kind.
 * Its settable options cover picking, the query type, an optional required database capability and
 * whether connections are updated on exit.
 */
using TalmeVio.ViewModel;
using TalmeVio.Data;
using System.Threading.Tasks;

using TalmeVio.Model;
using TalmeVio.Data.Access;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IConnectionManager : ISerialisableObjectForm
	{
		Task SetConnections(ConnectionCollection connections, TalmeVio.Data.RelationalConnectionCollection relationcalConnections);

		Connection SelectedMultiDimensionalConnection { get; }
		RelationalConnection SelectedRelationalConnection { get; }

		bool PickConnection { get; set; }

		QueryTypes QueryType { get; set; }

		DatabaseCapabilities.Capabilities? RequiredCapability { get; set; }

		bool UpdateConnectionsOnExit { get; set; }
	}
}
