namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using Data;
	using SpreadsheetFunctions;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	/// <summary>
	/// Legacy lookup function that is used when implicit intersection removal (shift+control+enter) true.
	/// </summary>
	internal class XL3LookupLegacy : XL3Lookup
	{
		/// <summary>
		/// Same behaviour as the base lookup, registered under its own name for array formulas
		/// entered with shift+control+enter.
		/// </summary>
		internal XL3LookupLegacy(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix, "XL3LookupLegacy")
		{
		}
	}
}
