/*
 * Reorders, trims and filters the tuples on each query result axis according to the client-side
 * sort, rank and filter sets of a data source. Init resolves each set's hierarchy and level from
 * metadata, and for value-based sets the unique names of the tuple whose cells drive it.
 * OnAxesInfo then records, per axis, the hierarchies in reported order and the sets belonging to
 * each. SortAxes locates those lookup tuples among the axis members, applies axis-wide sets to the
 * whole axis, then recursively reorders member groups hierarchy by hierarchy. Calls must come in
 * that order, since each step reads the lists the previous one fills.
 */
namespace TalmeVio.View.DataView {
	using TalmeVio.Model;
	using TalmeVio.Model.DataModel;
	using TalmeVio.Data.Access;
	using System.Collections.Generic;
	using System.Linq;
	using System;
	
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Data;
	using TalmeVio.Collections;
	
	public class QueryClientSortingHandler : QuerySortingHandler {
		private IDataSourcedObject _dataSource;
		private ClientSetCollection Sorts => _dataSource.ClientSets;
	
		public QueryClientSortingHandler(QueryReaderHandler originalHandler, IDataSourcedObject dataSource) : base(originalHandler) {
			_dataSource = dataSource;
		}
	
		/// <summary>
		/// Hierarchy and LevelNumber stay null and -1 unless the set is a children-under-parent
		/// set; Tuple is null when no lookup tuple could be resolved; TuplePosition is set by
		/// PrepareSorts, with -1 meaning not found.
		/// </summary>
		private class ClentSetInfo {
			public IClientSet Set;
			public string Hierarchy;
			public int LevelNumber;
			public string[] Tuple;
			public int TuplePosition;
		}
	
		List<ClentSetInfo> _allsorts;
		/// <summary>
		/// _axishiersorts[axis][h] holds the sets on the h-th hierarchy reported for that axis,
		/// ordered by level; _axisHiers[axis][h] holds that hierarchy's unique name, so both share
		/// the same h.
		/// </summary>
		List<List<List<ClentSetInfo>>> _axishiersorts;
		/// <summary>
		/// Axis-wide sets per axis, applied to the whole axis before any hierarchical sorting.
		/// </summary>
		List<List<ClentSetInfo>> _axissorts;
		List<List<string>> _axisHiers;
	
		/// <summary>
		/// Each call replaces all four lists, so it must run before OnAxesInfo, which reads
		/// _allsorts.
		/// </summary>
		public void Init(DataEngine de, Connection conn) {
			_allsorts = new List<ClentSetInfo>();
			_axishiersorts = new List<List<List<ClentSetInfo>>>();
			_axissorts = new List<List<ClentSetInfo>>();
			_axisHiers = new List<List<string>>();
			HashSet<string> hash = new HashSet<string>();
			foreach (IClientSet set in Sorts) {
				string hier = null;
				int levelNo = -1;
				string[] tuple = null;
				if (set is IChildrenUnderParentClientSet) {
					Dictionary<string, string> props = de.GetLevelProps(conn, ((IChildrenUnderParentClientSet)set).Level);
					hier = props["HIERARCHY_UNIQUE_NAME"];
					levelNo = int.Parse(props["LEVEL_NUMBER"]);
				}
				if (set is ITupleLookupClientSet tupSet) {
					try {
						// Proceeds when the tuple already has dimensionality or TryRebuildTuple
						// succeeds; otherwise Tuple stays null and the set later gets position -1.
						if (! (tupSet.Tuple.Dimensionality == null && ! de.TryRebuildTuple(conn, tupSet.Tuple))) {
							// Only the first tuple of the lookup definition is used.
							tuple = tupSet.Tuple.GetTuples().FirstOrDefault();
							// Uniquename the tuple members
							if (tuple != null) {
								for (int i = 0; i < tuple.Length; ++i) {
									// Each member is normalized against its own hierarchy,
									// Dimensionality[i], and then replaced by its unique name, so
									// MembersMatch can compare it with the axis members'
									// UniqueName.
									string fixedName = de.FixMemberName(conn, tuple[i], tupSet.Tuple.Dimensionality[i]);
									tuple[i] = de.GetMemberProp(conn, fixedName, "MEMBER_UNIQUE_NAME");
								}
							}
						}
					} catch (MetadataException) {
						// A metadata failure leaves the set without a tuple, so value-based steps
						// skip it instead of failing the whole sort.
						tuple = null;
					}
				}
				ClentSetInfo info = new ClentSetInfo {
					Set = set,
					Hierarchy = hier,
					LevelNumber = levelNo,
					Tuple = tuple,
					TuplePosition = -1
				};
				_allsorts.Add(info);
				hash.Add(hier);
			}
		}
	
