/*
 * Turns an IRIS MDX response into the ordered callbacks of a QueryReaderHandler. The constructor
 * loads dimension, hierarchy and level metadata into lookups keyed by names, because result
 * members carry only dimension, hierarchy and level names. ReadAll first records each axis's level
 * counts, then streams axes info, axis members and cells to the handler, each section only if the
 * handler asks for it. Members within a tuple are reported from last to first, so dimension index
 * 0 is the tuple's last member.
 */
namespace TalmeVio.Data.InterSystems.Iris
{
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using TalmeVio.Data.Access;

	class CellsetReader
	{
		protected InterSystemsIrisDataAccessor _accessor;
		protected Connection _conn;
		protected MdxResponse _cellset;
		private QueryReaderHandler _handler;

		/// <summary>
		/// Hierarchy rows are keyed by (dimension name, hierarchy name) and level rows by
		/// (dimension name, hierarchy name, level name); the constructor fills both once.
		/// </summary>
		private Dictionary<(string dimName, string hierName), Dictionary<string, string>> _hierLookup;
		private Dictionary<(string dimName, string hierName, string levelName), Dictionary<string, string>> _levelLookup;
		private string _measDimName;
		private string _measHierUniqueName;
		private Dictionary<string, string> _measLevel;
		/// <summary>
		/// Indexed by axis ordinal; holds the XL3_LEVEL_COUNT of each member's hierarchy in tuple
		/// order, and ReadAxes uses it to flag members that are not leaves.
		/// </summary>
		private int[][] _axisLevelCounts;

