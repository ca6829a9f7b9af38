/*
 * Describes an axis grid line's spacing and stroke as abstract settings that each back-end maps,
 * and leaves value equality to the back-end too.
 */
using System;
using System.Drawing;

namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// An abstract axis grid line; concrete back-ends hold the settings.
    /// </summary>
    public abstract class GridLine : IEquatable<GridLine>
    {
        public abstract bool Enabled { get; set; }
        /// <summary>
        /// Interval counts in the unit IntervalType names: with Weeks, an Interval of 2 puts a grid
        /// line every two weeks.
        /// </summary>
        public abstract double Interval { get; set; }
        public abstract DateTimeIntervalType IntervalType { get; set; }
        public abstract double IntervalOffset { get; set; }
        public abstract DateTimeIntervalType IntervalOffsetType { get; set; }
        public abstract Color LineColor { get; set; }
        public abstract Borders.BorderStyles LineDashStyle { get; set; }
        public abstract int LineWidth { get; set; }

        public abstract bool Equals(GridLine o);
    }
}
