namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Generic defaults minus syntax the server rejects or mishandles.
	/// </summary>
	internal class MondrianProviderSupport : GenericProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				case "NON_EMPTY_FUNC":					// Ignored, but appears in quirks mode, causing null errors
				case "SEARCHED_CASE":					// Not supported syntax
				case "MDX_MISSING_MEMBER_MODE":			// No support as yet
					return false;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}


	/// <summary>
	/// Overrides only WITH_MEMBERS_SUPPORT; all other answers come from the Mondrian rules.
	/// </summary>
	internal class KylinMondrianProviderSupport : MondrianProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			// We mark this provider as having WITH_MEMBERS_SUPPORT so that it will generate the WITH member for grand total cells, as Kylin has this broken during DRILLTHROUGH, otherwise known as DP
			// Posted that on the forum
			// Apparently this is fixed and will be available after the next releause after 4/2016 (1.3)
			if (Property == "WITH_MEMBERS_SUPPORT")
				return true;

			return base.SupportsRowsetProperty(Property);
		}
	}
}
