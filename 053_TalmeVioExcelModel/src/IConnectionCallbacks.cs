/*
 * Declares one interface with four read-only properties, each typed as a delegate nested in
 * ConnectionCallbacks, so an implementer hands over its connection update, SQL update, validation
 * and cancel-handling functions together.
 */
using Microsoft.Office.Interop.Excel;
using TalmeVio.Excel.Extensions;
using TalmeVio.Model;

namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// Callbacks required when connection factory cannot be initialized
    /// </summary>
    public interface IConnectionCallbacks
    {
        ConnectionCallbacks.UpdateConnectionFunction UpdateConnection { get; }

        ConnectionCallbacks.UpdateSQLConnectionFunction UpdateSQLConnection { get; }

        ConnectionCallbacks.ValidateConnectionsFunction ValidateConnections { get; }

        ConnectionCallbacks.DisableBookAfterConnectionCancelFunction DisableBookAfterConnectionCancel { get; }
    }
}
