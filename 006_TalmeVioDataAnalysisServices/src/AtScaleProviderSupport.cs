namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Disables features whose generated code fails to run on this server.
	/// </summary>
	internal class AtScaleProviderSupport : ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				case "WITHMEMBERVISIBLE":				// Code produced does not tun
				case "GENERATE":						// "Support for this function will be in an upcoming release and will be fixed at a later time."
				case "CUSTOM_CALCULATION_SUPPORT":		// Unsure what supported and metadata not marked as supported
				case "MDX_MISSING_MEMBER_MODE":			// Error 'Calculation_memberMode_not_supported'
					return false;

				// True so that measures queries succeed.
				case "MEASURES_MUST_BE_USED":			// Not in 2008 - ensures that measures query is success
					return true;
			}

			return base.SupportsRowsetProperty(Property);
		}
	}
}
