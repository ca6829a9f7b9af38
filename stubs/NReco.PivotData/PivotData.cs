// Stand-in for NReco.PivotData: the pivot cube (PivotData), its keys and comparer, computed over the rows it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NReco.PivotData
{
	public interface IAggregator
	{
		void Push(object r, Func<object, string, object> getValue);
		object Value { get; }
		uint Count { get; }
		void Merge(IAggregator aggr);
		object GetState();
	}

	public interface IAggregatorFactory
	{
		IAggregator Create();
		IAggregator Create(object state);
	}

	public interface IPivotData : IEnumerable<KeyValuePair<object[], IAggregator>>
	{
		string[] Dimensions { get; }
		IAggregatorFactory AggregatorFactory { get; }
		IAggregator this[params object[] dimKeys] { get; }
	}

	/// <summary>Key.Empty stands for "all members" (the total) of a dimension.</summary>
	public sealed class Key
	{
		public static readonly object Empty = new Key();
		Key() { }
		public override string ToString() { return "Key.Empty"; }
	}

	/// <summary>Equality by value: arrays compare element by element.</summary>
	public struct ValueKey : IEquatable<ValueKey>
	{
		readonly object _value;
		public ValueKey(object value) { _value = value; }
		public object Value { get { return _value; } }

		public bool Equals(ValueKey other)
		{
			var a = _value as object[];
			var b = other._value as object[];
			if (a != null && b != null)
			{
				if (a.Length != b.Length) return false;
				for (int i = 0; i < a.Length; i++)
					if (!Equals(a[i], b[i])) return false;
				return true;
			}
			return Equals(_value, other._value);
		}

		public override bool Equals(object obj) { return obj is ValueKey && Equals((ValueKey)obj); }

		public override int GetHashCode()
		{
			var a = _value as object[];
			if (a == null) return _value == null ? 0 : _value.GetHashCode();
			int h = 17;
			foreach (var o in a) h = h * 31 + (o == null ? 0 : o.GetHashCode());
			return h;
		}
	}

	/// <summary>Orders Key.Empty first, then nulls, numbers by value and text with digit runs compared as numbers.</summary>
	public class NaturalSortKeyComparer : IComparer<object>
	{
		public static readonly NaturalSortKeyComparer Instance = new NaturalSortKeyComparer();

		public int Compare(object x, object y)
		{
			if (ReferenceEquals(x, y)) return 0;
			if (x == Key.Empty) return -1;
			if (y == Key.Empty) return 1;
			if (x == null || x is DBNull) return -1;
			if (y == null || y is DBNull) return 1;
			if (IsNumber(x) && IsNumber(y))
				return Convert.ToDecimal(x).CompareTo(Convert.ToDecimal(y));
			if (x is string || y is string || x.GetType() != y.GetType() || !(x is IComparable))
				return CompareText(Convert.ToString(x), Convert.ToString(y));
			return ((IComparable)x).CompareTo(y);
		}

		static bool IsNumber(object o)
		{
			return o is int || o is long || o is short || o is byte || o is decimal || o is double || o is float || o is uint || o is ulong || o is ushort || o is sbyte;
		}

		static int CompareText(string a, string b)
		{
			int i = 0, j = 0;
			while (i < a.Length && j < b.Length)
			{
				if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
				{
					int si = i, sj = j;
					while (i < a.Length && char.IsDigit(a[i])) i++;
					while (j < b.Length && char.IsDigit(b[j])) j++;
					string na = a.Substring(si, i - si).TrimStart('0'), nb = b.Substring(sj, j - sj).TrimStart('0');
					int c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
					if (c != 0) return c;
				}
				else
				{
					int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
					if (c != 0) return c;
					i++; j++;
				}
			}
			return (a.Length - i).CompareTo(b.Length - j);
		}
	}

	/// <summary>
	/// A cube of aggregators keyed by one value per dimension. Totals (keys holding Key.Empty) are
	/// merged from the stored cells when asked for, and kept once computed.
	/// </summary>
	public class PivotData : IPivotData
	{
		readonly string[] _dims;
		readonly IAggregatorFactory _factory;
		readonly Dictionary<ValueKey, KeyValuePair<object[], IAggregator>> _cells = new Dictionary<ValueKey, KeyValuePair<object[], IAggregator>>();
		readonly Dictionary<ValueKey, IAggregator> _totals = new Dictionary<ValueKey, IAggregator>();

		public PivotData(string[] dimensions, IAggregatorFactory aggregatorFactory, bool lazyTotals)
		{
			_dims = dimensions;
			_factory = aggregatorFactory;
			// lazyTotals is only stored here, and totals are always merged from the cells when
			// first asked for; the real PivotData, given false, works out its totals while it
			// processes the rows.
			LazyTotals = lazyTotals;
		}

		public PivotData(string[] dimensions, IAggregatorFactory aggregatorFactory, IEnumerable data, Func<object, string, object> getValue, bool lazyTotals)
			: this(dimensions, aggregatorFactory, lazyTotals)
		{
			ProcessData(data, getValue);
		}

		public string[] Dimensions { get { return _dims; } }
		public IAggregatorFactory AggregatorFactory { get { return _factory; } }
		public bool LazyTotals { get; private set; }
		public int Count { get { return _cells.Count; } }

		public void ProcessData(IEnumerable data, Func<object, string, object> getValue)
		{
			foreach (var r in data)
			{
				var key = new object[_dims.Length];
				for (int i = 0; i < key.Length; i++)
					key[i] = getValue(r, _dims[i]);
				GetOrAdd(key).Push(r, getValue);
			}
			_totals.Clear();
		}

		IAggregator GetOrAdd(object[] key)
		{
			KeyValuePair<object[], IAggregator> cell;
			if (!_cells.TryGetValue(new ValueKey(key), out cell))
			{
				cell = new KeyValuePair<object[], IAggregator>(key, _factory.Create());
				_cells.Add(new ValueKey(key), cell);
			}
			return cell.Value;
		}

		/// <summary>The cell for one key per dimension; a Key.Empty key gives the total over that dimension. An unknown cell is an empty aggregator.</summary>
		public IAggregator this[params object[] dimKeys]
		{
			get
			{
				if (dimKeys.Length != _dims.Length)
					throw new ArgumentException("Expected " + _dims.Length + " keys", "dimKeys");
				var vk = new ValueKey(dimKeys);
				if (!dimKeys.Contains(Key.Empty))
				{
					KeyValuePair<object[], IAggregator> cell;
					return _cells.TryGetValue(vk, out cell) ? cell.Value : _factory.Create();
				}
				IAggregator total;
				if (!_totals.TryGetValue(vk, out total))
				{
					total = _factory.Create();
					foreach (var cell in _cells.Values)
						if (Matches(dimKeys, cell.Key))
							total.Merge(cell.Value);
					_totals[new ValueKey(dimKeys.ToArray())] = total;
				}
				return total;
			}
		}

		static bool Matches(object[] pattern, object[] key)
		{
			for (int i = 0; i < pattern.Length; i++)
				if (pattern[i] != Key.Empty && !Equals(pattern[i], key[i]))
					return false;
			return true;
		}

		/// <summary>A new cube over the given dimensions, merging the cells that pass the filter.</summary>
		public PivotData Slice(string[] dimensions, bool lazyTotals, Func<object[], IAggregator, bool> filter = null)
		{
			var idx = dimensions.Select(d =>
			{
				int i = Array.IndexOf(_dims, d);
				if (i < 0) throw new ArgumentException("Unknown dimension " + d);
				return i;
			}).ToArray();
			var result = new PivotData(dimensions, _factory, lazyTotals);
			foreach (var cell in _cells.Values)
			{
				if (filter != null && !filter(cell.Key, cell.Value))
					continue;
				result.GetOrAdd(idx.Select(i => cell.Key[i]).ToArray()).Merge(cell.Value);
			}
			return result;
		}

		/// <summary>The distinct keys of each dimension, sorted by its comparer (natural order when none).</summary>
		public object[][] GetDimensionKeys(string[] dims = null, IComparer<object>[] dimSortComparers = null)
		{
			dims = dims ?? _dims;
			var result = new object[dims.Length][];
			for (int d = 0; d < dims.Length; d++)
			{
				int i = Array.IndexOf(_dims, dims[d]);
				if (i < 0) throw new ArgumentException("Unknown dimension " + dims[d]);
				var keys = new HashSet<object>();
				foreach (var k in _cells.Keys)
					keys.Add(((object[])k.Value)[i]);
				var comparer = (dimSortComparers != null && d < dimSortComparers.Length ? dimSortComparers[d] : null) ?? NaturalSortKeyComparer.Instance;
				result[d] = keys.OrderBy(k => k, comparer).ToArray();
			}
			return result;
		}

		public IEnumerator<KeyValuePair<object[], IAggregator>> GetEnumerator() { return _cells.Values.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
