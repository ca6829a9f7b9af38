using System.Collections.Generic;
using NReco.PivotData;
using TalmeVio.Data.PivotTable;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class PivotTableTests {
    [Fact]
    public void AnAggregateAverageCubeWeighsEachRowByItsCountAndSkipsRowsWithoutASum() {
      var rows = new[] {
        new Dictionary<string, object> { ["Region"] = "North", ["N"] = 2, ["Sum"] = 10m },
        new Dictionary<string, object> { ["Region"] = "North", ["N"] = 3, ["Sum"] = 20m },
        new Dictionary<string, object> { ["Region"] = "South", ["N"] = 1, ["Sum"] = "4" },
        new Dictionary<string, object> { ["Region"] = "South", ["N"] = 5, ["Sum"] = null },
      };
      // Each row carries a count N and a sum. North averages (10 + 20) / (2 + 3) = 6, and South's
      // "4" over 1 gives 4.
      var pd = new PivotData(new[] { "Region" }, new AggregateAverageAggregatorFactory("N", "Sum"), rows,
        (r, f) => ((Dictionary<string, object>)r)[f], false);

      Assert.Equal(6m, pd["North"].Value);
      Assert.Equal(4m, pd["South"].Value);
      // The row with a null Sum is skipped, count included, so the total is 34 / (2 + 3 + 1) and
      // its count is 6.
      Assert.Equal(34m / 6, pd[Key.Empty].Value);
      Assert.Equal(6u, pd[Key.Empty].Count);
    }

    [Fact]
    public void AnAggregateCountCubeAddsNothingForRowsWithoutANumericCount() {
      var rows = new[] {
        new Dictionary<string, object> { ["Region"] = "North", ["N"] = 2 },
        new Dictionary<string, object> { ["Region"] = "North", ["N"] = null },
        new Dictionary<string, object> { ["Region"] = "North", ["N"] = "n/a" },
      };
      var pd = new PivotData(new[] { "Region" }, new AggregateCountAggregatorFactory("N"), rows,
        (r, f) => ((Dictionary<string, object>)r)[f], false);

      // Only the numeric N counts: the null and "n/a" rows add nothing.
      Assert.Equal(2UL, pd["North"].Value);
    }
  }
}
