/*
 * Implements IFNA: the shared IfErrorBase logic falls back to the second argument only when the
 * first is the #N/A error.
 */
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.ExcelFunctions
{
  internal class IfNA : IfErrorBase
  {
    private const string funcName = "IfNA";
    protected override bool CheckForError(IValue val)
    {
      return val.IsError && val.Error == ValueError.NA;
    }

    internal IfNA(bool prefixName)
      : base((prefixName ? "_xlfn." : "") + funcName)
    {
    }
  }
}
