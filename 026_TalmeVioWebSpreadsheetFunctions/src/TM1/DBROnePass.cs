/*
 * Supplies the result step for a DBRBase function. It fetches one cell in a single query, which
 * returns a return type, a nullable number and a text, and passes all three to SetResult.
 */
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear.CustomFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TM1
{
    class DBROnePass : DBRBase
    {
        protected override void GetResult(IArguments arguments, IValue result, Connection conn, string connection, string[] members)
        {
            double? resultTo;
            string resultToString;
            
            LookupReturnTypes resultType = Queries.TM1.DBRSingle(GetCaller(arguments), conn, members, out resultTo, out resultToString);

            SetResult(arguments, result, resultType, resultTo, resultToString);
        }

        /// <summary>
        /// Name reaches the base as given, beside the prefix.
        /// </summary>
        internal DBROnePass(FunctionRuntime FuncRuntime, string Prefix, string Name)
            : base(FuncRuntime, Prefix, Name)
        {
        }
    }
}