		public override bool ReadAxesInfo => true;
		public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties) {
			// Only the first report for an axis collects its axis-wide sets; padding gives any
			// skipped axis an empty list.
			if (_axissorts.Count <= Axis) {
				while (_axissorts.Count <= Axis) {
					_axissorts.Add(new List<ClentSetInfo>());
				}
				_axissorts[Axis].AddRange(_allsorts.Where(s => s.Set is IAxisClientSet).Where(s => TalmeVio.Data.ReportDefinition.Axis.GetAxisPosition(((IAxisClientSet)s.Set).Axis) == Axis));
			}
			// Padding keeps _axisHiers and _axishiersorts index-aligned with the axis number.
			while (_axishiersorts.Count <= Axis) {
				_axisHiers.Add(new List<string>());
				_axishiersorts.Add(new List<List<ClentSetInfo>>());
			}
			_axisHiers[Axis].Add(UniqueName);
			// For example, sets on this hierarchy at levels 3 and 1 are stored as [level 1, level
			// 3], which HasSetRemaining relies on.
			IOrderedEnumerable<ClentSetInfo> allsSortedByLevel = from s in _allsorts where s.Hierarchy == UniqueName orderby s.LevelNumber select s;
			_axishiersorts[Axis].Add(allsSortedByLevel.ToList());
			base.OnAxesInfo(Axis, UniqueName, Properties);
		}
	
		/// <summary>
		/// Axis-wide sets are applied first, then each axis is sorted hierarchically, starting at
		/// its first hierarchy over its full range.
		/// </summary>
		protected override void SortAxes() {
			PrepareSorts();
			int nAxes = _members.Length;
			for (int j = 0; j < nAxes; ++j) {
				// Sort by value now
				List<CellsetTuple> cax = _members[j];
				// Do the simple ones
				foreach (ClentSetInfo info in _axissorts[j]) {
					if (info.Set is IClientSorting) {
						SortMembersByValue(cax, (IClientSorting)info.Set);
					} else if (info.Set is IClientRanking) {
						RankMembersByValue(cax, (IClientRanking)info.Set);
					} else if (info.Set is IClientFilter) {
						FilterMembersByValue(cax, (IClientFilter)info.Set);
					}
				}
			}
			for (int i = 0; i < nAxes; ++i) {
				List<CellsetTuple> ax = _members[i];
				SortAxis(ax, i, 0, 0, ax.Count - 1, out int removed);
			}
		}
	
		/// <summary>
		/// Positions are recomputed on each sort because they index into the current axis members.
		/// </summary>
		void PrepareSorts() {
			IEnumerable<ClentSetInfo> tupleLookups = _allsorts.Where(s => s.Set is ITupleLookupClientSet);
			foreach (ClentSetInfo info in tupleLookups) {
				ITupleLookupClientSet tupSet = (ITupleLookupClientSet)info.Set;
				info.TuplePosition = FindTuple(tupSet, info.Tuple);
			}
		}
	
