/*
 * Exposes a charting library grid through the model's GridLine API. Each property reads or writes
 * the wrapped grid directly, so a change shows on the library object at once. Interval types and
 * dash style pass through Chart.Convert overloads between the model and library types. Two
 * wrappers are equal, and hash alike, when they wrap the same grid.
 */
using System;
using System.Text;

namespace TalmeVio.Excel.Model.Charting
{
    public class GridLine : TalmeVio.Model.Charting.GridLine
    {
        /// <summary>
        /// Wrapped grid; set once in the constructor and used by every property.
        /// </summary>
        internal readonly System.Windows.Forms.DataVisualization.Charting.Grid _grid;

        internal GridLine(System.Windows.Forms.DataVisualization.Charting.Grid grid)
        {
            _grid = grid;
        }

        public override bool Enabled
        {
            get { return _grid.Enabled; }    
            set{ _grid.Enabled = value; }
        }
        public override double Interval
        {
            get { return _grid.Interval; }
            set { _grid.Interval = value; }
        }
        public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalType
        {
            // Chart.Convert maps the library interval type to the model's DateTimeIntervalType on
            // read and back again on write.
            get { return Chart.Convert(_grid.IntervalType); }
            set { _grid.IntervalType = Chart.Convert(value); }
        }
        public override double IntervalOffset
        {
            get { return _grid.IntervalOffset; }
            set { _grid.IntervalOffset = value; }
        }
        public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalOffsetType
        {
            get { return Chart.Convert(_grid.IntervalOffsetType); }
            set { _grid.IntervalOffsetType = Chart.Convert(value); }
        }
        public override System.Drawing.Color LineColor
        {
            get { return _grid.LineColor; }
            set { _grid.LineColor = value; }
        }
        public override TalmeVio.Model.Borders.BorderStyles LineDashStyle
        {
            // Dash style is exposed as the model's BorderStyles and converted to and from the
            // library value.
            get { return Chart.Convert(_grid.LineDashStyle); }
            set { _grid.LineDashStyle = Chart.Convert(value); }
        }
        public override int LineWidth
        {
            get { return _grid.LineWidth; }
            set { _grid.LineWidth = value; }
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var p = obj as GridLine;
            if ((object)p == null)
                return false;
            return (_grid) == (p._grid);
        }
        public override bool Equals(TalmeVio.Model.Charting.GridLine o)
        {
            if ((object)o == null) return false;
            // The argument is cast to this class, so a GridLine of another implementation throws
            // InvalidCastException.
            return (this._grid) == (((GridLine)o)._grid);
        }
        public override int GetHashCode()
        {
            return this._grid.GetHashCode();
        }
        public static bool operator ==(GridLine a, GridLine b)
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

            return a._grid == b._grid;
        }

        public static bool operator !=(GridLine a, GridLine b)
        {
            return !(a == b);
        }
    }
}
