/*
 * Turns one report dimension into the ordered member list a multidimensional query and its results
 * use. The constructor builds one member-set converter per selection set, plus the set functions.
 * The calls then go in order: ResolveSelectionsWithoutData first, then AfterMembersRetrieved and
 * AfterDataRetrieved with the cellset, and then GetMembers for each outer tuple. The cached lists
 * fill in along that path: members known before data, top-level members taken from the cellset
 * when nothing was selected, and a final fixed list. Drilled children are then added and members
 * on hidden levels are removed.
 */
namespace TalmeVio.Data.MultidimensionalQuery.Convertors
{
	using System.Collections.Generic;
	using System.Linq;
	using System;

	using TalmeVio.Data.ReportDefinition;

	internal class DimensionConvertor<TMember, TKey> : ConvertorBase<TMember, TKey> where TMember : IMember<TKey> where TKey : IEquatable<TKey>
	{
		internal Dimension Dimension { get; private set; }

		internal MemberSetFunctionConvertor<TMember, TKey> SetFunctions { get; private set; }

		internal List<MemberSetConvertor<TMember, TKey>> MemberSetConvertors { get; private set; } = new List<MemberSetConvertor<TMember, TKey>>();

		public bool AddDefaultMemberWhenResolvingWithoutData { get; set; } = true;

		#region Member list caching
		private HierarchyMembers<TMember, TKey> _hierarchyMembers;
		private HierarchyMembersNavigator<TMember, TKey> _hierarchyMemberNav;

		private IEnumerable<TMember> _membersBeforeData;
		private bool _setsBeforeDataResolved;
		private IEnumerable<TMember> _membersAfterDataIfNoSelections;
		private IEnumerable<TMember> _membersAfterDataFixed;
		#endregion

		#region Constructor
		/// <summary>
		/// Uses the dimension's enclosing axis, or the columns axis when it has none. Calculated
		/// members stay in the navigator unless that axis excludes them.
		/// </summary>
		public DimensionConvertor(ReportToTupleQueryConvertor<TMember, TKey> convertor, Dimension dim) : base(convertor)
		{
			Dimension = dim;
			_hierarchyMembers = _convertor.GetHierarchyMembers(Dimension.UniqueName);

			var dimAxis = Dimension.Closest<Axis>() ?? _convertor.Report.Axes[Axes.Columns];
			_hierarchyMemberNav = _convertor.GetHierarchyMemberNavigator(Dimension.UniqueName, !dimAxis.ExcludeCalcMembers);
			AttachChildren();
		}

		/// <summary>
		/// Attaches/initializes <see cref="DimensionMemberSet"/>s as children.
		/// </summary>
		private void AttachChildren()
		{
			// When drill-and-replace selections exist, they alone make the only member set and the
			// dimension's own set functions are replaced by an empty collection.
			if (Dimension.DrillAndReplaceMembers?.MemberSelections?.Count > 0)
			{
				SetFunctions = new MemberSetFunctionConvertor<TMember, TKey>(_convertor, Dimension, new SetFunctionCollection());
				MemberSetConvertors.Add(new(_convertor, Dimension.DrillAndReplaceMembers));
				return;
			}

			SetFunctions = new(_convertor, Dimension, Dimension.SetFunctions);
			foreach (var memberSet in Dimension.MemberSets)
			{
				MemberSetConvertors.Add(new(_convertor, memberSet));
			}
		}
		#endregion

		#region Set resolution
		/// <summary>
		/// True when there are no member sets, since All over an empty list is true.
		/// </summary>
		internal bool CanResolveSetsWithoutData => MemberSetConvertors.All(set => set.CanResolveWithoutData);

		internal bool CanResolveWithoutData => CanResolveSetsWithoutData && SetFunctions.CanResolveSetFunctionWithoutData();
		#endregion

