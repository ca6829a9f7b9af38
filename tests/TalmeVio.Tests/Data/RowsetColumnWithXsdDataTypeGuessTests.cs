/*
 * Checks that moving a resized column to a new index keeps both its concrete type and its size of
 * 300.
 */
using TalmeVio.Data.Access;
using Xunit;

namespace TalmeVio.Tests.Data
{
	public class RowsetColumnWithXsdDataTypeGuessTests
	{
		[Fact]
		public void CloneWithNewIndexKeepsSize()
		{
			var col = new RowsetColumnWithXsdDataTypeGuess(0, "Name", "Name", "xsd:string", false).CloneWithNewSize(300);

			var moved = col.CloneWithNewIndex(1);

			Assert.IsType<RowsetColumnWithXsdDataTypeGuess>(moved);
			Assert.Equal(300, moved.Size);
		}
	}
}
