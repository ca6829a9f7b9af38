using System.Drawing;
using TalmeVio.View;
using Xunit;

namespace TalmeVio.Tests.View
{
	public class LayoutGeneratorTests
	{
		[Fact]
		public void SmallMultipleAreasWrapIntoTheFewestRowsNeeded()
		{
			// Auto: 10 areas take a 4-wide grid, and 3 rows suffice; wrapping at 3 puts 7 areas in 3 rows.
			Assert.Equal(new Size(4, 3), LayoutGenerator.GenerateWrappedSize(10, null));
			Assert.Equal(new Size(3, 3), LayoutGenerator.GenerateWrappedSize(7, 3));
			Assert.Equal(new Size(2, 1), LayoutGenerator.GenerateWrappedSize(2, 5));
		}
	}
}