		public IEnumerable<TMember> MembersForQuery
		{
			get
			{
				// Drilled children go into the query only when the provider can't drill down
				// itself and the dimension isn't on the filters axis.
				var addDrills = CanBeDrilled() && !_convertor.SupportsDrillDown;

				var members = GetMembersForQuery(addDrills);
				return members;
			}
		}

		public IEnumerable<TMember> MembersForResults 
		{
			get
			{
				var members = GetMembersForQuery(true);
				return members;
			}
		}

		/// <summary>
		/// Relies on ResolveSelectionsWithoutData having set _membersBeforeData. Drills are always
		/// built from the before-data list, even when the cellset-derived list is returned.
		/// </summary>
		private IEnumerable<TMember> GetMembersForQuery(bool addDrills)
		{
			var mems = _membersAfterDataIfNoSelections ?? _membersBeforeData;

			if (addDrills)
			{
				mems = mems.Concat(GetPossibleDrills(_membersBeforeData));
			}
			return mems;
		}

		public IEnumerable<SetFunction> SetFunctionsForQuery
		{
			get
			{
				// Set functions are pushed into the query only for a single set with no members
				// before data while all members are shown. The set's own functions come first,
				// then the dimension's. If any one of them can't be pushed down, none are.
				if (UseMembersAfterDataIfNoSelections && MemberSetConvertors.Count == 1)
				{
					var combined = MemberSetConvertors[0].SetFunctions.SetFunctions.Concat(SetFunctions.SetFunctions);
					if (combined.All(_convertor.CanPushDownSetFunction))
					{
						return combined;
					}
				}
				return Enumerable.Empty<SetFunction>();
			}
		}

		public void ResolveSelectionsWithoutData()
		{
			foreach (var set in MemberSetConvertors)
			{
				set.ResolveSelectionsWithoutData();
			}

			// Default-member fill-in happens after combining, so it sees the combined result
			// rather than each set alone.
			var mems = CombineSets(s => s.MembersForQuery);
			CheckInitialMemberList(mems);

			_membersBeforeData = mems;
			// The before-data set functions are applied only if every set resolved without data.
			// The flag then makes GetMembers apply just the after-data part.
			if (CanResolveSetsWithoutData)
			{
				_membersBeforeData = SetFunctions.ApplySetFunctionsBeforeData(_membersBeforeData);
				_setsBeforeDataResolved = true;
			}
		}

		public IEnumerable<TMember> GetMembers(TMember[] outer)
		{
			// A fixed list, from AfterDataRetrieved or an earlier call without Generate, makes the
			// result the same for every outer tuple.
			if (_membersAfterDataFixed != null)
			{
				return _membersAfterDataFixed;
			}

			IEnumerable<TMember> mems;
			mems = CombineSets(s => s.GetMembers(outer));
			// If the sets match nothing for this outer tuple, they are combined again against the
			// top-level members taken from the cellset.
			if (!mems.Any() && _membersAfterDataIfNoSelections != null)
			{
				mems = CombineSets(s => s.GetMembers(outer, _membersAfterDataIfNoSelections));
			}
			if (_setsBeforeDataResolved)
			{
				mems = SetFunctions.ApplySetFunctionsAfterData(mems, outer);
			}
			else
			{
				mems = SetFunctions.ApplySetFunctions(mems, outer);
			}
			mems = AddDrills(mems);
			mems = HideHiddenLevels(mems);

			// When the dimension uses Generate, results depend on the outer tuple, so they aren't
			// cached.
			if(!_convertor.UseGenerate(Dimension))
			{
				_membersAfterDataFixed = mems;
			}
			return mems;
		}

		private IEnumerable<TMember> HideHiddenLevels(IEnumerable<TMember> mems)
		{
			if (Dimension.HiddenLevels.Count > 0)
			{
				// Only the hidden level numbers are used here; the level count is discarded.
				var (hidelvlNumbers, _) = GetDrillParameters();

				mems = mems.Where(m => !hidelvlNumbers.Contains(m.LevelNumber));
			}

			return mems;
		}

