namespace TalmeVio.Data.InterSystems.Iris
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Drawing;
	using TalmeVio.Data.Access;
	using TalmeVio.Data.Mdx;
	using TalmeVio.Collections;

	/// <summary>
	/// Wraps another handler and passes every callback through, but rewrites unique names, level
	/// name, level number and display info for calculated dimensions so they appear as members of
	/// their derived dimension.
	/// </summary>
	class CalculatedDimensionQueryReaderHandler : QueryReaderHandler
	{
		private QueryReaderHandler _originalHandler;

		/// <summary>
		/// A mapping of the ordinal positions of calculated dimensions to the unique names we should use for them.
		/// </summary>
		private Dictionary<Point, (string unameToUse, string levelLname)> _calculatedDimPositions;
		/// <summary>
		/// A mapping for each calc dim to the list of MDX parts of the level unique name of that calc dim, e.g.
		/// [A].[B].[C] => ["A","B","C"]
		/// </summary>
		private Dictionary<Point, string[]> _calculatedDimLevelParts;

		/// <summary>
		/// A function that can be used to splice together the strings passed in to create a uname.
		/// </summary>
		private Func<string[], string> _fixUnParts;
		/// <summary>
		/// We need to keep track of which axis, and position within the axis, we're up to 
		/// when we encounter axes info, so we can look up what unique name we want to output
		/// if the axes info is for a calc dim.
		/// </summary>
		private int _currAxInfoIdx;
		private int _currAxInfoDimIdx;



		/// <summary>
		/// Keys are points of (axis ordinal, dimension index on that axis); level names are parsed
		/// into parts once here instead of for every member.
		/// </summary>
		public CalculatedDimensionQueryReaderHandler(QueryReaderHandler originalHandler, Dictionary<Point, (string derivedLeafUname, string leafLevelName)> calculatedDimPositions, Func<string[], string> fixUnParts)
		{
			_originalHandler = originalHandler;

			_calculatedDimPositions = calculatedDimPositions;
			_fixUnParts = fixUnParts;
			_calculatedDimLevelParts = _calculatedDimPositions.ToDictionary(pair => pair.Key, pair =>
			{
				MdxParser.TryParseUniqueNameParts(pair.Value.levelLname, out var parts, true);
				return parts;
			});
		}

		#region Passthroughs

		public override bool ReadAxesInfo => _originalHandler.ReadAxesInfo;
		public override bool ReadAxesFilters => _originalHandler.ReadAxesFilters;

		public override bool ReadAxes => _originalHandler.ReadAxes;

		public override bool ReadCellData => _originalHandler.ReadCellData;

		public override void OnBegin()
		{
			this._originalHandler.OnBegin();
		}

		public override void OnBeforeAxesInfo()
		{
			// Starts below any real axis ordinal so the first OnAxesInfo call always resets the
			// dimension counter.
			this._currAxInfoIdx = -1;
			this._originalHandler.OnBeforeAxesInfo();
		}

		public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
		{
			// Axes info arrives one call per dimension, grouped by axis, so the position is
			// counted here: a new axis restarts at 0, the same axis moves to the next dimension.
			if (Axis != this._currAxInfoIdx)
			{
				this._currAxInfoIdx = Axis;
				this._currAxInfoDimIdx = 0;
			}
			else
				this._currAxInfoDimIdx++;

			if (_calculatedDimPositions.TryGetValue(new Point(_currAxInfoIdx, _currAxInfoDimIdx), out var info))
				UniqueName = info.unameToUse;

			this._originalHandler.OnAxesInfo(Axis, UniqueName, Properties);
		}

		public override void OnAfterAxesInfo()
		{
			this._originalHandler.OnAfterAxesInfo();
		}

		public override void OnBeforeAxes()
		{
			this._originalHandler.OnBeforeAxes();
		}
		#endregion

		public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
		{
			// Calculated dimensions are looked up by axis and dimension index; all other members
			// pass through unchanged.
			if (_calculatedDimPositions.TryGetValue(new Point(Axis, DimensionIndex), out var info))
			{
				// we have to take the parts from the calculated dimension member as a starting point;
				// i.e. for the members of a calc dim, their unames will be MAX_PRICE.[leaf1]
				// whereas the derived dim will be ...ParentOfMaxPrice.[MAX_PRICE].[leaf1]
				var axisUnameParts = MdxParser.TryParseUniqueNameParts(UniqueName, out var parts, true);
				var unameParts = _calculatedDimLevelParts[new Point(Axis, DimensionIndex)];
				// The new name is the level parts plus the caption, e.g. [A].[B].[C] with caption
				// X gives parts A, B, C, X.
				var newParts = new string[unameParts.Length + 1];
				Array.Copy(unameParts, newParts, unameParts.Length);
				newParts[newParts.Length - 1] = Caption;

				UniqueName = _fixUnParts(newParts);
				LevelName = info.levelLname;
				// Derived members are reported as a single flat level, so they are never marked
				// expandable.
				LevelNumber = 0;
				DisplayInfo = MemberDisplayInfo.None;
			}
			this._originalHandler.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
		}

		public override void OnFilterAxes(int DimensionIndex, string UniqueName)
		{
			this._originalHandler.OnFilterAxes(DimensionIndex, UniqueName);
		}

		public override void OnAfterAxes()
		{
			this._originalHandler.OnAfterAxes();
		}

		public override void OnBeforeCells()
		{
			this._originalHandler.OnBeforeCells();
		}

		public override void OnCell(int CellIndex, bool? Value, OrderedDictionary<string, string> Properties)
		{
			this._originalHandler.OnCell(CellIndex, Value, Properties);
		}

		public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
		{
			this._originalHandler.OnCell(CellIndex, Value, FormatString, Properties);
		}

		public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
		{
			this._originalHandler.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
		}

		public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
		{
			this._originalHandler.OnCell(CellIndex, Text, Properties);
		}

		public override void OnAfterCells()
		{
			this._originalHandler.OnAfterCells();
		}

		public override void Cancel()
		{
			this._originalHandler.Cancel();
		}

		public override void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats)
		{
			this._originalHandler.OnFormatInfo(defaultFormat, measureFormats);
		}

		public override void OnEnd()
		{
			this._originalHandler.OnEnd();
		}
	}
}
