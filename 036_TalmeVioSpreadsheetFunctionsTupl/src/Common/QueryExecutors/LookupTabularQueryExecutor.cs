/*
 * Builds a tabular report for one batch of lookup tuples and runs it through the data engine.
 * CreateQuery sorts the query's columns by the flags from IdentifyCommonMembers. Flagged columns
 * become single-value where filters taken from the first tuple. The other columns become select
 * columns filtered to the distinct values in the batch, and measure columns follow them. It also
 * maps a key built from each tuple's unflagged members and measure to the cell references that
 * asked for it. _commonMems is set in CreateQuery and read by SelectMappingIsEmpty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;

using Connection = TalmeVio.Data.Connection;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors
{
	internal class LookupTabularQueryExecutor : SpreadsheetFunctions.QueryExecutors.LookupTabularQueryExecutor
	{
		/// <summary>
		/// One flag per query column, true where the column is common to the batch. It is filled at
		/// the start of CreateQuery.
		/// </summary>
		private bool[] _commonMems;

		internal LookupTabularQueryExecutor(LookupTabularQuery lq)
			: base(lq)
		{
		}

		/// <summary>
		/// TupleCount must be computed first, because CreateQuery loops over that many tuples from
		/// StartIndex. The executor passes itself to the engine as the reader target, and any
		/// exception is recorded on the query rather than thrown.
		/// </summary>
		public override void ExecuteReader(DataEngine dataEngine, Connection conn)
		{
			string queryStr = null;
			try
			{
				CalculateTupleCount();
				TabularReport query = CreateQuery(dataEngine, conn);

				dataEngine.ExecuteQueryReader(query, this);

			}
			catch (System.Exception ex)
			{
				LookupTabularQuery.SetException(queryStr, ex);
			}
		}

		protected TabularReport CreateQuery(DataEngine de, Connection conn)
		{
			_commonMems = IdentifyCommonMembers(de, conn);

			var tabularReport = new TabularReport
			{
				Connection = conn,
			};

			// where holds one value per common column. select holds a set per other column and
			// null for common ones, and the loop never reads those null entries.
			var where = new object[_commonMems.Length];
			var select = _commonMems.Select(
				common =>
				{
					if (!common)
					{
						return new HashSet<object>();
					}
					else
					{
						return null;
					}
				}).ToArray();

			_memberToCellRefMapper = new Dictionary<string, List<string>>(
				ApplicationCache.GetUniqueNameComparer(conn.Type, Schemas.Members));

			for (int i = 0; i < this.TupleCount; ++i)
			{
				var sb = new StringBuilder(100);

				var tuple = LookupTabularQuery.Tuples[this.StartIndex + i];
				for (int j = 0; j < LookupTabularQuery.ColumnNames.Length; ++j)
				{
					var mem = tuple[j];
					// Example: columns Region and Year, with Region common, and tuples (East,
					// 2020) and (East, 2021). where[0] becomes East from the first tuple, and
					// select[1] collects {2020, 2021}. Each key is the year, the separator and
					// that tuple's measure. A repeated year adds nothing to the set.
					if (!_commonMems[j])
					{
						select[j].Add(mem);

						sb.Append(mem.ToString() + MemberSeperator);
					}
					else if (i == 0)
					{
						where[j] = mem;
					}	
				}

				sb.Append(LookupTabularQuery.TupleMeasures[this.StartIndex + i]);
				var mapperKey = sb.ToString();

				// Tuples that give the same key share one list, so one result row can answer
				// several cells.
				List<string> cellRefs;
				if (!_memberToCellRefMapper.TryGetValue(mapperKey, out cellRefs))
				{
					cellRefs = new List<string>();
					_memberToCellRefMapper.Add(mapperKey, cellRefs);
				}
				cellRefs.Add(this.LookupTabularQuery.CellRefs[this.StartIndex + i]);
			}

			// The overload is picked by static type: where[i] is object and gets a single-value
			// filter, while select[i] is a HashSet and gets an array filter.
			for (int i = 0; i < LookupTabularQuery.ColumnNames.Length; ++i)
			{
				if (_commonMems[i])
				{
					var col = CreateMemberColumnWithFilter(de, conn, i, where[i]);
					tabularReport.WhereColumns.Add(col);
				}
				else
				{
					var col = CreateMemberColumnWithFilter(de, conn, i, select[i]);
					tabularReport.SelectColumns.Add(col);
				}
			}

			// Member select columns come first, so measure columns start at this index in each
			// row.
			_firstMeasureColumnIndex = tabularReport.SelectColumns.Count;
			foreach (var measure in _measures)
			{
				var col = GetMeasureColumn(de, conn, measure);
				tabularReport.SelectColumns.Add(col);
			}

			return tabularReport;
		}

		private Column CreateMemberColumnWithFilter(DataEngine de, Connection conn,
			int colIdx, object objVal)
		{
			var col  = CreateMemberColumn(de, conn, LookupTabularQuery.ColumnNames[colIdx]);

			IFilterItem filter;

			// Any column type other than numeric, date or boolean is filtered as a string.
			switch (LookupTabularQuery.ColumnTypes[colIdx])
			{
				case DataTypes.Numeric:
					filter = new DoubleFilterItem(new DoubleVariable(ObjectToDouble(de.CurrentCulture, objVal)));
					break;
				case DataTypes.DateTime:
					filter = new DateTimeFilterItem(new DateTimeVariable(
						ObjectToDateTime(de.CurrentCulture, objVal)));
					break;
				case DataTypes.Boolean:
					filter = new BoolFilterItem(new BoolVariable(
						ObjectToBool(de.CurrentCulture, objVal)));
					break;
				default:
					filter = new StringFilterItem(new StringVariable(
						ObjectToString(de.CurrentCulture, objVal)));
					break;
			}

			col.Function = new TableFilter { Filter = filter };

			return col;
		}

		private Column CreateMemberColumnWithFilter(DataEngine de, Connection conn,
			int colIdx, HashSet<object> objVals)
		{
			var col = CreateMemberColumn(de, conn, LookupTabularQuery.ColumnNames[colIdx]);

			IFilterItem filter;

			switch (LookupTabularQuery.ColumnTypes[colIdx])
			{
				case DataTypes.Numeric:
					filter = new DoubleArrayFilterItem(new DoubleArrayVariable(objVals
						.Select(o => ObjectToDouble(de.CurrentCulture, o)).ToArray()));
					break;
				case DataTypes.DateTime:
					filter = new DateTimeArrayFilterItem(new DateTimeArrayVariable(objVals
						.Select(o => ObjectToDateTime(de.CurrentCulture, o)).ToArray()));
					break;
				case DataTypes.Boolean:
					filter = new BoolArrayFilterItem(new BoolArrayVariable(objVals
						.Select(o => ObjectToBool(de.CurrentCulture, o)).ToArray()));
					break;
				default:
					filter = new StringArrayFilterItem(new StringArrayVariable(objVals
						.Select(o => ObjectToString(de.CurrentCulture, o)).ToArray()));
					break;
			}

			col.Function = new TableFilter { Filter = filter };

			return col;
		}

		/// <summary>
		/// A value already of the target type passes through, and any other value is turned to a
		/// string and parsed with the engine's culture.
		/// </summary>
		private static double ObjectToDouble(CultureInfo cc, object objVal)
		{
			double val;
			if (objVal is double)
				val = (double)objVal;
			else
				val = DataTypeConversion.DoubleFromString(cc, objVal != null ? objVal.ToString() : null, null);
			return val;
		}

		private static DateTime ObjectToDateTime(CultureInfo cc, object objVal)
		{
			DateTime val;
			if (objVal is DateTime)
				val = (DateTime)objVal;
			else
				val = DataTypeConversion.DateTimeFromString(cc, objVal != null ? objVal.ToString() : null, null);
			return val;
		}

		private static bool ObjectToBool(CultureInfo cc, object objVal)
		{
			bool val;
			if (objVal is bool)
				val = (bool)objVal;
			else
				val = DataTypeConversion.BooleanFromString(cc, objVal != null ? objVal.ToString() : null, null);
			return val;
		}

		/// <summary>
		/// Formattable values use the given culture, so 1.5 under a comma-decimal culture becomes
		/// 1,5. A null value gives null.
		/// </summary>
		private static string ObjectToString(CultureInfo cc, object objVal)
		{
			var formattable = objVal as IFormattable;
			return formattable != null ? formattable.ToString(null, cc) : (objVal != null ? objVal.ToString() : null);
		}

		/// <summary>
		/// Table and column names come from GetColumnFromName, which subclasses can override.
		/// </summary>
		protected virtual Column CreateMemberColumn(DataEngine de, Connection conn, string colName)
		{
			var colDetails = GetColumnFromName(de, conn, colName);
			return
				de.InitTableColumn(conn, colDetails["XL3_TABLE_NAME"], colDetails["XL3_COLUMN_NAME"]);
		}

		protected virtual Dictionary<string, string> GetColumnFromName(DataEngine de, Connection conn, string colName)
		{
			return de.GetTableColumn(conn, colName);
		}

		protected virtual MeasureColumn GetMeasureColumn(DataEngine de, Connection conn, string colName)
		{
			return new Measure(null, colName);
		}

		/// <summary>
		/// This depends on _commonMems, so it reflects the last CreateQuery call.
		/// </summary>
		protected override bool SelectMappingIsEmpty
		{
			get { return TwoPassQuery<object>.AllHiersCommon(_commonMems); }
		}
	}
}
