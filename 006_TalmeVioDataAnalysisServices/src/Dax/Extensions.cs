/*
 * Makes aliases unique in list order: each alias is checked only against earlier ones, so the
 * first keeps its name and later duplicates receive the next unique ordinal.
 */
namespace TalmeVio.Data.AnalysisServices.Dax
{
	static class Extensions
	{
		internal static void MakeAliasesUnique(this IAliasedColumns aliases)
		{
			for (int i1 = 0; i1 < aliases.AliasedColumns.Count;i1++)
			{
				var c1 = aliases.AliasedColumns[i1];
				c1.Alias = StringExtensions.GetNextUniqueOrdinal(c1.Alias, null, s =>
				{
					for (int i2 = 0; i2 < i1; i2++)
					{
						var c2 = aliases.AliasedColumns[i2];
						if (c2.Alias == s)
							return false;
					}
					return true;
				}
				);
			}
		}
	}
}
