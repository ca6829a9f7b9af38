namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Generic defaults, except measure group names are on and two misread features are off.
	/// </summary>
	internal class GoogleAnalyticsProviderSupport : GenericProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				case "MEASUREGROUP_NAME":
					return true;

				// Not what we thought they are
				case "HIERARCHY_DISPLAY_FOLDER":	// Syntax thought to be supported - actually means supported for MDX functions (e.g. parent hierarchies)
				case "MDX":					// 'ON 1' appended to the end a of the query
					return false;
			}
			
			return base.SupportsRowsetProperty(Property);
		}
	}
}
