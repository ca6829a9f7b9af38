/*
 * Exposes the library series collection through the model API and keeps a dictionary from each
 * library series to its wrapper. Add and Insert record the wrapper they return or receive; Remove,
 * RemoveAt and Clear drop entries. Both indexers create and record a wrapper only for a series not
 * yet mapped. One library series thus yields one wrapper, and that wrapper's own state, such as
 * OriginalMarkerImage and its point cache, is kept.
 */
using System.Collections.Generic;

namespace TalmeVio.Excel.Model.Charting
{
    public class SeriesCollection : TalmeVio.Model.Charting.SeriesCollection
    {
        internal readonly System.Windows.Forms.DataVisualization.Charting.SeriesCollection _series;

        /// <summary>
        /// Maps each library series to the wrapper handed out for it.
        /// </summary>
        private readonly Dictionary<System.Windows.Forms.DataVisualization.Charting.Series, TalmeVio.Model.Charting.Series> _customObjects;

        internal SeriesCollection(System.Windows.Forms.DataVisualization.Charting.SeriesCollection series)
        {
            _series = series;
            _customObjects = new Dictionary<System.Windows.Forms.DataVisualization.Charting.Series, TalmeVio.Model.Charting.Series>();
        }

        public override TalmeVio.Model.Charting.Series Add(string Name)
        {
            // The library Add creates this series, so the SetDefaults step of Series.NewSeries
            // does not run here, unlike Insert by name.
            var item = new Series(_series.Add(Name));
            var s = item._series;
            _customObjects.Add(s, item);
            return item;
        }

        public override TalmeVio.Model.Charting.Series Insert(int index, string Name)
        {
            // NewSeries applies the defaults; the library insert runs before the dictionary entry
            // is added.
            var s = Series.NewSeries(Name);
            _series.Insert(index, s);
            var item = new Series(s);
            _customObjects.Add(s, item);
            return item;
        }

        public override void Add(TalmeVio.Model.Charting.Series series)
        {
            // The series must be this assembly's Series. The dictionary entry is added before the
            // library Add, so a series already mapped throws ArgumentException and leaves the
            // library collection unchanged.
            var s = ((Series)series)._series;
            _customObjects.Add(s, series);
            _series.Add(s);
        }

        public override void Insert(int index, TalmeVio.Model.Charting.Series series)
        {
            var s = ((Series)series)._series;
            _customObjects.Add(s, series);
            _series.Insert(index, s);
        }

        public override bool Remove(TalmeVio.Model.Charting.Series series)
        {
            var s = ((Series)series)._series;
            // The mapping is dropped even when the library Remove later returns false.
            _customObjects.Remove(s);
            return _series.Remove(((Series)series)._series);
        }

        public override void RemoveAt(int index)
        {
            // The library series is read by index before removal, because after RemoveAt that
            // index holds the next series or is out of range.
            _customObjects.Remove(_series[index]);
            _series.RemoveAt(index);
        }

        public override int Count
        {
            get { return _series.Count; }
        }

        public override TalmeVio.Model.Charting.Series this[int index]
        {
            get 
            {
                var series = (_series[index]);
                TalmeVio.Model.Charting.Series value;
                // An unmapped series gets a new wrapper, which is recorded so later reads return
                // the same one.
                if (!_customObjects.TryGetValue(series, out value))
                {
                    value = new Series(series);
                    _customObjects.Add(series, value);
                }
                return value;
             }
        }
        public override TalmeVio.Model.Charting.Series this[string Name]
        {
            get 
            {
                var series = (_series[Name]);
                TalmeVio.Model.Charting.Series value;
                // Name lookups share the same dictionary as index lookups, so both return one
                // wrapper per series.
                if (!_customObjects.TryGetValue(series, out value))
                {
                    value = new Series(series);
                    _customObjects.Add(series, value);
                }
                return value;
            }
        }
        public override bool TryGetSeries(string Name, out TalmeVio.Model.Charting.Series series)
        {
            // Enumerates the collection in order, compares names with the case-sensitive string
            // ==, and returns the first match; with no match, series is set to null and false is
            // returned.
            foreach (var s in this)
                if (s.Name == Name)
                {
                    series = s;
                    return true;
                }

            series = null;
            return false;
        }
        public override void Clear()
        {
            // Both are cleared so no mapping outlives its series.
            _series.Clear();
            _customObjects.Clear();
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var p = obj as SeriesCollection;
            if ((object)p == null)
                return false;
            return (this._series) == (p._series);
        }
        public override bool Equals(TalmeVio.Model.Charting.SeriesCollection o)
        {
            if ((object)o == null) return false;
            // The argument is cast to this class, so a SeriesCollection of another implementation
            // throws InvalidCastException.
            return (this._series) == (((SeriesCollection)o)._series);
        }
        public override int GetHashCode()
        {
            return this._series.GetHashCode();
        }
        public static bool operator ==(SeriesCollection a, SeriesCollection b)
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

            return a._series == b._series;
        }

        public static bool operator !=(SeriesCollection a, SeriesCollection b)
        {
            return !(a == b);
        }
    }
}
