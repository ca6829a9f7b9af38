/*
 * Turns a two-axis query result into a flat rowset for a RowsetReaderHandler. Hierarchies on the
 * rows axis become leading columns for unique name, caption and member properties, as configured.
 * Each tuple on the columns axis becomes one data column whose caption and unique name join its
 * crossjoined members. Cells arrive by ordinal and are split into column and row, and row 0 is
 * buffered so its value kinds can set the data column types before any header is written. Headers
 * and row 0 go out when the first cell of a later row arrives, or in OnAfterCells if none does;
 * later rows then stream straight through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data.Formatting;

namespace TalmeVio.Data.Access
{
	public class QueryToRowsetReaderConvertor
		: QueryReaderHandler
	{
		protected CultureInfo _currentCulture;

		private RowsetReaderHandler _handler;

		/// <summary>
		/// Joins unique names of crossjoined column members, while captions use
		/// ColumnCrossJoinCaptionDelimiter.
		/// </summary>
		private const string ColumnCrossJoinFieldDelimiter = ",";

		/// <summary>
		/// Hierarchy and member property metadata rows, loaded by GetMetadata and searched by
		/// unique name.
		/// </summary>
		private List<Dictionary<string, string>> _hiers;
		private List<Dictionary<string, string>> _memprops;
		private IDrillFormat _drillFormat;
		private Member _memberFormatter = null;

		/// <summary>
		/// Row-axis output columns as captions, unique names and, after OnAfterAxes, types, all
		/// kept in the same order.
		/// </summary>
		private List<string> _rowColumns;
		private List<string> _rowColumnUniqueNames;
		private List<DataTypes> _rowColumnTypes;
		private List<string> _columnColumns;
		private List<string> _columnColumnUniqueNames;
		private List<DataTypes> _columnColumnTypes;
		/// <summary>
		/// One entry per row dimension: the property names to output, or null when properties are
		/// not turned into columns.
		/// </summary>
		private List<List<string>> _rowProperties;
		private Dictionary<string, DataTypes> _rowPropertyTypes;
		/// <summary>
		/// One value list per row tuple, in the same column order as _rowColumns.
		/// </summary>
		private List<List<object>> _rowColumnValues;

		private int[] _axisSizes;
		private int[] _axisTotalSizes;

		/// <summary>
		/// Set once headers and row 0 have been written; until then row 0 values live in
		/// _firstRowData and _columnColumnTypes.
		/// </summary>
		private bool _outputtedColumnsAndFirstRow;
		private List<object> _firstRowData = new List<object>();

		/// <summary>
		/// _lastRow detects a row change so row-axis values are written once per row;
		/// _lastCellIndex tracks the last ordinal handled so gaps can be filled.
		/// </summary>
		private int _lastRow = -1;
		private int _lastCellIndex = -1;
		private bool _hasData;

		public string ColumnCrossJoinCaptionDelimiter { get; set; }

		public bool OutputRowUniqueNames { get; set; }
		public bool OutputRowCaptions { get; set; }

		public List<List<MemberInfoList>> Axes { get; private set; }

		public QueryToRowsetReaderConvertor(CultureInfo currentCulture, RowsetReaderHandler handler, IDataAccessor accessor, Connection conn, IDrillFormat drillFormat)
			: base()
		{
			_currentCulture = currentCulture;
			_handler = handler;

			ColumnCrossJoinCaptionDelimiter = " - ";
			OutputRowUniqueNames = false;
			OutputRowCaptions = true;

			_rowColumns = new List<string>();
			_rowColumnUniqueNames = new List<string>();
			_rowColumnTypes = new List<DataTypes>();
			_columnColumns = new List<string>();
			_columnColumnUniqueNames = new List<string>();
			_columnColumnTypes = new List<DataTypes>();
			_rowProperties = new List<List<string>>();
			_rowPropertyTypes = new Dictionary<string, DataTypes>();
			_rowColumnValues = new List<List<object>>();

			GetMetadata(accessor, conn);

			_drillFormat = drillFormat;
			// The caption formatter exists only when a drill format is given, and OnAxes skips
			// formatting without it.
			if (_drillFormat != null)
			{
				_memberFormatter = new Member();
			}

			ConvertRowMemberPropertiesToColumns = true;
		}

		protected virtual void GetMetadata(IDataAccessor accessor, Connection conn)
		{
			_hiers = accessor.GetHierarchies(conn);
			_memprops = accessor.GetMemberProperties(conn, includeProperties: true, includeMemberCaption: false);

		}

		public override bool ReadAxesInfo { get { return true; } }

		public override bool ReadAxes { get { return true; } }

		public override bool ReadCellData { get { return true; } }

		public override void OnBegin()
		{
			Axes = new List<List<MemberInfoList>>();

			_handler.OnBegin();
		}

		/// <summary>
		/// Every hierarchy is recorded in Axes. Only the rows axis needs column planning here, and
		/// a third axis throws.
		/// </summary>
		public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
		{
			while (Axis >= Axes.Count)
			{
				Axes.Add(new List<MemberInfoList>());
			}
			Axes[Axis].Add(new MemberInfoList(UniqueName, Properties));

			switch (Axis)
			{
				case 0:
					// Nothing to do - these become results columns which we don't need to know about yet.
					break;

				case 1:
					{
						// This is the rows axis.  Record the hierarchies used from this axis.

						int dimensionIndex = _rowProperties.Count; // starts at zero
						// dimensionIndex counts row hierarchies seen so far, because each one adds
						// exactly one entry to _rowProperties, null included. Convertor pairs are
						// (unique name, caption); a missing or short list gives (null, null).
						var convertors = (RowMemberConvertors?.Count > dimensionIndex) ? RowMemberConvertors[dimensionIndex] : (null, null);

						if (OutputRowUniqueNames)
						{
							_rowColumns.Add(UniqueName);
							_rowColumnUniqueNames.Add(UniqueName);
							if (convertors.Item1 != null)
							{
								// A convertor fixes the column type; without one, OnAfterAxes
								// falls back to Other.
								_rowPropertyTypes[UniqueName] = convertors.Item1.DataType;
							}
						}

						if (OutputRowCaptions)
						{
							string cap = GetHierarchyCaption(UniqueName);
							// The caption column gets its own unique name, so its type can be
							// recorded apart from the unique-name column.
							string capUniqueName = UniqueName + ".[MEMBER_CAPTION]";
							_rowColumns.Add(cap);
							_rowColumnUniqueNames.Add(capUniqueName);
							if (convertors.Item2 != null)
							{
								_rowPropertyTypes[capUniqueName] = convertors.Item2.DataType;
							}

						}

						var props = ConvertRowMemberPropertiesToColumns ? Properties : null;

						if (props != null)
						{
							_rowColumns.AddRange(props.Select(prop =>
							{
								// Property captions come from metadata matched on the property's
								// unique name; unknown properties keep their raw name as caption.
								var memprop = _memprops.Find(mp => mp["XL3_UNIQUE_NAME"] == prop);
								if (memprop != null)
								{
									return memprop["PROPERTY_CAPTION"];
								}
								else
								{
									return prop;
								}
							}
								));

							_rowColumnUniqueNames.AddRange(props);
						}
						_rowProperties.Add(props);

						break;
					}

				default:
					throw new System.InvalidOperationException("Too many axes in Report");
			}
		}

		protected virtual string GetHierarchyCaption(string UniqueName)
		{
			// Falls back to the unique name when no hierarchy matches.
			var hier = _hiers.Find(h => h["HIERARCHY_UNIQUE_NAME"] == UniqueName);
			if (hier != null)
			{
				return hier["HIERARCHY_CAPTION"];
			}
			else
			{
				return UniqueName;
			}
		}

		public override void OnBeforeAxes()
		{
			// Results are on their own axis, even when there are no rows.
			int noAxes = _rowColumns.Count == 0 ? 1 : 2;
			// With no row-axis columns only the columns axis is sized, so cell coordinates have
			// one element and every cell lands in row 0.
			_axisSizes = new int[noAxes];
		}

		public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
		{
			MemberInfo mi = new MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties, MemberInfo.MemberTypes.Member);
			Axes[Axis][DimensionIndex].Add(mi);

			// Only dimension 0 starts a tuple, so _axisSizes counts tuples, not members.
			if (DimensionIndex == 0)
			{
				_axisSizes[Axis]++;
			}


			switch (Axis)
			{
				case 0:
					if (DimensionIndex == 0)
					{
						_columnColumns.Add(Caption);
						_columnColumnUniqueNames.Add(UniqueName);
						// Populate column types when first row data arrives.
					}
					else
					{
						// Later dimensions of a crossjoined tuple extend the last column; e.g.
						// captions A and B give the caption "A - B", and their unique names are
						// joined by a comma.
						_columnColumns[_columnColumns.Count - 1] += ColumnCrossJoinCaptionDelimiter + Caption;
						_columnColumnUniqueNames[_columnColumnUniqueNames.Count - 1] += ColumnCrossJoinFieldDelimiter + UniqueName;
					}

					break;

				default:
					{
						// This is the rows axis.  Record the members used from this axis.

						List<object> vals;
						// Row values follow the column order fixed in OnAxesInfo: per dimension,
						// unique name, caption, then properties. The output flags must therefore
						// be the same in both calls.
						if (DimensionIndex == 0)
						{
							vals = new List<object>();
							_rowColumnValues.Add(vals);
						}
						else
						{
							vals = _rowColumnValues[_rowColumnValues.Count - 1];
						}

						var convertors = (RowMemberConvertors?.Count > DimensionIndex) ? RowMemberConvertors[DimensionIndex] : (null, null);

						if (OutputRowUniqueNames)
						{
							object uniqueNameValue = UniqueName;
							if (convertors.Item1 != null)
							{
								// A failed conversion keeps the raw unique name.
								var convertedName = convertors.Item1.TryConvert(mi);
								if (convertedName.Item1)
								{
									uniqueNameValue = convertedName.Item2;
								}
							}
							vals.Add(uniqueNameValue);
						}

						if (OutputRowCaptions)
						{
							object cap = Caption;
							if (convertors.Item2 != null)
							{
								var converted = convertors.Item2.TryConvert(mi);
								if (converted.Item1)
								{
									cap = converted.Item2;
								}
							}
							// Drill formatting applies only when the caption is still a string
							// after conversion.
							if (_memberFormatter != null && cap is string capString)
							{
								cap = _memberFormatter.GetCaption(_drillFormat, capString, LevelNumber, DisplayInfo);
							}
							vals.Add(cap);
						}

						if (_rowProperties[DimensionIndex] != null)
						{
							foreach (var prop in _rowProperties[DimensionIndex])
							{
								object val = null;
								if (Properties != null)
								{
									// A missing property leaves null in its slot, which keeps the
									// columns aligned.
									Properties.TryGetValue(prop, out val);
								}
								vals.Add(val);

								// Convert to datatype

								if (!_rowPropertyTypes.ContainsKey(prop))
								{
									// The first value seen for a property name fixes its column
									// type; a later value of another kind does not change it.
									_rowPropertyTypes.Add(prop, ConstTypes.GetDataType(val));
								}
							}
						}

						break;
					}
			}
		}

		public override void OnAfterAxes()
		{
			// Row column types are looked up by unique name, and any column without a recorded
			// type becomes Other.
			_axisTotalSizes = GetTotalSizes(_axisSizes);

			foreach (var rc in _rowColumnUniqueNames)
			{
				DataTypes dt;
				if (!_rowPropertyTypes.TryGetValue(rc, out dt))
				{
					dt = DataTypes.Other;
				}
				_rowColumnTypes.Add(dt);
			}
		}

		public override void OnCell(int CellIndex, double? Value, string FormatString, Collections.OrderedDictionary<string, string> Properties)
		{
			// Gaps before this ordinal are filled with null numeric cells first, so every ordinal
			// is handled in order.
			CheckCellIndex(CellIndex);
			OnNumber(CellIndex, Value);
			_lastCellIndex = CellIndex;
		}

		public override void OnCell(int CellIndex, string Text, Collections.OrderedDictionary<string, string> Properties)
		{
			CheckCellIndex(CellIndex);
			OnText(CellIndex, Text);
			_lastCellIndex = CellIndex;
		}

		public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, Collections.OrderedDictionary<string, string> Properties)
		{
			// Error cells are written as text holding their description.
			OnCell(CellIndex, ErrorDescription, Properties);
		}

		private void CheckCellIndex(int idx)
		{
			// E.g. after cell 2, an incoming cell 5 first emits null numbers at 3 and 4.
			while (_lastCellIndex < idx - 1)
			{
				_lastCellIndex++;
				OnNumber(_lastCellIndex, Value: null);
			}
		}

		private void OnNumber(int CellIndex, double? Value)
		{
			OnData(CellIndex, DataTypes.Numeric, Value, out int col, out int row);

			// Row 0 is buffered inside OnData; only later rows are written here, shifted past the
			// row-axis columns.
			if (row != 0)
			{
				_handler.OnData(col + _rowColumns.Count, row, Value);
			}
		}

		private void OnText(int CellIndex, string Text)
		{
			OnData(CellIndex, DataTypes.Other, Text, out int col, out int row);

			if (row != 0)
			{
				_handler.OnData(col + _rowColumns.Count, row, Text);
			}
		}

		private void OnData(int CellIndex, DataTypes dt, object Value, out int col, out int row)
		{
			var coords = GetCoordinatesFromTotalSizes(_axisTotalSizes, CellIndex);
			col = coords[0];
			// With a single axis there is no row coordinate, so all cells belong to row 0.
			row = coords.Length == 1 ? 0 : coords[1];

			if (row == 0)
			{
				// Row 0 records one type per column in arrival order, and padding covers skipped
				// columns.
				CheckFirstRow(col);
				_columnColumnTypes.Add(dt);
				_firstRowData.Add(Value);
				_hasData = true;
			}
			else
			{
				// The first cell beyond row 0 triggers the headers and the buffered row 0, once.
				if (!_outputtedColumnsAndFirstRow)
				{
					OutputFirstRow();
					_outputtedColumnsAndFirstRow = true;
				}
				// Row-axis values are written on the first cell of each new row, which relies on
				// cells arriving in ordinal order.
				if (row != _lastRow)
				{
					OutputValuesForRowColumns(row);
				}
			}

			_lastRow = row;
		}

		private void CheckFirstRow(int col)
		{
			// Pads with Numeric types and null values up to, but not including, col; e.g. with
			// three types buffered, col 5 adds two.
			while (_columnColumnTypes.Count < col)
			{
				_columnColumnTypes.Add(DataTypes.Numeric);
				_firstRowData.Add(null);
			}
		}


		public override void OnAfterCells()
		{
			// Fills every remaining ordinal, up to and including the last cell, with nulls.
			CheckCellIndex(GetCellCountFromAxisSizes(_axisSizes));

			// No data recordsets will still have 1 column at this point.

			if (!_outputtedColumnsAndFirstRow)
			{
				OutputFirstRow();
			}

			_handler.OnAfterData();
		}

		private void OutputFirstRow()
		{
			// Pads types so that every column from the column axis has one before the headers are
			// written.
			CheckFirstRow(_columnColumns.Count);

			OutputColumns();
			OutputFirstDataRow();
		}

		private void OutputColumns()
		{
			_handler.OnBeforeHeaders();

			// Row-axis columns take the first output positions, and data columns continue the
			// numbering.
			int outputCol = 0;

			for (int ln = 0; ln < _rowColumns.Count; ln++)
			{
				string uniqName = _rowColumnUniqueNames[ln];
				string caption = _rowColumns[ln];
				var rc = new RowsetColumn(outputCol, uniqName, caption, _rowColumnTypes[ln], 0);
				_handler.OnHeader(rc);
				outputCol++;
			}

			for (int col = 0; col < _columnColumns.Count; col++)
			{
				string uniqName = _columnColumnUniqueNames[col];
				string caption = _columnColumns[col];
				var rc = new RowsetColumn(outputCol, uniqName, caption, _columnColumnTypes[col], 0);
				_handler.OnHeader(rc);
				outputCol++;
			}
			_handler.OnAfterHeaders();
		}

		private void OutputFirstDataRow()
		{
			_handler.OnBeforeData();

			// Row-axis values for row 0 need both row columns and at least one row tuple.
			if (_rowColumns.Count > 0 && _rowColumnValues.Count > 0)
			{
				OutputValuesForRowColumns(0);
			}

			if (_hasData)
			{
				while (_firstRowData.Count < _rowColumnTypes.Count)
				{
					_firstRowData.Add(null);
				}
				OutputValues(0, _rowColumns.Count, _columnColumnTypes, _firstRowData);
			}
		}

		private void OutputValuesForRowColumns(int row)
		{
			List<object> rowColumns = _rowColumnValues[row];

			OutputValues(row, 0, _rowColumnTypes, rowColumns);
		}

		/// <summary>
		/// Values are cast by column type with "as", so a value of another kind, such as text in a
		/// Numeric column, is written as null.
		/// </summary>
		private void OutputValues(int row, int colOffset, List<DataTypes> types, List<object> vals)
		{
			for (int col = 0; col < types.Count; col++)
			{
				switch (types[col])
				{
					case DataTypes.Numeric:
						_handler.OnData(col + colOffset, row, vals[col] as double?);
						break;

					case DataTypes.DateTime:
						_handler.OnData(col + colOffset, row, vals[col] as DateTime?);
						break;

					case DataTypes.Boolean:
						_handler.OnData(col + colOffset, row, vals[col] as bool?);
						break;

					case DataTypes.Other:
						_handler.OnData(col + colOffset, row, vals[col] as string);
						break;

					default:
						{
							throw new NotImplementedException(string.Format("'{0}' is not a recognised {1}.", types[col], nameof(DataTypes)));
						}
				}
			}
		}

		public override void OnEnd()
		{
			_handler.OnEnd();
		}

		/// <summary>
		/// Pairs a fixed output type with a conversion that returns whether it succeeded and the
		/// converted value.
		/// </summary>
		public class MemberConvertor
		{
			public DataTypes DataType { get; set; }
			public Func<MemberInfo, (bool, object)> TryConvert { get; set; }
		}

		/// <summary>
		/// For each row dimension, a pair of convertors for the unique-name column and the caption
		/// column; either may be null.
		/// </summary>
		public List<(MemberConvertor, MemberConvertor)> RowMemberConvertors { get; set; }
		/// <summary>
		/// When false, member properties on the rows axis are not turned into columns.
		/// </summary>
		public bool ConvertRowMemberPropertiesToColumns { get; set; }
	}
}
