/*
 * Adjusts AS2008 answers: four properties report false, KPI_USE_MEASURE_UNIQUENAME reports true,
 * and any other name falls through to AS2008ProviderSupport; string matching is exact and
 * case-sensitive.
 */
namespace TalmeVio.Data.AnalysisServices
{
	internal class AtotiProviderSupport : AS2008ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				// False or error
				case "InstrCompareArg":
				case "AGGREGATE_MEASURE_EXPR":
				case "WITHCELLCALCULATION":
				case "LAST_DATA_UPDATE":
					return false;

				// True but not assumed by 2008
				case "KPI_USE_MEASURE_UNIQUENAME":
					return true;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}
}