		/// <summary>
		/// Returns the index on the definition's TupleAxis of the tuple whose members equal
		/// tupleMembers, or -1.
		/// </summary>
		int FindTuple(ITupleLookupClientSet tupleDef, string[] tupleMembers) {
			if (tupleMembers == null)
				return -1;
			int axis = Axis.GetAxisPosition(tupleDef.TupleAxis);
			if (axis >= _members.Length)
				return -1;
			List<CellsetTuple> existingTuples = _members[axis];
			// A stored position takes precedence; if it is out of range for this axis it counts as
			// not found.
			if (tupleDef.TuplePosition != null) {
				// memoized
				int storedPos = tupleDef.TuplePosition.Value;
				if (storedPos < 0 || storedPos >= existingTuples.Count)
					return -1;
				return storedPos;
			}
			// The lookup tuple must name one member per hierarchy of the axis tuples.
			if (existingTuples.Count == 0 || tupleDef.Tuple.Dimensionality == null || tupleDef.Tuple.Dimensionality.Length != existingTuples[0].Members.Length)
				return -1; // Error
	
			// Need to sort tuple, and then match it against the stored members in order...
			int[] hierPositions = new int[tupleDef.Tuple.Dimensionality.Length];
			for (int i = 0; i < tupleDef.Tuple.Dimensionality.Length; ++i) {
				// Maps each dimension of the lookup tuple to that hierarchy's index on the axis.
				hierPositions[i] = _axisHiers[axis].IndexOf(tupleDef.Tuple.Dimensionality[i]);
			}
			// If we can't find a hierarchy, no matching tuple can exist.
			if (hierPositions.Any(i => i == -1))
				return -1;
			SortByIndexComparer<string> comparer = new SortByIndexComparer<string>(tupleMembers, hierPositions);
			// Array.Sort reorders in place, so the stored info.Tuple is left in axis hierarchy
			// order for later matching.
			Array.Sort(tupleMembers, comparer);
			return existingTuples.FindIndex(tup => MembersMatch(tupleMembers, tup));
		}
	
		/// <summary>
		/// Compares position by position; FindTuple's length check ensures required has as many
		/// entries as tuple.Members.
		/// </summary>
		bool MembersMatch(string[] required, CellsetTuple tuple) {
			for (int i = 0; i < required.Length; ++i) {
				if (required[i] != tuple.Members[i].UniqueName)
					return false;
			}
			return true;
		}
	
		/// <summary>
		/// Sorts the inclusive range from..to, whose tuples share members at hierarchies before
		/// hier, and reports how many tuples were dropped so callers can shift later ranges.
		/// </summary>
		void SortAxis(List<CellsetTuple> ax, int axis, int hier, int from, int to, out int tuplesRemoved) {
			tuplesRemoved = 0;
			if (from == to || ax.Count == 0) {
				// Don't need to sort
				return;
			}
			// The first tuple of the range fixes the level being sorted.
			int levelNo = ax[from].Members[hier].LevelNumber;
			IClientSet thisSort;
			// Returns when no set applies at this level, a deeper level or a later hierarchy; a
			// true result with a null thisSort means only deeper work is needed.
			if (!HasSetRemaining(axis, hier, levelNo, out thisSort)) {
				// No user sort at this level
				return;
			}
			List<MemberWithChildren> mems = new List<MemberWithChildren>();
			string curCap = null;
			MemberWithChildren curMWC = null;
			// Groups rows: members [A1, A1, a2, B1, b2, b2] (digit = level) give A at Position 0
			// with Count 2, ChildCount 1, and B at Position 3 with Count 1, ChildCount 2.
			for (int i = from; i <= to; ++i) {
				CellsetTuple ct = ax[i];
				MemberInfo mem = ct.Members[hier];
				string cap = mem.UniqueName;
				int lvl = mem.LevelNumber;
				if (cap == curCap) {
					++curMWC.Count;
				} else if (lvl > levelNo) {
					++curMWC.ChildCount;
				} else {
					curMWC = new MemberWithChildren(i, 1, 0, mem, ct.Index);
					mems.Add(curMWC);
					curCap = cap;
				}
			}
			if (thisSort != null) {
				if (thisSort is IClientSorting) {
					if (thisSort is ITupleLookupClientSet) {
						// Sets with a lookup tuple order groups by cell value; others order them
						// by caption.
						SortMembersByValue(mems, (IClientSorting)thisSort);
					} else {
						SortMembersByCaption(mems, (IClientSorting)thisSort);
					}
				} else if (thisSort is IClientRanking) {
					RankMembersByValue(mems, (IClientRanking)thisSort);
				} else if (thisSort is IClientFilter) {
					FilterMembersByValue(mems, (IClientFilter)thisSort);
				} else {
					throw new NotImplementedException($"Unknown set of type {thisSort.GetType()}");
				}
				// Now move data around
				List<CellsetTuple> cachedAxis = ax.GetRange(from, to - from + 1);
				int pos = from;
				foreach (MemberWithChildren mwc in mems) {
					int start = mwc.Position;
					int count = mwc.Count + mwc.ChildCount;
					for (int i = 0; i < count; ++i) {
						// cachedAxis starts at from, so the offset converts axis positions into
						// snapshot indexes.
						ax[pos] = cachedAxis[start + i - from];
						++pos;
					}
				}
				// Groups dropped by ranking or filtering leave a tail: if from=0, to=5 and only 4
				// rows are written, rows 4 and 5 are removed.
				if (pos < to + 1) {
					tuplesRemoved = to - pos + 1;
					ax.RemoveRange(pos, tuplesRemoved);
				}
			}
			// subHier: a set exists on a later hierarchy; subLvl: one exists deeper on this
			// hierarchy or on a later one.
			bool subHier = HasSetRemaining(axis, hier + 1, 0, out _);
			bool subLvl = HasSetRemaining(axis, hier, levelNo + 1, out _);
			if (subLvl || subHier) {
				int prevt = from;
				foreach (MemberWithChildren mwc in mems) {
					int thisRemoved = 0;
					// Count above 1 means several rows share this member and differ at later
					// hierarchies, so those rows are sorted by the next hierarchy.
					if (subHier && mwc.Count > 1) {
						SortAxis(ax, axis, hier + 1, prevt, prevt + mwc.Count - 1, out int nRem);
						thisRemoved += nRem;
					}
					if (subLvl && mwc.ChildCount > 1) {
						// The children range is shifted left by rows the previous call removed.
						SortAxis(ax, axis, hier, prevt + mwc.Count - thisRemoved, prevt + mwc.Count + mwc.ChildCount - 1 - thisRemoved, out int nRem);
						thisRemoved += nRem;
					}
					prevt += (mwc.Count + mwc.ChildCount - thisRemoved);
					tuplesRemoved += thisRemoved;
				}
			}
		}
	
