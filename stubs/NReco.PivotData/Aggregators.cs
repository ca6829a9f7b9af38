// Stand-in for NReco.PivotData: the aggregators and their factories (count, sum, average, min, max, count unique, variance, composite).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NReco.PivotData
{
	static class Num
	{
		/// <summary>The value as a number, or null when it is empty or not a number.</summary>
		internal static decimal? Get(object v)
		{
			if (v == null || v is DBNull) return null;
			if (v is string s)
				return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
			try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
			catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException) { return null; }
		}

		internal static object[] State(object state, int length)
		{
			var arr = state as object[];
			if (arr == null || arr.Length != length) throw new InvalidOperationException("invalid state");
			return arr;
		}
	}

	/// <summary>Conversions the aggregators of callers use on the values they are pushed.</summary>
	public static class ConvertHelper
	{
		/// <summary>The value as a decimal, or the fallback when it is empty or not a number.</summary>
		public static decimal ConvertToDecimal(object v, decimal fallback)
		{
			return Num.Get(v) ?? fallback;
		}
	}

	public abstract class FieldAggregatorFactory : IAggregatorFactory
	{
		protected FieldAggregatorFactory(string field) { Field = field; }
		public string Field { get; private set; }
		public abstract IAggregator Create();
		public abstract IAggregator Create(object state);
		public override bool Equals(object obj) { return obj != null && obj.GetType() == GetType() && ((FieldAggregatorFactory)obj).Field == Field; }
		public override int GetHashCode() { return GetType().GetHashCode() ^ (Field ?? "").GetHashCode(); }
	}

	public class CountAggregator : IAggregator
	{
		uint _count;
		public CountAggregator() { }
		public CountAggregator(object state) { _count = Convert.ToUInt32(state); }
		public void Push(object r, Func<object, string, object> getValue) { _count++; }
		public object Value { get { return _count; } }
		public uint Count { get { return _count; } }
		public void Merge(IAggregator aggr) { _count += ((CountAggregator)aggr)._count; }
		public object GetState() { return _count; }
	}

	public class CountAggregatorFactory : IAggregatorFactory
	{
		public IAggregator Create() { return new CountAggregator(); }
		public IAggregator Create(object state) { return new CountAggregator(state); }
		public override bool Equals(object obj) { return obj is CountAggregatorFactory; }
		public override int GetHashCode() { return typeof(CountAggregatorFactory).GetHashCode(); }
		public override string ToString() { return "Count"; }
	}

	/// <summary>Sum (or average) of the numeric values of a field; empty values are skipped.</summary>
	public class SumAggregator : IAggregator
	{
		readonly string _field;
		readonly bool _average;
		uint _count;
		decimal _sum;
		public SumAggregator(string field, bool average = false) { _field = field; _average = average; }
		public SumAggregator(string field, bool average, object state) : this(field, average)
		{
			var s = Num.State(state, 2);
			_count = Convert.ToUInt32(s[0]);
			_sum = Convert.ToDecimal(s[1]);
		}
		public void Push(object r, Func<object, string, object> getValue)
		{
			var v = Num.Get(getValue(r, _field));
			if (v.HasValue) { _sum += v.Value; _count++; }
		}
		public object Value { get { return _average ? (_count == 0 ? null : (object)(_sum / _count)) : _sum; } }
		public uint Count { get { return _count; } }
		public void Merge(IAggregator aggr) { var a = (SumAggregator)aggr; _count += a._count; _sum += a._sum; }
		public object GetState() { return new object[] { _count, _sum }; }
	}

	public class SumAggregatorFactory : FieldAggregatorFactory
	{
		public SumAggregatorFactory(string field) : base(field) { }
		public override IAggregator Create() { return new SumAggregator(Field); }
		public override IAggregator Create(object state) { return new SumAggregator(Field, false, state); }
		public override string ToString() { return "Sum of " + Field; }
	}

	public class AverageAggregatorFactory : FieldAggregatorFactory
	{
		public AverageAggregatorFactory(string field) : base(field) { }
		/// <summary>
		/// Builds a SumAggregator in average mode, whose value stays null until a number has been
		/// pushed; the library's own factory builds a separate AverageAggregator class.
		/// </summary>
		public override IAggregator Create() { return new SumAggregator(Field, true); }
		public override IAggregator Create(object state) { return new SumAggregator(Field, true, state); }
		public override string ToString() { return "Average of " + Field; }
	}

	/// <summary>Smallest or largest value of a field; empty values are skipped.</summary>
	public class MinMaxAggregator : IAggregator
	{
		readonly string _field;
		readonly int _sign;
		uint _count;
		object _value;
		public MinMaxAggregator(string field, bool max) { _field = field; _sign = max ? 1 : -1; }
		public MinMaxAggregator(string field, bool max, object state) : this(field, max)
		{
			var s = Num.State(state, 2);
			_count = Convert.ToUInt32(s[0]);
			_value = s[1];
		}
		void Add(object v, uint n)
		{
			if (v == null || v is DBNull || n == 0) return;
			if (_count == 0 || NaturalSortKeyComparer.Instance.Compare(v, _value) * _sign > 0)
				_value = v;
			_count += n;
		}
		public void Push(object r, Func<object, string, object> getValue) { Add(getValue(r, _field), 1); }
		public object Value { get { return _value; } }
		public uint Count { get { return _count; } }
		public void Merge(IAggregator aggr) { var a = (MinMaxAggregator)aggr; Add(a._value, a._count); }
		public object GetState() { return new object[] { _count, _value }; }
	}

	public class MinAggregatorFactory : FieldAggregatorFactory
	{
		public MinAggregatorFactory(string field) : base(field) { }
		public override IAggregator Create() { return new MinMaxAggregator(Field, false); }
		public override IAggregator Create(object state) { return new MinMaxAggregator(Field, false, state); }
		public override string ToString() { return "Min of " + Field; }
	}

	public class MaxAggregatorFactory : FieldAggregatorFactory
	{
		public MaxAggregatorFactory(string field) : base(field) { }
		public override IAggregator Create() { return new MinMaxAggregator(Field, true); }
		public override IAggregator Create(object state) { return new MinMaxAggregator(Field, true, state); }
		public override string ToString() { return "Max of " + Field; }
	}

	/// <summary>Number of distinct non-empty values of a field.</summary>
	public class CountUniqueAggregator : IAggregator
	{
		readonly string _field;
		readonly HashSet<object> _values = new HashSet<object>();
		uint _count;
		public CountUniqueAggregator(string field) { _field = field; }
		public CountUniqueAggregator(string field, object state) : this(field)
		{
			var s = Num.State(state, 2);
			_count = Convert.ToUInt32(s[0]);
			_values.UnionWith((object[])s[1]);
		}
		public void Push(object r, Func<object, string, object> getValue)
		{
			var v = getValue(r, _field);
			if (v != null && !(v is DBNull)) _values.Add(v);
			_count++;
		}
		public object Value { get { return (uint)_values.Count; } }
		public uint Count { get { return _count; } }
		public void Merge(IAggregator aggr) { var a = (CountUniqueAggregator)aggr; _values.UnionWith(a._values); _count += a._count; }
		public object GetState() { return new object[] { _count, _values.ToArray() }; }
	}

	public class CountUniqueAggregatorFactory : FieldAggregatorFactory
	{
		public CountUniqueAggregatorFactory(string field) : base(field) { }
		public override IAggregator Create() { return new CountUniqueAggregator(Field); }
		public override IAggregator Create(object state) { return new CountUniqueAggregator(Field, state); }
		public override string ToString() { return "Count unique of " + Field; }
	}

	public enum VarianceAggregatorValueType { Variance, StandardDeviation, SampleVariance, SampleStandardDeviation }

	/// <summary>Variance or standard deviation of a field (Welford's running mean and sum of squares).</summary>
	public class VarianceAggregator : IAggregator
	{
		readonly string _field;
		readonly VarianceAggregatorValueType _type;
		uint _count;
		double _mean, _m2;
		public VarianceAggregator(string field, VarianceAggregatorValueType type) { _field = field; _type = type; }
		public VarianceAggregator(string field, VarianceAggregatorValueType type, object state) : this(field, type)
		{
			var s = Num.State(state, 3);
			_count = Convert.ToUInt32(s[0]);
			_mean = Convert.ToDouble(s[1]);
			_m2 = Convert.ToDouble(s[2]);
		}
		public void Push(object r, Func<object, string, object> getValue)
		{
			var v = Num.Get(getValue(r, _field));
			if (!v.HasValue) return;
			double x = (double)v.Value;
			_count++;
			double d = x - _mean;
			_mean += d / _count;
			_m2 += d * (x - _mean);
		}
		public object Value
		{
			get
			{
				bool sample = _type == VarianceAggregatorValueType.SampleVariance || _type == VarianceAggregatorValueType.SampleStandardDeviation;
				long n = sample ? _count - 1L : _count;
				if (n <= 0) return null;
				double variance = _m2 / n;
				return _type == VarianceAggregatorValueType.StandardDeviation || _type == VarianceAggregatorValueType.SampleStandardDeviation ? Math.Sqrt(variance) : variance;
			}
		}
		public uint Count { get { return _count; } }
		public void Merge(IAggregator aggr)
		{
			var a = (VarianceAggregator)aggr;
			if (a._count == 0) return;
			double n = (double)_count + a._count, d = a._mean - _mean;
			_m2 += a._m2 + d * d * _count * a._count / n;
			_mean += d * a._count / n;
			_count += a._count;
		}
		public object GetState() { return new object[] { _count, _mean, _m2 }; }
	}

	/// <summary>Several aggregators fed by the same rows, one per factory.</summary>
	public class CompositeAggregator : IAggregator
	{
		public CompositeAggregator(IAggregator[] aggregators) { Aggregators = aggregators; }
		public IAggregator[] Aggregators { get; private set; }
		public void Push(object r, Func<object, string, object> getValue) { foreach (var a in Aggregators) a.Push(r, getValue); }
		public object Value { get { return Aggregators.Select(a => a.Value).ToArray(); } }
		public uint Count { get { return Aggregators.Length == 0 ? 0 : Aggregators[0].Count; } }
		public void Merge(IAggregator aggr)
		{
			var a = (CompositeAggregator)aggr;
			for (int i = 0; i < Aggregators.Length; i++) Aggregators[i].Merge(a.Aggregators[i]);
		}
		public object GetState() { return Aggregators.Select(a => a.GetState()).ToArray(); }
	}

	public class CompositeAggregatorFactory : IAggregatorFactory
	{
		public CompositeAggregatorFactory(params IAggregatorFactory[] factories) { Factories = factories; }
		public IAggregatorFactory[] Factories { get; private set; }
		public IAggregator Create() { return new CompositeAggregator(Factories.Select(f => f.Create()).ToArray()); }
		public IAggregator Create(object state)
		{
			var s = Num.State(state, Factories.Length);
			return new CompositeAggregator(Factories.Select((f, i) => f.Create(s[i])).ToArray());
		}
		public override bool Equals(object obj)
		{
			var c = obj as CompositeAggregatorFactory;
			return c != null && c.Factories.SequenceEqual(Factories);
		}
		public override int GetHashCode() { return Factories.Aggregate(17, (h, f) => h * 31 + f.GetHashCode()); }
	}
}
