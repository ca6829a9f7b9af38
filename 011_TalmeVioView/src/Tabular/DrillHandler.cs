/*
 * Sits between a rowset reader and another handler so a hierarchy can be built even when rows
 * arrive in any order. Header callbacks match the configured key, depth, parent and drilled
 * columns by index and decide which columns are passed on. Data callbacks collect each row's cells
 * into one tuple, and the nested TreeViewBuilder turns those tuples into nodes when reading ends.
 * The tree is stored on the table's RelationalDrillInfo, then OutputAll replays headers and the
 * visible rows to the wrapped handler. Calls must come in reader order: OnBegin, headers,
 * OnAfterHeaders, OnBeforeData, cells, OnAfterData, OnEnd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using Row = TalmeVio.Model.Table.RelationalDrillInformation.Row;

namespace TalmeVio.View.Tabular
{
	/// <summary>
	/// Handler to allow Hierarchy tables to be built even when the column rows are not ordered by the Key and parent (and layout needs the hierarchy)
	/// </summary>
	public class DrillHandler : RowsetReaderHandler
	{
		/// <summary>
		/// Its RelationalDrillInfo supplies the column indexes and settings, and it receives the
		/// finished tree.
		/// </summary>
		private Model.Table _tbl;
		/// <summary>
		/// Receives the rebuilt rowset in OutputAll.
		/// </summary>
		private RowsetReaderHandler _handler;

		/// <summary>
		/// Each stays null when no input column matches its configured index.
		/// </summary>
		private RowsetColumn _keyCol;
		private RowsetColumn _depthCol;
		private RowsetColumn _parentCol;
		private RowsetColumn _drilledCol;

		/// <summary>
		/// Input indexes of the drill columns, or -1 when absent, so the data callbacks can compare
		/// plain ints.
		/// </summary>
		private int _keyColIdx;
		private int _depthColIdx;
		private int _parentColIdx;
		private int _drilledColIdx;

		private int _inputColumnCount;
		private int _outputColumnCount;
		private int _hiddenColumnCount;

		/// <summary>
		/// Columns are added during the header callbacks, and Nodes is set in OnEnd.
		/// </summary>
		private Model.Table.RelationalDrillInformation.TreeData _treeData;

		public DrillHandler(Model.Table tbl, RowsetReaderHandler handler)
		{
			_tbl = tbl;
			_handler = handler;
		}

		/// <summary>
		/// True when an earlier tree exists and no refresh was asked for, so OutputAll can replay
		/// it without reading the rowset again.
		/// </summary>
		public bool HasCachedData
		{
			get
			{
				return _tbl.RelationalDrillInfo.Data != null && !_tbl.RelationalDrillInfo.RefreshData;
			}
		}
		public override bool ReadHeaders => true;

		public override bool ReadData => true;

		/// <summary>
		/// State for the row being read, cleared after each row is flushed.
		/// </summary>
		private int _rowIdx;
		private object _key;
		private object _parentKey;
		private int _depth;
		private bool _isDrilled;
		private object[] _rowData;

		public override void OnBegin()
		{
			_treeData = new Model.Table.RelationalDrillInformation.TreeData();
		}

		public override void OnBeforeHeaders()
		{
			_treeData.Columns = new List<RowsetColumn>();
		}


		/// <summary>
		/// A column that is not a drill column, or any column when ShowDrillInfoColumns is set, is
		/// cloned with the next output index. For example, with 6 inputs and drill columns 1 and 3
		/// hidden, inputs 0, 2, 4 and 5 become 0 to 3. A column matches only the first index it
		/// equals.
		/// </summary>
		public override void OnHeader(RowsetColumn Column)
		{
			_inputColumnCount++;

			bool removeItem = true;
			if (Column.Index == _tbl.RelationalDrillInfo.KeyColumnIndex)
			{
				_keyCol = Column;
			}
			else if (Column.Index == _tbl.RelationalDrillInfo.DepthColumnIndex)
			{
				_depthCol = Column;
			}
			else if (Column.Index == _tbl.RelationalDrillInfo.ParentColumnIndex)
			{
				_parentCol = Column;
			}
			else if (Column.Index == _tbl.RelationalDrillInfo.DrilledColumnIndex)
			{
				_drilledCol = Column;
			}
			else
			{
				removeItem = false;
			}

			if (_tbl.RelationalDrillInfo.ShowDrillInfoColumns || !removeItem)
			{
				var newCol = Column.CloneWithNewIndex(_outputColumnCount);
				_treeData.Columns.Add(newCol);

				_outputColumnCount++;
			}
		}

		public override void OnAfterHeaders()
		{
			_keyColIdx = _keyCol?.Index ?? -1;
			_depthColIdx = _depthCol?.Index ?? -1;
			_parentColIdx = _parentCol?.Index ?? -1;
			_drilledColIdx = _drilledCol?.Index ?? -1;

			// Count of drill columns left out of the output, e.g. 6 input columns with 2 hidden
			// gives 4 output columns.
			_hiddenColumnCount = _inputColumnCount - _outputColumnCount;
		}

		/// <summary>
		/// Allocates a fresh array so each tuple already stored keeps its own cells; it needs
		/// _outputColumnCount, so it must run after OnAfterHeaders.
		/// </summary>
		private void ResetRow()
		{
			_key = _parentKey = null;
			_depth = 0;
			_isDrilled = false;
			_rowData = new object[_outputColumnCount];
		}

		/// <summary>
		/// Cells come one at a time, and a change of row number flushes the previous row. Cells of
		/// one row must arrive together, because any change triggers the flush, not only an
		/// increase. Without a key column, the row index is boxed as the key.
		/// </summary>
		private void CheckForNewRow(int row)
		{
			if (row != _rowIdx)
			{
				if (_rowIdx > -1)
				{
					if (_keyCol == null)
					{
						_key = _rowIdx;
					}
					_data.Add((_key, _parentKey, _depth, _isDrilled, _rowData));
					ResetRow();
				}
				_rowIdx = row;
			}
		}

		private List<(object key, object parentKey, int depth, bool isDrilled, object[] rowData)> _data;
		/// <summary>
		/// _rowIdx starts at -1 so that the first cell does not flush an empty row.
		/// </summary>
		public override void OnBeforeData()
		{
			_data = new List<(object key, object parentKey, int depth, bool isDrilled, object[] rowData)>();

			ResetRow();

			_rowIdx = -1;
		}

		private bool ShouldOutputColumn(int idx)
		{
			if (_tbl.RelationalDrillInfo.ShowDrillInfoColumns)
			{
				return true;
			}

			if (idx == _keyColIdx || idx == _depthColIdx || idx == _parentColIdx || idx == _drilledColIdx)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Counts the hidden drill columns placed before idx, matching the numbering from OnHeader.
		/// For example, with 1 and 3 hidden, idx 4 has a shift of 2 and maps to 2. Absent columns
		/// (-1) are never counted.
		/// </summary>
		private int OutputIndex(int idx)
		{
			if (_tbl.RelationalDrillInfo.ShowDrillInfoColumns)
			{
				return idx;
			}

			int shift = 0;
			foreach (var h in new[] { _keyColIdx, _depthColIdx, _parentColIdx, _drilledColIdx })
			{
				if (h > -1 && h < idx)
				{
					shift++;
				}
			}
			return idx - shift;
		}

		/// <summary>
		/// Depth is truncated by the cast, and null gives 0; the row counts as drilled only for a
		/// value above 0. A drill cell is still copied out when ShowDrillInfoColumns is set.
		/// </summary>
		public override void OnData(int Column, int Row, double? Value)
		{
			CheckForNewRow(Row);

			if (Column == _keyColIdx)
			{
				_key = Value;
			}
			else if (Column == _parentColIdx)
			{
				_parentKey = Value;
			}
			else if (Column == _depthColIdx)
			{
				_depth = (int)Value.GetValueOrDefault();
			}
			else if (Column == _drilledColIdx)
			{
				_isDrilled = Value.GetValueOrDefault() > 0;
			}

			if (ShouldOutputColumn(Column))
			{
				// Shown columns shift left by the number of hidden drill columns before them.
				_rowData[OutputIndex(Column)] = Value;
			}
		}

		/// <summary>
		/// Matches case-insensitively under the current culture; null and any other text give
		/// false.
		/// </summary>
		private static bool IsTrueString(string s)
		{
			return String.Equals(s, "true", StringComparison.CurrentCultureIgnoreCase) ||
				String.Equals(s, "t", StringComparison.CurrentCultureIgnoreCase) || 
				String.Equals(s, "yes", StringComparison.CurrentCultureIgnoreCase) || 
				String.Equals(s, "y", StringComparison.CurrentCultureIgnoreCase) || 
				String.Equals(s, "1", StringComparison.CurrentCultureIgnoreCase);
		}

		public override void OnData(int Column, int Row, string Value)
		{
			CheckForNewRow(Row);

			if (Column == _keyColIdx)
			{
				_key = Value;
			}
			else if (Column == _parentColIdx)
			{
				_parentKey = Value;
			}
			else if (Column == _depthColIdx)
			{
				// On a parse failure TryParse sets _depth to 0.
				int.TryParse(Value, out _depth);
			}
			else if (Column == _drilledColIdx)
			{
				_isDrilled = IsTrueString(Value);
			}

			if (ShouldOutputColumn(Column))
			{
				_rowData[OutputIndex(Column)] = Value;
			}
		}

		/// <summary>
		/// A bool in the depth column leaves the depth unchanged.
		/// </summary>
		public override void OnData(int Column, int Row, bool? Value)
		{
			CheckForNewRow(Row);

			if (Column == _keyColIdx)
			{
				_key = Value;
			}
			else if (Column == _parentColIdx)
			{
				_parentKey = Value;
			}
			else if (Column == _drilledColIdx)
			{
				_isDrilled = Value.GetValueOrDefault();
			}

			if (ShouldOutputColumn(Column))
			{
				_rowData[OutputIndex(Column)] = Value;
			}
		}

		/// <summary>
		/// Only the key and parent columns are read here, so depth and drilled keep their current
		/// values.
		/// </summary>
		public override void OnData(int Column, int Row, DateTime? Value)
		{
			CheckForNewRow(Row);

			if (Column == _keyColIdx)
			{
				_key = Value;
			}
			else if (Column == _parentColIdx)
			{
				_parentKey = Value;
			}

			if (ShouldOutputColumn(Column))
			{
				_rowData[OutputIndex(Column)] = Value;
			}
		}

		/// <summary>
		/// Passes a row number different from the current one to force the flush of the last row.
		/// With no cells, _rowIdx is -1, so nothing is added.
		/// </summary>
		public override void OnAfterData()
		{
			CheckForNewRow(_rowIdx + 1);
		}

		/// <summary>
		/// Replaces any cached tree on the table, then passes it on at once.
		/// </summary>
		public override void OnEnd()
		{
			var builder = new TreeViewBuilder(_tbl)
			{
			};

			_treeData.Nodes = builder.BuildTree(_data);


			_tbl.RelationalDrillInfo.Data = _treeData;

			OutputAll();
		}

		/// <summary>
		/// Sends the stored tree through the full callback sequence and respects the wrapped
		/// handler's ReadHeaders and ReadData. It reads Data, so Data must already be set, either
		/// by OnEnd or by an earlier build.
		/// </summary>
		internal void OutputAll()
		{
			var data = _tbl.RelationalDrillInfo.Data;

			_handler.OnBegin();

			if (_handler.ReadHeaders)
			{
				_handler.OnBeforeHeaders();

				foreach (var c in data.Columns)
				{
					_handler.OnHeader(c);
				}

				_handler.OnAfterHeaders();
			}

			if (_handler.ReadData)
			{
				_handler.OnBeforeData();

				OutputData(data);

				_handler.OnAfterData();
			}

			_handler.OnEnd();
		}

		/// <summary>
		/// Only the nodes the builder reports as visible are sent, and r is the position in that
		/// list, not the input row. The list is also saved on data. Cells are dispatched by their
		/// runtime type, and null cells go through the string overload as null.
		/// </summary>
		private void OutputData(Model.Table.RelationalDrillInformation.TreeData data)
		{
			var builder = new TreeViewBuilder(_tbl);
			data.VisibleNodes = builder.GetVisibleNodes(data.Nodes).ToList();
			
			for (int r = 0; r < data.VisibleNodes.Count; r++)
			{
				var row = data.VisibleNodes[r];
				for (int c = 0; c < row.Data.Length; c++)
				{
					var v = row.Data[c];
					if (v is double d)
					{
						_handler.OnData(c, r, d);
					}
					else if (v is string s)
					{
						_handler.OnData(c, r, s);
					}
					else if (v is DateTime dt)
					{
						_handler.OnData(c, r, dt);
					}
					else if (v is bool b)
					{
						_handler.OnData(c, r, b);
					}
					else
					{
						_handler.OnData(c, r, (string) null);
					}
				}
			}
		}

		/// <summary>
		/// Adapts the generic builder to the row tuples; the layout comes from the drill settings.
		/// </summary>
		private class TreeViewBuilder : View.TreeViewBuilder<Row, (object key, object parentKey, int depth, bool isDrilled, object[] rowData)>
		{
			private Model.Table _tbl;
			internal TreeViewBuilder(Model.Table tbl)
			{
				_tbl = tbl;
			}

			protected override Model.DimensionSlicer.TreeTableLayouts Layout => _tbl.RelationalDrillInfo.Layout;

			/// <summary>
			/// Remembered drill keys are cleared after the base builds the nodes, before
			/// SetNodeProperties decides expansion.
			/// </summary>
			public override List<Row> BuildTree(IEnumerable<(object key, object parentKey, int depth, bool isDrilled, object[] rowData)> data)
			{
				var rootNode = base.BuildTree(data);

				if (_tbl.RelationalDrillInfo.ClearDrillsOnRefresh)
				{
					_tbl.RelationalDrillInfo.Drills.Clear();
				}

				SetNodeProperties(rootNode);

				return rootNode;
			}
			
			/// <summary>
			/// Depth comes from the parent's Depth, with roots at 0, so AllRecursive must yield a
			/// parent before its children. Expand mode opens every node and remembers its key, and
			/// Collapse mode closes every node. Otherwise remembered keys are opened. Nodes opened
			/// by the drilled column but not remembered are kept, and added, in FromQuery mode or
			/// when drills were cleared; otherwise they are closed.
			/// </summary>
			private void SetNodeProperties(IEnumerable<Row> nodes)
			{
				IEnumerable<Row> getChildren(Row node)
				{
					var children = node.Children;

					return children ?? Enumerable.Empty<Row>();
				}

				var drills = _tbl.RelationalDrillInfo.Drills;

				foreach (var n in nodes.AllRecursive(getChildren))
				{
					n.Depth = (n.Parent?.Depth ?? -1) + 1;

					if (_tbl.RelationalDrillInfo.RefreshDrillType == Model.Table.RelationalDrillInformation.RefreshDrillTypes.Expand)
					{
						drills.Add(n.KeyAsString);
						n.IsExpanded = true;
					}

					else if (_tbl.RelationalDrillInfo.RefreshDrillType == Model.Table.RelationalDrillInformation.RefreshDrillTypes.Collapse)
					{
						n.IsExpanded = false;
					}

					else if (drills.Contains(n.KeyAsString))
					{
						n.IsExpanded = true;
					}

					else if (n.IsExpanded)
					{
						// was expanded, but not in drill keys

						if (_tbl.RelationalDrillInfo.RefreshDrillType == Model.Table.RelationalDrillInformation.RefreshDrillTypes.FromQuery)
						{
							// Then we need to remember it
							drills.Add(n.KeyAsString);
						}
						else if (_tbl.RelationalDrillInfo.ClearDrillsOnRefresh)
						{
							// we don't remember the drills, so leave it open

							drills.Add(n.KeyAsString);
						}
						else
						{
							// we need to collapse as we don't know to drill

							n.IsExpanded = false;
						}
					}
				}
			}

			/// <summary>
			/// The drilled column sets the starting expansion, which SetNodeProperties may then
			/// change.
			/// </summary>
			protected override Row CreateNode((object key, object parentKey, int depth, bool isDrilled, object[] rowData) data)
			{
				return new Row()
				{
					Key = data.key,
					Data = data.rowData,
					IsExpanded = data.isDrilled
				};
			}

			protected override int GetDepth((object key, object parentKey, int depth, bool isDrilled, object[] rowData) data)
			{
				return data.depth;
			}

			protected override object GetKey((object key, object parentKey, int depth, bool isDrilled, object[] rowData) data)
			{
				return data.key;
			}

			protected override object GetParentKey((object key, object parentKey, int depth, bool isDrilled, object[] rowData) data)
			{
				return data.parentKey;
			}
		}
	}
}
