/*
 * Base for SQL functions that adds one helper for resolving a connection string from an argument.
 */
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    /// <summary>
    ///     Common aspects of SQL functions - e.g. extracting connection string from Connections metadata.
    /// </summary>
    abstract class XL3SqlFunctionBase : XL3FunctionBase
    {
        #region Constructors

        internal XL3SqlFunctionBase(FunctionRuntime FuncRuntime, string name, Volatility volatility, ValueType returnType): 
            base(FuncRuntime, name, volatility, returnType)
        {
        }

        #endregion

        #region Nonpublic Methods

        /// <summary>
        /// Text at idx is taken as the connection string itself, and conn and relconn stay null.
        /// Otherwise a number at idx is used as a connection index and resolved through
        /// SqlQueryController against the workbook, which also fills conn and relconn. The
        /// controller is called only if the number check passes. The method returns false when
        /// neither path succeeds.
        /// </summary>
        protected bool TryGetConnectionString(IArguments arguments, int idx, IValue result, out string connstr, out Connection conn, out Data.RelationalConnection relconn)
        {
            connstr = null;
            conn = null;
            relconn = null;
            if (CheckOptionalArgument(arguments, result, idx, ValueType.Text))
            {
                connstr = arguments[idx].Text;

                return true;
            }
            return CheckOptionalArgument(arguments, result, idx, ValueType.Number)
                   && SqlQueryController.TryGetRelationalCapableConnection(
                       FuncRuntime.DataEngine,
                       Queries.Workbook,
                       (int)arguments[idx].Number,
                       out connstr,
                       out conn,
                       out relconn
                   );

        }

        #endregion
    }
}
