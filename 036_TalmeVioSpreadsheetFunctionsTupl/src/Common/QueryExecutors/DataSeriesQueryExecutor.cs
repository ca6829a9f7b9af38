/*
 * Runs a data series query as one report and returns an array of values for each tuple.
 * ExecuteReader puts hierarchies whose member is the same in every tuple into filters and lets
 * subclasses add columns and row tuples. It then runs the report with this object as the reader
 * handler. The callbacks depend on their order: axes are counted, a rows-by-columns grid is
 * allocated, cells are placed in it, and each row is then stored in Results under its tuple's cell
 * reference.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors
{
	internal abstract class DataSeriesQueryExecutor : QueryReaderHandler
	{
		protected DataSeriesQuery query;

		int[] _axisSizes;
		int[] _axisTotalSizes;
		/// <summary>
		/// Indexed [row][column]; it keeps one row even when the rows axis is empty.
		/// </summary>
		double?[][] _results;
		
		public DataSeriesQueryExecutor(DataSeriesQuery query)
		{
			this.query = query;
		}

		/// <summary>
		/// Must be assigned before the reader runs, because OnAfterCells writes into it without
		/// creating it.
		/// </summary>
		public Dictionary<string, double?[]> Results { get; set; }

		protected abstract void AddColumns(DataEngine dataEngine, Report rep);
		protected abstract void AddRowTuples(DataEngine dataEngine, Report rep, bool[] CommonMems);

		internal void ExecuteReader(DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers, IDictionary<string, CalcMemberFunctionBase> calcMembers)
		{
			bool[] CommonMems = query.IdentifyCommonMembers();
			bool AllCommon = DataSeriesQuery.AllHiersCommon(CommonMems);
			DataSeriesQuery.AllHiersDifferent(CommonMems);

			Report rep = dataEngine.BuildReport(conn, true);

			AddColumns(dataEngine, rep);

			for (int i = 0; i < CommonMems.Length; i++) // Loop round the tuple parts
			{
				if (CommonMems[i]) // Where all tuples have the same element for a hierarchy, we add this as a where clause
				{
					AddWhereClause(dataEngine, rep, i);
				}
			}

			if (AllCommon == false)
			{
				// If all hierarchies are common to all rows, then the load query will return a single position for each hierarchy.
				// We need to evaluate this as we go through the sheet.

				AddRowTuples(dataEngine, rep, CommonMems);
			}

			dataEngine.ExecuteQueryReader(rep, this);
		}

		/// <summary>
		/// Add a CommonMember filter to the report
		/// </summary>
		private void AddWhereClause(DataEngine dataEngine, Report rep, int index)
		{
			// A common index holds the same member in every tuple, so reading it from the first
			// tuple is enough.
			string[] OneTup = query.Tuples[0];
			var mem = dataEngine.InitMember(rep.Connection, OneTup[index]);
			string hierName = dataEngine.GetMemberProp(rep.Connection, mem.UniqueName, "HIERARCHY_UNIQUE_NAME");
			var dimen = rep.FindDimension(hierName);

			dimen.MemberSelections.Add(new MemberSelection(mem, MemberSelectionType.Member, 0));

			dimen.Move(Axes.Filters);
		}

		#region QueryReaderHandler

		public override bool ReadAxes { get { return true; } }

		public override void OnBeforeAxes()
		{
			_axisSizes = new int[2];
		}

		public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
		{
			if (DimensionIndex == 0)
			{
				// Only the first dimension's entry is counted, so a position with several nested
				// dimensions adds one.
				_axisSizes[Axis] ++;
			}
		}

		public override void OnAfterAxes()
		{
			// When every hierarchy became a filter, no row tuples are added; one row still holds
			// the column values.
			if (_axisSizes[1] == 0)
				_axisSizes[1] = 1;

			_axisTotalSizes = GetTotalSizes(_axisSizes);
			_results = new double?[_axisSizes[1]][];
			for (int i = 0; i < _results.Length; i++)
			{
				_results[i] = new double?[_axisSizes[0]];
			}
		}

		public override bool ReadCellData { get { return true; } }

		public override void OnCell(int CellIndex, double? Value, string FormatString, Collections.OrderedDictionary<string, string> Properties)
		{
			var coords = GetCoordinatesFromTotalSizes(_axisTotalSizes, CellIndex);
			_results[coords[1]][coords[0]] = Value;
		}

		public override void OnAfterCells()
		{
			for (int i = 0; i < query.Tuples.Count; i++)
			{
				// With a single row, every tuple gets the same array; for example, three fully
				// common tuples all map to row 0. Otherwise tuple i takes row i, so rows must come
				// back in tuple order.
				Results[query.CellRefs[i]] = _results[_results.Length == 1 ? 0 : i];
			}
		}

		#endregion
	}
}
