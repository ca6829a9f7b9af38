/*
 * Enumerates connection kinds Odbc, OleDb and Ado, implicitly numbered 0, 1 and 2.
 */
using TalmeVio.Model;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.Model
{
    public enum ConnectionType
    {
        Odbc,
        OleDb,
        Ado,
    }
}
