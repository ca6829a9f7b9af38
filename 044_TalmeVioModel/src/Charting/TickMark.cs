/*
 * Declares, as an abstract class, the settings of an axis tick mark: whether it shows, its
 * interval and offset with their date-time units, and its line colour, dash style, width, size and
 * placement style.
 */
using System;

//Other libs
using System.Drawing;
using TalmeVio.Xml.Serialization;


namespace TalmeVio.Model.Charting
{
	public abstract class TickMark : IEquatable<TickMark>
	{

		public abstract bool Enabled { get; set; }
		public abstract double Interval { get; set; }
		public abstract DateTimeIntervalType IntervalType { get; set; }
		public abstract double IntervalOffset { get; set; }
		public abstract DateTimeIntervalType IntervalOffsetType { get; set; }
        
		public abstract Color LineColor { get; set; }
		public abstract Borders.BorderStyles LineDashStyle { get; set; }
		public abstract int LineWidth { get; set; }
		public abstract float Size { get; set; }
		public abstract TickMarkStyle TickMarkStyle { get; set; }

		/// <summary>
		/// Each subclass supplies its own equality test.
		/// </summary>
		public abstract bool Equals(TickMark o);
	}
}
