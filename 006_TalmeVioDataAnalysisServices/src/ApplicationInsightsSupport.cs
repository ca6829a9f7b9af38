/*
 * Reports MDX unsupported; every other property defers to the base class.
 */
namespace TalmeVio.Data.AnalysisServices
{
	internal class ApplicationInsightsSupport : ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			if (Property == "MDX")
				return false;
			return base.SupportsRowsetProperty(Property);
		}
	}
}
