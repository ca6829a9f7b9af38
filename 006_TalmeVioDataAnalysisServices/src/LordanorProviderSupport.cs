namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Enables variables and member merging, and turns off MDX text, which gets extra text
	/// appended.
	/// </summary>
	internal class LordanorProviderSupport : ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				case "HIERARCHY_ORIGIN":
				case "MEASURES_MULTI_LEVEL":
				case "VARIABLES":
				case "MEMCAPPROP":
				case "WITHCELLCALCULATION":
				case "MERGE_MEMBERS":
				case "MEMBER_TYPE":
					return true;

				// We think these are supported, but they are wrong
				case "MDX":				// 'BLANK' appended to the end a of the query
				case "CUSTOM_CALCULATION_SUPPORT":		// Uses MEMCAPPROP
				case "ACTIONS":
				case "VISUALTOTALS":
				case "EXISTS":
					return false;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}
}
