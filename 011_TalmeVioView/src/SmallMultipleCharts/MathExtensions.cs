using System;

namespace TalmeVio.View.SmallMultipleCharts
{
    /// <summary>
    /// Number helpers for axis bins and trendline equations.
    /// </summary>
    public static class MathExtensions
    {
        /// <summary>
        /// Rounds to the given number of significant digits, e.g. 1234.5 to 2 digits gives 1200.
        /// </summary>
        public static double RoundToSignificantDigits(double d, int digits)
        {
            if (d == 0 || double.IsNaN(d) || double.IsInfinity(d))
                return d;

            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
            return scale * Math.Round(d / scale, digits);
        }

        /// <summary>
        /// x to a whole power by repeated multiplication, exact where Math.Pow may not be.
        /// </summary>
        public static double Pow(double x, int power)
        {
            double result = 1;
            for (int i = Math.Abs(power); i > 0; i--)
                result *= x;
            return power < 0 ? 1 / result : result;
        }
    }
}
