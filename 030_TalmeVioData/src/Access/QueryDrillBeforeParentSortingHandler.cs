using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Formatting;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Changes the positions of drill-down members so that they are before their parents.  This is required when getting cellsets from ODBO providers, which put drilled members at the end of a dimension, not immediately after their parent, even though drill through on a cell referencs the unique name of the correct parent.
	/// </summary>
	public class QueryDrillBeforeParentSortingHandler : QuerySortingHandler
	{
		private Report _rep;
		private List<List<string>> _axHiers;
		/// <summary>
		/// Counts how many drilled parents sit above each member, keyed by unique name; it is
		/// rebuilt for each axis and feeds the caption indent.
		/// </summary>
		private Dictionary<string, int> _memberDrillDepth;
		/// <summary>
		/// Makes sure each parent raises the drill depth of its children only once, even if it is
		/// handled again for a later hierarchy.
		/// </summary>
		private HashSet<string> _drilledParents;

		public List<Axes> AxesToSort { get; private set; } = new List<Axes>();

		public QueryDrillBeforeParentSortingHandler(QueryReaderHandler originalHandler, Report rep)
			: base(originalHandler)
		{
			_rep = rep;
		}

		/// <summary>
		/// True to indent the parent and drilled members.
		/// </summary>
		public bool IndentDrilledMembers { get; set; }
		/// <summary>
		/// The number of spaces to indent for each level if indenting is selected.
		/// </summary>
		public int IndentSpaces { get; set; }
		/// <summary>
		/// True to show the drill indicator in the parent.
		/// </summary>
		public bool ShowDrillIndicator { get; set; }
		/// <summary>
		/// True to show the drill indicator in the member props.
		/// </summary>
		public bool MemberPropDrillIndicator { get; set; }

		public override bool ReadAxesInfo
		{
			get { return true; }
		}

		public override void OnBeforeAxesInfo()
		{
			_axHiers = new List<List<string>>();
			base.OnBeforeAxesInfo();
		}

		public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
		{
			// Assumes hierarchies arrive grouped by axis in rising order, so a new axis index is
			// always exactly one past the last list.
			if (Axis >= _axHiers.Count)
				_axHiers.Add(new List<string>());
			_axHiers[Axis].Add(UniqueName);

			if (_originalHandler.ReadAxesInfo) base.OnAxesInfo(Axis, UniqueName, Properties);
		}

		protected override void SortAxes()
		{
			foreach (var ax in AxesToSort)
			{
				// Depth and parent tracking are per axis, so a member drilled on rows does not
				// indent the same member on columns.
				_memberDrillDepth = new Dictionary<string, int>();
				_drilledParents = new HashSet<string>();

				var axIndex = Axis.GetAxisPosition(ax);
				if (axIndex >= 0 && axIndex < _members.Length)
				{
					var axTuples = _members[axIndex];
					// Each hierarchy is sorted in turn over the same tuple list, so moves made for
					// an earlier hierarchy are seen by the later ones.
					for (int hier = 0; hier < _axHiers[axIndex].Count; hier++)
					{
						Sort(axTuples, axIndex, hier);
					}
					UpdateCaptions(axTuples);
				}
			}
		}

		private void UpdateCaptions(List<QuerySortingHandler.CellsetTuple> axTuples)
		{
			// Nothing is rewritten unless a caption option is on and at least one member was moved
			// below its parent.
			if ((!ShowDrillIndicator && !IndentDrilledMembers && !MemberPropDrillIndicator) || _memberDrillDepth.Count == 0)
				return;

			Formatting.Member formatter = new Formatting.Member();
			for (int tupleIdx = 0; tupleIdx < axTuples.Count; tupleIdx++)
			{
				var t = axTuples[tupleIdx];
				for (int memberIdx = 0; memberIdx < t.Members.Length; memberIdx++)
				{
					var m = t.Members[memberIdx];

					var drillIndi = (ShowDrillIndicator) ? formatter.GetDrillDownChar(m.DisplayInfo) : null;

					string indent = null;
					int drillDepth;
					if (IndentDrilledMembers && _memberDrillDepth.TryGetValue(m.UniqueName, out drillDepth))
					{
						indent = new string(' ', IndentSpaces * drillDepth);
					}

					if (drillIndi != null || indent != null)
					{
						// Concatenating null strings gives empty text, so the caption gets only
						// the parts that apply, e.g. indicator, then 2 spaces × depth 1, then the
						// caption.
						var caption = drillIndi + indent + m.Caption;
						t.Members[memberIdx] = new MemberInfo(m.UniqueName, caption, m.LevelNumber, m.LevelName, m.DisplayInfo, m.Props, m.MemberType);
					}

					if (MemberPropDrillIndicator)
					{
						var propDrillChar = formatter.GetDrillDownChar(m.DisplayInfo);
						var propDrillStr = (propDrillChar == formatter.DrillPlusIndicator) ? "+" : (propDrillChar == formatter.DrillMinusIndicator) ? "-" : null;

						if (propDrillStr != null)
						{
							// Members without properties get an empty collection first, so the
							// indicator property can always be stored.
							if (t.Members[memberIdx].Props == null)
							{
								var current = t.Members[memberIdx];
								t.Members[memberIdx] = new MemberInfo(current.UniqueName, current.Caption, current.LevelNumber, current.LevelName, current.DisplayInfo, new PropertyCollection(), current.MemberType);
							}

							t.Members[memberIdx].Props["XL3_DRILL_INDICATOR"] = propDrillStr;
						}
					}
				}
			}
		}

		private void Sort(List<QuerySortingHandler.CellsetTuple> tuples, int axisIdx, int hierIdx)
		{
			var drilledUns = new HashSet<string>(_rep.FindDimension(_axHiers[axisIdx][hierIdx]).GetDistinctDrilledMembers(_rep.DrillMode).Select(dm => dm.UniqueName));

			// The name of the parent-unique-name property is taken from the first tuple that has
			// one; if no tuple carries it, children cannot be matched and the hierarchy is left as
			// it is.
			var parentPropName = tuples
				.Where(t => t.Members[hierIdx].Props != null)
				.Select(t => new
				{
					t,
					name = t.Members[hierIdx].Props.FirstOrDefault(p => p.Key.EndsWith("[PARENT_UNIQUE_NAME]")).Key
				})
				.Where(a => a.name != null)
				.Select(a => a.name)
				.FirstOrDefault();

			if (parentPropName == null)
				return;

			int start = 0;
			// FixDrill returns the parent's new position after its children, so the search resumes
			// past the block just handled.
			while ((start = FindDrilledTuple(tuples, hierIdx, drilledUns, start)) > -1)
			{
				start = FixDrill(tuples, axisIdx, hierIdx, start, drilledUns, parentPropName);
				start++;
			}
		}


		/// <summary>
		/// Moves the drilled parent at startTuple to just after its run of direct children and
		/// returns its new index. The run ends at the first tuple whose parent property differs;
		/// nested drilled children are fixed first, recursively, and the scan continues after their
		/// blocks.
		/// </summary>
		private int FixDrill(List<QuerySortingHandler.CellsetTuple> tuples, int axisIdx, int hierIdx, int startTuple, HashSet<string> drilledUns, string parentPropName)
		{
			var parentUn = tuples[startTuple].Members[hierIdx].UniqueName;
			int lastChild = startTuple;
			for (int t = startTuple + 1; t < tuples.Count; t++)
			{
				var child = tuples[t].Members[hierIdx];
				if (child.Props == null) break;

				string parenUnChild;
				if (!child.Props.TryGetValue(parentPropName, out parenUnChild))
					break;
				if (parenUnChild != parentUn) break;
				
				if (drilledUns.Contains(child.UniqueName))
				{
					t = FixDrill(tuples, axisIdx, hierIdx, t, drilledUns, parentPropName);
				}

				lastChild = t;
			}

			if (lastChild != startTuple)
			{//This drilled order is not perfect because of locale - items will be put in order they appear in the query, not the locale sort order.
				// It would be nice if we could obtain locale keys and sort on them rather than captions.
				var member = tuples[startTuple];
				tuples.RemoveAt(startTuple);
				// Removing first shifts the children down one place, so inserting at lastChild
				// puts the parent right after the last child. Example: parent at 2 with children
				// at 3..5 ends with the children at 2..4 and the parent at 5.
				tuples.Insert(lastChild, member);

				// The number of tuples that moved up by one, which listeners use with the parent's
				// original position to remap their own data.
				int count = lastChild - startTuple;

				var parentMInfo = member.Members[hierIdx];
				OnDrillDownMoved(parentMInfo, axisIdx, hierIdx, startTuple, count);

				if (!_drilledParents.Contains(parentMInfo.UniqueName))
				{
					_drilledParents.Add(parentMInfo.UniqueName);

					for (int i = 0; i < count; i++)
					{
						// The children now lie in the count slots just before the parent's new
						// index.
						string childUn = tuples[lastChild - (i + 1)].Members[hierIdx].UniqueName;

						int drillDepth;
						_memberDrillDepth.TryGetValue(childUn, out drillDepth);
						_memberDrillDepth[childUn] = drillDepth + 1;
					}
				}
			}

			return lastChild;
		}

		private int FindDrilledTuple(List<QuerySortingHandler.CellsetTuple> tuples, int hierIdx, HashSet<string> drilledUns, int startIndex)
		{
			for (int t = startIndex; t < tuples.Count; t ++)
			{
				if (drilledUns.Contains(tuples[t].Members[hierIdx].UniqueName))
					return t;
			}

			return -1;
		}

		public event EventHandler<DrillDownMovedEventArgs> DrillDownMoved;

		protected void OnDrillDownMoved(MemberInfo parent, int axisIdx, int hierIdx, int parentOriginalPosition, int count)
		{
			DrillDownMoved?.Invoke(this, new DrillDownMovedEventArgs(parent, axisIdx, hierIdx, parentOriginalPosition, count));
		}

		public class DrillDownMovedEventArgs : EventArgs
		{
			internal DrillDownMovedEventArgs(MemberInfo parent, int axisIdx, int hierIdx, int parentOriginalPosition, int count)
			{
				Parent = parent;
				AxisIndex = axisIdx;
				HierarchyIndex = hierIdx;
				ParentOriginalPosition = parentOriginalPosition;
				Count = count;
			}

			public MemberInfo Parent { get; private set; }
			public int AxisIndex { get; private set; }
			public int HierarchyIndex { get; private set; }
			public int ParentOriginalPosition { get; private set; }
			public int Count { get; private set; }
		}
	}
}
