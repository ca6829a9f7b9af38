/*
 * Exposes a charting library tick mark through the model's TickMark API. Each property reads or
 * writes the wrapped tick mark directly, with no copy kept here. Interval types, dash style and
 * tick mark style go through Chart.Convert overloads between model and library types, while
 * numbers and colors pass unchanged. Two wrappers are equal, and hash alike, when they wrap the
 * same library tick mark.
 */
using System;
using System.Text;
using System.Windows.Forms.DataVisualization.Charting;

namespace TalmeVio.Excel.Model.Charting
{
    public class TickMark : TalmeVio.Model.Charting.TickMark
    {
        /// <summary>
        /// Wrapped tick mark; set once in the constructor and used by every property.
        /// </summary>
        internal readonly System.Windows.Forms.DataVisualization.Charting.TickMark _tickmark;

        internal TickMark(System.Windows.Forms.DataVisualization.Charting.TickMark tickmark)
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
            // Converted to the model's DateTimeIntervalType on read and back to the library type
            // on write.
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
            // The offset type is converted the same way as IntervalType.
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
            // Dash style is exposed as the model's BorderStyles and converted both ways.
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
            // The float size is passed to the library unchanged.
            get { return _tickmark.Size; }
            set { _tickmark.Size = value; }
        }
        public override TalmeVio.Model.Charting.TickMarkStyle TickMarkStyle
        {
            // Tick mark style is converted between the model enum and the library enum on each
            // access.
            get { return Chart.Convert(_tickmark.TickMarkStyle); }
            set { _tickmark.TickMarkStyle = Chart.Convert(value); }
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var p = obj as TickMark;
            if ((object)p == null)
                return false;
            return (this._tickmark) == (p._tickmark);
        }
        public override bool Equals(TalmeVio.Model.Charting.TickMark o)
        {
            if ((object)o == null) return false;
            // The argument is cast to this class, so a TickMark of another implementation throws
            // InvalidCastException.
            return (this._tickmark) == (((TickMark)o)._tickmark);
        }
        public override int GetHashCode()
        {
            return this._tickmark.GetHashCode();
        }
        public static bool operator ==(TickMark a, TickMark b)
        {
            // The same instance, including both null, gives true; exactly one null gives false.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a._tickmark == b._tickmark;
        }

        public static bool operator !=(TickMark a, TickMark b)
        {
            return !(a == b);
        }
    }
}
