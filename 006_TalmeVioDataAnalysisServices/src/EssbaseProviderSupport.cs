namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Starts from AS2008 and disables the many constructs this server errors on or lacks.
	/// </summary>
	internal class EssbaseProviderSupport : AS2008ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				case "HIERARCHY_ORIGIN":
				case "MEASUREGROUP_NAME":
				case "WITHMEMBERVISIBLE":				// No support
				case "KPI_SUPPORT":						// Treated as data!
				case "CREATE_GLOBAL_CUBE":				// Leave false - doesn't imply support for CREATE CUBE etc.
				case "HIERARCHY_DISPLAY_FOLDER":		// DISPLAY_FOLDER is supported, but not in sub-parent
				case "NOAPOSTROPHEINWITHCLAUSE":		// No support, but we don't use
				case "CUSTOM_CALCULATION_SUPPORT":		// All supported prefix measures are implemented by 2008 base class
				case "ADDCALCULATEDMEMBERS":			// No support
				case "WITHMEMBERNULL":					// 'NULL'
				case "CROSSJOIN_USE_MULTIPLY":			// Performance issue
				case "StrComp":							// No such string function
				case "SEARCHED_CASE":					// Not in 2008
				case "MDX_MISSING_MEMBER_MODE":			// Error 'Calculation_memberMode_not_supported'
				// The server rejects the two-argument form the generator emits.
				case "WITHCELLCALCULATION":				// Error 'This function supports 0 parameters, but 2 were supplied'
				case "PUN_IN_QRY":						// Not needed 
					return false;

				// The only property forced true here; everything not listed keeps the AS2008
				// answer.
				case "MEASURES_MULTI_LEVEL":			// Not in 2008 - this is used for hiding undocumented measures
					return true;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}

	/// <summary>
	/// Shares every Essbase answer unchanged.
	/// </summary>
	internal class EssbaseRestProviderSupport : EssbaseProviderSupport
	{
	}
}
