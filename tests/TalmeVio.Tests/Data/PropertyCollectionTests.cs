/*
 * Checks that PropertyCollection keeps keys in insertion order through an insert and a removal,
 * and that the indexer and GetValue read a value and a third argument by position.
 */
using System.Linq;
using TalmeVio.Data.Access;
using Xunit;

namespace TalmeVio.Tests.Data
{
	public class PropertyCollectionTests
	{
		[Fact]
		public void KeepsInsertionOrderAndPositions()
		{
			var props = new PropertyCollection();
			props.Add("zeta", "1", 1);
			props.Add("alpha", "2", 2);
			props.Insert(1, "mid", "3", 3);
			props.Remove("zeta");
			props.Add("beta", "4", 4);

			// Trace: zeta, alpha; inserting mid at 1 gives zeta, mid, alpha; removing zeta and
			// adding beta leaves mid, alpha, beta, so position 1 holds "2" and position 2 holds 4.
			Assert.Equal(new[] { "mid", "alpha", "beta" }, props.Keys.ToArray());
			Assert.Equal(new[] { "3", "2", "4" }, props.Select(p => p.Value).ToArray());
			Assert.Equal("2", props[1]);
			Assert.Equal(4, props.GetValue(2));
		}
	}
}
