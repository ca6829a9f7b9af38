using TalmeVio.Data.AnalysisServices.Dax;
using TalmeVio.Data.TabularDefinition;
using Xunit;

namespace TalmeVio.Tests.Data
{
	public class DaxFilterTests
	{
		// A filter with no operator set (None) is an equality test, as the IN clause already takes it.
		[Fact]
		public void AnUnspecifiedOperatorIsWrittenAsEquality()
		{
			Assert.Equal(" = ", ColumnFilterExpression.GetComparisonText(TalmeVio.ComparisonOperators.None));
		}

		// TreatAs only writes literal rows, so only an exact string match may use it; a starts-with
		// search must fall back to the Left(...) test.
		[Fact]
		public void TreatAsTakesExactStringFiltersButNotStartsWith()
		{
			Assert.False(TreatAs.CanWriteFilter(new StringFilterItem { SearchType = TalmeVio.SearchStringTypes.StartsWith }));
			Assert.True(TreatAs.CanWriteFilter(new StringFilterItem { SearchType = TalmeVio.SearchStringTypes.Exact }));
		}
	}
}