		private void CheckInitialMemberList(List<TMember> members)
		{
			// An empty selection gets a default member only when that option is on. If the
			// convertor gives no default unique name, the list stays empty.
			if(members.Count == 0 && AddDefaultMemberWhenResolvingWithoutData)
			{
				var axis = Dimension.Dimensions?.Axis?.ID ?? Axes.Unused;
				var memUname = _convertor.GetDefaultMemberForEmptySelections(axis, Dimension.UniqueName);
				if(memUname != null)
				{
					var key = GetKeyFromUniqueName(Dimension.UniqueName, memUname);
					// A no-selection key on a query axis expands to that key's children. Otherwise
					// the key's member is used, falling back to the first hierarchy member, and a
					// null member is skipped.
					if (_convertor.IsNoSelection(key) && TalmeVio.Data.ReportDefinition.Axis.QueryAxes.Contains(axis))
					{
						var excludeCalcMembers = Dimension.Dimensions?.Axis?.ExcludeCalcMembers ?? false;
						var hierarchyMemberNav = _convertor.GetHierarchyMemberNavigator(Dimension.UniqueName, !excludeCalcMembers);

						members.AddRange(hierarchyMemberNav.GetChildren(key));
					}
					else
					{
						var hierarchyMembers = _convertor.GetHierarchyMembers(Dimension.UniqueName);
						if (!hierarchyMembers.memberLookupByKey.TryGetValue(key, out var memberByUniqueName))
						{
							memberByUniqueName = hierarchyMembers.members.FirstOrDefault();
						}

						if (!_convertor.IsNull(memberByUniqueName))
						{
							members.Add(memberByUniqueName);
						}
					}
				}
			}
		}

		/// <summary>
		/// True only when nothing was resolved before data and the convertor shows all members for
		/// empty selections.
		/// </summary>
		private bool UseMembersAfterDataIfNoSelections => !_membersBeforeData.Any() && _convertor.HierarchiesShowAllMembersIfNoSelections;

		public void AfterMembersRetrieved(Cellset<TMember, TKey> cellset)
		{
			if (UseMembersAfterDataIfNoSelections)
			{
				// We need to consider the case where the set function has no set expressions specified so has matched some members, and then the virtual "ALL" selection has matched nothing. see WI52460
				// This behaviour needs to happen only when the filtering members are resolved AFTER query, so they're not in the query already.

				_membersAfterDataIfNoSelections = GetCellsetMembersForNoSelections(cellset);
				// The set functions are applied to the cellset-derived members here, as they would
				// have been to a before-data list.
				_membersAfterDataIfNoSelections = SetFunctions.ApplySetFunctionsBeforeData(_membersAfterDataIfNoSelections);
			}
		}

		public void AfterDataRetrieved(Cellset<TMember, TKey> cellset)
		{
			// When nothing needs data, the list is fixed once here, so later GetMembers calls
			// return it unchanged.
			if (CanResolveWithoutData)
			{
				_membersAfterDataFixed = _membersAfterDataIfNoSelections ?? _membersBeforeData;
				_membersAfterDataFixed = AddDrills(_membersAfterDataFixed);
				_membersAfterDataFixed = HideHiddenLevels(_membersAfterDataFixed);
			}
		}

		/// <summary>
		/// Takes this dimension's member from each tuple on its axis and keeps level 0 only.
		/// Duplicates are dropped and the rest sorted in natural order. Parentless calculated
		/// members are appended after the sorted members, and the result is materialised once.
		/// </summary>
		private IEnumerable<TMember> GetCellsetMembersForNoSelections(Cellset<TMember, TKey> cellset)
		{
			var axis = Dimension.Dimensions.Axis;
			var axisPos = Axis.GetAxisPosition(axis.ID);
			var dimIdx = axis.Dimensions.IndexOf(Dimension);

			return cellset.AxisTuples[axisPos]
				.Select(tup => tup[dimIdx].Member)
				.Where(mem => mem.LevelNumber == 0)
				.Distinct(_convertor.MemberEqualityComparer)
				.OrderBy(mem => mem, _convertor.GetNaturalOrderComparer(Dimension.UniqueName))
				.Concat(GetTopLevelCalculations())
				.ToArray();
		}

