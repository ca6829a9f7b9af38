/*
 * Tracks a running minimum and maximum of double values, fed one value or one whole range at a
 * time.
 */
using System;
using System.Diagnostics;

namespace TalmeVio.Model
{
    [DebuggerDisplay("{Min} : {Max}")]
    public class MinMax
    {
        /// <summary>
        /// Starts inverted so that the first Update sets both bounds to that value. Until then Min
        /// is greater than Max.
        /// </summary>
        public MinMax()
        {
            Min = Double.MaxValue;
            Max = Double.MinValue;
        }

        public MinMax(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; set; }
        public double Max { get; set; }

        public void Update(double value)
        {
            Min = Math.Min(Min, value);
            Max = Math.Max(Max, value);
        }

        /// <summary>
        /// Merges another range. A default, never-updated range leaves this one unchanged because
        /// its bounds are the extremes.
        /// </summary>
        public void Update(MinMax value)
        {
            Min = Math.Min(Min, value.Min);
            Max = Math.Max(Max, value.Max);
        }

        public void UpdateMin(double value)
        {
            Min = Math.Min(Min, value);
        }

        public void UpdateMax(double value)
        {
            Max = Math.Max(Max, value);
        }

        public override string ToString()
        {
            return "(" + Min.ToString() + ":" + Max.ToString() + ")";
        }

    }
}