		/// <summary>
		/// Index is the cellset index of the group's first row, so value-based sorting reads that
		/// row's cell.
		/// </summary>
		private class MemberWithChildren : TalmeVio.Data.Access.QuerySortingHandler.ITuple {
			internal MemberWithChildren(int pos, int count, int childCount, MemberInfo mem, int cellsetTupleIndex) {
				Position = pos;
				Count = count;
				ChildCount = childCount;
				Member = mem;
				Index = cellsetTupleIndex;
			}
	
			internal int Position { get; private set; }
			internal int Count { get; set; }
			internal int ChildCount { get; set; }
			internal MemberInfo Member { get; private set; }
			public int Index { get; private set; }
		}
	
		void SortMembersByCaption(List<MemberWithChildren> memsToSort, IClientSorting thisSort) {
	
			// Direction must have a value; -1 reverses the comparison for descending order.
			int sign = (thisSort.Direction.Value == SortingDirection.Ascending ? 1 : -1);
	
			memsToSort.Sort((m1, m2) => 
				string.Compare(m1.Member.Caption, m2.Member.Caption, StringComparison.CurrentCultureIgnoreCase) * sign
			);
		}
	
		/// <summary>
		/// The set must also be a tuple lookup set, since the cast is unconditional.
		/// </summary>
		void SortMembersByValue<T>(List<T> tuplesToSort, IClientSorting thisSort) where T : TalmeVio.Data.Access.QuerySortingHandler.ITuple {
			SortMembersByValue(tuplesToSort, (ITupleLookupClientSet)thisSort, thisSort.Direction.Value);
		}
	
