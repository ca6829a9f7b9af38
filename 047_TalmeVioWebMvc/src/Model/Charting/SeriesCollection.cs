/*
 * Adapts a System.Web.UI.DataVisualization.Charting series collection to the TalmeVio series
 * collection contract. A dictionary maps each underlying series to its wrapper, so repeated
 * lookups return the same wrapper object. Adds and inserts update both the dictionary and the
 * wrapped collection. The indexers create and cache a wrapper on first access for series that
 * entered the wrapped collection directly. Equality and hashing follow the wrapped collection, so
 * two wrappers over one collection compare equal.
 */
using System.Collections.Generic;
using MSC=System.Web.UI.DataVisualization.Charting;

namespace TalmeVio.Web.Mvc.Model.Charting
{
	public class SeriesCollection : TalmeVio.Model.Charting.SeriesCollection
	{
		internal readonly MSC.SeriesCollection _series;
		/// <summary>
		/// Count and indexing read _series itself, so this map may lack entries for some series; it
		/// only caches the wrappers handed out.
		/// </summary>
		readonly Dictionary<MSC.Series, TalmeVio.Model.Charting.Series> _customObjects;

		internal SeriesCollection(MSC.SeriesCollection series)
		{
			_series = series;
			_customObjects = new Dictionary<System.Web.UI.DataVisualization.Charting.Series, TalmeVio.Model.Charting.Series>();
		}

		public override TalmeVio.Model.Charting.Series Add(string Name)
		{
			var newSeries = new Series(_series.Add(Name));
			MSC.Series series = newSeries._series;
			_customObjects.Add(series, newSeries);
			return newSeries;
		}

		public override TalmeVio.Model.Charting.Series Insert(int index, string Name)
		{
			// Unlike Add(string), the charting series is created by Series.NewSeries, inserted at
			// index, and only then wrapped and mapped.
			MSC.Series series = Series.NewSeries(Name);
			_series.Insert(index, series);
			var newSeries = new Series(series);
			MSC.Series newS = newSeries._series;
			_customObjects.Add(newS, newSeries);
			return newSeries;
		}

		/// <summary>
		/// Only this assembly's Series wrapper is accepted; any other subclass fails the cast with
		/// InvalidCastException. The map is updated first, and Dictionary.Add throws
		/// ArgumentException for a series already mapped, so a duplicate never reaches _series.
		/// </summary>
		public override void Add(TalmeVio.Model.Charting.Series series)
		{
			MSC.Series thisSeries = ((Series)series)._series;
			_customObjects.Add(thisSeries, series);
			_series.Add(thisSeries);
		}

		public override void Insert(int index, TalmeVio.Model.Charting.Series series)
		{
			MSC.Series thisSeries = ((Series)series)._series;
			_customObjects.Add(thisSeries, series);
			_series.Insert(index, thisSeries);
		}

		public override bool Remove(TalmeVio.Model.Charting.Series series)
		{
			MSC.Series thisSeries = ((Series)series)._series;
			// Removing an unmapped series from the dictionary returns false without throwing; the
			// result reported is the wrapped collection's.
			_customObjects.Remove(thisSeries);
			return _series.Remove(thisSeries);
		}

		public override void RemoveAt(int index)
		{
			// The map entry is dropped before the series at index is removed, because afterwards
			// that index refers to a different series.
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
				MSC.Series thisSeries = _series[index];
				TalmeVio.Model.Charting.Series series;
				// A series added straight to the wrapped collection has no wrapper yet, so one is
				// created and cached; later reads return that same object.
				if (!_customObjects.TryGetValue(thisSeries, out series))
				{
					series = new Series(thisSeries);
					_customObjects.Add(thisSeries, series);
				}
				return series;
			}
		}

		public override TalmeVio.Model.Charting.Series this[string Name]
		{
			get
			{
				MSC.Series thisSeries = _series[Name];
				TalmeVio.Model.Charting.Series series;
				// Same lazy wrapping as the int indexer, with the series located by name in the
				// wrapped collection.
				if(!_customObjects.TryGetValue(thisSeries, out series))
				{
					series = new Series(thisSeries);
					_customObjects.Add(thisSeries, series);
				}
				return series;
			}
		}

		public override bool TryGetSeries(string Name, out TalmeVio.Model.Charting.Series series)
		{
			// Returns the first series in enumeration order whose Name equals Name with an
			// ordinal, case-sensitive comparison; with no match it sets series to null and returns
			// false.
			foreach (var s in this)
			{
				if(s.Name == Name)
				{
					series = s;
					return true;
				}
			}
			series = null;
			return false;
		}

		public override void Clear()
		{
			_series.Clear();
			_customObjects.Clear();
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (!(obj is SeriesCollection cs))
				return false;
			// Equal only when both wrap the same charting collection; the cached wrappers play no
			// part.
			return _series == cs._series;
		}

		public override bool Equals(TalmeVio.Model.Charting.SeriesCollection o)
		{
			// A null argument gives false, but a different TalmeVio SeriesCollection subclass
			// fails the cast with InvalidCastException.
			return o != null && _series == ((SeriesCollection)o)._series;
		}

		public override int GetHashCode()
		{
			return _series.GetHashCode();
		}

		public static bool operator ==(SeriesCollection a, SeriesCollection b)
		{
			// ReferenceEquals covers two nulls and the same instance; writing a == b here would
			// recurse into this operator.
			if (ReferenceEquals(a, b))
			{
				return true;
			}
			if (a is null || b is null)
			{
				return false;
			}
			return (a._series == b._series);
		}

		public static bool operator !=(SeriesCollection a, SeriesCollection b)
		{
			return !(a == b);
		}
	}
}
