/*
 * Gathers an axis label's visibility, spacing, rotation, number format and font as abstract
 * settings that each back-end maps to its own control. Value comparison through Equals is left to
 * the back-end as well.
 */
using System;
using System.Drawing;

namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// An abstract axis label style; concrete back-ends hold the settings.
    /// </summary>
    public abstract class LabelStyle : IEquatable<LabelStyle>
    {
        public abstract bool Enabled { get; set; }
        /// <summary>
        /// Counted in the unit IntervalType names: an Interval of 1 with Months gives one label per
        /// month.
        /// </summary>
        public abstract double Interval { get; set; }
        public abstract DateTimeIntervalType IntervalType { get; set; }
        public abstract double IntervalOffset { get; set; }
        public abstract DateTimeIntervalType IntervalOffsetType { get; set; }
        public abstract int Angle { get; set; }
        public abstract bool TruncatedLabels { get; set; }
        public abstract bool IsEndLabelVisible { get; set; }
        public abstract bool IsStaggered { get; set; }
        public abstract string Format { get; set; }
        public abstract Font Font { get; set; }
        public abstract Color ForeColor { get; set; }

        public abstract bool Equals(LabelStyle o);
    }
}
