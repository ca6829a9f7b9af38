using System;
using TalmeVio.Model;

namespace TalmeVio.View {
	public static class PositionGenerator {
		/// <summary>
		/// Maps Value into 0..Size pixels across Min..Max; for example, Min 0, Max 200, Value 50
		/// and Size 100 give 25.
		/// </summary>
		public static int InterpolatePosition(MinMax minmax, double Value, int Size) {
			return InterpolatePosition(minmax.Min, minmax.Max, Value, Size);
		}

		public static int InterpolatePosition(MinMax minmax, double? Value, int Size) {
			// A null value becomes NaN and so lands on the midpoint.
			return InterpolatePosition(minmax.Min, minmax.Max, Value ?? double.NaN, Size);
		}

		public static int InterpolatePosition(double Min, double Max, double Value, int Size) {
			// Calculate the 'x' position of the data point
			double pos;

			// If the max is the same as the min, or the value is not a number, use the midpoint
			if (Min == Max || double.IsNaN(Value)) {
				pos = .5;
			} else {
				// Values outside Min..Max give positions below 0 or above Size; they are not
				// clamped.
				pos = (Value - Min) / (Max - Min);
			}

			// Convert from percentage of chart width to pixels
			return (int)Math.Round((float)Size * pos);
		}
	}
}
