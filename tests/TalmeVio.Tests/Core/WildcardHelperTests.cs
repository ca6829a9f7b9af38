using System;
using Xunit;

namespace TalmeVio.Tests.Core
{
	public class WildcardHelperTests
	{
		[Fact]
		public void TypedSearchTextBecomesAContainsSearch()
		{
			// Stars at both ends mean a contains search.
			WildcardHelper.GetSearchCriteria("*bike*", out string searchFor, out SearchStringTypes searchType);
			var matches = WildcardHelper.GetPredicate(searchType);

			Assert.Equal(SearchStringTypes.Contains, searchType);
			// The comparison is case-insensitive, so "bike" matches "Bikes".
			Assert.True(matches("Mountain Bikes", searchFor, StringComparison.CurrentCultureIgnoreCase));
			Assert.False(matches("Helmets", searchFor, StringComparison.CurrentCultureIgnoreCase));
		}
	}
}
