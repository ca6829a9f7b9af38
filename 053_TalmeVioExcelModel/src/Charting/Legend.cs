/*
 * Wraps a charting library legend so the model can switch it on or off and attach a Tag object,
 * with equality and hashing decided by which library legend is wrapped.
 */
namespace TalmeVio.Excel.Model.Charting
{
    public class Legend : TalmeVio.Model.Charting.Legend
    {
        /// <summary>
        /// The wrapped legend; LegendCollection uses this object as the key when looking up
        /// wrappers.
        /// </summary>
        internal readonly System.Windows.Forms.DataVisualization.Charting.Legend _legend;

        internal Legend(System.Windows.Forms.DataVisualization.Charting.Legend legend)
        {
            _legend = legend;
        }

        public override bool Enabled
        {
            get { return _legend.Enabled; }
            set { _legend.Enabled = value; }
        }
        public override object Tag
        {
            get { return _legend.Tag; }
            set { _legend.Tag = value; }
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var p = obj as Legend;
            if ((object)p == null)
                return false;
            return (this._legend) == (p._legend);
        }
        public override bool Equals(TalmeVio.Model.Charting.Legend o)
        {
            if ((object)o == null) return false;
            // The argument is cast to this class, so a Legend of another implementation throws
            // InvalidCastException.
            return (this._legend) == (((Legend)o)._legend);
        }
        public override int GetHashCode()
        {
            return this._legend.GetHashCode();
        }
        public static bool operator ==(Legend a, Legend b)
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

            return a._legend == b._legend;
        }

        public static bool operator !=(Legend a, Legend b)
        {
            return !(a == b);
        }
    }
}