		private IEnumerable<TMember> GetTopLevelCalculations()
		{
			if(_hierarchyMemberNav is HierarchyMembersNavigatorWithCalculations<TMember, TKey> withCalc)
			{
				return withCalc.ParentlessCalculations;
			}
			return Enumerable.Empty<TMember>();
		}

		private bool CanBeDrilled()
		{
			// Dimensions whose grandparent is the filters axis are never drilled.
			if (Dimension.Parent?.Parent == Report.Axes[Axes.Filters])
			{
				return false;
			}

			return true;
		}

		internal bool TryGetDrilledMemberKeys(out HashSet<TKey> drilledKeys)
		{
			if (!CanBeDrilled())
			{
				drilledKeys = null;
				return false;
			}

			var drilledMembers = Dimension.GetDistinctDrilledMembers(Report.DrillMode);

			if (drilledMembers.Count == 0)
			{
				drilledKeys = null;
				return false;
			}

			// Keys are gathered with the convertor's key comparer, so lookups match the way the
			// provider compares keys.
			drilledKeys = drilledMembers.Select(dm => GetKeyFromUniqueName(Dimension.UniqueName, dm.UniqueName)).ToHashSet(_convertor.KeyEqualityComparer);
			return true;
		}

		private IEnumerable<TMember> GetPossibleDrills(IEnumerable<TMember> members)
		{
			if (!TryGetDrilledMemberKeys(out var drilledKeys)) return Enumerable.Empty<TMember>();

			// With no members and show-all on, drilling starts from the level-0 members.
			if(_convertor.HierarchiesShowAllMembersIfNoSelections && !members.Any())
			{
				members = _hierarchyMemberNav.GetMembersAtLevel(0);
			}
			return GetPossibleDrills(members, drilledKeys);
		}

		private (HashSet<int> hidelvlNumbers, int lvlCount) GetDrillParameters()
		{
			// Hidden levels are turned into level numbers by parsing each level's LEVEL_NUMBER
			// property.
			var hidelvlNumbers = Dimension.HiddenLevels.Select(lvl => int.Parse(_convertor.Accessor.GetLevelProp(Connection, lvl, "LEVEL_NUMBER"))).ToHashSet();

			var lvlCount = _convertor.Accessor.GetHierLevels(Connection, Dimension.UniqueName).Count;

			return (hidelvlNumbers, lvlCount);
		}

		private IEnumerable<TMember> GetPossibleDrills(IEnumerable<TMember> members, HashSet<TKey> drilledKeys)
		{
			var (hidelvlNumbers, lvlCount) = GetDrillParameters();

			return GetPossibleDrills(members, drilledKeys, hidelvlNumbers, lvlCount);
		}

		/// <summary>
		/// Recurses depth-first. Each child is yielded and then followed by its own drilled
		/// descendants, so a drilled child that is itself drilled has its subtree right after it.
		/// </summary>
		private IEnumerable<TMember> GetPossibleDrills(IEnumerable<TMember> members, HashSet<TKey> drilledKeys, HashSet<int> hidelvlNumbers, int lvlCount)
		{
			foreach (var member in members)
			{
				if (drilledKeys.Contains(member.Key))
				{
					var xxc = GetMemberDrilledChildren(member, hidelvlNumbers, lvlCount);
					foreach(var child in xxc)
					{
						yield return child;

						foreach(var grandchild in GetPossibleDrills(new[] {child}, drilledKeys, hidelvlNumbers, lvlCount))
						{
							yield return grandchild;
						}
					}
				}
			}
		}

