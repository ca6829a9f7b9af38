/*
 * Presents a charting library point collection through the model's DataPointCollection API. Add
 * calls go straight to the library collection and return the index it reports. Each DataBind call
 * first empties the wrapper cache and then binds the library collection. The indexer builds point
 * wrappers lazily into a list that grows as higher indices are read. Equality and hashing follow
 * which library collection is wrapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;

namespace TalmeVio.Excel.Model.Charting
{
    public class DataPointCollection:TalmeVio.Model.Charting.DataPointCollection
    {
        /// <summary>
        /// Library collection that holds the actual points; every count, add and bind reads or
        /// writes it.
        /// </summary>
        internal readonly System.Windows.Forms.DataVisualization.Charting.DataPointCollection _points;
        /// <summary>
        /// Cache of point wrappers by index; a null slot means no wrapper has been made for that
        /// index yet.
        /// </summary>
        internal readonly System.Collections.Generic.List<DataPoint> _datapoints;
        internal DataPointCollection(System.Windows.Forms.DataVisualization.Charting.DataPointCollection points)
        {
            _points = points;
            // this.Count already reads _points here, so the list starts with room for the current
            // number of points but holds zero entries.
            _datapoints = new List<DataPoint>(this.Count);
        }
        public override int AddXY(double xValue, double yValue)
        {
            return _points.AddXY(xValue, yValue);
        }
        public override int AddXY(object xValue, params object[] yValue)
        {
            return _points.AddXY(xValue, yValue);
        }
        public override int AddY(double yValue)
        {
            return _points.AddY(yValue);
        }
        public override int AddY(params object[] yValue)
        {
            return _points.AddY(yValue);
        }
        public override void DataBind(System.Collections.IEnumerable dataSource, string xField, string yFields, string otherFields)
        {
            // Clearing first drops the wrappers of the old points, so after the bind the indexer
            // makes fresh wrappers for the new data.
            _datapoints.Clear();
            _points.DataBind(dataSource, xField, yFields, otherFields);
        }
        public override void DataBindXY(System.Collections.IEnumerable xValue, params System.Collections.IEnumerable[] yValues)
        {
            _datapoints.Clear();
            _points.DataBindXY(xValue, yValues);
        }
        public override void DataBindXY(System.Collections.IEnumerable xValue, string xField, System.Collections.IEnumerable yValue, string yFields)
        {
            _datapoints.Clear();
            _points.DataBindXY(xValue, xField, yValue, yFields);
        }
        public override void DataBindY(params System.Collections.IEnumerable[] yValue)
        {
            _datapoints.Clear();
            _points.DataBindY(yValue);
        }
        public override void DataBindY(System.Collections.IEnumerable yValue, string yFields)
        {
            _datapoints.Clear();
            _points.DataBindY(yValue, yFields);
        }
        public override int Count   
        {
            get
            {
                return _points.Count;
            }
        }
        public override TalmeVio.Model.Charting.DataPoint this[int index]
        {
            get
            {
                // Grows the cache with null slots up to the requested index; for example, with 2
                // cached slots and index 4, slots 2, 3 and 4 are added as null.
                if (index >= _datapoints.Count)
                {
                    _datapoints.Capacity = _points.Count;
                    while (index >= _datapoints.Count)
                    {
                        _datapoints.Add(null);
                    }
                }
                // Wraps the library point on first access and returns that same wrapper on later
                // reads of the index.
                if (_datapoints[index] == null)
                {
                    _datapoints[index] = new DataPoint(_points[index]);
                }
                return _datapoints[index];
            }
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var p = obj as DataPointCollection;
            if ((object)p == null)
                return false;
            // Two collections are equal when they wrap the same library collection, compared with
            // that type's == operator.
            return this._points == p._points;
        }
        public override bool Equals(TalmeVio.Model.Charting.DataPointCollection o)
        {
            if ((object)o == null) return false;
            // The argument is cast to this class, so it must be this wrapper type or the cast
            // throws InvalidCastException.
            return this._points == ((DataPointCollection)(object)o)._points;
        }

        public override int GetHashCode()
        {
            return this._points.GetHashCode();
        }
        public static bool operator ==(DataPointCollection a, DataPointCollection b)
        {
            // The same instance, including both null, gives true here; exactly one null operand
            // gives false below.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a._points == b._points;
        }

        public static bool operator !=(DataPointCollection a, DataPointCollection b)
        {
            return !(a == b);
        }
    }
}
