using System.Linq;
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class RectangleCellGrouperTests
	{
		[Fact]
		public void GroupsCellsIntoA1Blocks()
		{
			// A 2x2 block at B2:C3, a lone cell at AA10 (column 26, row 9) and a duplicate.
			var cells = new[] { (1, 1), (2, 1), (1, 2), (2, 2), (26, 9), (1, 1) };

			Assert.Equal(new[] { "B2:C3", "AA10" }, RectangleCellGrouper.BuildAddresses(cells).ToArray());
		}
	}
}
