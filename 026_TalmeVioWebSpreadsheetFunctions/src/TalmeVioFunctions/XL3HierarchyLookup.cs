/*
 * Reuses XL3DimensionLookup unchanged, passing the prefix and the name "XL3HierarchyLookup" to its
 * constructor.
 */
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Client;


namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
  internal class XL3HierarchyLookup : XL3DimensionLookup
  {
    internal XL3HierarchyLookup(FunctionRuntime FuncRuntime, string Prefix)
      : base(FuncRuntime, Prefix, "XL3HierarchyLookup")
    { }
  }
}
