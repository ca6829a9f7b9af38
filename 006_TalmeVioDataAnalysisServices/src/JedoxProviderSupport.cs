namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Builds on the AS2008 set, turning off features this server treats as data or rejects.
	/// </summary>
	internal class JedoxProviderSupport : AS2008ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				case "HIERARCHY_ORIGIN":
				case "MEASUREGROUP_NAME":
				case "KPI_SUPPORT":						// Treated as data!
				case "Comments":						// Not supported
				case "CREATE_GLOBAL_CUBE":				// Leave false - doesn't imply support for CREATE CUBE etc.
				case "HIERARCHY_DISPLAY_FOLDER":		// DISPLAY_FOLDER is supported, but not in sub-parent
				case "CUSTOM_CALCULATION_SUPPORT":		// All supported prefix measures are implemented by 2008 base class
				case "CROSSJOIN_USE_MULTIPLY":			// Performance issue
				case "WITHMEMBERNULL":					// 'NULL'
				case "SEARCHED_CASE":					// Not in 2008
				case "MDX_MISSING_MEMBER_MODE":			// Error 'Calculation_memberMode_not_supported'
					return false;

				// Forced true even though the 2008 base does not assume it; used to hide
				// undocumented measures.
				case "MEASURES_MULTI_LEVEL":			// Not in 2008 - this is used for hiding undocumented measures
					return true;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}
}