		void RankMembersByValue<T>(List<T> tuplesToRank, IClientRanking thisRank) where T : TalmeVio.Data.Access.QuerySortingHandler.ITuple {
			// Top ranking sorts descending so the kept head holds the largest values.
			SortMembersByValue(tuplesToRank, (ITupleLookupClientSet)thisRank, thisRank.IsTop.Value ? SortingDirection.Descending : SortingDirection.Ascending);
			int count = thisRank.Count.Value;
			// Keeps the first Count tuples; a negative count keeps none. This trimming happens
			// even if no lookup tuple was found and nothing was sorted.
			if (thisRank.RankBy == Ranking.RankByTypes.Count) {
				if (count < 0)
					count = 0;
				if (tuplesToRank.Count > count) {
					tuplesToRank.RemoveRange(count, tuplesToRank.Count - count);
				}
			} else {
				// Other modes keep tuples until their running sum of cell values reaches a
				// threshold.
				int tupPos = _allsorts.Find(s => s.Set == thisRank).TuplePosition;
				if (tupPos != -1) {
					double? total = 0;
					double?[] values = new double?[tuplesToRank.Count];
					for (int i = 0; i < tuplesToRank.Count; ++i) {
						double? val = GetCellDoubleValue(tupPos, tuplesToRank[i].Index);
						values[i] = val;
						total += val;
					}
					double? threshold;
					if (thisRank.RankBy == Ranking.RankByTypes.Percent) {
						if (count < 0)
							count = 0;
						// Example: sorted values [50, 30, 20] with count 80 give total 100 and
						// threshold 80; the sum reaches 80 at the second tuple, so two are kept.
						threshold = total * count / 100;
					} else {
						threshold = count;
					}
					total = 0;
					int removeFrom = -1;
					// An empty or non-numeric cell makes the running sum null, after which no
					// comparison succeeds.
					for (int i = 0; i < values.Length; ++i) {
						total += values[i];
						if (total >= threshold) {
							removeFrom = i + 1;
							break;
						}
					}
					// If the threshold is never reached, every tuple is kept.
					if (removeFrom >= 0 && tuplesToRank.Count > removeFrom) {
						tuplesToRank.RemoveRange(removeFrom, tuplesToRank.Count - removeFrom);
					}
				}
	
			}
		}
	
		void FilterMembersByValue<T>(List<T> tuplesToFilter, IClientFilter thisFilter) where T : TalmeVio.Data.Access.QuerySortingHandler.ITuple {
	
			int tupPos = _allsorts.Find(s => s.Set == thisFilter).TuplePosition;
			if (tupPos > -1) {
				// The predicate comes from the operator and one or two bounds; tuples whose cell
				// value fails it are removed.
				System.Predicate<double?> predicate = NumericExtensions.GetPredicate(thisFilter.Operator.Value, thisFilter.Value?.Value, thisFilter.Value2?.Value);
				tuplesToFilter.RemoveAll(t => !predicate(GetCellDoubleValue(tupPos, t.Index)));
			}
		}
	
		/// <summary>
		/// Sorts on raw cell values via the base Compare; with no located tuple, the order is left
		/// unchanged.
		/// </summary>
		void SortMembersByValue<T>(List<T> tuplesToSort, ITupleLookupClientSet thisSet, SortingDirection dir) where T : TalmeVio.Data.Access.QuerySortingHandler.ITuple {
			int tupPos = _allsorts.Find(s => s.Set == thisSet).TuplePosition;
			if (tupPos > -1) {
				int sign = (dir == SortingDirection.Ascending ? 1 : -1);
				tuplesToSort.Sort((m1, m2) =>
					Compare(GetCellValue(tupPos, m1.Index), GetCellValue(tupPos, m2.Index)) * sign);
			}
		}
	
		/// <summary>
		/// The cell as a number; empty, text and date cells give null.
		/// </summary>
		double? GetCellDoubleValue(int column, int row) {
			object value = GetCellValue(column, row);
			if (value == null || value is string || value is DBNull || value is DateTime)
				return null;
			return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// column is the lookup tuple's position and row the sorted tuple's index; the base helper
		/// turns both into an ordinal in the flat cell array.
		/// </summary>
		object GetCellValue(int column, int row) {
			return ((Object[])_cellValues)[GetCellOrdinalFromTotalSizes(_totalSizes, column, row)];
		}
	
		/// <summary>
		/// Scans hierarchies from hier onward. At hier, only sets at level lvl or deeper count; at
		/// later hierarchies, any set counts. Example: sets at levels [1, 3] with lvl 2 return true
		/// with a null thisSort, because the first qualifying set is at level 3.
		/// </summary>
		bool HasSetRemaining(int axis, int hier, int lvl, out IClientSet thisSort) {
			List<List<ClentSetInfo>> t = _axishiersorts[axis];
			for (int i = hier; i < t.Count; ++i) {
				List<ClentSetInfo> axispos = t[i];
				foreach (ClentSetInfo sorter in axispos) {
					if (i > hier || lvl <= sorter.LevelNumber) {
						thisSort = (i == hier && lvl == sorter.LevelNumber ? sorter.Set : null);
						return true;
					}
				}
			}
			thisSort = null;
			return false;
		}
	}
}