		public CellsetReader(InterSystemsIrisDataAccessor accessor, Connection conn, MdxResponse cellset, QueryReaderHandler handler)
		{
			_accessor = accessor;
			_conn = conn;
			_cellset = cellset;
			_handler = handler;
			var dims = _accessor.GetDimensions(_conn);
			var hiers = _accessor.GetHierarchies(_conn);
			var levels = _accessor.GetLevels(_conn);
			// ToDictionary throws on a duplicate key, and the indexers below throw when a
			// hierarchy names an unknown dimension or a level names an unknown hierarchy.
			var dimNameLookup = dims.ToDictionary(d => d["DIMENSION_UNIQUE_NAME"], d => d["DIMENSION_NAME"]);
			var hierNameLookup = hiers.ToDictionary(h => h["HIERARCHY_UNIQUE_NAME"], h => (dimNameLookup[h["DIMENSION_UNIQUE_NAME"]], h["HIERARCHY_NAME"]));
			_hierLookup = hiers.ToDictionary(h => (dimNameLookup[h["DIMENSION_UNIQUE_NAME"]], h["HIERARCHY_NAME"]));
			_levelLookup = levels.ToDictionary(l =>
			{
				var hName = hierNameLookup[l["HIERARCHY_UNIQUE_NAME"]];
				return (hName.Item1, hName.Item2, l["LEVEL_NAME"]);
			});
			// The measures hierarchy is found through cube and hierarchy properties instead of the
			// lookups, and its first level row, or null if it has none, serves as the level of
			// every measure member.
			_measHierUniqueName = _accessor.GetCubeProp(_conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			var measDimUName = _accessor.GetHierProp(_conn, _measHierUniqueName, "DIMENSION_UNIQUE_NAME");
			_measDimName = _accessor.GetDimProp(_conn, measDimUName, "DIMENSION_NAME");
			_measLevel = levels.FirstOrDefault(l => l["HIERARCHY_UNIQUE_NAME"] == _measHierUniqueName);
		}

		/// <summary>
		/// A hook step allowing subclasses to do any preparation needed before starting to read the cellset.
		/// </summary>
		protected virtual void PrepareForReadAll()
		{
			PopulateAxisLevelCounts();
		}

		private void PopulateAxisLevelCounts()
		{
			_axisLevelCounts = new int[_cellset.Result.Axes.Length][];
			for (int axisIdx = 0; axisIdx < _cellset.Result.Axes.Length; axisIdx++)
			{
				var mdxAxis = _cellset.Result.Axes[axisIdx];
				if (mdxAxis.AxisOrdinal <= -1 || mdxAxis.Tuples.Length == 0) continue; // we are not interested in these
				// All tuples on an axis share their hierarchies, so the first tuple gives one
				// level count per member position. Each count costs one hierarchy property call,
				// made when ToArray runs the query.
				var tuple = mdxAxis.Tuples[0];
				// populate level counts on this axis
				var levelCounts =
					from mem in tuple.MemberInfo
					let hierUname = GetHierarchyUniqueName(mem)
					select int.Parse(_accessor.GetHierProp(_conn, hierUname, "XL3_LEVEL_COUNT"), CultureInfo.InvariantCulture);
				_axisLevelCounts[mdxAxis.AxisOrdinal] = levelCounts.ToArray();

			}
		}

		private string GetHierarchyUniqueName(MdxResultMemberInfo mem)
		{
			if (mem.dimName == _measDimName)
				return _measHierUniqueName;
			else
			{
				var hierarchyRow = this._hierLookup[(mem.dimName, mem.hierName)];
				return hierarchyRow["HIERARCHY_UNIQUE_NAME"];
			}
		}

		public void ReadAll()
		{
			// Must run before ReadAxes, which indexes the level counts filled here.
			PrepareForReadAll();
			_handler.OnBegin();
			if (_handler.ReadAxesInfo)
			{
				_handler.OnBeforeAxesInfo();
				if (_handler.ReadAxesFilters)
					ReadAxesFilters();

				ReadAxesInfo();
				_handler.OnAfterAxesInfo();
			}

			if (_handler.ReadAxes)
			{
				_handler.OnBeforeAxes();
				ReadAxes();
				_handler.OnAfterAxes();
			}

			if (_handler.ReadCellData)
			{
				_handler.OnBeforeCells();
				ReadCells();
				_handler.OnAfterCells();
			}

			_handler.OnEnd();
		}

		private void ReadAxesFilters()
		{
			// a no-op..
		}

		private void ReadAxesInfo()
		{
			foreach (var mdxAxis in _cellset.Result.Axes)
			{
				if (mdxAxis.AxisOrdinal < 0 || mdxAxis.Tuples.Length == 0) continue; // we are not interested in these
				var tuple = mdxAxis.Tuples[0]; // they are all the same, so only need the first one to work this out

				// Uses the same last-to-first order as ReadAxes, so the positions the handler
				// counts for axes info match the dimension indexes of the members.
				for (int memIdx = tuple.MemberInfo.Length - 1; memIdx > -1; memIdx--)
				{
					MdxResultMemberInfo memInfo = tuple.MemberInfo[memIdx];
					var hierUname = GetHierarchyUniqueName(memInfo);
					_handler.OnAxesInfo(Axis: mdxAxis.AxisOrdinal, UniqueName: hierUname, Properties: null);
				}
			}

		}

		private void ReadAxes()
		{
			foreach (var mdxAxis in _cellset.Result.Axes)
			{
				if (mdxAxis.AxisOrdinal < 0) continue; // we are not interested in these

				var axisOrdinal = mdxAxis.AxisOrdinal;
				for (int tupleIdx = 0; tupleIdx < mdxAxis.Tuples.Length; tupleIdx++)
				{
					MdxResultTuple tuple = mdxAxis.Tuples[tupleIdx];


					int dimIdx = 0;
					for (int memIdx = tuple.MemberInfo.Length - 1; memIdx > -1; memIdx--)
					{

						var memInfo = tuple.MemberInfo[memIdx];
						Dictionary<string, string> levelRow;
						var displayInfo = MemberDisplayInfo.None;
						int levelNum;
						if (memInfo.dimName == _measDimName)
						{
							levelRow = this._measLevel;
							levelNum = 0;
							// because Measure memberKeys get hierarchies added to them :/
							if (memInfo.memberKey.IsNullOrEmpty())
							{
								memInfo.memberKey = memInfo.hierName;
								memInfo.hierName = "";
							}
						}
						else
						{
							levelRow = this._levelLookup[(memInfo.dimName, memInfo.hierName, memInfo.levelName)];
							levelNum = int.Parse(levelRow["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
							// if this member is not the leaf member, then record that it's "Expandable"
							if (levelNum < _axisLevelCounts[axisOrdinal][memIdx] - 1)
								displayInfo |= MemberDisplayInfo.HasChildren;

						}
						var memberUniqueName = _accessor.GetMemberUniqueName(memInfo);
						_handler.OnAxes(axisOrdinal, dimIdx, memberUniqueName, memInfo.text, levelRow["LEVEL_UNIQUE_NAME"], levelNum, displayInfo, null);
						dimIdx++;

					}
				}
			}

		}

		private void ReadCells()
		{
			int num = 1;
			foreach (var mdxAxis in _cellset.Result.Axes)
			{
				if (mdxAxis.AxisOrdinal < 0) continue; // we are not interested in these
				// The cell count is the product of the tuple counts of the real axes. It drops to
				// 0 when an axis has no tuples or its first tuple has no members. For example, 3
				// rows by 4 columns gives 12.
				num *= mdxAxis.Tuples.Length == 0 || mdxAxis.Tuples[0].MemberInfo.Length == 0 ? 0 : mdxAxis.Tuples.Length;
			}

			foreach (var cellData in _cellset.Result.CellData)
			{
				int cellOrd = cellData.CellOrdinal;
				// In that example, reading stops at the first cell whose ordinal is 12 or more;
				// with a count of 0, no cell is reported.
				if (cellOrd >= num)
					break;
				// Values that parse as invariant-culture numbers go to the numeric overload
				// together with their format string; all other values are passed as text.
				if (double.TryParse(cellData.ValueLogical, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var cellValue))
					_handler.OnCell(cellOrd, cellValue, cellData.Format, null);
				else
					_handler.OnCell(cellOrd, cellData.ValueLogical, null);
			}
		}

	}
}
