/*
 * Sheet function that returns the TM1ELLIST query result as an array spilled into the cell range.
 * Only the connection name is mandatory. Each later argument is read by position when present, and
 * otherwise falls back to a default: null for the texts, false for the level flag and 0 for the
 * sort option. A metadata failure shows #mem!, and any other exception is logged and shows #N/A.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TM1
{
    using System;

    using SpreadsheetGear;
    using SpreadsheetGear.CustomFunctions;
    using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
    using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;

    using TalmeVio.Data;
    using TalmeVio.Controller;


    internal class TM1ELLIST : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus TM1ELLIST.
        /// </summary>
        public TM1ELLIST(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "TM1ELLIST", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Only argument 0 is checked; all later arguments are optional.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0 }, new ValueType[] { ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                string dimension = (arguments.Count > 1) ? arguments[1].Text : null;
                // Filters come from position 2 through GetAllStrings; when there are only two
                // arguments, the filters are null.
                string[] filters = (arguments.Count > 2) ? GetAllStrings(arguments, 2, 2, false) : null;
                string displayType = (arguments.Count > 3) ? arguments[3].Text : null;
                // Only an exact 1 turns this on; 2 or 0.5 both give false.
                bool includeAllLevels = (arguments.Count > 4) ? arguments[4].Number == 1 : false;
                string idAttributeName = (arguments.Count > 5) ? arguments[5].Text : null;
                // The cast truncates toward zero, so 1.8 gives sort option 1.
                int sortOption = (arguments.Count > 6) ? (int)arguments[6].Number : 0;
                string caption = (arguments.Count > 7) ? arguments[7].Text : null;

                // The query result is cast to a two-dimensional object array; any other result
                // type makes the cast throw, so the cell shows #N/A.
                result.SetArray((object[,])Queries.TM1.TM1ELLIST(
                    GetCaller(arguments), 
                    connection, 
                    dimension, 
                    filters, 
                    displayType,
                    includeAllLevels, 
                    idAttributeName,
                    sortOption,
                    caption));
            }
            catch (TalmeVio.Data.Access.MetadataException)
            {
                result.Text = "#mem!";
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.ValueNotAvailable;
            }
        }
    }
}
