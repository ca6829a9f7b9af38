/*
 * Implements IFERROR: the shared IfErrorBase logic falls back to the second argument whenever the
 * first value is any error.
 */
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.ExcelFunctions
{
  internal class IfError : IfErrorBase
  {
    private const string funcName = "IfError";
    protected override bool CheckForError(IValue val)
    {
      return val.IsError;
    }

    internal IfError(bool prefixName)
      : base((prefixName ? "_xlfn." : "") + funcName)
    {
    }
  }
}