		private IEnumerable<TMember> GetMemberDrilledChildren(TMember mem, HashSet<int> hidelvlNumbers, int lvlCount)
		{
			IEnumerable<TMember> ret;

			// Hidden levels are skipped to reach the first visible level below. For example, a
			// member on level 1 with hidden {2,3} and 5 levels gets its descendants at level 4.
			// With hidden {2,3,4}, no level is left and nothing is added.
			if (hidelvlNumbers.Contains(mem.LevelNumber + 1))
			{
				var nextlvl = -1;
				for (var lvl = mem.LevelNumber + 2; lvl < lvlCount; lvl++)
				{
					if (!hidelvlNumbers.Contains(lvl))
					{
						nextlvl = lvl;
						break;
					}
				}
				if (nextlvl == -1)
				{
					ret = Enumerable.Empty<TMember>();
				}
				else
				{
					ret = _hierarchyMemberNav.GetMembersAtLevel(nextlvl, mem);
				}
			}
			else
			{
				ret = _hierarchyMemberNav.GetChildren(mem);
			}
			return ret;
		}

		private IEnumerable<TMember> AddDrills(IEnumerable<TMember> members)
		{
			if (!CanBeDrilled()) return members;
			var drilledMembers = Dimension.GetDistinctDrilledMembers(Report.DrillMode);

			if (drilledMembers.Count == 0) return members;

			var drilledKeys = drilledMembers.Select(dm => GetKeyFromUniqueName(Dimension.UniqueName, dm.UniqueName)).ToHashSet(_convertor.KeyEqualityComparer);

			var newMembers = members.AsList();
			var (hidelvlNumbers, lvlCount) = GetDrillParameters();
			// In reversed mode, children go before their parent. The children are inserted at i
			// and the parent moves to i+k; i += k followed by the loop's i-- lands on the last
			// inserted child, so the inserted children are checked for further drills.
			if (Dimension.DrillHierarchyReversed)
			{
				for (int i = newMembers.Count - 1; i >= 0; i--)
				{
					var member = newMembers[i];
					if (drilledKeys.Contains(member.Key))
					{
						var xxc = GetMemberDrilledChildren(member, hidelvlNumbers, lvlCount);
						var oldCount = newMembers.Count;
						newMembers.InsertRange(i, xxc);
						var countChange = newMembers.Count - oldCount;
						i += countChange;
					}
				}
			}
			else
			{
				for (int i = 0; i < newMembers.Count; i++)
				{
					var member = newMembers[i];
					if (drilledKeys.Contains(member.Key))
					{
						var xxc = GetMemberDrilledChildren(member, hidelvlNumbers, lvlCount);
						// Children are inserted right after their parent. The next iteration
						// reaches the first child, so nested drilled children expand in place.
						newMembers.InsertRange(i + 1, xxc);
					}
				}
			}

			return newMembers;
		}

		#region Combining sets
		/// <summary>
		/// Rather than directly specifying a CombinationMode for each set, combine from last to 1st
		/// </summary>
		/// <param name="getKeys">Function to get the set members.</param>
		/// <returns>A combined list of members.</returns>
		private List<TMember> CombineSets(Func<MemberSetConvertor<TMember, TKey>, IEnumerable<TMember>> getKeys, SetFunctionCombinationModes? modeOverride = default)
		{
			// The sets are folded from last to first, each using the mode of the earlier set
			// unless modeOverride is given. For three sets A, B and C, the result is Combine(A,
			// Combine(B, C, B.mode), A.mode).
			if (MemberSetConvertors.Count == 0)
			{
				return new List<TMember>();
			}
			if (MemberSetConvertors.Count == 1)
			{
				return getKeys(MemberSetConvertors[MemberSetConvertors.Count - 1]).ToList();
			}
			var last = getKeys(MemberSetConvertors[MemberSetConvertors.Count - 1]).ToList();

			for (var i = MemberSetConvertors.Count - 2; i >= 0; i--)
			{
				var set = MemberSetConvertors[i];
				var curr = getKeys(set).ToList();
				var combinationMode = modeOverride ?? set.MemberSet.CombinationMode;
				last = CombineSets(curr, last, combinationMode);
			}
			return last;
		}
		#endregion
	}
}
