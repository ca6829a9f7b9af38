/*
 * Exposes a charting library label style through the model's LabelStyle API. Every property reads
 * or writes the wrapped style directly with no cached copy, so reads always reflect the library
 * object. Interval and offset types go through Chart.Convert overloads, while numbers, flags, the
 * format string, font and color pass unchanged. Equality and hashing follow which library label
 * style is wrapped.
 */
using System;
using System.Text;
using System.Windows.Forms.DataVisualization.Charting;

namespace TalmeVio.Excel.Model.Charting
{
    public class LabelStyle : TalmeVio.Model.Charting.LabelStyle
    {
        /// <summary>
        /// Wrapped library label style; set once in the constructor and the target of every
        /// property.
        /// </summary>
        internal readonly System.Windows.Forms.DataVisualization.Charting.LabelStyle _labelstyle;
        internal LabelStyle(System.Windows.Forms.DataVisualization.Charting.LabelStyle labelstyle)
        {
            _labelstyle = labelstyle;
        }
        public override bool Enabled
        {
            get { return _labelstyle.Enabled; }
            set { _labelstyle.Enabled = value; }
        }
        public override double Interval
        {
            get { return _labelstyle.Interval; }
            set { _labelstyle.Interval = value; }
        }
        public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalType
        {
            // Converted from the library interval type to the model's DateTimeIntervalType on read
            // and back on write.
            get { return Chart.Convert(_labelstyle.IntervalType); }
            set { _labelstyle.IntervalType = Chart.Convert(value); }
        }
        public override double IntervalOffset
        {
            get { return _labelstyle.IntervalOffset; }
            set { _labelstyle.IntervalOffset = value; }
        }
        public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalOffsetType
        {
            // The offset type is converted the same way as IntervalType.
            get { return Chart.Convert(_labelstyle.IntervalOffsetType); }
            set { _labelstyle.IntervalOffsetType = Chart.Convert(value); }
        }
        public override int Angle
        {
            get { return _labelstyle.Angle; }
            set { _labelstyle.Angle = value; }
        }
        public override bool TruncatedLabels
        {
            get { return _labelstyle.TruncatedLabels; }
            set { _labelstyle.TruncatedLabels = value; }
        }
        public override bool IsEndLabelVisible
        {
            get { return _labelstyle.IsEndLabelVisible; }
            set { _labelstyle.IsEndLabelVisible = value; }
        }
        public override bool IsStaggered
        {
            get { return _labelstyle.IsStaggered; }
            set { _labelstyle.IsStaggered = value; }
        }
        public override string Format
        {
            get { return _labelstyle.Format; }
            // The format string is passed to the library as given, with no checking here.
            set { _labelstyle.Format = value; }
        }
        public override System.Drawing.Font Font
        {
            get { return _labelstyle.Font; }
            set { _labelstyle.Font = value; }
        }
        public override System.Drawing.Color ForeColor
        {
            get { return _labelstyle.ForeColor; }
            set { _labelstyle.ForeColor = value; }
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var p = obj as LabelStyle;
            if ((object)p == null)
                return false;
            // Two wrappers are equal when they wrap the same library label style.
            return (_labelstyle) == (p._labelstyle);
        }
        public override bool Equals(TalmeVio.Model.Charting.LabelStyle o)
        {
            if ((object)o == null) return false;
            // The argument is cast to this class, so a LabelStyle of another implementation throws
            // InvalidCastException.
            return (this._labelstyle) == (((LabelStyle)o)._labelstyle);
        }
        public override int GetHashCode()
        {
            return this._labelstyle.GetHashCode();
        }
        public static bool operator ==(LabelStyle a, LabelStyle b)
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

            return a._labelstyle == b._labelstyle;
        }

        public static bool operator !=(LabelStyle a, LabelStyle b)
        {
            return !(a == b);
        }
    }
}
