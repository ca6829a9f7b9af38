/*
 * Wraps another handler and forwards its reader callbacks, dropping the axis tuples that
 * DisplayTuple rejects and every cell lying on a dropped tuple. Axis members arrive one dimension
 * at a time. They are buffered into _currentTuple, and the previous tuple is judged when the next
 * one starts or when the axes end. For each axis the handler records where each kept input tuple
 * lands in the output. OnAfterAxes builds stride arrays for the input and output grids, and each
 * incoming cell index is then split into input coordinates, mapped and recombined with the output
 * strides. The axes-info, axes and cells callbacks must therefore arrive in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Query handler that filters cell and axes tuples using an abstract function DisplayTuple.
	/// </summary>
	public abstract class QueryReaderFilterHandler : QueryReaderHandler
	{
		protected QueryReaderHandler _originalHandler;

		/// <summary>
		/// Level names are kept beside the tuple because this MemberInfo is built without one, yet
		/// the name must be passed on when forwarding.
		/// </summary>
		public MemberInfo[] _currentTuple;
		public string[] _currentTupleExtraInfo;
		private int _axisCount;
		/// <summary>
		/// Number of hierarchies per axis, counted from OnAxesInfo calls and used to size each
		/// buffered tuple.
		/// </summary>
		private List<int> _axesDimensionality;
		/// <summary>
		/// Tuple counts per axis before filtering, including rejected tuples.
		/// </summary>
		private int[] _axesInputSizes;
		private int[] _axesInputTotalSizes;
		private int[] _axesOutputSizes;
		private int[] _axesOutputTotalSizes;
		/// <summary>
		/// Per axis, maps each kept input tuple position to its output position; rejected positions
		/// are absent.
		/// </summary>
		private Dictionary<int, int>[] _tupleMapping;
		private int _lastSeenAxis;
		private int _currentInputTupleIndex;
		private int _currentOutputTupleIndex;

		protected abstract bool DisplayTuple(int axis, MemberInfo[] tuple);

		public QueryReaderFilterHandler(QueryReaderHandler originalHandler)
		{
			_originalHandler = originalHandler;
		}

		public override bool ReadAxesFilters
		{
			get
			{
				return _originalHandler.ReadAxesFilters;
			}
		}

		public override bool ReadAxesInfo
		{
			get
			{
				// Axis info is needed whenever axes or cells are wanted, because it sizes the
				// tuples and mappings.
				return _originalHandler.ReadAxesInfo || _originalHandler.ReadAxes || _originalHandler.ReadCellData;
			}
		}

		public override bool ReadAxes
		{
			// Cells can't be remapped without reading the axes, so axes are read whenever cell
			// data is wanted.
			get { return _originalHandler.ReadAxes || _originalHandler.ReadCellData; }
		}

		public override bool ReadCellData
		{
			get
			{
				return _originalHandler.ReadCellData;
			}
		}

		public override void OnBegin()
		{
			_originalHandler.OnBegin();
		}

		public override void OnBeforeAxesInfo()
		{
			_axesDimensionality = new List<int>();
			_originalHandler.OnBeforeAxesInfo();
		}

		public override void OnFilterAxes(int DimensionIndex, string UniqueName)
		{
			_originalHandler.OnFilterAxes(DimensionIndex, UniqueName);
		}

		public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
		{
			// Takes the axis of the latest call, so it ends as one more than the last axis
			// reported.
			_axisCount = Axis + 1;
			while (_axesDimensionality.Count <= Axis)
				_axesDimensionality.Add(0);
			_axesDimensionality[Axis]++;

			_originalHandler.OnAxesInfo(Axis, UniqueName, Properties);
		}

		public override void OnAfterAxesInfo()
		{
			_originalHandler.OnAfterAxesInfo();
		}

		public override void OnBeforeAxes()
		{
			// -1 means no axis yet, so the first flush does nothing.
			_lastSeenAxis = -1;
			_axesInputSizes = new int[_axisCount];
			_axesOutputSizes = new int[_axisCount];
			_tupleMapping = new Dictionary<int, int>[_axisCount];
			for (int i = 0; i < _tupleMapping.Length; i++)
			{
				_tupleMapping[i] = new Dictionary<int, int>();
			}

			_originalHandler.OnBeforeAxes();
		}

		public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
		{
			// The previous tuple is flushed before the axis switch below resets the counters, so
			// it is still mapped with the counters of its own axis.
			if (DimensionIndex == 0)
			{
				CheckCurrentTuple();
			}

			if (Axis != _lastSeenAxis)
			{
				// Starts at -1 so that the first increment gives input position 0.
				_currentInputTupleIndex = -1;
				_currentOutputTupleIndex = 0;
				_lastSeenAxis = Axis;
			}

			if (Axis != -1)
			{
				if (DimensionIndex == 0)
				{
					_currentInputTupleIndex++;
					// Every tuple counts toward the input size, kept or not.
					_axesInputSizes[Axis] = _currentInputTupleIndex + 1;

					_currentTuple = new MemberInfo[_axesDimensionality[Axis]];
					_currentTupleExtraInfo = new string[_currentTuple.Length];
				}

				_currentTuple[DimensionIndex] = new MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties);
				_currentTupleExtraInfo[DimensionIndex] = LevelName;
			}
		}

		/// <summary>
		/// Example: axis 0 delivers A, B, C and B is rejected; the mapping becomes {0→0, 2→1} and
		/// the output size is 2.
		/// </summary>
		private void CheckCurrentTuple()
		{
			if (_currentTuple != null && _lastSeenAxis != -1 && DisplayTuple(_lastSeenAxis, _currentTuple))
			{
				_axesOutputSizes[_lastSeenAxis]++;
				_tupleMapping[_lastSeenAxis].Add(_currentInputTupleIndex, _currentOutputTupleIndex);
				_currentOutputTupleIndex++;

				for (int i = 0; i < _currentTuple.Length; i++)
				{
					var m = _currentTuple[i];
					_originalHandler.OnAxes(_lastSeenAxis, i, m.UniqueName, m.Caption, _currentTupleExtraInfo[i], m.LevelNumber, m.DisplayInfo, m.Props);
				}
			}
		}

		public override void OnAfterAxes()
		{
			// The final tuple has no following DimensionIndex 0 call to flush it.
			CheckCurrentTuple();

			// Sizes [3, 4] give strides [1, 3].
			_axesInputTotalSizes = GetTotalSizes(_axesInputSizes);
			_axesOutputTotalSizes = GetTotalSizes(_axesOutputSizes);

			_originalHandler.OnAfterAxes();
		}

		public override void OnBeforeCells()
		{
			_originalHandler.OnBeforeCells();
		}

		public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
		{
			int newIndex;
			// Cells on a rejected tuple are not forwarded at all.
			if (TryGetOutputCellIndex(CellIndex, out newIndex))
				_originalHandler.OnCell(newIndex, Value, FormatString, Properties);
		}

		public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
		{
			int newIndex;
			if (TryGetOutputCellIndex(CellIndex, out newIndex))
				_originalHandler.OnCell(newIndex, ErrorNumber, ErrorDescription, Properties);
		}

		public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
		{
			int newIndex;
			if (TryGetOutputCellIndex(CellIndex, out newIndex))
				_originalHandler.OnCell(newIndex, Text, Properties);
		}

		public override void OnCell(int CellIndex, bool? Value, OrderedDictionary<string, string> Properties)
		{
			int newIndex;
			if (TryGetOutputCellIndex(CellIndex, out newIndex))
				_originalHandler.OnCell(newIndex, Value, Properties);
		}

		/// <summary>
		/// Example: input sizes [3, 4] (strides [1, 3]) and B rejected, so output sizes [2, 4]
		/// (strides [1, 2]). Cell 8 splits into (2, 2), maps to (1, 2) and becomes 1 + 2×2 = 5.
		/// Cell 7 splits into (1, 2), and position 1 is unmapped, so the cell is dropped.
		/// </summary>
		private bool TryGetOutputCellIndex(int inputIndex, out int outputIndex)
		{
			var inputCoords = GetCoordinatesFromTotalSizes(_axesInputTotalSizes, inputIndex);
			var outputCoords = new int[inputCoords.Length];

			bool displayCell = true;
			for (int i = 0; i < inputCoords.Length; i++)
			{
				// On success this fills outputCoords[i]; one unmapped coordinate is enough to drop
				// the cell.
				if (_tupleMapping[i].TryGetValue(inputCoords[i], out outputCoords[i]))
				{
				}
				else
				{
					displayCell = false;
					break;
				}
			}

			if (displayCell)
			{
				outputIndex = 0;
				for (int i = 0; i < outputCoords.Length; i++)
				{
					outputIndex += outputCoords[i] * _axesOutputTotalSizes[i];
				}

				return true;
			}
			else
			{
				outputIndex = -1;
				return false;
			}
		}

		public override void OnAfterCells()
		{
			_originalHandler.OnAfterCells();
		}

		public override void OnEnd()
		{
			_originalHandler.OnEnd();
		}
	}
}
