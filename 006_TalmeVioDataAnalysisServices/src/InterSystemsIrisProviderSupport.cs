/*
 * Marks seven rowset properties, such as GENERATE and CELLPROPERTIES, as unsupported; any other
 * name, including a differently cased one, gets the ProviderSupport answer.
 */
namespace TalmeVio.Data.AnalysisServices
{
	internal class InterSystemsIrisProviderSupport : ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				case "WITHMEMBERVISIBLE":
				case "ADDCALCULATEDMEMBERS":
				case "CELLPROPERTIES":
				case "LEVEL_FUNCTION":
				case "CROSSJOIN_USE_MULTIPLY":
				case "GENERATE":
				case "EMPTY_SETS":
					return false;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}
}
