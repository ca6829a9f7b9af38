/*
 * Collects a rowset's headers and cell values into in-memory lists for a worksheet. It inserts
 * client-calculated, spacer and chart columns, and routes each incoming column to a slot in a
 * per-row array. The reader calls OnBegin, OnHeader for each column, OnAfterHeaders, then OnData
 * for each cell, then OnAfterData. The columnMapping built in OnAfterHeaders decides where each
 * incoming value lands. The template subclasses rebuild the column list, and the compact one folds
 * all row member columns into one slot. TableTemplateAdjustingRowsetReaderHandler buffers headers,
 * tags them with template column guids and hands a column map to its base before forwarding them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using static TalmeVio.Model.Table;

namespace TalmeVio.View.Tabular
{
	/// <summary>
	/// A row is committed only when a different row number arrives or data ends, so the cells of
	/// one row are expected to arrive together.
	/// </summary>
	public class TableSerialiserHandler : RowsetReaderHandler
	{
		#region Protected Members

		protected CultureInfo _currentCulture;
		protected Worksheet _sheet;
		protected Table _tbl;

		/// <summary>
		/// Created in OnBegin only when LocalizeFormulae is true, so LocalizeFormulae must be set
		/// before OnBegin runs for formula strings to be localised.
		/// </summary>
		private SpreadsheetCommon _ssc;
		private int _columnCount;
		/// <summary>
		/// Starts at -1 so RowCount is 0 until the first cell arrives.
		/// </summary>
		private int _currentRow;
		private object[] _rowValues;

		/// <summary>
		/// Maps an incoming column index to its position in the row array; it starts as identity
		/// and shifts when columns are inserted.
		/// </summary>
		protected int[] columnMapping;

		#endregion

		public override bool ReadHeaders => true;
		public override bool ReadData => true;
		public bool UseApostropheInFrontOfStrings { get; set; }
		/// <summary>
		/// A value of -1 disables truncation of strings.
		/// </summary>
		public int MaxTextLength { get; set; }
		public bool LocalizeFormulae { get; set; }
		public List<RowsetColumn> Columns { get; private set; }
		public List<object[]> Rows { get; private set; }

		#region Ctor

		public TableSerialiserHandler(CultureInfo currentCulture, Worksheet sheet, Table tbl)
		{
			this._currentCulture = currentCulture;
			this._sheet = sheet;
			this._tbl = tbl;

			this.UseApostropheInFrontOfStrings = true;
			this.MaxTextLength = -1;
			this.LocalizeFormulae = false;
			_columnCount = 0;
			_currentRow = -1;
			this.Columns = new List<RowsetColumn>();
			this.Rows = new List<object[]>();
		}

		#endregion

		#region Public Methods

		public override void OnBegin()
		{
			if (this.LocalizeFormulae)
				_ssc = new SpreadsheetCommon(this._sheet.Workbook.CurrentCulture);
		}

		public int ColumnCount => _columnCount;

		protected virtual int DataColumnCount => ColumnCount;

		/// <summary>
		/// Derived from the last row number seen, so row numbers 0 to 4 give 5.
		/// </summary>
		public int RowCount => _currentRow + 1;

		public override void OnHeader(RowsetColumn Column)
		{
			this.Columns.Add(Column);
		}

		public override void OnAfterHeaders()
		{
			// The identity mapping must exist before InsertCalculatedColumns, because InsertColumn
			// shifts it; _columnCount is set afterwards so it includes inserted columns.
			columnMapping = new int[Columns.Count];
			for (var i = 0; i < columnMapping.Length; i++)
				columnMapping[i] = i;

			InsertCalculatedColumns();

			_columnCount = this.Columns.Count;
		}

		protected virtual void InsertCalculatedColumns()
		{
			if (_tbl is null || _tbl.ClientCalculations.Count == 0)
				return;

			foreach (var calc in _tbl.ClientCalculations)
			{
				// A calculation whose linked column is not found is skipped, and each later
				// calculation sees the columns inserted by earlier ones.
				var linkedColIdx = this.Columns.FindIndex(col => col.FieldName == calc.LinkedColumn);

				if (linkedColIdx != -1)
				{
					// Example: linked column at 2 with InsertBefore false gives 3; if
					// Columns.Count is 3 the column is appended with index 3.
					var insertAtIndex = calc.InsertBefore ? linkedColIdx : linkedColIdx + 1;
					if (insertAtIndex >= this.Columns.Count) //insert as last column
					{
						var newcol = new CalculatedRowsetColumn(calc.Guid, this.Columns.Count, calc.Guid.ToString(), calc.Title, DataTypes.String);
						AddColumn(newcol);
					}
					else
					{
						var newcol = new CalculatedRowsetColumn(calc.Guid, insertAtIndex, calc.Guid.ToString(), calc.Title, DataTypes.String);
						InsertColumn(insertAtIndex, newcol);
					}
				}
			}
		}

		protected virtual void AddColumn(RowsetColumn newCol)
		{
			this.Columns.Add(newCol);
		}

		protected virtual void InsertColumn(int insertAtIndex, RowsetColumn newCol)
		{
			this.Columns.Insert(insertAtIndex, newCol);
			// Every column after the insertion point gets its Index raised by one so indexes keep
			// following list positions.
			for (var i = insertAtIndex + 1; i < this.Columns.Count; ++i)
			{
				var col = this.Columns[i];
				this.Columns[i] = col.CloneWithNewIndex(col.Index + 1);
			}

			UpdateColumnMapping(insertAtIndex);
		}

		protected virtual void UpdateColumnMapping(int insertAtIndex)
		{
			// Example: mapping [0,1,2,3] with an insert at 2 becomes [0,1,3,4], leaving slot 2 for
			// the calculated column, which no OnData call fills.
			for (var i = 0; i < columnMapping.Length; i++)
			{
				if (columnMapping[i] >= insertAtIndex)
					columnMapping[i]++;
			}
		}

		public override void OnData(int Column, int Row, double? Value)
		{
			CheckRow(Row);
			_rowValues[columnMapping[Column]] = (Value == null ? (object)null : Value.Value);
		}

		public override void OnData(int Column, int Row, string Value)
		{
			CheckRow(Row);
			if (Value != null)
			{
				// The apostrophe and formula localisation exclude each other: with the apostrophe
				// on, a leading '=' is written as text.
				if (this.UseApostropheInFrontOfStrings)
					Value = "'" + Value;
				else if (this.LocalizeFormulae && Value.FirstOrDefault() == '=')
					Value = _ssc.LocalizeFormula(Value);

				// The apostrophe counts towards the limit, so with MaxTextLength 5 "abcdef"
				// becomes "'abcd".
				if (this.MaxTextLength != -1 && Value.Length > this.MaxTextLength)
					Value = Value.Substring(0, this.MaxTextLength);
			}
			_rowValues[columnMapping[Column]] = Value;
		}

		public override void OnData(int Column, int Row, DateTime? Value)
		{
			CheckRow(Row);
			try
			{
				// ToOADate throws OverflowException for dates outside the OLE Automation range;
				// such cells are stored as null.
				_rowValues[columnMapping[Column]] = (Value == null ? (object)null : Value.Value.ToOADate());
			}
			catch (OverflowException)
			{
				_rowValues[columnMapping[Column]] = null;
			}
		}

		public override void OnData(int Column, int Row, bool? Value)
		{
			CheckRow(Row);
			_rowValues[columnMapping[Column]] = (Value == null ? (object)null : Value.Value);
		}

		private void CheckRow(int Row)
		{
			if (Row != _currentRow)
			{
				if (_rowValues != null)
					this.Rows.Add(_rowValues);

				// Sized by DataColumnCount, which subclasses can set apart from ColumnCount.
				_rowValues = new object[DataColumnCount];
				_currentRow = Row;
			}
		}

		public List<string[]> CellFormats { get; private set; }

		public override void OnDataFormat(List<string[]> cellFormats)
		{
			CellFormats = cellFormats;
		}

		public override void OnAfterData()
		{
			// Without this flush the final row would never be added, since no later row number
			// arrives to trigger CheckRow.
			if (_rowValues != null)
				this.Rows.Add(_rowValues);
		}

		#endregion
	}

	/// <summary>
	/// Rebuilds the columns after a business table template. Row arrays keep the raw incoming
	/// column count and an identity mapping, while Columns describes the output layout.
	/// </summary>
	public class BusinessTableTemplateSerialiserHandler : TableSerialiserHandler
	{
		protected int _dataColumnCount;
		protected override int DataColumnCount => _dataColumnCount;

		protected BusinessTableTemplate Template => _tbl.BusinessTableTemplate;


		public BusinessTableTemplateSerialiserHandler(CultureInfo currentCulture, Worksheet sheet, Table tbl)
			: base(currentCulture, sheet, tbl)
		{
		}


		protected override void InsertCalculatedColumns()
		{
			// Captured before Columns is replaced, so row arrays hold one slot per incoming
			// column.
			_dataColumnCount = this.Columns.Count;

			List<RowsetColumn> output = new List<RowsetColumn>();
			int columnIndex = 0;
			bool outputAddedValueColumn = false;
			// Each header column must be a BusinessTableTemplateRowsetColumn, or the cast throws
			// InvalidCastException.
			foreach (BusinessTableTemplateRowsetColumn colValue in this.Columns)
			{
				var templateColumn = Template.Columns[colValue.TemplateColumn];
				var fieldName = templateColumn?.Name?.Value;
				var calculationGuid = templateColumn is not null && templateColumn.Type == BusinessTableTemplateColumn.Types.ColumnValue ?  templateColumn.Guid.ToString() : null;

				if (templateColumn is not null && templateColumn.Type == BusinessTableTemplateColumn.Types.ColumnValue && templateColumn.ChartType != null)
				{
					// If the helper reports that chart data goes in the previous column, a
					// title-less copy of the data column comes first; otherwise a spacer may
					// precede the chart.
					if (BusinessTableTemplateDisplayHelper.InsertChartDataInPreviousColumn(Template, templateColumn, columnIndex))
					{
						output.Add(colValue.CloneWithNewIndexAndCaption(columnIndex++, (string)null)); //data column with no title
					}
					else if (Template.SpacerColumns)
					{
						// No spacer is placed before the first output column.
						if (columnIndex != 0)
							output.Add(new SpacerRowsetColumn(columnIndex++)); //spacer column using up previous column index
					}

					//New chart column
					output.Add(new InCellChartRowsetColumn(columnIndex++, calculationGuid, fieldName, colValue));
				}
				else
				{
					// In the tabular layout only the first row member column is output; later row
					// member columns are skipped.
					if(_tbl.Layout == MultidimensionalLayouts.Tabular && templateColumn.Type == BusinessTableTemplateColumn.Types.RowMember)
					{
						//Multiple row axis so just need to use one field in compact
						if (outputAddedValueColumn)
							continue;
						outputAddedValueColumn = true;
					}

					if (Template.SpacerColumns)
					{
						if (columnIndex != 0)
							output.Add(new SpacerRowsetColumn(columnIndex++)); //spacer column using up previous column index
					}

					// Example with spacers on and three plain columns: indexes 0, spacer 1, 2,
					// spacer 3, 4.
					output.Add(colValue.CloneWithNew(columnIndex++, 
						calculationGuid, fieldName));
				}
			}
			this.Columns.Clear();
			this.Columns.AddRange(output);

			// Client calculations are then inserted into the rebuilt list through the AddColumn
			// and InsertColumn overrides below.
			base.InsertCalculatedColumns();
		}

		protected override void AddColumn(RowsetColumn newCol)
		{
			// With spacers, an appended calculation gets a spacer first: with Count 5, the spacer
			// takes index 5 and the calculation 6.
			if (!Template.SpacerColumns)
				this.Columns.Add(newCol);
			else
			{
				var spacerCol = new SpacerRowsetColumn(newCol.Index);
				base.AddColumn(spacerCol);

				//add the new column after the spacer
				newCol = newCol.CloneWithNewIndex(newCol.Index + 1);
				base.AddColumn(newCol);
			}
		}

		protected override void InsertColumn(int insertAtIndex, RowsetColumn newCol)
		{
			if (!Template.SpacerColumns)
				base.InsertColumn(insertAtIndex, newCol);
			else
			{
				var calc = newCol as CalculatedRowsetColumn;
				// For InsertBefore, inserting the spacer and then the column at the same index
				// pushes the spacer right: at index 4 the calculation lands at 4 and the spacer at
				// 5.
				if (calc is not null && _tbl.ClientCalculations[calc.CalculationGuid].InsertBefore)
				{
					//insert a spacer, then our new column in front of it
					var spacerCol = new SpacerRowsetColumn(newCol.Index);
					base.InsertColumn(insertAtIndex, spacerCol);

					base.InsertColumn(insertAtIndex, newCol);
				}
				else
				{
					//insert after, so add with a spacer

					var spacerCol = new SpacerRowsetColumn(newCol.Index);
					// When inserting after, the spacer takes the index and the calculation goes
					// one position past it.
					base.InsertColumn(insertAtIndex, spacerCol);

					//add the new column after the spacer
					newCol = newCol.CloneWithNewIndex(newCol.Index + 1);
					insertAtIndex++;

					base.InsertColumn(insertAtIndex, newCol);
				}
			}
		}

		/// <summary>
		/// The mapping stays identity because row arrays keep incoming column order here.
		/// </summary>
		protected override void UpdateColumnMapping(int insertAtIndex)
		{
			//Do nothing, do all via the overrides as we also have to deal with the extra columns
		}
	}

	/// <summary>
	/// Compact layout: all row member columns share one output slot, and for each row only the
	/// member selected for that row writes into it.
	/// </summary>
	public class BusinessTableTemplateCompactSerialiserHandler : BusinessTableTemplateSerialiserHandler
	{
		public BusinessTableTemplateCompactSerialiserHandler(CultureInfo currentCulture, Worksheet sheet, Table tbl)
			: base(currentCulture, sheet, tbl)
		{
		}

		int _firstRowMemberOutputIndex;
		int[] _memberColumnToMemberIndex;
		List<int> _memberToWriteByTuple;

		protected override void InsertCalculatedColumns()
		{
			//In compact tables we output a single row column (as its combined), with other columns empty if not applicable

			int firstRowMemberTemplateIndex = Template.Columns.FindIndex(col => col.Type == BusinessTableTemplateColumn.Types.RowMember);
			// Counts the row member columns after the first one; template types [Row, Row, Value]
			// give first index 0 and a count of 1.
			int rowMemberCount = Template.Columns.Where((col, idx) => idx > firstRowMemberTemplateIndex && col.Type == BusinessTableTemplateColumn.Types.RowMember).Count();

			// Runs before the base override, so columnMapping is still the identity map from
			// OnAfterHeaders and is indexed by template position.
			_firstRowMemberOutputIndex = columnMapping[firstRowMemberTemplateIndex];
			
			//Setup the column to member index map as the columns may not be in order
			int memberIndex = 0;
			_memberColumnToMemberIndex = new int[Template.Columns.Count];
			_memberColumnToMemberIndex[firstRowMemberTemplateIndex] = memberIndex++;

			for (int templateIndex = 0; templateIndex < Template.Columns.Count; ++templateIndex)
			{
				if (templateIndex <= _firstRowMemberOutputIndex)
					continue;
				if (Template.Columns[templateIndex].Type == BusinessTableTemplateColumn.Types.RowMember)
				{
					// Example [Row, Row, Value, Value]: the mapping becomes [0,0,1,2] and member
					// indexes are 0 and 1.
					columnMapping[templateIndex] = _firstRowMemberOutputIndex; //just overwrite above it, don't insert below
					_memberColumnToMemberIndex[templateIndex] = memberIndex++;
				}
				else
				{
					columnMapping[templateIndex] -= rowMemberCount;
				}
			}

			base.InsertCalculatedColumns();
			// Applied after the base call because the base sets _dataColumnCount to the column
			// count.
			_dataColumnCount -= rowMemberCount;
		}

		public override void OnBeforeData()
		{
			// Gives, for each row number, the member index whose value belongs in the shared slot;
			// it is read before any data arrives.
			_memberToWriteByTuple = _tbl.CompactLayoutInfo[TalmeVio.Data.ReportDefinition.Axes.Rows].MemberToWriteByTuple;
			base.OnBeforeData();
		}

		public override void OnData(int Column, int Row, string Value)
		{
			//override to not send empty values, rely on the storage being null by default
			if (columnMapping[Column] == _firstRowMemberOutputIndex)
			{
				// Members not chosen for this row are dropped so they cannot overwrite the shared
				// slot, which stays null if none match.
				var member = _memberColumnToMemberIndex[Column];
				var tupleMemberIndex = _memberToWriteByTuple[Row];
				if (member == tupleMemberIndex)
					base.OnData(Column, Row, Value);
			}
			else
				base.OnData(Column, Row, Value);
		}
	}

	/// <summary>
	/// Wraps another handler: it holds back headers, matches them to template columns and forwards
	/// them with a column map.
	/// </summary>
	class TableTemplateAdjustingRowsetReaderHandler : ColumnAdjustingRowsetReaderHandler
	{
		#region Variables

		Table _tbl;
		List<RowsetColumn> _originalColumns;
		List<RowsetColumn> _outputColumns;

		#endregion

		#region Initialise

		/// <summary>
		/// No map is passed yet; the real one is set in OnAfterHeaders, once all headers are known.
		/// </summary>
		public TableTemplateAdjustingRowsetReaderHandler(RowsetReaderHandler originalHandler, Table tbl)
			: base(originalHandler, (int[])null)
		{
			_tbl = tbl;
		}

		#endregion

		#region Base class overrides

		/// <summary>
		/// Headers are buffered here rather than forwarded; the base's OnBeforeHeaders is deferred
		/// until OnAfterHeaders.
		/// </summary>
		public override void OnBeforeHeaders()
		{
			_originalColumns = new List<RowsetColumn>();
		}

		public override void OnHeader(RowsetColumn Column)
		{
			_originalColumns.Add(Column);
		}

		int[] GetTemplateColumnMap()
		{
			//Update our cloned list
			_outputColumns = _originalColumns.ToList();

			// Original columns matched by no template column keep -1.
			var map = new int[_originalColumns.Count];
			for (int i = 0; i < map.Length; i++)
				map[i] = -1;

			int outIndex = 0;
			//Map all the column into our template columns
			int origIndexStart = 0;
			// Each value template column claims a contiguous run of original columns, scanning
			// only after the previous match so no column is claimed twice.
			foreach (BusinessTableTemplateColumn col in _tbl.BusinessTableTemplate.Columns)
			{
				if (col.Type == BusinessTableTemplateColumn.Types.ColumnValue)
				{
					//Need to find one or more columns that match this template
					bool hasMatched = false;
					for (int i = origIndexStart; i < map.Length; ++i)
					{
						if (ColumnIsFromTemplateColumn(_originalColumns[i], col))
						{
							map[i] = outIndex++;
							_outputColumns[i] = new BusinessTableTemplateRowsetColumn(_outputColumns[i], col.Guid);
							origIndexStart = i + 1;
							hasMatched = true;
						}
						else if (hasMatched)
						{
							// Example: if columns 2 and 3 match and column 4 does not, the run
							// stops and the next template column scans from 4.
							break;//Only expecting a rank of column value columns, so break out once we have found some and stopped matching
						}
					}
				}
				else
				{
					//Must be just one row column for the rank
					map[col.RowMemberIndex] = outIndex++;
					_outputColumns[col.RowMemberIndex] = new BusinessTableTemplateRowsetColumn(_outputColumns[col.RowMemberIndex], col.Guid);
				}
			}

			return map;
		}

		bool ColumnIsFromTemplateColumn(RowsetColumn column, BusinessTableTemplateColumn template)
		{
			//If we have the unique name as part of the column name then it will have come from this template column
			return column.FieldName.Contains(template.Guid.ToString());
		}

		public override void OnAfterHeaders()
		{
			var map = GetTemplateColumnMap();

			base.SetColumnMap(map);

			// The wrapped handler sees the start of headers only now, after the map is set, and
			// then receives every original column in original order.
			base.OnBeforeHeaders();

			foreach(var col in _outputColumns)
				base.OnHeader(col);

			base.OnAfterHeaders();
		}

		#endregion
	}

}
