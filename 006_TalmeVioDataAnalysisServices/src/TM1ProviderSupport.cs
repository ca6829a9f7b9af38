namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Plain base plus TM1 features, minus functions that compile but give wrong results.
	/// </summary>
	internal class TM1ProviderSupport : ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				case "MEASURES_MULTI_LEVEL":
				case "VIEWS":
				case "MEMCAPPROP":
				case "MULTIPLEPARENTS":
				case "NON_EMPTY_FUNC":
				case "IIF":
					return true;

				// We think these are supported, but they are wrong
				case "NULL_BETWEEN_OPERAND":		// Actually IS NULL AND IS NULL, not (IS NULL OR IS NULL)
				case "ABS":							// Not implemented
				case "WITHMEMBERVISIBLE":			// Not implemented
				case "EXISTING":					// No support, but we didn't use it
				// Left off because results go wrong with level-specific measures as the last tuple
				// argument.
				case "StrComp":						// Try it - query compiles, but gives wrong results, if last tuple argument is level specific measure such as period averages
				case "CUSTOM_CALCULATION_SUPPORT":	// Some not supported
				case "LEVEL_ATTRIBUTES":			// Rowset exists but returns nothing
				case "SEARCHED_CASE":				// IIF is better
				case "NESTED_VALUE_TUPLES":
					return false;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}
}
