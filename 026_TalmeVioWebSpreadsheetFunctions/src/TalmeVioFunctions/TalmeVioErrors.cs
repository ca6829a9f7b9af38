using SpreadsheetGear;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    /// <summary>
    /// What the worksheet functions put in a cell when they fail: an error value, or the product's error text.
    /// </summary>
    internal static class TalmeVioErrors
    {
        public const ValueError NA = ValueError.NA;
        public const string Arguments = Errors.Argument;
        public const string NoMetadata = Errors.Member;
    }

    /// <summary>
    /// The error value of a function that fails for any reason other than memory.
    /// </summary>
    internal static class ErrorValue
    {
        public const ValueError InvalidNumber = ValueError.Num;
    }
}
