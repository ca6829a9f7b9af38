namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Starts from the AS2008 capability set and switches off features that hang or fail on this
	/// server.
	/// </summary>
	internal class AdaptivArtiQProviderSupport : AS2008ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				// Forced false because queries using these hang or return errors instead of
				// failing cleanly.
				case "KPI_SUPPORT":					// Query hangs.
				case "MEMBER_TYPE":					// Need to know whats up with this.
				case "ACTIONS":
				case "EXISTING":
				case "HIER_UN_IN_DIM_PROPS":		// Query hangs.
				case "CAN_HAVE_ATTR_HIERS":			// Not sure we need this?
				case "CREATE_GLOBAL_CUBE":			// Leave false - doesn't imply support for CREATE CUBE etc.
				case "SEARCHED_CASE":				// Unusual format for CASE statement - isn't even in PDF docs
				// A "-" for null would be taken as a value and break measure detection, so keep
				// this false.
				case "DEFAULT_FORMAT_STRING":		// Default format will return "-" for null, breaking our measure detection code
				case "MDX_MISSING_MEMBER_MODE":		// Undocumented syntax, error 'Calculation_memberMode_not_supported'
					return false;

			}
			return base.SupportsRowsetProperty(Property);
		}
	}
}
