namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Rejects MDX text and calculations, but exposes several metadata features the base does not
	/// assume.
	/// </summary>
	internal class DorriliaProviderSupport : ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				// We think these are supported, but they are wrong
				case "MDX":				// 'BLANK' appended to the end a of the query
				case "CUSTOM_CALCULATION_SUPPORT":		// Uses MEMCAPPROP
				case "ACTIONS":
				case "VISUALTOTALS":
				case "EXISTS":
					return false;

				// Not what we thought they are
				case "DEFAULT_FORMAT_STRING":
				case "VIEWS":
				case "MEASURES_SIGNIFICANT_DIGITS":
				case "WITHCELLCALCULATION":
				case "MEMCAPPROP":
				case "WRITEBACK_REQ_ORIG_VAL":
				case "CAT_FOLD_LOAD_ON_DEMAND":
				case "DATABASE_STATUS":
				case "XL3_CUBE_ORDINAL":
				case "MEMBER_TYPE":
					return true;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}
}
