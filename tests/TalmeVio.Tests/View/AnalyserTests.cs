/*
 * Checks the median and median-absolute-deviation outlier test, where nulls are skipped but still
 * count in the returned indexes.
 */
using TalmeVio.Model.Analysis;
using TalmeVio.View.Statistics.Analysis;
using Xunit;

namespace TalmeVio.Tests.View
{
	public class AnalyserTests
	{
		[Fact]
		public void OutlierTestFlagsValuesBeyondTheMedianAbsoluteDeviationThreshold()
		{
			// Median 10, deviations 0,0,1,1,90 give a median absolute deviation of 1: thresholds 7 and 13.
			var test = new OutlierTest { AverageType = AverageTypes.Median, DeviationType = DeviationTypes.MedianAbsoluteDeviation };
			var result = new Analyser().RunTest(new double?[] { 10, 9, null, 11, 100, 10 }, test);

			// Median 10 and deviation 1 give thresholds at three deviations: 10 - 3 = 7 and 10 + 3
			// = 13.
			Assert.Equal(7, result.LowThreshold);
			Assert.Equal(13, result.HighThreshold);
			Assert.Empty(result.LowOutlierIndexes);
			// Only 100 exceeds 13, and it sits at index 4 because the null is counted.
			Assert.Equal(new[] { 4 }, result.HighOutlierIndexes);
		}
	}
}
