/*
 * Buffers a whole query result so its axes can be reordered before a wrapped handler sees it. Axis
 * metadata and filters pass straight through to the wrapped handler. Axis members are gathered
 * into tuples that remember their arrival position, and cells are stored by their original
 * ordinal. At OnEnd a subclass reorders the tuple lists in SortAxes. The axes are then replayed in
 * the new order, and each cell is found through its tuples' original indices and re-emitted with a
 * new sequential index. Compare gives subclasses one total order over the four cell kinds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.Collections;

namespace TalmeVio.Data.Access
{
	public abstract class QuerySortingHandler : QueryReaderHandler
	{
		protected interface ITuple
		{
			int Index { get; }
		}
		/// <summary>
		/// One tuple on an axis. Index is its arrival position and is kept after sorting so its
		/// cells can still be found in the buffer; Members holds one member per dimension of that
		/// axis.
		/// </summary>
		protected class CellsetTuple : ITuple
		{
			internal CellsetTuple(int idx, int dimCount)
			{
				Index = idx;
				Members = new MemberInfo[dimCount];
			}
			public int Index { get; private set; }
			public MemberInfo[] Members { get; private set; }
		}
		/// <summary>
		/// Cells are buffered as one of four boxed structs, and Compare and OutputCellData pick the
		/// kind by exact runtime type.
		/// </summary>
		protected struct DoubleCell
		{
			public double? Value;
			public string FormatString;
			public OrderedDictionary<string, string> Properties;
			internal DoubleCell(double? val, string format, OrderedDictionary<string, string> props)
			{
				Value = val;
				FormatString = format;
				Properties = props;
			}
		}
		protected struct BoolCell
		{
			public bool? Value;
			public OrderedDictionary<string, string> Properties;
			internal BoolCell(bool? val, OrderedDictionary<string, string> props)
			{
				Value = val;
				Properties = props;
			}
		}
		protected struct StringCell
		{
			public string Text;
			public OrderedDictionary<string, string> Properties;
			internal StringCell(string txt, OrderedDictionary<string, string> props)
			{
				Text = txt;
				Properties = props;
			}
		}
		protected struct ErrorCell
		{
			public long ErrorNumber;
			public string ErrorDescription;
			public OrderedDictionary<string, string> Properties;
			internal ErrorCell(long errnum, string errdesc, OrderedDictionary<string, string> props)
			{
				ErrorNumber = errnum;
				ErrorDescription = errdesc;
				Properties = props;
			}
		}

		/// <summary>
		/// The handler that receives the sorted result; calls that need no buffering are forwarded
		/// to it directly.
		/// </summary>
		protected QueryReaderHandler _originalHandler;

		public QuerySortingHandler(QueryReaderHandler originalHandler)
		{
			_originalHandler = originalHandler;
		}

		/// <summary>
		/// Number of dimensions per axis, counted in OnAxesInfo and used to size each tuple's
		/// Members array.
		/// </summary>
		private List<int> _axisDimensions;
		protected List<CellsetTuple>[] _members;
		/// <summary>
		/// Level name per axis, dimension and level number; only the first name seen for a key is
		/// kept.
		/// </summary>
		private Dictionary<string, string> _levelNames;
		protected int[] _axisSizes;
		protected int[] _totalSizes;
		/// <summary>
		/// Boxed cells by original ordinal. A slot stays null when no cell arrived for it, and such
		/// slots emit nothing on output.
		/// </summary>
		protected object[] _cellValues;

		public override bool ReadAxesInfo { get { return _originalHandler.ReadAxesInfo; } }
		public override bool ReadAxesFilters { get { return _originalHandler.ReadAxesFilters; } }
		/// <summary>
		/// Axes and cells are always requested, whatever the wrapped handler wants, because sorting
		/// needs both.
		/// </summary>
		public override bool ReadAxes { get { return true; } }
		public override bool ReadCellData { get { return true; } }

		public override void Cancel()
		{
			_originalHandler.Cancel();
		}

		public override void OnBegin()
		{
			_originalHandler.OnBegin();
		}

		public override void OnBeforeAxesInfo()
		{
			_axisDimensions = new List<int>();
			_originalHandler.OnBeforeAxesInfo();
		}

		public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
		{
			// Grows the list so Axis is a valid slot; e.g. a first call for axis 1 leaves the
			// counts [0, 1].
			while (_axisDimensions.Count <= Axis)
			{
				_axisDimensions.Add(0);
			}
			_axisDimensions[Axis]++;
			_originalHandler.OnAxesInfo(Axis, UniqueName, Properties);
		}

		public override void OnAfterAxesInfo()
		{
			_originalHandler.OnAfterAxesInfo();
		}

		/// <summary>
		/// Builds keys such as 1_0_2 for axis 1, dimension 0, level 2, using invariant culture for
		/// the digits.
		/// </summary>
		private string GetLevelNameKey(int axis, int dim, int lvl)
		{
			return axis.ToString(CultureInfo.InvariantCulture) + "_" + dim.ToString(CultureInfo.InvariantCulture) + "_" + lvl.ToString(CultureInfo.InvariantCulture);
		}
		public override void OnFilterAxes(int DimensionIndex, string UniqueName)
		{
			_originalHandler.OnFilterAxes(DimensionIndex, UniqueName);
		}

		/// <summary>
		/// Axes are not forwarded here; the wrapped handler gets OnBeforeAxes only when the axes
		/// are replayed in OnEnd.
		/// </summary>
		public override void OnBeforeAxes()
		{
			_members = new List<CellsetTuple>[_axisDimensions.Count];
			_levelNames = new Dictionary<string, string>();
			for (int a = 0; a < _members.Length; a++)
			{
				_members[a] = new List<CellsetTuple>();
			}
		}

		public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
		{
			List<CellsetTuple> tupList = _members[Axis];
			CellsetTuple tup;
			// Dimension 0 opens a new tuple whose Index is its arrival position. Later dimensions
			// fill the latest tuple, so members must arrive dimension by dimension, in tuple
			// order.
			if (DimensionIndex == 0)
			{
				tup = new CellsetTuple(tupList.Count, _axisDimensions[Axis]);
				_members[Axis].Add(tup);
			}
			else
			{
				tup = tupList[tupList.Count - 1];
			}
			tup.Members[DimensionIndex] = new MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties);
			string lvlKey = GetLevelNameKey(Axis, DimensionIndex, LevelNumber);
			if (!_levelNames.ContainsKey(lvlKey))
			{
				_levelNames.Add(lvlKey, LevelName);
			}
		}

		public override void OnAfterAxes()
		{
		}

		/// <summary>
		/// Order is null first, then numbers, booleans, text, errors; same-typed cells compare by value, with
		/// null values first.
		/// </summary>
		protected int Compare(object cell1, object cell2)
		{
			// Can have differently typed cells, so this function needs to be informed of that.

			if (cell1 == null && cell2 == null)
			{
				return 0;
			}
			if (cell1 == null)
			{
				return -1;
			}
			else if (cell2 == null)
			{
				return 1;
			}

			// Nullable.Compare ranks a null value below any value, and string.Compare ranks a null
			// string below any string.
			if (cell1.GetType() == cell2.GetType())
			{
				if (cell1.GetType() == typeof(DoubleCell))
				{
					return Nullable.Compare(((DoubleCell)cell1).Value, ((DoubleCell)cell2).Value);
				}
				else if (cell1.GetType() == typeof(BoolCell))
				{
					return Nullable.Compare(((BoolCell)cell1).Value, ((BoolCell)cell2).Value);
				}
				else if (cell1.GetType() == typeof(StringCell))
				{
					return string.Compare(((StringCell)cell1).Text, ((StringCell)cell2).Text);
				}
				else if (cell1.GetType() == typeof(ErrorCell))
				{
					return string.Compare(((ErrorCell)cell1).ErrorDescription, ((ErrorCell)cell2).ErrorDescription);
				}
				else
				{
					throw new NotImplementedException("Unrecognised type:" + cell1.GetType().ToString());
				}
			}

			// Across kinds, the rank follows the order of these checks; e.g. a BoolCell against a
			// StringCell passes both DoubleCell checks and returns -1 at the BoolCell check.
			if (cell1.GetType() == typeof(DoubleCell))
			{
				return -1;
			}
			if (cell2.GetType() == typeof(DoubleCell))
			{
				return 1;
			}

			if (cell1.GetType() == typeof(BoolCell))
			{
				return -1;
			}
			if (cell2.GetType() == typeof(BoolCell))
			{
				return 1;
			}

			if (cell1.GetType() == typeof(StringCell))
			{
				return -1;
			}
			if (cell2.GetType() == typeof(StringCell))
			{
				return 1;
			}

			if (cell1.GetType() == typeof(ErrorCell))
			{
				return -1;
			}
			if (cell2.GetType() == typeof(ErrorCell))
			{
				return 1;
			}

			throw new NotImplementedException("Unrecognised type:" + cell1.GetType().ToString() + " or " + cell2.GetType().ToString());

		}

		/// <summary>
		/// Axis sizes come from the buffered tuple counts. The wrapped handler's OnBeforeCells
		/// waits until OutputCellData.
		/// </summary>
		public override void OnBeforeCells()
		{
			_axisSizes = new int[_axisDimensions.Count];
			for (int ax = 0; ax < _axisDimensions.Count; ax++)
			{
				_axisSizes[ax] = _members[ax].Count;
			}
			_totalSizes = GetTotalSizes(_axisSizes);
			_cellValues = new object[GetCellCountFromAxisSizes(_axisSizes)];
		}

		public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
		{
			// Each cell is kept at its incoming ordinal, so ordinals must lie below the product of
			// the axis sizes.
			_cellValues[CellIndex] = new DoubleCell(Value, FormatString, Properties);
		}

		public override void OnCell(int CellIndex, bool? Value, OrderedDictionary<string, string> Properties)
		{
			_cellValues[CellIndex] = new BoolCell(Value, Properties);
		}

		public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
		{
			_cellValues[CellIndex] = new StringCell(Text, Properties);
		}

		public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
		{
			_cellValues[CellIndex] = new ErrorCell(ErrorNumber, ErrorDescription, Properties);
		}

		public override void OnAfterCells()
		{
		}
		/// <summary>
		/// Runs once in OnEnd after all cells are buffered. It may reorder the lists in _members,
		/// and OutputCellData still finds cells through each tuple's Index.
		/// </summary>
		protected abstract void SortAxes();

		/// <summary>
		/// SortAxes must finish before axes and cells are replayed, and the wrapped handler's OnEnd
		/// comes last.
		/// </summary>
		public override void OnEnd()
		{
			SortAxes();
			OutputAxes();
			OutputCellData();

			_originalHandler.OnEnd();
		}

		private void OutputAxes()
		{
			_originalHandler.OnBeforeAxes();
			for (int ax = 0; ax < _members.Length; ax++)
			{
				List<CellsetTuple> tupList = _members[ax];
				for (int m = 0; m < tupList.Count; m++)
				{
					CellsetTuple tup = tupList[m];
					for (int d = 0; d < tup.Members.Length; d++)
					{
						MemberInfo mi = tup.Members[d];
						string lvlKey = GetLevelNameKey(ax, d, mi.LevelNumber);
						// Every member registered its key in OnAxes, so this finds the first level
						// name seen for that axis, dimension and level.
						string lvlName = _levelNames[lvlKey];
						_originalHandler.OnAxes(ax, d, mi.UniqueName, mi.Caption, lvlName, mi.LevelNumber, mi.DisplayInfo, mi.Props);
					}
				}
			}
			_originalHandler.OnAfterAxes();
		}
		/// <summary>
		/// Sequential index of the cell being emitted, advanced once per position in the sorted
		/// grid.
		/// </summary>
		private int _outputCellIndex;
		private void OutputCellData()
		{
			_outputCellIndex = 0;

			_originalHandler.OnBeforeCells();
			int[] coords = new int[_members.Length];
			// Recursion starts at the last axis, so axis 0 varies fastest in the output order.
			OutputCellData(coords, _members.Length - 1);
			_originalHandler.OnAfterCells();
		}
		private void OutputCellData(int[] coords, int ax)
		{
			List<CellsetTuple> tupList = _members[ax];
			if (ax == 0)
			{
				for (int c = 0; c < tupList.Count; c++)
				{
					// coords holds original tuple indices rather than sorted positions, which is
					// what the buffer lookup needs.
					coords[ax] = tupList[c].Index;
					OutputCellData(coords);
					// Advances even for empty slots, so emitted indices match positions in the
					// sorted grid; e.g. with two columns, the first cell of the second sorted row
					// gets index 2.
					_outputCellIndex++;
				}
			}
			else
			{
				for (int c = 0; c < tupList.Count; c++)
				{
					coords[ax] = tupList[c].Index;
					OutputCellData(coords, ax - 1);
				}
			}
		}
		private void OutputCellData(int[] coords)
		{
			// Maps the original coordinates back to a buffer ordinal with the same total sizes
			// computed in OnBeforeCells.
			int idx = GetCellOrdinalFromTotalSizes(_totalSizes, coords);
			object cel = _cellValues[idx];
			// An empty slot emits nothing, leaving a gap in the indices the wrapped handler sees.
			if (cel != null)
			{
				if (cel.GetType() == typeof(DoubleCell))
				{
					DoubleCell cel2 = (DoubleCell)cel;
					_originalHandler.OnCell(_outputCellIndex, cel2.Value, cel2.FormatString, cel2.Properties);
				}
				else if (cel.GetType() == typeof(BoolCell))
				{
					BoolCell cel2 = (BoolCell)cel;
					_originalHandler.OnCell(_outputCellIndex, cel2.Value, cel2.Properties);
				}
				else if (cel.GetType() == typeof(StringCell))
				{
					StringCell cel2 = (StringCell)cel;
					_originalHandler.OnCell(_outputCellIndex, cel2.Text, cel2.Properties);
				}
				else if (cel.GetType() == typeof(ErrorCell))
				{
					ErrorCell cel2 = (ErrorCell)cel;
					_originalHandler.OnCell(_outputCellIndex, cel2.ErrorNumber, cel2.ErrorDescription, cel2.Properties);
				}
			}
		}
	}
}
