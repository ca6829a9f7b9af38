/*
 * Declares the delegate signatures this model uses to call out to code that updates a workbook's
 * data or SQL connection, validates its connections, or disables a book after cancelling.
 */
using TalmeVio.Controller;
using TalmeVio.Model;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;

namespace TalmeVio.Excel.Model
{
    public class ConnectionCallbacks
    {
        /// <summary>
        /// Takes this namespace's Workbook, unlike the other delegates, which take the interop
        /// Workbook aliased above.
        /// </summary>
        public delegate bool DisableBookAfterConnectionCancelFunction(TalmeVio.Excel.Model.Workbook book);
        public delegate bool UpdateConnectionFunction(Workbook book, Data.Connection conn, bool checkDbStatus = false);
        public delegate bool UpdateSQLConnectionFunction(Workbook book, Data.RelationalConnection conn, bool checkDbStatus = false);
        public delegate WorkbookSet.ValidateConnectionsResult ValidateConnectionsFunction(Workbook book, bool allowUserEditInvalidConnections, bool validateRelationalConnections);
    }
}
