/*
 * Maps a value within a Min to Max range onto a size between a low and a high size, either
 * linearly or, in area mode, so that a circle's area rather than its diameter grows linearly. The
 * public overloads only unpack gradients and min/max pairs into the core Interpolate, which
 * handles the zero-based option and picks the mode. A missing value, or Min equal to Max, lands on
 * the midpoint; values outside Min..Max are not clamped.
 */
using TalmeVio.Model;
using System;

namespace TalmeVio.View
{
    public static class SizeGenerator
    {
        public static int Interpolate(CircleSizingModes sizeMode, bool MinAtZero, MinMax minmax,
            double Value, SizeGradient gradient)
        {
            return Interpolate(sizeMode, MinAtZero, minmax.Min, minmax.Max, Value, (double)gradient.LowSize, (double)gradient.HighSize);
        }

        public static int Interpolate(CircleSizingModes sizeMode, bool MinAtZero, MinMax minmax,
            double? Value, SizeGradient gradient)
        {
            // A null value becomes NaN, which the interpolation turns into the midpoint size.
            return Interpolate(sizeMode, MinAtZero, minmax.Min, minmax.Max, (Value == null) ? double.NaN : (double)Value, (double)gradient.LowSize, (double)gradient.HighSize);
        }
        public static int Interpolate(CircleSizingModes sizeMode, bool MinAtZero,  double Min, double Max,
            double Value, SizeGradient gradient)
        {
            return Interpolate(sizeMode, MinAtZero, Min, Max, Value, (double)gradient.LowSize, (double)gradient.HighSize);
        }

        public static int Interpolate(CircleSizingModes sizeMode, bool MinAtZero,  double Min, double Max, 
            double Value, double low, double high)
        {
            // With MinAtZero, values at or below zero give size 0 and the scale runs from 0
            // instead of Min; NaN is not <= 0, so a missing value still gets the midpoint of
            // 0..high.
            if (MinAtZero)
            {
                if (Value <= 0)
                    return 0;
                low = 0; Min = 0;
            }
            return (sizeMode == CircleSizingModes.Area) ? InterpolateDiameterUsingArea(Min, Max, Value, low, high) : InterpolateSize(Min, Max, Value, low, high);
        }

        private static double InterpolateSizeAsDouble(double Min, double Max, double Value, double low, double high)
        {
            // E.g. Min 0, Max 100, Value 25 gives 0.25; with low 10 and high 30 the size is 15.
            double portion = (Min == Max || double.IsNaN(Value)) ? .5 : (Value - Min) / (Max - Min); // this is a percentage from Min to Max of the Value

            return low + portion * (high - low); // the value will be the percentage between the lower and upper size parameters
        }

        private static int InterpolateSize(double Min, double Max, double Value, double low, double high)
        {
            // Math.Round uses round-half-to-even by default, so 12.5 becomes 12.
            return (int)Math.Round(InterpolateSizeAsDouble(Min, Max, Value, low, high));
        }

        /// <summary>
        /// Interpolates between circle areas, then converts back to a diameter; e.g. low 10, high
        /// 30 gives areas 25π and 225π, and portion 0.25 gives 75π, so the diameter is 2·√75 ≈
        /// 17.32, which rounds to 17.
        /// </summary>
        private static int InterpolateDiameterUsingArea(double Min, double Max, double Value, double low, double high)
        {
            double lowr = low / 2;
            double highr = high / 2;
            double lowArea = Math.PI * (lowr * lowr);
            double highArea = Math.PI * (highr * highr);

            return (int)Math.Round(Math.Sqrt(InterpolateSizeAsDouble(Min, Max, Value, lowArea, highArea) / Math.PI) * 2);
        }

    }
}
