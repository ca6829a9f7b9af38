namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Turns off the All level and MDX text, and enables measure-group and member metadata.
	/// </summary>
	internal class BritevioProviderSupport : ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				// We think these are supported, but they are wrong
				case "ALL_LEVEL":
				case "MDX":	// 'BLANK' appended to the end a of the query
				case "CUSTOM_CALCULATION_SUPPORT": // Uses MEMCAPPROP
					return false;

				// Not what we thought they are
				case "HIERARCHY_ORIGIN":
				case "MEASUREGROUP_NAME":
				case "MEMBER_TYPE":
				case "MEMCAPPROP":
				case "WITHCELLCALCULATION":
				case "MEASUREGROUP_SUPPORT":
					return true;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}
}
