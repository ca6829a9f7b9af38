namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Plain base with extra metadata on and string functions the server lacks switched off.
	/// </summary>
	internal class IxneliaProviderSupport : ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				case "HIERARCHY_ORIGIN":
				case "MEASUREGROUP_NAME":
				case "MEMCAPPROP":
				case "MEM_BY_UN_RETURNS_SET":
				case "WITHCELLCALCULATION":
					return true;

				// We think these are supported, but they are wrong
				case "HIER_AND_CAP_AS_UNIQUE_NAME":	// Actually useable but gives wrong results (different result with rownquery) and we don't need these
				case "IS_DRILLTHROUGH_ENABLED":		// Drillthrough is supported but not via server it's just played directly from the DSN
				case "LCase":						// Not implemented
				// The server offers StrCmp rather than StrComp.
				case "StrComp":						// No such string function. StrCmp supported
					return false;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}
}
