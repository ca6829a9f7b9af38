/*
 * Wraps a System.Web.UI.DataVisualization.Charting tick mark for the TalmeVio chart model. Every
 * property reads and writes the wrapped object directly, and the wrapper holds no state of its
 * own. Enum-typed properties pass through Chart.Convert overloads in both directions between
 * TalmeVio and charting types. Equality and hashing follow the wrapped tick mark, so two wrappers
 * over one tick mark are equal.
 */
using MSC=System.Web.UI.DataVisualization.Charting;

namespace TalmeVio.Web.Mvc.Model.Charting
{
	public class TickMark : TalmeVio.Model.Charting.TickMark
	{
		/// <summary>
		/// Set once through the internal constructor, so wrappers are created only inside this
		/// assembly.
		/// </summary>
		internal readonly MSC.TickMark _tickmark;

		internal TickMark(MSC.TickMark tickmark)
		{
			_tickmark = tickmark;
		}

		public override bool Enabled
		{
			get { return _tickmark.Enabled; }
			set { _tickmark.Enabled = value; }
		}

		public override double Interval
		{
			get { return _tickmark.Interval; }
			set { _tickmark.Interval = value; }
		}

		public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalType
		{
			// Each get or set converts the enum afresh through Chart.Convert, so the value is held
			// only by the wrapped tick mark.
			get { return Chart.Convert(_tickmark.IntervalType); }
			set { _tickmark.IntervalType = Chart.Convert(value); }
		}

		public override double IntervalOffset
		{
			get { return _tickmark.IntervalOffset; }
			set { _tickmark.IntervalOffset = value; }
		}

		public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalOffsetType
		{
			get { return Chart.Convert(_tickmark.IntervalOffsetType); }
			set { _tickmark.IntervalOffsetType = Chart.Convert(value); }
		}

		public override System.Drawing.Color LineColor
		{
			get { return _tickmark.LineColor; }
			set { _tickmark.LineColor = value; }
		}

		public override TalmeVio.Model.Borders.BorderStyles LineDashStyle
		{
			get { return Chart.Convert(_tickmark.LineDashStyle); }
			set { _tickmark.LineDashStyle = Chart.Convert(value); }
		}

		public override int LineWidth
		{
			get { return _tickmark.LineWidth; }
			set { _tickmark.LineWidth = value; }
		}

		public override float Size
		{
			get { return _tickmark.Size; }
			set { _tickmark.Size = value; }
		}

		public override TalmeVio.Model.Charting.TickMarkStyle TickMarkStyle
		{
			get { return Chart.Convert(_tickmark.TickMarkStyle); }
			set { _tickmark.TickMarkStyle = Chart.Convert(value); }
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (!(obj is TickMark cs))
				return false;
			return _tickmark == cs._tickmark;
		}

		public override bool Equals(TalmeVio.Model.Charting.TickMark o)
		{
			// Null gives false, but a different TalmeVio TickMark subclass fails the cast with
			// InvalidCastException instead of comparing unequal.
			return o != null && _tickmark == ((TickMark)o)._tickmark;
		}

		public override int GetHashCode()
		{
			// Hashing the wrapped object gives equal wrappers equal hashes, matching Equals.
			return _tickmark.GetHashCode();
		}

		public static bool operator ==(TickMark a, TickMark b)
		{
			// ReferenceEquals covers two nulls and the same instance; using a == b here would call
			// this operator again.
			if (ReferenceEquals(a, b))
			{
				return true;
			}
			if (a is null || b is null)
			{
				return false;
			}
			return (a._tickmark == b._tickmark);
		}

		public static bool operator !=(TickMark a, TickMark b)
		{
			return !(a == b);
		}
	}
}
