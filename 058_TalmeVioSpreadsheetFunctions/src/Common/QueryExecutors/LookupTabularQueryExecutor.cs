using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.Common.QueryExecutors
{
	/// <summary>
	/// To execute lookup queries that use tabular sources.
	/// </summary>
	/// <remarks>
	/// <para>This handles the two pass of a <see cref="LookupTabularQuery"/>, using an instance of a <see cref="TabularReport"/>.</para>
	/// <para>Unlike the cube query executer, the concept of nonempty selection is simpler because where conditions
	/// can be passed to the source cube instead of being filtered in code.</para>
	/// <para>If selection is used, members defined there are passed to the tabular report as continues to be done for cube sources.</para>
	/// </remarks>
	internal class LookupTabularQueryExecutor : SpreadsheetFunctions.QueryExecutors.LookupTabularQueryExecutor
	{
		/// <summary>
		/// One flag per lookup column: true when every tuple in the batch shares the same member
		/// there, so it becomes a where filter instead of a selected column.
		/// </summary>
		bool[] _commonMems;

		internal LookupTabularQueryExecutor(LookupTabularQuery lq)
			: base(lq)
		{
		}
		
		public override void ExecuteReader(DataEngine dataEngine, Connection conn)
		{
			// Never assigned here, so the exception is reported with a null query text.
			string XLQueryText = null;
			try
			{
				// Must run before CreateQuery, which loops over TupleCount tuples starting at
				// StartIndex.
				CalculateTupleCount();
				
				var query = CreateQuery(dataEngine, conn);
				
				dataEngine.ExecuteQueryReader(query, this);
			}
			// could be exception in any of the calls - but we need the XL set to return
			// so catch any and convert to a user friendly form 
     		catch (Exception ex)
			{
				// The exception is stored on the query rather than rethrown, so the remaining
				// queries in the batch still run and the affected cells show the error.
				this.LookupTabularQuery.SetException(XLQueryText, ex);
			}
		}


		/// <summary>
		/// Creates the query needed to get the data required to populate the formula cells
		/// </summary>
		/// <returns>The report needed to send to get the data..</returns>
		protected TabularReport CreateQuery(DataEngine de, Connection conn)
		{
			// Must be set before any tuple is read, because it decides which columns feed the cell
			// key and which become where filters.
			_commonMems = IdentifyCommonMembers(de, conn);

			var rep = new TabularReport() { Connection = conn };
			// For common columns only the value from the first tuple is kept; by definition the
			// other tuples hold the same value.
			object[] firstUniqueMems = new object[_commonMems.Length];
			// Common columns get a null slot, so only non-common columns may be added to.
			var uniqueMemValues = _commonMems.Select(common => common ? null : new HashSet<object>()).ToArray();
			// Keys are compared with the connection's member-name comparer, so members that differ
			// only in ways that comparer ignores map to the same cells.
			_memberToCellRefMapper = new Dictionary<string, List<string>>(ApplicationCache.GetUniqueNameComparer(conn.Type, Schemas.Members));
						
			// get the unique values for each unique column, and create a dict for fast tuple to 
			// formula cell lookup later
			// do this by just using sets [of object arrays] this makes it easy just to add the tuple.
			for (int idx = 0; idx < TupleCount; idx++)
			{
				var sb = new StringBuilder(100);
				var tuple = LookupTabularQuery.Tuples[StartIndex + idx];
				for (int mcol = 0; mcol < LookupTabularQuery.ColumnNames.Length; mcol++)
				{
					var mem = tuple[mcol];
					if (!_commonMems[mcol])
					{
						uniqueMemValues[mcol].Add(mem);
						// The key holds only the non-common members plus the measure; common
						// members are the same for every tuple and would add nothing. For members
						// A and B with measure M the key is "A" + sep + "B" + sep + "M".
						sb.Append(mem.ToString() + MemberSeperator);
					}
					else if (idx == 0)
						firstUniqueMems[mcol] = mem;
				}

				// measures must not be "sets" as they are all all aggregated into a single row.
				sb.Append(LookupTabularQuery.TupleMeasures[StartIndex + idx]);
				var key = sb.ToString();
				// Several formula cells can ask for the same tuple, so each key maps to a list of
				// cell refs and one result row fills all of them.
				if (!_memberToCellRefMapper.TryGetValue(key, out var cellList))
				{
					cellList = new List<string>();
					_memberToCellRefMapper.Add(key, cellList);
				}

				cellList.Add(LookupTabularQuery.CellRefs[StartIndex + idx]);
			}

			for (int colIdx = 0; colIdx < LookupTabularQuery.ColumnNames.Length; colIdx++)
			{
				if (_commonMems[colIdx])
				{
					// A common column filters on its single value and is not returned, so it takes
					// no space in the result rows.
					var col = CreateMemberColumnWithFilter(de, conn, colIdx, firstUniqueMems[colIdx]);
					rep.WhereColumns.Add(col);
				}
				else
				{
					// A non-common column is selected and filtered to the set of values the batch
					// needs, so the source returns only the rows the cells ask for.
					var col = CreateMemberColumnWithFilter(de, conn, colIdx, uniqueMemValues[colIdx]);
					rep.SelectColumns.Add(col);
				}
			}

			// Result rows hold the member columns first, then the measures; reading maps rows back
			// to cells using this boundary.
			_firstMeasureColumnIndex = rep.SelectColumns.Count;

			foreach (var colName in _measures)
			{
				var col = GetMeasureColumn(de, conn, colName);
				rep.SelectColumns.Add(col);
			}

			return rep;
		}

		private Column CreateMemberColumnWithFilter(DataEngine de, Connection conn, int colIdx, object objVal)
		{
			var col = CreateMemberColumn(de, conn, LookupTabularQuery.ColumnNames[colIdx]);
			IFilterItem filterItem;
			switch (LookupTabularQuery.ColumnTypes[colIdx])
			{
				case DataTypes.Numeric:
					// Values arrive as objects of mixed types, so each is converted to the
					// column's data type under the engine's culture before it becomes a filter.
					filterItem = new DoubleFilterItem(new DoubleVariable(ObjectToDouble(de.CurrentCulture, objVal)));
					break;

				case DataTypes.TimeData:
					filterItem = new DateTimeFilterItem(new DateTimeVariable(ObjectToDateTime(de.CurrentCulture, objVal)));
					break;

				case DataTypes.Boolean:
					filterItem = new BoolFilterItem(new BoolVariable(ObjectToBool(de.CurrentCulture, objVal)));
					break;

				// Any type not listed, text included, is filtered as a string.
				default:  // text
					filterItem = new StringFilterItem(new StringVariable(ObjectToString(de.CurrentCulture, objVal)));
					break;
			}
			col.Function = new TableFilter { Filter = filterItem }; 
			return col;
		}

		private Column CreateMemberColumnWithFilter(DataEngine de, Connection conn, int colIdx, HashSet<object> objVals)
		{
			var col = CreateMemberColumn(de, conn, LookupTabularQuery.ColumnNames[colIdx]);
			IFilterItem filterItem;
			switch (LookupTabularQuery.ColumnTypes[colIdx])
			{
				case DataTypes.Numeric:
					filterItem = new DoubleArrayFilterItem(new DoubleArrayVariable(objVals.Select(o => ObjectToDouble(de.CurrentCulture, o)).ToArray()));
					break;

				case DataTypes.TimeData:
					filterItem = new DateTimeArrayFilterItem(new DateTimeArrayVariable(objVals.Select(o => ObjectToDateTime(de.CurrentCulture, o)).ToArray()));
					break;

				case DataTypes.Boolean:
					filterItem = new BoolArrayFilterItem(new BoolArrayVariable(objVals.Select(o => ObjectToBool(de.CurrentCulture, o)).ToArray()));
					break;

				default:  // text
					filterItem = new StringArrayFilterItem(new StringArrayVariable(objVals.Select(o => ObjectToString(de.CurrentCulture, o)).ToArray()));
					break;
			}
			col.Function = new TableFilter { Filter = filterItem };
			return col;
		}

		private static double ObjectToDouble(CultureInfo cc, object objVal) => objVal is double d ? d : DataTypeConversion.DoubleFromString(cc, objVal?.ToString());

		private static DateTime ObjectToDateTime(CultureInfo cc, object objVal) => objVal is DateTime dt ? dt : DataTypeConversion.DateTimeFromString(cc, objVal?.ToString());

		private static bool ObjectToBool(CultureInfo cc, object objVal) => objVal is bool b ? b : DataTypeConversion.BooleanFromString(cc, objVal?.ToString());

		/// <summary>
		/// Formattable values such as numbers and dates are written in the engine's culture, so the
		/// text matches how the source stores them.
		/// </summary>
		private static string ObjectToString(CultureInfo cc, object objVal) => objVal is IFormattable f ? f.ToString(null, cc) : objVal?.ToString();

		/// <summary>
		/// Get the DataIQ3 column for the given format column name.
		/// </summary>
		protected virtual Column CreateMemberColumn(DataEngine de, Connection conn, string colName)
		{
			var dict = GetColumnFromName(de, conn, colName);
			var col = de.InitTableColumn(conn, dict["XL3_TABLE_NAME"], dict["XL3_COLUMN_NAME"]);
			return col;
		}

		/// <summary>
		/// Get the values from the schema for the format column name.
		/// </summary>
		protected virtual Dictionary<string, string> GetColumnFromName(DataEngine de, Connection conn, string colName)
		{
			return de.GetTableColumn(conn, colName);
		}

		/// <summary>
		/// Get the DataIQ3 measure column from which the result for the given format column will be generated.
		/// </summary>
		protected virtual MeasureColumn GetMeasureColumn(DataEngine de, Connection conn, string colName)
		{
			return new Measure(null, colName);
		}

		/// <summary>
		/// When every column is common there are no selected members to map, so the selection
		/// mapping counts as empty.
		/// </summary>
		protected override bool SelectMappingIsEmpty => TwoPassQuery<object>.AllHiersCommon(_commonMems);
	}
}
