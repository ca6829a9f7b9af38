/*
 * Evaluates MDX-style calculation functions (aggregates, set operations, member navigation, time
 * periods, conditionals and property lookups) for one cell context, made of slicer Filters, axis
 * Tuples and a calculation depth. Most public functions return lazy expression objects that
 * capture their arguments and do the work only when a value is read. Cell values come from merging
 * a requested tuple with the current Tuples and Filters and with the context tuples that
 * SetContext pushes while a set is iterated, then asking the resolver's reader for that cell one
 * level deeper. Members are resolved on demand by GetMemberInfo into (hierarchy, member) pairs,
 * which navigation then walks through Parent, Children or cached per-level arrays. Errors are
 * recorded in a shared list instead of being thrown, and once one exists most public functions
 * return default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
	/// <summary>
	/// One instance serves one cell context: the filters, tuples and depth given to the constructor
	/// stay fixed, while the context-tuple stack and the level cache change as expressions are
	/// evaluated.
	/// </summary>
	internal class MdxFunctions<TMember, TKey>: IMdxFunctions<TMember, TKey>
		where TMember: IMember<TKey>
		where TKey: IEquatable<TKey>
	{
		private const bool ContextAddCalculatedMembers = false;

		/// <summary>
		/// Supplies the reader used for cell values, member and name resolution, and the convertor
		/// that holds comparers, settings and metadata access.
		/// </summary>
		protected MdxResolver<TMember, TKey> _resolver;
		/// <summary>
		/// In GatherMembers mode the conditional and coalescing functions evaluate every branch
		/// instead of short-circuiting, and Filter keeps every tuple.
		/// </summary>
		protected CalcualtionModes _calcMode;
		/// <summary>
		/// Stays null until the first SetException call, so HasException is just a null test.
		/// </summary>
		List<Exception> _exceptions;

		/// <summary>
		/// Stack of context tuples, innermost last; SetContext pushes and ContextDisposer pops.
		/// MergeTupleWithCurrentTuple and GetMemberInfo read it from the end.
		/// </summary>
		List<IEnumerable<MdxMemberBase<TMember, TKey>>> _contextTuples;

		/// <summary>
		/// Slicer members, indexed by the member index that the resolver's GetTupleIndexOf returns
		/// when the tuple index is -1.
		/// </summary>
		internal TMember[] Filters { get; private set; }
		/// <summary>
		/// Axis tuples; MergeTupleWithCurrentTuple copies them before substituting members, so
		/// these arrays are never changed here.
		/// </summary>
		internal TMember[][] Tuples { get; private set; }
		/// <summary>
		/// Passed to the reader as CalcDepth + 1 for every nested cell request.
		/// </summary>
		internal int CalcDepth { get; private set; }

		protected ReportToTupleQueryConvertor<TMember, TKey> Convertor => _resolver.Convertor;
		protected TalmeVio.Data.Access.IDataAccessor Accessor => Convertor.Accessor;
		protected Connection Connection => Convertor.Connection;

		/// <summary>
		/// Cache of level member arrays keyed by hierarchy, level number and a reverse flag that
		/// this class only sets to false. The same array instance is returned on every hit, and
		/// index arithmetic in LeadOrLag and XL3MdxRange depends on it.
		/// </summary>
		readonly Dictionary<(string hier, int lvlNo, bool reverse), TMember[]> _lvlMembers = new();

		/// <summary>
		/// Only stores its arguments; no resolution happens until an expression is evaluated.
		/// </summary>
		internal MdxFunctions(MdxResolver<TMember, TKey> resolver, TMember[] filters, TMember[][] tuples, int calcDepth, CalcualtionModes calcMode)
		{
			_resolver = resolver;
			Filters = filters;
			Tuples = tuples;
			CalcDepth = calcDepth;
			_calcMode = calcMode;
		}

		/// <summary>
		/// Errors are collected rather than thrown so that the expression being built can finish;
		/// callers check HasException afterwards.
		/// </summary>
		void SetException(Exception ex)
		{ 
			_exceptions ??= new List<Exception>();

			_exceptions.Add(ex);
		}

		internal bool HasException => _exceptions != null;
		/// <summary>
		/// Only valid after HasException is true, because the list is created on the first error.
		/// </summary>
		internal IReadOnlyList<Exception> Exceptions => _exceptions.AsReadOnly();

		/// <summary>
		/// Keeps the member as unresolved text; GetMemberInfo passes it to the resolver when the
		/// member is first used.
		/// </summary>
		public MdxMemberFromMdx<TMember, TKey> XL3MdxMember(string member)
		{
			if (HasException)
				return default;
			return new MdxMemberFromMdx<TMember, TKey>(this, member);
		}

		/// <summary>
		/// A single NaM element turns the whole tuple into the NaT sentinel, which GetValue later
		/// maps to a null cell.
		/// </summary>
		public MdxTuple<TMember, TKey> XL3MdxTuple(params MdxMemberBase<TMember, TKey>[] tuple)
		{
			if (HasException)
				return default;
			if (tuple.Any(IsNaM))
				return NaT;
			return new MdxTuple<TMember, TKey>(this, tuple);
		}

		public MdxBoolExpression XL3MdxIs(MdxStringExpression str1, MdxStringExpression str2)
		{
			if (HasException)
				return default;
			// This is it because if both strings are null they are always equal.
			return str1 == str2;
		}

		/// <summary>
		/// The comparison is deferred until the boolean is read, so CurrentMember arguments resolve
		/// in the context that is active at that time.
		/// </summary>
		public MdxBoolExpression XL3MdxIs(MdxMemberBase<TMember, TKey> mem1, MdxMemberBase<TMember, TKey> mem2)
		{
			if (HasException)
				return default;
			return new MdxBoolFuncExpression(() => MembersEqual(mem1, mem2));
		}

		/// <summary>
		/// Compares position by position, so (A, B) against (B, A) is false, and tuples of
		/// different length are never equal.
		/// </summary>
		public MdxBoolExpression XL3MdxIs(MdxTuple<TMember, TKey> tup1, MdxTuple<TMember, TKey> tup2)
		{
			if (HasException)
				return default;

			return new MdxBoolFuncExpression(
				() =>
				{
					if (tup1.Tuple.Length != tup2.Tuple.Length)
						return false;
					for (int i = 0; i < tup1.Tuple.Length; i++)
					{
						if (!MembersEqual(tup1.Tuple[i], tup2.Tuple[i]))
							return false;
					}

					return true;
				});
		}

		/// <summary>
		/// Two null references count as equal. One null and one real member differ through the
		/// hierarchy test. Members of the same hierarchy are compared with the convertor's member
		/// comparer.
		/// </summary>
		private bool MembersEqual(MdxMemberBase<TMember, TKey> mem1, MdxMemberBase<TMember, TKey> mem2)
		{
			(string hier1, TMember mbr1) = GetNullableMemberInfo(mem1);
			(string hier2, TMember mbr2) = GetNullableMemberInfo(mem2);
			if (hier1 == null && hier2 == null)
				return true;
			if (hier1 != hier2)
				return false;
			return Convertor.MemberEqualityComparer.Equals(mbr1, mbr2);
		}

		/// <summary>
		/// These project one field of the fetched cell; a NaT, NaM or null-containing request gives
		/// a null cell and therefore null.
		/// </summary>
		internal double? GetDoubleValue(MdxTuple<TMember, TKey> tuple) => GetValue(tuple)?.Number;
		internal double? GetDoubleValue(MdxMemberBase<TMember, TKey> member) => GetValue(member)?.Number;
		internal string GetStringValue(MdxTuple<TMember, TKey> tuple) => GetValue(tuple)?.Text;
		internal string GetStringValue(MdxMemberBase<TMember, TKey> member) => GetValue(member)?.Text;

		internal bool? GetBoolValue(MdxTuple<TMember, TKey> tuple)
		{
			var cell = GetValue(tuple);

			return GetBoolValue(cell);
		}

		internal bool? GetBoolValue(MdxMemberBase<TMember, TKey> member)
		{
			var cell = GetValue(member);

			return GetBoolValue(cell);
		}

		/// <summary>
		/// Picks the first populated field: Bool as it is, a Number as non-zero (0 is false, 2.5 is
		/// true), or Text matched by ordinal comparison with Boolean.TrueString, so "true" in lower
		/// case gives false. An empty cell gives null.
		/// </summary>
		private bool? GetBoolValue(CellInfo val)
		{
			if (val == null)
				return default;
			if (val.Bool.HasValue)
				return val.Bool;
			if (val.Number.HasValue)
				return val.Number != 0;
			if (val.Text != null)
				return val.Text == Boolean.TrueString;
			return default;
		}
		internal object GetObjectValue(MdxTuple<TMember, TKey> tuple) => GetObjectValue(GetValue(tuple));
		internal object GetObjectValue(MdxMemberBase<TMember, TKey> member) => GetObjectValue(GetValue(member));

		/// <summary>
		/// Text wins over Bool, and Bool over Number, when more than one field is populated.
		/// </summary>
		private object GetObjectValue(CellInfo ci)
		{
			if (ci == null)
				return null;
			if (ci.Text != null)
				return ci.Text;
			if (ci.Bool != null)
				return ci.Bool;
			return ci.Number;
		}

		internal CellInfo GetValue(MdxTuple<TMember, TKey> tuple)
		{
			// NaT is checked by reference before unwrapping, so the sentinel never reaches the
			// reader.
			if (IsNaT(tuple))
				return null;
			return GetValue(tuple.Tuple);
		}

		internal CellInfo GetValue(MdxMemberBase<TMember, TKey> member)
		{
			// Wraps a single member as a one-element tuple so both paths share the merge logic.
			if (IsNaM(member))
				return null;
			return GetValue(new[] { member });
		}

		/// <summary>
		/// Returns null once an error is recorded or when any element is a null reference.
		/// Otherwise it merges the tuple into the current context and reads the cell one depth
		/// deeper.
		/// </summary>
		internal CellInfo GetValue(IEnumerable<MdxMemberBase<TMember, TKey>> tuple)
		{
			if (HasException)
				return null;

			if (tuple.Any(IsNullRef))
				return null;
			var (newFilters, newTuples, subFilters) = MergeTupleWithCurrentTuple(tuple);

			CellInfo ret = _resolver.Reader.GetCell(newFilters, newTuples, subFilters, CalcDepth + 1);
			// A reader-side error is rethrown as an exception with the description followed by the
			// number in parentheses, so it surfaces as an exception rather than in the
			// SetException list.
			if (ret.ErrorNumber != 0 || ret.ErrorDescription != null)
				throw new Exception(ret.ErrorDescription + " (" + ret.ErrorNumber + ")");
			return ret;
		}

		/// <summary>
		/// Builds the coordinates for a nested cell. Members of the requested tuple are applied
		/// first, then context tuples from innermost to outermost, each filling only hierarchies
		/// not yet set. Axis tuples are always copied, and Filters only when a slicer member
		/// actually changes.
		/// </summary>
		private (TMember[] newFilters, TMember[][] newTuples, Dictionary<string, TMember> subFilters) MergeTupleWithCurrentTuple(IEnumerable<MdxMemberBase<TMember, TKey>> tuple)
		{
			Dictionary<string, TMember> additionalFilters = null;
			TMember[][] newTuples = new TMember[Tuples.Length][];
			for (int i = 0; i < Tuples.Length; ++i)
			{
				var old = Tuples[i];
				var @new = new TMember[old.Length];
				Array.Copy(old, @new, old.Length);
				newTuples[i] = @new;
			}

			TMember[] newFilters = null;
			// GetTupleIndexOf yields (-1, -1) for a hierarchy absent from the query, (-1, slicer
			// position) for a slicer hierarchy, or (axis tuple, position) for an axis hierarchy.
			void UpdateContext(string hier, TMember member)
			{
				var (tupInd, memInd) = _resolver.GetTupleIndexOf(hier);
				if (tupInd == -1)
				{
					if (memInd == -1)
					{
						// The new hierarchy that wasn't referenced in the original context add to the filter
						additionalFilters ??= new Dictionary<string, TMember>();
						additionalFilters[hier] = member;
					}
					else
					{
						// Compares against the already copied filters when there are any, so a
						// second change to a different slicer position keeps the first one.
						var currFilters = newFilters ?? Filters;
						if (!Convertor.MemberEqualityComparer.Equals(member, currFilters[memInd]))
						{
							// Member update in the slicer
							if (newFilters == null)
							{
								newFilters = new TMember[Filters.Length];
								Array.Copy(Filters, newFilters, Filters.Length);
							}
							newFilters[memInd] = member;
						}
					}
				}
				else
				{
					// Existing hierachy replace the tuple member
					newTuples[tupInd][memInd] = member;
				}
			}

			// Example: requested tuple ([Measures].[X]), with context stack [Time].[2020] (outer)
			// and then [Time].[Q1], [Geo].[UK] (inner). The inner entry runs first and sets Time
			// to Q1 and Geo to UK, and the outer Time member is skipped because Time was already
			// seen.
			var seenHier = new HashSet<string>();
			foreach (var xlMem in tuple)
			{
				(string hier, TMember mem) = GetMemberInfo(xlMem);
				seenHier.Add(hier);
				// Explicit members always update, even when their hierarchy repeats within the
				// tuple, so the last occurrence wins.
				UpdateContext(hier, mem);
			}

			if (_contextTuples != null)
			{
				for (int ctxNo = _contextTuples.Count - 1; ctxNo >= 0; --ctxNo)
				{
					// Go up and added any contexts that weren't referenced in the last tuple
					foreach (var xlMem in _contextTuples[ctxNo])
					{
						(string hier, TMember mem) = GetMemberInfo(xlMem);
						if (seenHier.Add(hier))
						{
							UpdateContext(hier, mem);
						}
					}
				}
			}

			// The sub-filter dictionary is null when every hierarchy was already part of the
			// query.
			return (newFilters ?? Filters, newTuples, additionalFilters);
		}

		/// <summary>
		/// Pops exactly one entry, the last one, so nested using blocks must be disposed in reverse
		/// order of their SetContext calls.
		/// </summary>
		struct ContextDisposer: IDisposable
		{
			readonly List<IEnumerable<MdxMemberBase<TMember, TKey>>> _contextTuples;

			public ContextDisposer(List<IEnumerable<MdxMemberBase<TMember, TKey>>> contextTuples)
			{
				_contextTuples = contextTuples;
			}

			public void Dispose()
			{
				_contextTuples.RemoveAt(_contextTuples.Count - 1);
			}
		}


		/// <summary>
		/// Each pushed tuple must be disposed exactly once. Iterators that yield inside the using
		/// block leave the tuple on the stack while the consumer handles the yielded item.
		/// </summary>
		private IDisposable SetContext(IEnumerable<MdxMemberBase<TMember, TKey>> tuple)
		{
			_contextTuples ??= new List<IEnumerable<MdxMemberBase<TMember, TKey>>>();

			_contextTuples.Add(tuple);

			return new ContextDisposer(_contextTuples);
		}

		/// <summary>
		/// A missing value expression becomes an empty tuple. That tuple adds no members of its
		/// own, so GetValue reads the cell given purely by the current context, for example the set
		/// tuple just pushed by an aggregate.
		/// </summary>
		private MdxDoubleExpression CheckValueExpression(MdxDoubleExpression value)
		{
			if (IsNullRef(value))
			{
				return new MdxTuple<TMember, TKey>(this, new MdxMemberBase<TMember, TKey>[0]);
			}

			return value;
		}

		/// <summary>
		/// Aggregate uses the same summation as Sum.
		/// </summary>
		public MdxDoubleExpression Aggregate(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (HasException)
				return default;
			if (IsNaT(value))
				return default;
			return new MdxDoubleFuncExpression(() => AggregateImpl(tuples, value));
		}
		private double? AggregateImpl(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			return SumImpl(tuples, value);
		}

		public MdxDoubleExpression Sum(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (HasException)
				return default;
			if (IsNaT(value))
				return default;
			return new MdxDoubleFuncExpression(() => SumImpl(tuples, value));
		}
		/// <summary>
		/// Each set tuple is pushed as context before the value is added, so the value is read at
		/// that tuple. An empty set leaves the result null.
		/// </summary>
		private double? SumImpl(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (tuples == null)
				return default;

			value = CheckValueExpression(value);
			double? sum = null;
			foreach (IEnumerable<MdxMemberBase<TMember, TKey>> tuple in tuples)
			{
				using (SetContext(tuple))
				{
					sum = sum.Add(value);
				}
			}
			return sum;
		}

		public MdxDoubleExpression Avg(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (HasException)
				return default;
			if (IsNaT(value))
				return default;
			return new MdxDoubleFuncExpression(() => AvgImpl(tuples, value));
		}
		
		/// <summary>
		/// Only non-null values are added and counted, so the values 4, null and 8 give a divisor
		/// of 2. A set with no non-null values returns null rather than dividing by zero.
		/// </summary>
		private double? AvgImpl(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (tuples == null)
				return default;

			value = CheckValueExpression(value);
			double? sum = null;
			int count = 0;
			foreach (IEnumerable<MdxMemberBase<TMember, TKey>> tuple in tuples)
			{
				using (SetContext(tuple))
				{
					var nxt = value.GetValue();
					if (nxt.HasValue)
					{
						sum = sum.Add(nxt);
						++count;
					}
				}
			}

			return count == 0 ? (double?)null : sum / count;
		}

		public MdxDoubleExpression Median(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (HasException)
				return default;
			if (IsNaT(value))
				return default;
			return new MdxDoubleFuncExpression(() => MedianImpl(tuples, value));
		}
		/// <summary>
		/// Collects non-null values and sorts them. An even count averages the two middle values
		/// ([1, 3, 5, 7] gives (3 + 5) / 2 = 4), and an odd count takes the centre ([2, 9, 4] sorts
		/// to [2, 4, 9] and gives 4).
		/// </summary>
		private double? MedianImpl(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (tuples == null)
				return default;

			value = CheckValueExpression(value);

			var lvl = new List<double>();
			foreach (IEnumerable<MdxMemberBase<TMember, TKey>> tuple in tuples)
			{
				using (SetContext(tuple))
				{
					var nxt = value.GetValue();
					if (nxt.HasValue)
						lvl.Add(nxt.Value);
				}
			}

			lvl.Sort();

			if (lvl.Count == 0)
				return default;

			if (lvl.Count % 2 == 0)
			{
				return (lvl[lvl.Count / 2 - 1] + lvl[lvl.Count / 2]) / 2;
			}

			return lvl[lvl.Count / 2];
		}

		public MdxDoubleExpression Min(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (HasException)
				return default;
			if (IsNaT(value))
				return default;
			return new MdxDoubleFuncExpression(() => MinImpl(tuples, value));
		}
		/// <summary>
		/// The explicit cast evaluates the value in the pushed context. The count tracks whether
		/// any value was non-null, so an all-null set returns null instead of the Double.MaxValue
		/// starting value.
		/// </summary>
		private double? MinImpl(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (tuples == null)
				return default;

			value = CheckValueExpression(value);

			double min = Double.MaxValue;
			int count = 0;
			foreach (IEnumerable<MdxMemberBase<TMember, TKey>> tuple in tuples)
			{
				using (SetContext(tuple))
				{
					var nxt = (double?)value;
					if (nxt.HasValue)
					{
						min = Math.Min(min, nxt.Value); ;
						++count;
					}
				}
			}

			if (count == 0)
				return default;

			return min;
		}

		public MdxDoubleExpression Max(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (HasException)
				return default;
			if (IsNaT(value))
				return default;
			return new MdxDoubleFuncExpression(() => MaxImpl(tuples, value));
		}
		/// <summary>
		/// As in MinImpl, the count prevents returning the Double.MinValue starting value when no
		/// value was non-null.
		/// </summary>
		private double? MaxImpl(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value)
		{
			if (tuples == null)
				return default;

			value = CheckValueExpression(value);
			double max = Double.MinValue;
			int count = 0;
			foreach (IEnumerable<MdxMemberBase<TMember, TKey>> tuple in tuples)
			{
				using (SetContext(tuple))
				{
					var nxt = (double?)value;
					if (nxt.HasValue)
					{
						max = Math.Max(max, nxt.Value); ;
						++count;
					}
				}
			}

			if (count == 0)
				return default;

			return max;
		}

		public MdxDoubleExpression Count(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, CountFlags flag)
		{
			if (HasException)
				return default;
			return new MdxDoubleFuncExpression(() => CountImpl(tuples, flag));
		}
		/// <summary>
		/// Values are not evaluated per tuple. Empty entries are filtered only when the sequence
		/// really holds double expressions; any other set is counted in full.
		/// </summary>
		private double? CountImpl(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, CountFlags flag)
		{
			if (tuples == null)
				return default;

			if (flag == CountFlags.EXCLUDEEMPTY)
			{
				if (tuples is IEnumerable<MdxDoubleExpression> dbls)
				{
					return dbls.Where(d => !Convertor.IsEmpty(d)).Count();
				}

				// We don't really have anyway to check if a general tuple will result in an
				// empty value. e.g. a tuple with 2 members is going to be the cartisian product
				// of measure x PnL and every measure will be matched, empty or not, with every PnL.
			}

			return tuples.Count();
		}

		// These all cache data on the assumption the contextMember isn't in this dimension. Ordinals and Levels functions are
		// likely to occur as extra members in set so creating the objects we are navigating can be expensive.
		// The Ordinal and Level functions are leaves, there isn't any secondary calculations so caching here is safe.
		private HierarchyMembersNavigator<TMember, TKey> GetHierarchyMemberNavigator(string hierarchy) => Convertor.GetHierarchyMemberNavigator(hierarchy, false);
		/// <summary>
		/// Materialises the navigator's members for the level once per hierarchy and level number;
		/// later calls reuse the cached array.
		/// </summary>
		internal TMember[] GetMembersAtLevel(string hierarchy, int levelNumber)
		{
			const bool reverse = false;
			if (!_lvlMembers.TryGetValue((hierarchy, levelNumber, reverse), out TMember[] mems))
			{
				mems = GetHierarchyMemberNavigator(hierarchy).GetMembersAtLevel(levelNumber, default).ToArray();
				_lvlMembers[(hierarchy, levelNumber, reverse)] = mems;
			}

			return mems;
		}

		public MdxSet<TMember, TKey> XL3MdxSet(params IConvertibleToMdxSet[] items)
		{
			if (HasException)
				return default;
			return new MdxSet<TMember, TKey>(this, items);
		}

		/// <summary>
		/// Only session calculations that are SessionSet instances qualify; anything else records
		/// an ArgumentException and returns null.
		/// </summary>
		public MdxSet<TMember, TKey> XL3MdxNamedSet(string uniqueName)
		{
			if (HasException)
				return default;
			// Mdx 2.1 sets can be parameterised but don't contain sets,
			// that we have to do a recursive cube query for, so they aren't
			// catered for in the CalculationResolvers.
			if (Convertor.SessionCalculations.TryGetValue(uniqueName, out ISessionCalculation sset) &&
				sset is SessionSet ss)
				return Convertor.GetSet(ss);

			SetException(new ArgumentException("Could not find Named Set " + uniqueName));
			return null;
		}

		/// <summary>
		/// A NaM or null end is an open end, but at least one end must be given. When both are
		/// given they must share hierarchy and level. Example on a month level Jan..Dec: Mar to an
		/// open end gives Mar..Dec, and an open start to May gives Jan..May.
		/// </summary>
		public MdxSet<TMember, TKey> XL3MdxRange(MdxMemberBase<TMember, TKey> from, MdxMemberBase<TMember, TKey> to)
		{
			if (HasException)
				return default;
			// XL4 gets called with null rather than NaM
			if (IsNaM(from))
				from = null;
			if (IsNaM(to))
				to = null;
			(string hier1, TMember mem1) = GetNullableMemberInfo(from);
			(string hier2, TMember mem2) = GetNullableMemberInfo(to);
			string hier;
			if (hier1 == null && hier2 == null)
			{
				SetException(new ArgumentException("Must specify one end of a range (:) operation"));
				return null;
			}
			if (hier1 != null && hier2 != null)
			{
				if (hier1 != hier2)
				{
					SetException(new ArgumentException("Range (:) operation hierarchies must match - " + hier1 + "/" + hier2));
					return null;
				}
				if (mem1.LevelNumber != mem2.LevelNumber)
				{
					SetException(new ArgumentException("Range (:) operation levels must match - " + mem1.LevelNumber + "/" + mem2.LevelNumber));
					return null;
				}
				hier = hier1;
			}
			else
			{
				hier = hier1 ?? hier2;
			}

			// The level comes from the closed end, and the start index is found with Array.IndexOf
			// on the cached level array.
			int levelNo = IsNull(mem2) ? mem1.LevelNumber : mem2.LevelNumber;
			var lvlMems = GetMembersAtLevel(hier, levelNo);
			int startIdx = IsNull(mem1) ? 0 : Array.IndexOf(lvlMems, mem1);

			// The walk is lazy, so it runs again each time the resulting set is enumerated. It
			// includes the end member and stops right after it, or at the end of the level.
			IEnumerable<TMember> mywalk()
			{
				var comparer = Convertor.MemberEqualityComparer;
				for (int i = startIdx; i < lvlMems.Length; ++i)
				{
					TMember mem = lvlMems[i];
					yield return mem;
					if (comparer.Equals(mem, mem2))
					{
						break;
					}
				}
			}

			var walk = mywalk();

			var sub = ConvertMembersToMdxMembers(hier, walk);

			return new MdxSet<TMember, TKey>(this, sub);
		}

		/// <summary>
		/// The hierarchy name is resolved now, but the member is only resolved by GetMemberInfo
		/// when used, so it reflects the context stack at that moment.
		/// </summary>
		public CurrentMember<TMember, TKey> CurrentMember(string hierarchy)
		{
			if (HasException)
				return default;
			hierarchy = _resolver.GetHierarchyFromUserUniqueName(hierarchy, true);
			return new CurrentMember<TMember, TKey>(this, hierarchy);
		}

		public DefaultMember<TMember, TKey> DefaultMember(string hierarchy)
		{
			if (HasException)
				return default;
			hierarchy = _resolver.GetHierarchyFromUserUniqueName(hierarchy, true);
			return new DefaultMember<TMember, TKey>(this, hierarchy);
		}

		/// <summary>
		/// The two overloads differ only in the sentinel returned when the index lies past the end:
		/// NaM for members, NaT for tuples.
		/// </summary>
		public MdxMemberBase<TMember, TKey> Item(IEnumerable<MdxMemberBase<TMember, TKey>> items, MdxIntExpression index) => Item(items, index, NaM);
		public MdxTuple<TMember, TKey> Item(IEnumerable<MdxTuple<TMember, TKey>> items, MdxIntExpression index) => Item(items, index, NaT);
		/// <summary>
		/// A null index value is treated as 0. Skip ignores a negative count, so index -1 returns
		/// the first element. Example: items [a, b, c] with index 5 gives the sentinel.
		/// </summary>
		private T Item<T>(IEnumerable<T> items, MdxIntExpression index, T outOfRangeValue)
			where T : class
		{
			if (HasException)
				return default;
			if (IsNullRef(index))
				return outOfRangeValue;
			if (items == null)
				return default;

			int ind = index.GetValue() ?? 0;
			var ele = items.Skip(ind).FirstOrDefault();
			if (ele != null)
				return ele;

			return outOfRangeValue;
		}


		/// <summary>
		/// Needs CalculationSettings.TimeHierarchy; without it an error is recorded and null is
		/// returned.
		/// </summary>
		MdxMemberBase<TMember, TKey> GetTimeCurrentMember()
		{
			string hier = Convertor.CalculationSettings?.TimeHierarchy;
			if (hier.IsNullOrEmpty())
			{
				SetException(new ArgumentException("No Time dimension specified."));
				return null;
			}
			return new CurrentMember<TMember, TKey>(this, hier);
		}

		/// <summary>
		/// A member at level 0 has no level above. Otherwise the accessor supplies the unique name
		/// of level LevelNumber - 1 in the member's hierarchy.
		/// </summary>
		bool TryGetLevelAbove(MdxMemberBase<TMember, TKey> member, out string level)
		{
			level = null;
			var (hier, mbr) = GetMemberInfo(member);
			if (mbr.LevelNumber == 0)
				return false;
			level = Accessor.GetLevelProp(Connection, hier, mbr.LevelNumber - 1, "LEVEL_UNIQUE_NAME");
			return true;
		}

		/// <summary>
		/// Leaf members have no level below and return false.
		/// </summary>
		bool TryGetLevelBelow(MdxMemberBase<TMember, TKey> member, out string level)
		{
			level = null;
			var (hier, mbr) = GetMemberInfo(member);
			if (mbr.Children == null || mbr.Children.Count == 0)
				return false;
			// Not great, this assumes all the children are at the same level, multi-hierarchy ragged dimensions
			// can have members at anydepth, but it will do for now.
			level = Accessor.GetLevelProp(Connection, hier, mbr.LevelNumber + 1, "LEVEL_UNIQUE_NAME");
			return true;
		}

		/// <summary>
		/// A null count or NaM member gives an empty set, and a null member falls back to the time
		/// hierarchy's current member. A count of 0 gives an empty set and ±1 gives the member
		/// alone. Example at Jun: 3 gives Lag 2, so Apr..Jun; -3 gives Lead 2, so Jun..Aug.
		/// </summary>
		public MdxSet<TMember, TKey> LastPeriods(MdxIntExpression count, MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			if (IsNullRef(count) || IsNaM(member))
				return EmptySet();

			if (IsNullRef(member))
				member = GetTimeCurrentMember();

			int c = count.GetValue() ?? 0;
			if (c == 0)
				return EmptySet();
			if (c == 1 || (c == -1))
				return new MdxSet<TMember, TKey>(this, member);

			MdxMemberBase<TMember, TKey> from;
			MdxMemberBase<TMember, TKey> to;
			if (c > 0)
			{
				from = Lag(member, (c - 1));
				to = member;
			}
			else
			{
				from = member;
				to = Lead(member, (-(c + 1)));
			}
			return XL3MdxRange(from, to);
		}

		/// <summary>
		/// Without a level, a member may not be passed; the time current member is used with the
		/// level above it, and a member at the top gives an empty set. The member is climbed to its
		/// ancestor at the level, and that ancestor's descendants at the member's level are listed
		/// up to and including the member: level Year with Mar gives Jan..Mar.
		/// </summary>
		public MdxSet<TMember, TKey> PeriodsToDate(MdxStringExpression level, MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			if (IsNaM(member))
				return EmptySet();

			string lvl = IsNullRef(level) ? null : level.GetValue();

			if (lvl.IsNullOrEmpty())
			{
				if (!IsNullRef(member))
				{
					SetException(new ArgumentException("Must pass level when passing member to PeriodsToDate"));
					return null;
				}

				member = GetTimeCurrentMember();

				// level above the `CurrentMember of the time hierarchy
				if (!TryGetLevelAbove(member, out lvl))
					return EmptySet();
			}

			string lvlUniqName = _resolver.GetLevelFromUserUniqueName(lvl, true);
			if (IsNullRef(member))
			{
				string hier = Accessor.GetLevelProp(Connection, lvlUniqName, "HIERARCHY_UNIQUE_NAME");
				member = CurrentMember(hier);
			}
			var (memHier, mem) = GetMemberInfo(member);
			var lvlNum = int.Parse(Accessor.GetLevelProp(Connection, lvlUniqName, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);

			// A member above the requested level has no period-to-date set.
			if (mem.LevelNumber < lvlNum)
				return EmptySet();

			var nav = GetHierarchyMemberNavigator(memHier);

			var navMem = (IMember<TKey>)mem;
			while (navMem.LevelNumber > lvlNum)
			{
				navMem = navMem.Parent;
			}

			// TakeWhile accepts the member itself and stops on the following one. Resetting the
			// flag on that stop lets the lazy sequence be enumerated again from the start.
			bool seenLast = false;
			var descendants = nav.GetMembersAtLevel(navMem.Key, mem.LevelNumber).TakeWhile(
				(TMember descendant) =>
				{
					if (seenLast)
					{
						seenLast = false;
						return false;
					}
					if (Convertor.MemberEqualityComparer.Equals(descendant, mem))
						seenLast = true;
					return true;
				});

			var sub = ConvertMembersToMdxMembers(memHier, descendants);

			return new MdxSet<TMember, TKey>(this, sub);
		}

		/// <summary>
		/// Runs PeriodsToDate at the configured years level and records an error when that setting
		/// is empty.
		/// </summary>
		public MdxSet<TMember, TKey> Ytd(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			if (IsNaM(member))
				return EmptySet();

			string level = Convertor.CalculationSettings?.YearsLevel;
			if (level.IsNullOrEmpty())
			{
				SetException(new ArgumentException("No Year level specified."));
				return null;
			}
			return PeriodsToDate(level, member);

		}

		/// <summary>
		/// Runs PeriodsToDate at the configured quarters level and records an error when that
		/// setting is empty.
		/// </summary>
		public MdxSet<TMember, TKey> Qtd(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			if (IsNaM(member))
				return EmptySet();

			string level = Convertor.CalculationSettings?.QuartersLevel;
			if (level.IsNullOrEmpty())
			{
				SetException(new ArgumentException("No Quarter level specified."));
				return null;
			}
			return PeriodsToDate(level, member);

		}

		/// <summary>
		/// Runs PeriodsToDate at the configured months level and records an error when that setting
		/// is empty.
		/// </summary>
		public MdxSet<TMember, TKey> Mtd(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			if (IsNaM(member))
				return EmptySet();

			string level = Convertor.CalculationSettings?.MonthsLevel;
			if (level.IsNullOrEmpty())
			{
				SetException(new ArgumentException("No Month level specified."));
				return null;
			}
			return PeriodsToDate(level, member);
		}

		public MdxMemberBase<TMember, TKey> OpeningPeriod(MdxStringExpression level, MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return OpeningOrClosingPeriod(level, member, true);
		}

		public MdxMemberBase<TMember, TKey> ClosingPeriod(MdxStringExpression level, MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return OpeningOrClosingPeriod(level, member, false);
		}

		/// <summary>
		/// Without a level, only the time current member may be used, with the level below it. The
		/// member is walked down to the target level, taking the first child (opening) or the last
		/// child (closing) each step. A year at level 1 with a month level of 3 goes through Q1 to
		/// Jan for opening. A target above the member, or a member without children on the way,
		/// gives NaM.
		/// </summary>
		private MdxMemberBase<TMember, TKey> OpeningOrClosingPeriod(MdxStringExpression level, MdxMemberBase<TMember, TKey> member, bool first)
		{
			if (IsNaM(member))
				return NaM;
			string lvl = IsNullRef(level) ? null : level.GetValue();
			if (lvl.IsNullOrEmpty())
			{
				if (!IsNullRef(member))
				{
					SetException(new ArgumentException("Must pass level when passing member to OpeningPeriod or ClosingPeriod"));
					return null;
				}

				member = GetTimeCurrentMember();
				if (!TryGetLevelBelow(member, out lvl))
					return NaM;
			}

			string lvlUniqName = _resolver.GetLevelFromUserUniqueName(lvl, true);
			if (IsNullRef(member))
			{
				string hier = Accessor.GetLevelProp(Connection, lvlUniqName, "HIERARCHY_UNIQUE_NAME");
				member = CurrentMember(hier);
			}
			var (memHier, mem) = GetMemberInfo(member);

			var lvlNum = int.Parse(Accessor.GetLevelProp(Connection, lvlUniqName, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
			if (lvlNum < mem.LevelNumber)
				return NaM;

			var navMem = (IMember<TKey>)mem;
			while (navMem.LevelNumber < lvlNum)
			{
				var children = navMem.Children;
				if (children == null || children.Count == 0)
					return NaM;
				int index = first ? 0 : children.Count - 1;
				navMem = children[index];
			}
			TMember m = (TMember)navMem;
			return new MdxMemberFromMember<TMember, TKey>(this, memHier, m);
		}

		/// <summary>
		/// Records the member's child-index path up to the ancestor's level and replays it under
		/// the given ancestor: Feb 2020 (index 1 under Q1, Q1 index 0 under 2020) with ancestor
		/// 2021 gives Feb 2021.
		/// </summary>
		public MdxMemberBase<TMember, TKey> Cousin(MdxMemberBase<TMember, TKey> member, MdxMemberBase<TMember, TKey> ancestor)
		{
			if (HasException)
				return default;
			if (IsNaM(member) || IsNaM(ancestor))
				return NaM;
			if (IsNullRef(member) || IsNullRef(ancestor))
				return null;
			var (memHier, mem) = GetMemberInfo(member);
			var (ancHier, anc) = GetMemberInfo(ancestor);
			if (memHier != ancHier)
			{
				SetException(new ArgumentException("Hierarchies do not match (" + memHier + "/" + ancHier + ")"));
				return null;
			}

			return GetMemberFromPath(memHier, mem, anc.LevelNumber, _ => anc);
		}

		/// <summary>
		/// A null index defaults to 1, and a null index value to 0. Index 0 returns the member
		/// before any level checks. The ancestor at the level is lagged by the index within its
		/// level, then the path is replayed: May 2021 at level Year with index 1 gives May 2020.
		/// </summary>
		public MdxMemberBase<TMember, TKey> ParallelPeriod(MdxStringExpression level, MdxIntExpression index, MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			if (IsNaM(member))
				return NaM;

			string lvl = IsNullRef(level) ? null : level.GetValue();
			int iindex = IsNullRef(index) ? 1 : index.GetValue() ?? 0;

			if (iindex == 0)
				return member;

			if (lvl.IsNullOrEmpty())
			{
				if (!IsNullRef(member))
				{
					SetException(new ArgumentException("Must pass level when passing member to ParallelPeriod"));
					return null;
				}

				member = GetTimeCurrentMember();
				if (!TryGetLevelAbove(member, out lvl))
					return NaM;
			}

			string lvlUniqName = _resolver.GetLevelFromUserUniqueName(lvl, true);
			if (IsNullRef(member))
			{
				string levelHier = Accessor.GetLevelProp(Connection, lvlUniqName, "HIERARCHY_UNIQUE_NAME");
				member = CurrentMember(levelHier);
			}

			var (hier, mem) = GetMemberInfo(member);
			var lvlNum = int.Parse(Accessor.GetLevelProp(Connection, lvlUniqName, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);

			return GetMemberFromPath(hier, mem, lvlNum, anc => Lag(hier, anc, iindex));

		}

		/// <summary>
		/// Returns NaM when the level lies below the member, when the replacement ancestor is null,
		/// or when the new branch has too few children. For example, a child index of 28 under a
		/// parent with 28 children fails the bound check.
		/// </summary>
		private MdxMemberBase<TMember, TKey> GetMemberFromPath(string hier, TMember mem, int lvl, Func<TMember, TMember> getAncestor)
		{
			if (lvl > mem.LevelNumber)
				return NaM;

			var memberPath = new List<int>();
			var navMem = (IMember<TKey>)mem;
			while (navMem.LevelNumber > lvl)
			{
				// Each step records the member's position among its parent's children; the
				// positions are replayed in reverse, from the top down.
				memberPath.Add(navMem.Parent.Children.IndexOf(navMem));
				navMem = navMem.Parent;
			}
			
			// this downcast should be safe provides that Children always returns a list of the same type as Parent.
			TMember anc = getAncestor((TMember)navMem);
			if (IsNull(anc))
				return NaM;
			navMem = anc;

			foreach (int index in Enumerable.Reverse(memberPath))
			{
				if (navMem.Children == null || index >= navMem.Children.Count)
					return NaM;
				navMem = navMem.Children[index];
			}
			TMember m = (TMember)navMem;
			if (!IsNull(m))
			{
				return new MdxMemberFromMember<TMember, TKey>(this, hier, m);
			}
			return NaM;
		}

		/// <summary>
		/// A null count means 1, and a null count value means 0. Take returns nothing for zero or
		/// negative counts.
		/// </summary>
		public MdxSet<TMember, TKey> Head(MdxSet<TMember, TKey> set, MdxIntExpression count)
		{
			if (HasException)
				return default;
			int realCount = IsNullRef(count) ? 1 : count.GetValue() ?? 0;
			return new MdxSet<TMember, TKey>(this, set.Take(realCount));
		}

		/// <summary>
		/// Same count defaults as Head, taken from the end of the set.
		/// </summary>
		public MdxSet<TMember, TKey> Tail(MdxSet<TMember, TKey> set, MdxIntExpression count)
		{
			if (HasException)
				return default;
			int realCount = IsNullRef(count) ? 1 : count.GetValue() ?? 0;
			return new MdxSet<TMember, TKey>(this, set.TakeLast(realCount));
		}

		/// <summary>
		/// A null start gives an empty set, and a null count means all remaining tuples: start 2 on
		/// five tuples gives the last three.
		/// </summary>
		public MdxSet<TMember, TKey> Subset(MdxSet<TMember, TKey> set, MdxIntExpression start, MdxIntExpression count)
		{
			if (HasException)
				return default;
			if (IsNullRef(start))
				return EmptySet();
			int realStart = start.GetValue() ?? 0;
			int realCount = IsNullRef(count) ? Int32.MaxValue : count.GetValue() ?? 0;
			return new MdxSet<TMember, TKey>(this, set.Skip(realStart).Take(realCount));
		}

		/// <summary>
		/// The level is turned into a distance: a member at level 3 with a target at level 1 gives
		/// distance 2. A target below the member gives a negative distance and therefore NaM.
		/// </summary>
		public MdxMemberBase<TMember, TKey> Ancestor(MdxMemberBase<TMember, TKey> member, MdxStringExpression level)
		{
			if (HasException)
				return default;
			if (IsNaM(member) || IsNullRef(level))
				return NaM;

			string lvl = level.GetValue();
			lvl = _resolver.GetLevelFromUserUniqueName(lvl, true);
			int lvlNo = int.Parse(Accessor.GetLevelProp(Connection, lvl, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);

			var (hier, mem) = GetMemberInfo(member);

			int distance = mem.LevelNumber - lvlNo;

			return Ancestor(hier, mem, distance);
		}

		public MdxMemberBase<TMember, TKey> Ancestor(MdxMemberBase<TMember, TKey> member, MdxIntExpression distance)
		{
			if (HasException)
				return default;
			if (IsNaM(member) || IsNullRef(distance))
				return NaM;
			int dist = distance.GetValue() ?? 0;
			var (hier, mem) = GetMemberInfo(member);

			return Ancestor(hier, mem, dist);
		}

		/// <summary>
		/// Climbs Parent distance times, so distance 0 returns the member itself. Running out of
		/// parents before the count is reached gives NaM.
		/// </summary>
		private MdxMemberBase<TMember, TKey> Ancestor(string hier, TMember mem, int distance)
		{
			if (distance < 0)
				return NaM;

			var anc = (IMember<TKey>)mem;
			for (int i = 0; i < distance; ++i)
			{
				anc = anc.Parent;
				if (IsNull(anc))
					break;
			}
			if (IsNull(anc))
				return NaM;
			return new MdxMemberFromMember<TMember, TKey>(this, hier, (TMember)anc);
		}

		/// <summary>
		/// A one-element set built from the single-ancestor overload.
		/// </summary>
		public MdxSet<TMember, TKey> Ancestors(MdxMemberBase<TMember, TKey> member, MdxStringExpression level)
		{
			if (HasException)
				return default;
			if (IsNaM(member) || IsNullRef(level))
				return EmptySet();

			return new MdxSet<TMember, TKey>(this, Ancestor(member, level));
		}

		public MdxSet<TMember, TKey> Ancestors(MdxMemberBase<TMember, TKey> member, MdxIntExpression distance)
		{
			if (HasException)
				return default;
			if (IsNaM(member) || IsNullRef(distance))
				return EmptySet();

			return new MdxSet<TMember, TKey>(this, Ancestor(member, distance));
		}

		/// <summary>
		/// The member first, then each parent up to the root, produced lazily by SelfAndAncestors.
		/// </summary>
		public MdxSet<TMember, TKey> Ascendants(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			if (IsNaM(member))
				return EmptySet();
			var (hier, mem) = GetMemberInfo(member);

			var sub = ConvertMembersToMdxMembers(hier, SelfAndAncestors(mem));

			return new MdxSet<TMember, TKey>(this, sub);
		}

		/// <summary>
		/// FromObject decides the overload. Anything that is not an integer expression goes to the
		/// level overload, and a failed cast there means no level, so the member's own level with
		/// SELF_BEFORE_AFTER is used.
		/// </summary>
		public MdxSet<TMember, TKey> Descendants(MdxMemberBase<TMember, TKey> member, object levelOrDistance, DescendantsFlags descFlag)
		{
			var val = MdxValueExpression.FromObject(levelOrDistance);
			if (val is MdxIntExpression dist)
				return Descendants(member, dist, descFlag);
			return Descendants(member, val as MdxStringExpression, descFlag);
		}

		public MdxSet<TMember, TKey> Descendants(MdxSet<TMember, TKey> set, object levelOrDistance, DescendantsFlags descFlag)
		{
			var val = MdxValueExpression.FromObject(levelOrDistance);
			if (val is MdxIntExpression dist)
				return Descendants(set, dist, descFlag);
			return Descendants(set, val as MdxStringExpression, descFlag);
		}
		
		public MdxSet<TMember, TKey> Descendants(MdxSet<TMember, TKey> set, MdxIntExpression distance, DescendantsFlags descFlag)
		{
			if (HasException)
				return default;
			if (IsNullRef(distance))
				return EmptySet();

			// Only the first member of each tuple is expanded, and the expansion is deferred until
			// the set is enumerated.
			IEnumerable<MdxTuple<TMember, TKey>> myenum = set.Select(tup => tup.Tuple[0]).SelectMany(
				(MdxMemberBase<TMember, TKey> mem) => this.Descendants(mem, distance, descFlag));

			return new MdxSet<TMember, TKey>(this, myenum);
		}

		public MdxSet<TMember, TKey> Descendants(MdxSet<TMember, TKey> set, MdxStringExpression level, DescendantsFlags descFlag)
		{
			if (HasException)
				return default;

			IEnumerable<MdxTuple<TMember, TKey>> myenum = set.Select(tup => tup.Tuple[0]).SelectMany(
				(MdxMemberBase<TMember, TKey> mem) => this.Descendants(mem, level, descFlag));

			return new MdxSet<TMember, TKey>(this, myenum);
		}

		/// <summary>
		/// The target level is the member's level plus the distance, so level 1 with distance 2
		/// targets level 3. A MISSING flag means SELF.
		/// </summary>
		public MdxSet<TMember, TKey> Descendants(MdxMemberBase<TMember, TKey> member, MdxIntExpression distance, DescendantsFlags descFlag)
		{
			if (HasException)
				return default;
			if (IsNaM(member) || IsNullRef(distance))
				return EmptySet();
			int dist = distance.GetValue() ?? 0;
			var (hier, mem) = GetMemberInfo(member);
			int levelNo = mem.LevelNumber + dist;

			if (descFlag == DescendantsFlags.MISSING)
				descFlag = DescendantsFlags.SELF;
			return DescendantsImpl(hier, mem, levelNo, descFlag);
		}

		/// <summary>
		/// With no level, the member's own level is the target and a MISSING flag widens to
		/// SELF_BEFORE_AFTER; with a named level, MISSING means SELF.
		/// </summary>
		public MdxSet<TMember, TKey> Descendants(MdxMemberBase<TMember, TKey> member, MdxStringExpression level, DescendantsFlags descFlag)
		{
			if (HasException)
				return default;
			if (IsNaM(member))
				return EmptySet();
			string lvl = IsNullRef(level) ? null : level.GetValue();
			var (hier, mem) = GetMemberInfo(member);

			int levelNo;
			if (lvl == null)
			{
				levelNo = mem.LevelNumber;
				if (descFlag == DescendantsFlags.MISSING)
					descFlag = DescendantsFlags.SELF_BEFORE_AFTER;
			}
			else
			{
				string lvlUniqName = _resolver.GetLevelFromUserUniqueName(lvl, true);
				levelNo = int.Parse(Accessor.GetLevelProp(Connection, lvlUniqName, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
				if (descFlag == DescendantsFlags.MISSING)
					descFlag = DescendantsFlags.SELF;
			}

			return DescendantsImpl(hier, mem, levelNo, descFlag);
		}

		private MdxSet<TMember, TKey> DescendantsImpl(string hier, TMember mem, int levelNo, DescendantsFlags descFlag)
		{
			var desc = GetDescendants(hier, mem, levelNo, descFlag);

			return new MdxSet<TMember, TKey>(this, ConvertMembersToMdxMembers(hier, desc));
		}

		/// <summary>
		/// Maps the flag onto navigator calls below the member. With the member at level 1 and the
		/// target at level 3: BEFORE covers 1..2, SELF_AND_BEFORE 1..3, AFTER 4 onward,
		/// SELF_AND_AFTER 3 onward and SELF_BEFORE_AFTER 1 onward. BEFORE_AND_AFTER concatenates
		/// BEFORE then AFTER, and any other flag gives an empty sequence.
		/// </summary>
		private IEnumerable<TMember> GetDescendants(string hier, TMember mem, int levelNo, DescendantsFlags descFlag) 
		{
			var nav = GetHierarchyMemberNavigator(hier);
			switch (descFlag)
			{
				case DescendantsFlags.SELF:
					return nav.GetMembersAtLevel(levelNo, mem);
				case DescendantsFlags.LEAVES:
					return nav.GetLeafMembers(levelNo, mem);
				case DescendantsFlags.AFTER:
				case DescendantsFlags.BEFORE:
				case DescendantsFlags.SELF_AND_AFTER:
				case DescendantsFlags.SELF_AND_BEFORE:
				case DescendantsFlags.SELF_BEFORE_AFTER:
					int fromLevel, toLevel;
					switch (descFlag)
					{
						case DescendantsFlags.AFTER:
							fromLevel = levelNo + 1;
							toLevel = Int32.MaxValue;
							break;
						case DescendantsFlags.BEFORE:
							fromLevel = mem.LevelNumber;
							toLevel = levelNo - 1;
							break;
						case DescendantsFlags.SELF_AND_AFTER:
							fromLevel = levelNo;
							toLevel = Int32.MaxValue;
							break;
						case DescendantsFlags.SELF_AND_BEFORE:
							fromLevel = mem.LevelNumber;
							toLevel = levelNo;
							break;
						case DescendantsFlags.SELF_BEFORE_AFTER:
							fromLevel = mem.LevelNumber;
							toLevel = Int32.MaxValue;
							break;
						default:
							SetException(new ArgumentException($"Unexpected descFlag {descFlag}"));
							return null;
					}
					return nav.GetMembersBewteenLevels(fromLevel, toLevel, mem);
				case DescendantsFlags.BEFORE_AND_AFTER:
					return
						GetDescendants(hier, mem, levelNo, DescendantsFlags.BEFORE)
						.Concat(
						GetDescendants(hier, mem, levelNo, DescendantsFlags.AFTER)
					);
				default:
					return Enumerable.Empty<TMember>();
			}
		}

		/// <summary>
		/// Resolves every tuple position to a real member; the array serves as the hash key for the
		/// set operations with MemberArrayEqualityComparer.
		/// </summary>
		private TMember[] GetTupleMembers(MdxTuple<TMember, TKey> tup)
		{
			return tup.Tuple.Select(x => GetMemberInfo(x).Item2).ToArray();
		}

		public MdxSet<TMember, TKey> Filter(MdxSet<TMember, TKey> set, MdxBoolExpression b)
		{
			if (HasException)
				return default;

			return FilterImpl(set, b);
		}

		/// <summary>
		/// A null set stays null. Each tuple is pushed as context before the condition is read, so
		/// CurrentMember inside the condition sees that tuple.
		/// </summary>
		private MdxSet<TMember, TKey> FilterImpl(MdxSet<TMember, TKey> set, MdxBoolExpression b)
		{
			if (set == null)
			{
				return null;
			}

			IEnumerable<MdxTuple<TMember, TKey>> myenum()
			{
				bool gatherMembers = _calcMode == CalcualtionModes.GatherMembers;
				foreach (MdxTuple<TMember, TKey> tup in set)
				{
					using var ctxdisp = SetContext(tup);
					// The condition is evaluated first even in GatherMembers mode, so its members
					// are still visited; only its result is ignored.
					if (b || gatherMembers)
						yield return tup;
				}
			}

			return new MdxSet<TMember, TKey>(this, myenum());
		}

		/// <summary>
		/// ALL concatenates both sets unchanged. Otherwise tuples are de-duplicated by their
		/// resolved members, keeping the first occurrence: {A, B} with {B, C} gives A, B, C.
		/// </summary>
		public MdxSet<TMember, TKey> Union(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2, SetOperatorFlags flag)
		{
			if (HasException)
				return default;
			if (flag == SetOperatorFlags.ALL)
				return new MdxSet<TMember, TKey>(this, new[] { set1, set2 });

			IEnumerable<MdxTuple<TMember, TKey>> ConcatImpl()
			{
				var unique = new HashSet<TMember[]>(Convertor.MemberArrayEqualityComparer);

				foreach (MdxTuple<TMember, TKey> tupl in set1.Union(set2))
				{
					TMember[] mems = GetTupleMembers(tupl);
					if (unique.Add(mems)) yield return tupl;
				}
			}

			return new MdxSet<TMember, TKey>(this, ConcatImpl());
		}

		public MdxSet<TMember, TKey> Intersect(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2, SetOperatorFlags flag)
		{
			if (HasException)
				return default;
			return IntersectOrExcept(set1, set2, flag, true);
		}

		public MdxSet<TMember, TKey> Except(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2, SetOperatorFlags flag)
		{
			if (HasException)
				return default;
			return IntersectOrExcept(set1, set2, flag, false);
		}

		/// <summary>
		/// The second set is resolved into a hash set immediately, in the context active at the
		/// call, while the first set is filtered lazily. Intersect of {A, A, B} with {A} gives A, A
		/// with ALL and a single A otherwise; Except gives B.
		/// </summary>
		private MdxSet<TMember, TKey> IntersectOrExcept(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2, SetOperatorFlags flag, bool keepMatches)
		{
			var matches = new HashSet<TMember[]>(set2.Select(tup => GetTupleMembers(tup)), Convertor.MemberArrayEqualityComparer);

			IEnumerable<MdxTuple<TMember, TKey>> intOrExcept;
			if (flag == SetOperatorFlags.ALL)
			{
				intOrExcept = set1.Where(tup => matches.Contains(GetTupleMembers(tup)) == keepMatches);
			}
			else
			{
				IEnumerable<MdxTuple<TMember, TKey>> IntersectOrExceptImpl()
				{
					var unique = new HashSet<TMember[]>(Convertor.MemberArrayEqualityComparer);
					foreach (MdxTuple<TMember, TKey> tup in set1)
					{
						TMember[] mems = GetTupleMembers(tup);

						if ((matches.Contains(mems) != keepMatches) || unique.Contains(mems))
							continue;
						
						yield return tup;
						unique.Add(mems);
					}
				}

				intOrExcept = IntersectOrExceptImpl();
			}
			return new MdxSet<TMember, TKey>(this, intOrExcept);
		}

		/// <summary>
		/// Each combination's member arrays are flattened in order, so (A) crossed with (X, Y)
		/// becomes the single tuple (A, X, Y).
		/// </summary>
		public MdxSet<TMember, TKey> Crossjoin(params MdxSet<TMember, TKey>[] sets)
		{
			if (HasException)
				return default;
			// This must evaluate the input sets immediately.
			var ret = sets.Crossjoin(true).Select(tuples =>
			{
				MdxMemberBase<TMember, TKey>[] mem = new MdxMemberBase<TMember, TKey>[tuples.Sum(t => t.Tuple.Length)];
				int offset = 0;
				for (int i = 0; i < tuples.Length; ++i)
				{
					MdxMemberBase<TMember, TKey>[] part = tuples[i].Tuple;
					Array.Copy(part, 0, mem, offset, part.Length);
					offset += part.Length;
				}
				
				return new MdxTuple<TMember, TKey>(this, mem);
			});
			return new MdxSet<TMember, TKey>(this, ret);
		}

		/// <summary>
		/// Materialises the sequence so the params overload receives a fixed array of sets.
		/// </summary>
		public MdxSet<TMember, TKey> Crossjoin(IEnumerable<MdxSet<TMember, TKey>> sets)
		{
			if (HasException)
				return default;
			return Crossjoin(sets.ToArray());
		}
		
		
		/// <summary>
		/// A NaM or NaT value gives an empty set, and a null value checks the cell of each tuple
		/// itself. A tuple is kept unless its value, read in that tuple's context, is reported
		/// empty; an undetermined result counts as non-empty.
		/// </summary>
		public MdxSet<TMember, TKey> NonEmpty(MdxSet<TMember, TKey> set, MdxDoubleExpression value)
		{
			if (HasException)
				return default;
			if (IsNaM(value) || IsNaT(value))
				return EmptySet();
			value = CheckValueExpression(value);

			IEnumerable<MdxTuple<TMember, TKey>> myenum()
			{
				foreach (MdxTuple<TMember, TKey> tup in set)
				{
					if (IsNaT(tup))
						continue;
					using (SetContext(tup))
					{
						var isEmpty = IsEmpty(value).GetValue();
						if (!isEmpty.GetValueOrDefault())
						{
							yield return tup;
						}
					}
				}
			}

			return new MdxSet<TMember, TKey>(this, myenum());
		}

		/// <summary>
		/// A tuple of the first set is kept as soon as one tuple of the second set is non-empty in
		/// its context; the inner loop stops at that first match, and NaT entries on either side
		/// are skipped.
		/// </summary>
		public MdxSet<TMember, TKey> NonEmpty(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2)
		{
			if (HasException)
				return default;

			IEnumerable<MdxTuple<TMember, TKey>> myenum()
			{
				foreach (MdxTuple<TMember, TKey> tup1 in set1)
				{
					if (IsNaT(tup1))
						continue;
					using (SetContext(tup1))
					{
						foreach (MdxTuple<TMember, TKey> tup2 in set2)
						{
							if (!IsNaT(tup2))
							{
								var isEmpty = IsEmpty(tup2).GetValue();
								if (!isEmpty.GetValueOrDefault())
								{
									yield return tup1;
									break;
								}
							}
						}
					}
				}
			}

			return new MdxSet<TMember, TKey>(this, myenum());
		}

		private void ThrowMemberNotFoundException(TMember mem, string func)
		{
			SetException(new MetadataException($"Could not find member {mem.Caption} ({mem.Key}) in function {func}"));
		}

		public MdxMemberBase<TMember, TKey> Lead(MdxMemberBase<TMember, TKey> member, MdxIntExpression count)
		{
			if (HasException)
				return default;
			return LeadOrLag(member, count, true);
		}

		public MdxMemberBase<TMember, TKey> Lag(MdxMemberBase<TMember, TKey> member, MdxIntExpression count)
		{
			if (HasException)
				return default;
			return LeadOrLag(member, count, false);
		}

		/// <summary>
		/// A null member, null count or NaM gives NaM. A null count value is treated as 0, which
		/// returns the member itself.
		/// </summary>
		private MdxMemberBase<TMember, TKey> LeadOrLag(MdxMemberBase<TMember, TKey> member, MdxIntExpression count, bool lead)
		{
			if (HasException)
				return default;
			if (IsNullRef(member) || IsNullRef(count) || IsNaM(member))
				return NaM;

			int c = count.GetValue() ?? 0;
			var (hierarchy, mem) = GetMemberInfo(member);

			var ret = lead ? Lead(hierarchy, mem, c) : Lag(hierarchy, mem, c);
			if (!IsNull(ret))
			{
				return new MdxMemberFromMember<TMember, TKey>(this, hierarchy, ret);
			}
			return NaM;
		}

		private TMember Lead(string hierarchy, TMember mem, int count) => LeadOrLag(hierarchy, mem, count);

		private TMember Lag(string hierarchy, TMember mem, int count) => LeadOrLag(hierarchy, mem, -count);

		/// <summary>
		/// Moves by position within the whole cached level array, not only among siblings. On a
		/// level Jan..Dec, Mar lagged by 2 gives index 0, Jan; Nov led by 3 gives index 13, past
		/// the end, so default is returned.
		/// </summary>
		TMember LeadOrLag(string hierarchy, TMember mem, int count)
		{
			if (count == 0)
				return mem;
			TMember[] lvlmems = GetMembersAtLevel(hierarchy, mem.LevelNumber);

			int op = Array.IndexOf(lvlmems, mem) + count;
			if (op < 0 || op >= lvlmems.Length)
				return default;

			return lvlmems[op];
		}

		/// <summary>
		/// A member without a parent gives NaM, a NaM stays NaM and a null reference stays null.
		/// </summary>
		public MdxMemberBase<TMember, TKey> Parent(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			if (IsNaM(member))
				return NaM;
			if (IsNullRef(member))
				return null;

			var (hierarchy, mem) = GetMemberInfo(member);

			if (!IsNull(mem.Parent))
			{
				return new MdxMemberFromMember<TMember, TKey>(this, hierarchy, (TMember)mem.Parent);
			}

			return NaM;
		}

		/// <summary>
		/// Lead by one within the member's level, which may cross to a different parent.
		/// </summary>
		public MdxMemberBase<TMember, TKey> NextMember(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return Lead(member, 1);
		}
		/// <summary>
		/// Lag by one within the member's level, which may cross to a different parent.
		/// </summary>
		public MdxMemberBase<TMember, TKey> PrevMember(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return Lag(member, 1);
		}

		public MdxMemberBase<TMember, TKey> FirstChild(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return FirstOrLastChild(member, true);
		}

		public MdxMemberBase<TMember, TKey> LastChild(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return FirstOrLastChild(member, false);
		}

		/// <summary>
		/// A leaf, or a member whose Children is null, gives NaM.
		/// </summary>
		private MdxMemberBase<TMember, TKey> FirstOrLastChild(MdxMemberBase<TMember, TKey> member, bool first)
		{
			if (IsNullRef(member))
			{
				return null;
			}

			if (IsNaM(member))
			{
				return NaM;
			}
			var (hierarchy, mem) = GetMemberInfo(member);
			var children = mem.Children;
			if (children == null || children.Count == 0)
			{
				return NaM;
			}

			var childIndex = first ? 0 : children.Count - 1;
			TMember childMem = (TMember)children[childIndex];

			return new MdxMemberFromMember<TMember, TKey>(this, hierarchy, childMem);
		}


		public MdxMemberBase<TMember, TKey> FirstSibling(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return GetSibling(member, 0);
		}

		public MdxMemberBase<TMember, TKey> LastSibling(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return GetSibling(member, 1);
		}

		public MdxMemberBase<TMember, TKey> NextSibling(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return GetSibling(member, 2);
		}

		public MdxMemberBase<TMember, TKey> PrevSibling(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return GetSibling(member, 3);
		}

		/// <summary>
		/// The op codes are 0 first, 1 last, 2 next and 3 previous. Any index outside the sibling
		/// list, such as next from the last sibling, gives NaM.
		/// </summary>
		private MdxMemberBase<TMember, TKey> GetSibling(MdxMemberBase<TMember, TKey> member, int op)
		{
			if (IsNullRef(member))
			{
				return null;
			}

			if (IsNaM(member))
			{
				return NaM;
			}
			var (hierarchy, mem) = GetMemberInfo(member);
			var siblings = GetSiblings(hierarchy, mem);
			int sibInd;
			switch (op)
			{
				case 0:
					sibInd = 0;
					break;
				case 1:
					sibInd = siblings.Count - 1;
					break;
				case 2:
					sibInd = siblings.IndexOf(mem) + 1;
					break;
				case 3:
					sibInd = siblings.IndexOf(mem) - 1;
					break;
				default:
					throw new ArgumentOutOfRangeException("Invalid sibling op");
			}
			
			if (sibInd < 0 || sibInd >= siblings.Count)
				return NaM;

			var sib = siblings[sibInd];

			return new MdxMemberFromMember<TMember, TKey>(this, hierarchy, sib);
		}

		/// <summary>
		/// A null or NaM member gives an empty set rather than a sentinel.
		/// </summary>
		public MdxSet<TMember, TKey> Siblings(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			if (IsNullRef(member))
			{
				return EmptySet();
			}

			if (IsNaM(member))
			{
				return EmptySet();
			}
			var (hierarchy, mem) = GetMemberInfo(member);
			var sib = GetSiblings(hierarchy, mem);

			return new MdxSet<TMember, TKey>(this, ConvertMembersToMdxMembers(hierarchy, sib));
		}

		/// <summary>
		/// Siblings come from the hierarchy navigator and are exposed as a read-only list so index
		/// lookups work.
		/// </summary>
		private IReadOnlyList<TMember> GetSiblings(string hier, TMember mem)
		{
			var ret = GetHierarchyMemberNavigator(hier).GetSiblings(mem);
			return ret.AsIReadOnlyList();
		}

		/// <summary>
		/// Children are wrapped lazily as members of the same hierarchy; a leaf gives an empty set.
		/// </summary>
		public MdxSet<TMember, TKey> Children(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			if (IsNullRef(member))
			{
				return EmptySet();
			}

			if (IsNaM(member))
			{
				return EmptySet();
			}

			var (hierarchy, mem) = GetMemberInfo(member);
			var children = mem.Children;
			if (children == null || children.Count == 0)
			{
				return EmptySet();
			}

			return new MdxSet<TMember, TKey>(this, ConvertMembersToMdxMembers(hierarchy, children.Cast<TMember>()));
		}

		/// <summary>
		/// An empty set bound to this evaluation context.
		/// </summary>
		private MdxSet<TMember, TKey> EmptySet()
		{
			return new MdxSet<TMember, TKey>(this);
		}

		public MdxStringExpression Level(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => LevelImpl(member));
		}

		/// <summary>
		/// The level's unique name comes from the accessor by hierarchy and level number; a null or
		/// NaM member gives null.
		/// </summary>
		private string LevelImpl(MdxMemberBase<TMember, TKey> member)
		{
			if (IsNullRef(member))
			{
				return null;
			}

			if (IsNaM(member))
			{
				return null;
			}

			var (hierarchy, mem) = GetMemberInfo(member);
			return Accessor.GetLevelProp(Connection, hierarchy, mem.LevelNumber, "LEVEL_UNIQUE_NAME");
		}

		public MdxStringExpression Properties(MdxMemberBase<TMember, TKey> member, MdxStringExpression propName)
		{
			if (HasException)
				return default;

			return new MdxStringFuncExpression(() => PropertiesImpl(member, propName));
		}

		/// <summary>
		/// UniqueName, MemberCaption, MemberName and MemberKey pass a fixed property name;
		/// MemberName falls through to the member's property dictionary because it has no built-in
		/// branch.
		/// </summary>
		public MdxStringExpression UniqueName(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => PropertiesImpl(member, "MEMBER_UNIQUE_NAME"));
		}
		public MdxStringExpression MemberCaption(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => PropertiesImpl(member, "MEMBER_CAPTION"));
		}
		public MdxStringExpression MemberName(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => PropertiesImpl(member, "MEMBER_NAME"));
		}
		public MdxStringExpression MemberKey(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => PropertiesImpl(member, "MEMBER_KEY"));
		}

		/// <summary>
		/// Built-in names are matched without regard to case. After them the dictionary is searched
		/// by exact key, then by the convertor's name comparer, then, when allowed, by property
		/// caption. An unknown property gives null.
		/// </summary>
		private string PropertiesImpl(MdxMemberBase<TMember, TKey> member, MdxStringExpression propName)
		{
			if (IsNullRef(member) || IsNullRef(propName))
			{
				return null;
			}

			if (IsNaM(member))
			{
				return null;
			}

			var (hierarchy, mem) = GetMemberInfo(member);

			string prop = propName.GetValue();

			if (prop == null)
			{
				return null;
			}

			if (string.Equals(prop, "MEMBER_UNIQUE_NAME", StringComparison.OrdinalIgnoreCase))
			{
				return Convertor.GetUniqueNameFromMember(hierarchy, mem);
			}

			if (string.Equals(prop, "MEMBER_CAPTION", StringComparison.OrdinalIgnoreCase))
			{
				return mem.Caption;
			}

			if (string.Equals(prop, "MEMBER_KEY", StringComparison.OrdinalIgnoreCase))
			{
				return mem.Key.ToInvariantString();
			}

			if (string.Equals(prop, "LEVEL_NUMBER", StringComparison.OrdinalIgnoreCase))
			{
				return mem.LevelNumber.ToString(CultureInfo.InvariantCulture);
			}
			if (string.Equals(prop, "LEVEL_UNIQUE_NAME", StringComparison.OrdinalIgnoreCase))
			{
				return Accessor.GetLevelProp(Connection,  hierarchy, mem.LevelNumber, "LEVEL_UNIQUE_NAME");
			}

			// Case-ins-sensitive search to provide compatability with MSOLAP query Cubes (that's pre-1106.1.0 version of the code)
			// This code is here because calc measure XL3 formulas are written to read standard properties like MEMBER_CAPTION
			// rather than just as Level[ALLPROPS_HIERARCHY].
			var props = mem.Properties;
			if (props != null)
			{
				if (props.TryGetValue(prop, out var val))
					return val.ToInvariantString();
				foreach (var kvp in props)
				{
					if (Convertor.NameComparer.Equals(kvp.Key, prop))
						return kvp.Value.ToInvariantString();
				}
				if (Convertor.AllowMemberProprtiesByCaption)
				{
					var propInfo = Convertor.GetMemberPropertyFromUserCaption(hierarchy, prop);
					if (propInfo != null && props.TryGetValue(propInfo["PROPERTY_NAME"], out var val1))
						return val1.ToInvariantString();
				}
			}

			return null;
		}

		public MdxIntExpression Ordinal(MdxStringExpression level)
		{
			if (HasException)
				return default;
			return new MdxIntFuncExpression(() => OrdinalImp(level));
		}

		/// <summary>
		/// int.Parse throws if the accessor returns a level number that is not an integer.
		/// </summary>
		private int OrdinalImp(MdxStringExpression level)
		{
			string lvlUserUniqName = _resolver.GetLevelFromUserUniqueName(level, true);
			return int.Parse(Accessor.GetLevelProp(Connection, lvlUserUniqName, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A null ordinal value is treated as 0, the top level.
		/// </summary>
		public string Levels(string hierarchy, MdxIntExpression ordinal)
		{
			if (HasException)
				return default;
			if (IsNullRef(ordinal))
				return null;
			int ord = ordinal.GetValue() ?? 0;
			hierarchy = _resolver.GetHierarchyFromUserUniqueName(hierarchy, true);
			return Accessor.GetLevelProp(Connection, hierarchy, ord, "LEVEL_UNIQUE_NAME");
		}

		/// <summary>
		/// Levels are matched by LEVEL_NAME with the convertor's name comparer. A miss records a
		/// MetadataException and returns null.
		/// </summary>
		public string Levels(string hierarchy, MdxStringExpression name)
		{
			if (HasException)
				return default;
			if (IsNullRef(name))
				return null;
			string sname = name.GetValue();
			hierarchy = _resolver.GetHierarchyFromUserUniqueName(hierarchy, true);
			var levels = Accessor.GetHierLevels(Connection, hierarchy);
			var lvl = levels.FirstOrDefault(lvl => Convertor.NameComparer.Equals(lvl["LEVEL_NAME"], sname));
			if (lvl == null)
			{
				SetException(new MetadataException("Could not find the level " + sname + " in " + hierarchy + "."));
				return null;
			}
			return lvl["LEVEL_UNIQUE_NAME"];
		}

		/// <summary>
		/// The name is tried as a hierarchy first, which gives all its members; otherwise as a
		/// level, which gives that level's cached members. The false flag makes a failed lookup
		/// return null here, so the fallback can run.
		/// </summary>
		public MdxSet<TMember, TKey> Members(string hierarchyOrLevel)
		{
			if (HasException)
				return default;
			IEnumerable<TMember> mems;

			// Try user member
			var hier = _resolver.GetHierarchyFromUserUniqueName(hierarchyOrLevel, false);
			if (hier == null)
			{
				// Try user level
				var lvl = _resolver.GetLevelFromUserUniqueName(hierarchyOrLevel, false);
				if (lvl == null)
				{
					SetException(new MetadataException("Could not find a hierarchy or level called " + hierarchyOrLevel));
					return null;
				}
				Dictionary<string, string> lvlProps = Accessor.GetLevelProps(Connection, lvl);
				hier = lvlProps["HIERARCHY_UNIQUE_NAME"];
				int levelNumber = int.Parse(lvlProps["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
				mems = GetMembersAtLevel(hier, levelNumber);
			}
			else
			{
				mems = GetHierarchyMemberNavigator(hier).GetAllMembers();
			}

			var sub = ConvertMembersToMdxMembers(hier, mems);

			return new MdxSet<TMember, TKey>(this, sub);
		}

		/// <summary>
		/// Lazy projection: each enumeration creates new wrapper objects over the same members.
		/// </summary>
		protected IEnumerable<MdxMemberBase<TMember, TKey>> ConvertMembersToMdxMembers(string hierarchy, IEnumerable<TMember> members)
		{
			return members.Select(mem => new MdxMemberFromMember<TMember, TKey>(this, hierarchy, mem));
		}

		public MdxDoubleExpression IIf(MdxBoolExpression b, MdxDoubleExpression d1, MdxDoubleExpression d2)
		{
			if (HasException)
				return default;
			return new MdxDoubleFuncExpression(() => IIfImpl(b, d1, d2));
		}

		public MdxIntExpression IIf(MdxBoolExpression b, MdxIntExpression i1, MdxIntExpression i2)
		{
			if (HasException)
				return default;
			return new MdxIntFuncExpression(() => IIfImpl(b, i1, i2));
		}

		public MdxStringExpression IIf(MdxBoolExpression b, MdxStringExpression s1, MdxStringExpression s2)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => IIfImpl(b, s1, s2));
		}

		public MdxBoolExpression IIf(MdxBoolExpression b, MdxBoolExpression b1, MdxBoolExpression b2)
		{
			if (HasException)
				return default;
			return new MdxBoolFuncExpression(() => IIfImpl(b, b1, b2));
		}

		/// <summary>
		/// A null condition counts as false. In GatherMembers mode both branches are evaluated so
		/// their members are visited; otherwise only the chosen one is evaluated.
		/// </summary>
		private T IIfImpl<T>(MdxBoolExpression b, IMdxValueExpression<T> t1, IMdxValueExpression<T> t2)
		{
			bool ret1 = GetValue(b) ?? false;

			if (_calcMode == CalcualtionModes.GatherMembers)
			{
				T val1 = GetValue(t1);
				T val2 = GetValue(t2);

				return ret1 ? val1 : val2;
			}
			else
			{
				return ret1 
					? GetValue(t1)
					: GetValue(t2);
			}
		}

		public MdxObjectExpression IIf(MdxBoolExpression b, object o1, object o2)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => IIfImpl(b, o1, o2));
		}

		/// <summary>
		/// Branches may be plain objects. GetValue(object) evaluates expression branches and
		/// returns other values unchanged.
		/// </summary>
		private object IIfImpl(MdxBoolExpression b, object o1, object o2)
		{
			bool ret1 = b.GetValue() ?? false;

			if (_calcMode == CalcualtionModes.GatherMembers)
			{
				var val1 = GetValue(o1);
				var val2 = GetValue(o2);

				return ret1 ? val1 : val2;
			}
			else
			{
				return ret1 
					? GetValue(o1)
					: GetValue(o2);
			}
		}

		public MdxDoubleExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxDoubleExpression)> pairs, MdxDoubleExpression defaultValue)
		{
			if (HasException)
				return default;
			return new MdxDoubleFuncExpression(() => XL3SearchedCaseImpl<MdxDoubleExpression, double?>(pairs, defaultValue));
		}

		public MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxDoubleExpression)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SearchedCaseImpl<MdxDoubleExpression, double?>(pairs, defaultValue));
		}

		public MdxStringExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxStringExpression)> pairs, MdxStringExpression defaultValue)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => XL3SearchedCaseImpl<MdxStringExpression, string>(pairs, defaultValue));
		}

		public MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxStringExpression)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SearchedCaseImpl<MdxStringExpression, string>(pairs, defaultValue));
		}

		public MdxBoolExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxBoolExpression)> pairs, MdxBoolExpression defaultValue)
		{
			if (HasException)
				return default;
			return new MdxBoolFuncExpression(() => XL3SearchedCaseImpl<MdxBoolExpression, bool?>(pairs, defaultValue));
		}

		public MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxBoolExpression)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SearchedCaseImpl<MdxBoolExpression, bool?>(pairs, defaultValue));
		}

		/// <summary>
		/// Conditions are tried in order and a null condition counts as false: pairs (false, 1),
		/// (null, 2), (true, 3) give 3. GatherMembers evaluates every condition and result and then
		/// returns the default.
		/// </summary>
		private TValue XL3SearchedCaseImpl<TInterface, TValue>(IEnumerable<(MdxBoolExpression, TInterface)> pairs, TInterface defaultValue)
			where TInterface: IMdxValueExpression<TValue>
		{
			if (_calcMode == CalcualtionModes.GatherMembers)
			{
				foreach (var (b, r) in pairs)
				{
					_ = GetValue(b);
					_ = GetValue(r);
				}
			}
			else
			{
				foreach (var (b, r) in pairs)
				{
					if (GetValue(b) ?? false)
						return GetValue(r);
				}
			}

			return GetValue(defaultValue);
		}

		public MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, object)> pairs, object defaultValue = null)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SearchedCaseImpl(pairs, defaultValue));
		}

		/// <summary>
		/// Same walk as above; only the default argument is an arbitrary object, unwrapped by
		/// GetValue(object).
		/// </summary>
		private object XL3SearchedCaseImpl<TInterface, TValue>(IEnumerable<(MdxBoolExpression, TInterface)> pairs, object defaultValue)
			where TInterface: IMdxValueExpression<TValue>
		{
			if (_calcMode == CalcualtionModes.GatherMembers)
			{
				foreach (var (b, r) in pairs)
				{
					_ = GetValue(b);
					_ = GetValue(r);
				}
			}
			else
			{
				foreach (var (b, r) in pairs)
				{
					if (GetValue(b) ?? false)
						return GetValue(r);
				}
			}

			return GetValue(defaultValue);
		}
		/// <summary>
		/// Same walk for pairs whose results are arbitrary objects.
		/// </summary>
		private object XL3SearchedCaseImpl(IEnumerable<(MdxBoolExpression, object)> pairs, object defaultValue)
		{
			if (_calcMode == CalcualtionModes.GatherMembers)
			{
				foreach (var (b, r) in pairs)
				{
					_ = GetValue(b);
					_ = GetValue(r);
				}
			}
			else
			{
				foreach (var (b, r) in pairs)
				{
					if (GetValue(b) ?? false)
						return GetValue(r);
				}
			}

			return GetValue(defaultValue);
		}

		public MdxDoubleExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression, MdxDoubleExpression)> pairs, MdxDoubleExpression defaultValue)
		{
			if (HasException)
				return default;
			return new MdxDoubleFuncExpression(() => XL3SwitchCaseImpl<MdxDoubleExpression, double?, MdxDoubleExpression, double?>(switchValue, pairs, defaultValue));
		}

		public MdxStringExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression, MdxStringExpression)> pairs, MdxStringExpression defaultValue)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => XL3SwitchCaseImpl<MdxDoubleExpression, double?, MdxStringExpression, string>(switchValue, pairs, defaultValue));
		}

		public MdxObjectExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression, MdxDoubleExpression)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SwitchCaseImpl<MdxDoubleExpression, double?, MdxDoubleExpression, double?>(switchValue, pairs, defaultValue));
		}

		public MdxObjectExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression, MdxStringExpression)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SwitchCaseImpl<MdxDoubleExpression, double?, MdxStringExpression, string>(switchValue, pairs, defaultValue));
		}

		public MdxObjectExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression, object)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SwitchCaseImpl<MdxDoubleExpression, double?>(switchValue, pairs, defaultValue));
		}

		public MdxDoubleExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression, MdxDoubleExpression)> pairs, MdxDoubleExpression defaultValue)
		{
			if (HasException)
				return default;
			return new MdxDoubleFuncExpression(() => XL3SwitchCaseImpl<MdxStringExpression, string, MdxDoubleExpression, double?>(switchValue, pairs, defaultValue));
		}

		public MdxStringExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression, MdxStringExpression)> pairs, MdxStringExpression defaultValue)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => XL3SwitchCaseImpl<MdxStringExpression, string, MdxStringExpression, string>(switchValue, pairs, defaultValue));
		}

		public MdxObjectExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression, MdxDoubleExpression)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SwitchCaseImpl<MdxStringExpression, string, MdxDoubleExpression, double?>(switchValue, pairs, defaultValue));
		}

		public MdxObjectExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression, MdxStringExpression)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SwitchCaseImpl<MdxStringExpression, string, MdxStringExpression, string>(switchValue, pairs, defaultValue));
		}
		public MdxObjectExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression, object)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SwitchCaseImpl<MdxStringExpression, string>(switchValue, pairs, defaultValue));
		}
		
		public MdxDoubleExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression, MdxDoubleExpression)> pairs, MdxDoubleExpression defaultValue)
		{
			if (HasException)
				return default;
			return new MdxDoubleFuncExpression(() => XL3SwitchCaseImpl<MdxBoolExpression, bool?, MdxDoubleExpression, double?>(switchValue, pairs, defaultValue));
		}

		public MdxStringExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression, MdxStringExpression)> pairs, MdxStringExpression defaultValue)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => XL3SwitchCaseImpl<MdxBoolExpression, bool?, MdxStringExpression, string>(switchValue, pairs, defaultValue));
		}

		public MdxObjectExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression, MdxDoubleExpression)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SwitchCaseImpl<MdxBoolExpression, bool?, MdxDoubleExpression, double?>(switchValue, pairs, defaultValue));
		}

		public MdxObjectExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression, MdxStringExpression)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SwitchCaseImpl<MdxBoolExpression, bool?, MdxStringExpression, string>(switchValue, pairs, defaultValue));
		}

		public MdxObjectExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression, object)> pairs, object defaultValue)
		{
			if (HasException)
				return default;
			return new MdxObjectFuncExpression(() => XL3SwitchCaseImpl<MdxBoolExpression, bool?>(switchValue, pairs, defaultValue));
		}

		/// <summary>
		/// The switch value is evaluated once and compared with each case using EqualityComparer
		/// default equality, so doubles must match exactly and a null switch value matches a null
		/// case. A switch of 2.0 with cases (1, "a"), (2, "b") gives "b".
		/// </summary>
		private TResult XL3SwitchCaseImpl<TValueInterface, TValue, TResultInterface, TResult>(TValueInterface switchValue, IEnumerable<(TValueInterface, TResultInterface)> pairs, TResultInterface defaultValue)
			where TValueInterface : IMdxValueExpression<TValue>
			where TResultInterface : IMdxValueExpression<TResult>
		{
			var val = GetValue(switchValue);
			if (_calcMode == CalcualtionModes.GatherMembers)
			{
				foreach (var (c, r) in pairs)
				{
					_ = GetValue(c);
					_ = GetValue(r);
				}
			}
			else
			{
				foreach (var (c, r) in pairs)
				{
					var comp = GetValue(c);

					if (EqualityComparer<TValue>.Default.Equals(comp, val))
						return GetValue(r);
				}
			}

			return GetValue(defaultValue);
		}

		/// <summary>
		/// Same matching as above, with an untyped default.
		/// </summary>
		private object XL3SwitchCaseImpl<TValueInterface, TValue, TResultInterface, TResult>(TValueInterface switchValue, IEnumerable<(TValueInterface, TResultInterface)> pairs, object defaultValue)
			where TValueInterface : IMdxValueExpression<TValue>
			where TResultInterface : IMdxValueExpression<TResult>
		{
			var val = GetValue(switchValue);
			if (_calcMode == CalcualtionModes.GatherMembers)
			{
				foreach (var (c, r) in pairs)
				{
					_ = GetValue(c);
					_ = GetValue(r);
				}
			}
			else
			{
				foreach (var (c, r) in pairs)
				{
					var comp = GetValue(c);

					if (EqualityComparer<TValue>.Default.Equals(comp, val))
						return GetValue(r);
				}
			}

			return GetValue(defaultValue);
		}

		/// <summary>
		/// Same matching as above, with untyped results and default.
		/// </summary>
		private object XL3SwitchCaseImpl<TValueInterface, TValue>(TValueInterface switchValue, IEnumerable<(TValueInterface, object)> pairs, object defaultValue)
			where TValueInterface : IMdxValueExpression<TValue>
		{
			var val = GetValue(switchValue);
			if (_calcMode == CalcualtionModes.GatherMembers)
			{
				foreach (var (c, r) in pairs)
				{
					_ = GetValue(c);
					_ = GetValue(r);
				}
			}
			else
			{
				foreach (var (c, r) in pairs)
				{
					var comp = GetValue(c);

					if (EqualityComparer<TValue>.Default.Equals(comp, val))
						return GetValue(r);
				}
			}

			return GetValue(defaultValue);
		}

		/// <summary>
		/// A null expression yields the type's default instead of throwing.
		/// </summary>
		static TValue GetValue<TValue>(IMdxValueExpression<TValue> val)
		{
			return val != null
				? val.GetValue()
				: default;
		}

		/// <summary>
		/// Expressions are evaluated through their boxed value; anything else passes through
		/// unchanged.
		/// </summary>
		static object GetValue(object o)
		{
			if (o is IMdxValueExpression expr)
				return expr.GetBoxedValue();
			return o;
		}

		/// <summary>
		/// Packs ten fixed slots into pairs. The first pair is always yielded, and the list ends at
		/// the first missing condition, so later slots are ignored even when filled.
		/// </summary>
		public IEnumerable<(MdxBoolExpression, TResult)> XL3MakeSearchedCasePairs<TResult>(MdxBoolExpression b0, TResult r0, MdxBoolExpression b1, TResult r1, MdxBoolExpression b2, TResult r2, MdxBoolExpression b3, TResult r3, MdxBoolExpression b4, TResult r4, MdxBoolExpression b5, TResult r5, MdxBoolExpression b6, TResult r6, MdxBoolExpression b7, TResult r7, MdxBoolExpression b8, TResult r8, MdxBoolExpression b9, TResult r9)
		{
			// The cast to object makes this a reference test, bypassing any == operator that the
			// Mdx expression types define.
			static bool HasCase(MdxBoolExpression b) => (object)b != null;

			yield return (b0, r0);
			if (HasCase(b1))
			{
				yield return (b1, r1);
			}
			else
			{
				yield break;
			}
			if (HasCase(b2))
			{
				yield return (b2, r2);
			}
			else
			{
				yield break;
			}
			if (HasCase(b3))
			{
				yield return (b3, r3);
			}
			else
			{
				yield break;
			}
			if (HasCase(b4))
			{
				yield return (b4, r4);
			}
			else
			{
				yield break;
			}
			if (HasCase(b5))
			{
				yield return (b5, r5);
			}
			else
			{
				yield break;
			}
			if (HasCase(b6))
			{
				yield return (b6, r6);
			}
			else
			{
				yield break;
			}
			if (HasCase(b7))
			{
				yield return (b7, r7);
			}
			else
			{
				yield break;
			}
			if (HasCase(b8))
			{
				yield return (b8, r8);
			}
			else
			{
				yield break;
			}
			if (HasCase(b9))
			{
				yield return (b9, r9);
			}
			else
			{
				yield break;
			}
		}

		/// <summary>
		/// Ends at the first null case value, like the searched variant. When TValue is a
		/// non-nullable value type the test is never true, so all ten pairs are yielded.
		/// </summary>
		public IEnumerable<(TValue, TResult)> XL3MakeSwitchCasePairs<TValue, TResult>(TValue c0, TResult r0, TValue c1, TResult r1, TValue c2, TResult r2, TValue c3, TResult r3, TValue c4, TResult r4, TValue c5, TResult r5, TValue c6, TResult r6, TValue c7, TResult r7, TValue c8, TResult r8, TValue c9, TResult r9)
		{
			yield return (c0, r0);
			if (c1 != null)
			{
				yield return (c1, r1);
			}
			else
			{
				yield break;
			}
			if (c2 != null)
			{
				yield return (c2, r2);
			}
			else
			{
				yield break;
			}
			if (c3 != null)
			{
				yield return (c3, r3);
			}
			else
			{
				yield break;
			}
			if (c4 != null)
			{
				yield return (c4, r4);
			}
			else
			{
				yield break;
			}
			if (c5 != null)
			{
				yield return (c5, r5);
			}
			else
			{
				yield break;
			}
			if (c6 != null)
			{
				yield return (c6, r6);
			}
			else
			{
				yield break;
			}
			if (c7 != null)
			{
				yield return (c7, r7);
			}
			else
			{
				yield break;
			}
			if (c8 != null)
			{
				yield return (c8, r8);
			}
			else
			{
				yield break;
			}
			if (c9 != null)
			{
				yield return (c9, r9);
			}
			else
			{
				yield break;
			}
		}

		/// <summary>
		/// A null expression is passed to the convertor's empty test as a null value.
		/// </summary>
		public MdxBoolExpression IsEmpty(MdxDoubleExpression val)
		{
			if (HasException)
				return default;
			return new MdxBoolFuncExpression(() => Convertor.IsEmpty(val?.GetValue()));
		}

		/// <summary>
		/// Walks strictly upward from the member's parent, so a member is not its own ancestor.
		/// </summary>
		public MdxBoolExpression IsAncestor(MdxMemberBase<TMember, TKey> possibleAncestor, MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return new MdxBoolFuncExpression(() =>
			{
				var ancestor = GetMemberInfo(possibleAncestor).Item2;
				var mem = GetMemberInfo(member).Item2;

				for (TMember p = (TMember)mem.Parent; !IsNull(p); p = (TMember)p.Parent)
				{
					if (Convertor.MemberEqualityComparer.Equals(p, ancestor))
						return true;
				}
				return false;
			});
		}

		/// <summary>
		/// True when Children is null or empty.
		/// </summary>
		public MdxBoolExpression IsLeaf(MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return new MdxBoolFuncExpression(() =>
			{
				var mem = GetMemberInfo(member).Item2;
				return mem.Children == null || mem.Children.Count == 0;
			});
		}

		/// <summary>
		/// True when the candidate is among the member's parent's children, so a member counts as
		/// its own sibling. A root member has no siblings.
		/// </summary>
		public MdxBoolExpression IsSibling(MdxMemberBase<TMember, TKey> possibleSibling, MdxMemberBase<TMember, TKey> member)
		{
			if (HasException)
				return default;
			return new MdxBoolFuncExpression(() =>
			{
				var (_, sibling) = GetMemberInfo(possibleSibling);
				var mem = GetMemberInfo(member).Item2;

				var par = mem.Parent;
				if (IsNull(par))
					return false;
				return par.Children.Cast<TMember>().Any(child => Convertor.MemberEqualityComparer.Equals(sibling, child));
			});
		}

		public MdxDoubleExpression Divide(MdxDoubleExpression d1, MdxDoubleExpression d2, MdxDoubleExpression defaultValue)
		{
			if (HasException)
				return default;
			return new MdxDoubleFuncExpression(() => DivideImpl(d1, d2, defaultValue));
		}

		/// <summary>
		/// A null or zero denominator returns the default expression's value, or null without one:
		/// 10 / 0 with default -1 gives -1. GatherMembers still evaluates the numerator in that
		/// case.
		/// </summary>
		private double? DivideImpl(MdxDoubleExpression expr1, MdxDoubleExpression expr2, MdxDoubleExpression defaultExpr)
		{
			double? d2 = expr2.GetValue();
			if (d2.GetValueOrDefault() == 0)
			{
				if (_calcMode == CalcualtionModes.GatherMembers)
				{
					// evaluation the first expression to collect members
					_ = expr1.GetValue();
				}

				if (!IsNullRef(defaultExpr))
					return defaultExpr.GetValue();

				return default(double?);
			}

			return expr1.GetValue().Divide(d2);
		}

		public MdxDoubleExpression CoalesceEmpty(params MdxDoubleExpression[] values)
		{
			if (HasException)
				return default;
			return new MdxDoubleFuncExpression(() => CoalesceEmptyImpl<MdxDoubleExpression, double?>(values, Convertor.IsEmpty));
		}

		public MdxStringExpression CoalesceEmpty(params MdxStringExpression[] values)
		{
			if (HasException)
				return default;
			return new MdxStringFuncExpression(() => CoalesceEmptyImpl<MdxStringExpression, string>(values, Convertor.IsEmpty));
		}

		/// <summary>
		/// Returns the first non-empty value; when all are empty the result is the type's default.
		/// GatherMembers never returns early, so every expression is evaluated and the default is
		/// returned.
		/// </summary>
		private TValue CoalesceEmptyImpl<TExpression, TValue>(TExpression[] values, Predicate<TValue> isEmpty)
			where TExpression : IMdxValueExpression<TValue>
		{
			for (int i = 0; i < values.Length; ++i)
			{
				var expr = values[i];
				var nxt = expr.GetValue();

				if (!isEmpty.Invoke(nxt) && _calcMode != CalcualtionModes.GatherMembers)
				{
					return nxt;
				}
			}

			return default(TValue);
		}

		/// <summary>
		/// Only the CONSTRAINED flag is accepted. Parsing uses the invariant culture with
		/// NumberStyles.Any, so "1,234.5" becomes 1234.5 and text that cannot be parsed gives null.
		/// </summary>
		public MdxDoubleExpression StrToValue(MdxStringExpression val, StrToFlags constrainedFlag)
		{
			if (HasException)
				return default;
			if (constrainedFlag != StrToFlags.CONSTRAINED)
			{
				SetException(new ArgumentException("ConstrainedFlag must be CONSTRAINED."));
				return null;
			}
			return new MdxDoubleFuncExpression(() => 
			{
				string str = val.GetValue();
				if (str != null && double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out double ret))
					return ret;
				return default(double?);
			});
		}

		/// <summary>
		/// The string expression is converted to text and wrapped as an unresolved member, so
		/// resolution happens when it is first used.
		/// </summary>
		public MdxMemberBase<TMember, TKey> StrToMember(MdxStringExpression val, StrToFlags constrainedFlag)
		{
			if (HasException)
				return default;
			if (constrainedFlag != StrToFlags.CONSTRAINED)
			{
				SetException(new ArgumentException("ConstrainedFlag must be CONSTRAINED."));
				return null;
			}
			return XL3MdxMember(val);
		}

		/// <summary>
		/// Without a culture name, the accessor's current culture is used.
		/// </summary>
		public MdxStringExpression Format(object obj, MdxStringExpression format, MdxStringExpression cultureName)
		{
			if (HasException)
				return default;
			if (IsNullRef(cultureName))
			{
				CultureInfo cult = Convertor.Accessor.CurrentCulture;
				return MdxVbaFunctions.Format(obj, format, cult);
			}
			return MdxVbaFunctions.Format(obj, format, cultureName);
		}
		/// <summary>
		/// Both spellings give a null number.
		/// </summary>
		public double? NULL => default;
		public double? Null => default;

		/// <summary>
		/// Unlike GetMemberInfo, a null reference yields (null, default) without recording an
		/// error.
		/// </summary>
		protected (string, TMember) GetNullableMemberInfo(MdxMemberBase<TMember, TKey> member)
		{
			if (IsNullRef(member))
				return default;
			return GetMemberInfo(member);
		}

		// protected, so it's obvious where it's used to derived classes
		protected internal (string, TMember) GetMemberInfo(MdxMemberBase<TMember, TKey> member)
		{
			// A null member records an ArgumentNullException and returns (null, default).
			if (IsNullRef(member))
			{
				SetException(new ArgumentNullException("Unexpected Null member passed"));
				return default;
			}
			if (member is MdxMemberFromMdx<TMember, TKey> fromMdx)
				return _resolver.GetMemberInfo(fromMdx);
			if (member is MdxMemberFromMember<TMember, TKey> from)
				return (from.Hierarchy, from.Member);
			// The innermost context tuple holding the hierarchy wins; only when no context
			// mentions it does the resolver derive the member from Filters and Tuples.
			if (member is CurrentMember<TMember, TKey> current)
			{
				if (_contextTuples != null)
				{
					for (int i = _contextTuples.Count - 1; i >= 0; --i)
					{
						var ctxTup = _contextTuples[i];
						foreach (var ctxMem in ctxTup)
						{
							(string ctxHier, TMember ctxMbr) = GetMemberInfo(ctxMem);
							if (ctxHier == current.Hierarchy)
							{
								return (ctxHier, ctxMbr);
							}
						}
					}
				}

				TMember resolvedMember = _resolver.CurrentMember(current.Hierarchy, Filters, Tuples);
				return (current.Hierarchy, resolvedMember);
			} 
			if (member is DefaultMember<TMember, TKey> def)
				return (def.Hierarchy, _resolver.DefaultMember(def.Hierarchy));
			
			// Any other member kind records a NotImplementedException and returns (null, default).
			SetException(new NotImplementedException("'" + member?.GetType()?.FullName + "' is not a recognised member."));
			return default;
		}

		/// <summary>
		/// Null-ness is decided by the convertor, not by a reference test.
		/// </summary>
		private bool IsNull(TMember member)
		{
			return Convertor.IsNull(member);
		}

		private bool IsNull(IMember<TKey> member)
		{
			return IsNull((TMember)member);
		}

		/// <summary>
		/// The sentinels are singletons, so IsNaM and IsNaT compare by reference.
		/// </summary>
		internal static MdxMemberBase<TMember, TKey> NaM => NotAMember<TMember, TKey>.Instance;
		internal static bool IsNaM(MdxMemberBase<TMember, TKey> member)
		{
			return ReferenceEquals(member, NaM);
		}
		/// <summary>
		/// A value that is not a member is never NaM.
		/// </summary>
		internal static bool IsNaM(IMdxValueExpression value)
		{
			return value is MdxMemberBase<TMember, TKey> mbr && IsNaM(mbr);
		}

		internal static MdxTuple<TMember, TKey> NaT => NotATuple<TMember, TKey>.Instance;
		internal static bool IsNaT(MdxTuple<TMember, TKey> tuple)
		{
			return ReferenceEquals(tuple, NaT);
		}
		internal static bool IsNaT(IMdxValueExpression value)
		{
			return value is MdxTuple<TMember, TKey> tup && IsNaT(tup);
		}

		/// <summary>
		/// Delegates to the shared helper in MdxValueExpression.
		/// </summary>
		internal static bool IsNullRef(IMdxValueExpression obj)
		{
			return MdxValueExpression.IsNullRef(obj);
		}

		/// <summary>
		/// The first member of the first tuple of the tag's set; an empty set gives NaM.
		/// </summary>
		public MdxMemberBase<TMember, TKey> XL3TagToMember(string hierarchy, string tag)
		{
			var tuple = XL3TagToSet(hierarchy, tag).FirstOrDefault();

			var mbr = tuple?.FirstOrDefault();

			if (IsNullRef(mbr))
				return NaM;

			return mbr;
		}

		/// <summary>
		/// Returns an empty set when no server named set matches the tag. Otherwise each selection
		/// becomes a member resolved by unique name when used.
		/// </summary>
		public MdxSet<TMember, TKey> XL3TagToSet(string hierarchy, string tag)
		{
			hierarchy = _resolver.GetHierarchyFromUserUniqueName(hierarchy, true);

			if (!Convertor.IsServerNamedSet(hierarchy, tag, out var set))
				return EmptySet();

			var ns = new NamedSet(set);

			var memSels = Convertor.GetMemberSelections(ns);

			return new MdxSet<TMember, TKey>(this, memSels.Select(m => new MdxMemberFromMdx<TMember, TKey>(this, m.Item.UniqueName)));
		}

		/// <summary>
		/// Lazily yields the member and then its parents until the convertor reports a null member.
		/// </summary>
		private IEnumerable<TMember> SelfAndAncestors(TMember m)
		{
			while (!IsNull(m))
			{
				yield return m;
				m = (TMember)m.Parent;
			}
		}
	}
}
