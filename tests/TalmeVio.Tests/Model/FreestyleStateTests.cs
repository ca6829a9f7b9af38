/*
 * Checks FreestyleState equality while Columns and Rows are unset. Two such states with the same
 * Xml are equal, and giving one of them Rows makes them differ.
 */
using TalmeVio.Model.Freestyle;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class FreestyleStateTests
	{
		[Fact]
		public void StatesWithoutColumnsOrRowsCompare()
		{
			var first = new FreestyleState { Xml = "<report/>" };
			var second = new FreestyleState { Xml = "<report/>" };

			Assert.True(first.Equals(second));
			Assert.False(first.Equals(new FreestyleState { Xml = "<report/>", Rows = new FreestyleAxisState() }));
		}
	}
}
