/*
 * Runs drillthrough queries, either for a grid's report or for a list of custom instructions, and
 * writes the returned rowsets into a worksheet table. SerialiseToSheet chooses the source and
 * passes a sequence of executors to Serialise. Serialise runs each executor through RunSerialise
 * and stacks the results one below another, writing column headers only once. Each executor is a
 * callback that pushes rows into a handler chain built fresh for each run. The table's position is
 * moved between runs and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Linq;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View.Tabular;

namespace TalmeVio.View
{
	/// <summary>
	/// Creates TalmeVio.Model.Table objects in worksheets from unstructured SQL data.
	/// Returns the Table object that is created - or null if no data.
	/// </summary>
	public abstract class DrillthroughSerialiser : TableSerialiser
	{
		/// <summary>
		/// Which of grid or conn/instructions is set depends on the constructor that ran.
		/// </summary>
		protected Grid grid;
		protected Connection conn;
		protected CustomInstruction[] instructions;

		/// <summary>
		/// Get the connection related to this grid or instructions
		/// </summary>
		public Connection Connection
		{ 
			// The grid's report connection takes precedence, so conn is never consulted on the
			// grid path.
			get
			{
				if (grid != null)
					return grid.Report.Connection;
				if (conn != null)
					return conn;
				return null;
			}
		}

		public DrillthroughSerialiser(DataEngine de, Grid grd, Workbook book, Worksheet sheet, Point location)
			: base(de, book, sheet, CreateTable(location))
		{
			grid = grd;
			// The grid path overwrites the report's drillthrough type with the workbook default
			// each time a serialiser is built.
			grd.Report.Drillthrough.DrillThroughType = book.DefaultDrillthroughType;
		}

		public DrillthroughSerialiser(DataEngine de, Connection conn, CustomInstruction[] instructions, Workbook book, Worksheet sheet, Point location)
			: base(de, book, sheet, CreateTable(location))
		{
			this.conn = conn;
			this.instructions = instructions;
		}

		private static TalmeVio.Model.Table CreateTable(Point location)
		{
			return new TalmeVio.Model.Table
			{
				Position = location
			};
		}

		/// <summary>
		/// Maximum result set rows to return, or null for no limit
		/// </summary>
		public int? MaxRows { get; set; }

		/// <summary>
		/// Number of columns serialised
		/// </summary>
		public int Columns { get; private set; }

		/// <summary>
		/// Ensure we are on the right measure
		/// </summary>
		/// <returns></returns>
		private bool ValidateDrillthrough()
		{
			// Resolves the target measure in one of three ways: the default member when nothing is
			// selected, the single member of a one-member custom selection, or the first
			// selection's unique name. A custom selection with zero or several members gives no
			// name, and the type check is then skipped.
			Dimension measuresDimension = grid.Report.MeasuresDimension;
			string measureName;
			if (measuresDimension.MemberSelections.Count == 0) measureName = measuresDimension.DefaultMember;
			else
			{
				//Only support one calculated measure
				var measuresSelection = measuresDimension.MemberSelections[0].Item as CustomSelectionItem;
				if (measuresSelection != null)
				{
					var customMeasureItems = measuresSelection.GetMembers();
					if (customMeasureItems.Count == 1)
						measureName = _de.FixMemberName(grid.Report.Connection, customMeasureItems[0], measuresDimension.UniqueName);
					else
						measureName = null;
				}
				else
				{
					measureName = measuresDimension.MemberSelections[0].Item.UniqueName;
				}
			}

			int memberType;
			try
			{
				// MEMBER_TYPE is read only when the provider supports it. A metadata failure
				// counts as type 0, so an unknown type is let through.
				if (measureName != null && _de.GetProviderSupportsProp(grid.Report.Connection, "MEMBER_TYPE"))
					memberType = Convert.ToInt32(_de.GetMemberProp(grid.Report.Connection, measureName, "MEMBER_TYPE"));
				else
					memberType = 0;
			}
			catch (MetadataException)
			{
				memberType = 0;
			}

			var canDrillThroughOnCalculatedMeasures = (_de.GetUsableQueryTypes(grid.Report.Connection) & QueryTypes.Sql) == QueryTypes.Sql;
			// Rejects only calculated (formula) measures, and only on connections whose usable
			// query types lack SQL.
			return memberType != (int)MemberType.MDMEMBER_TYPE_FORMULA || canDrillThroughOnCalculatedMeasures;
		}

		protected override void SerialiseToSheet(out bool cancelled, out bool paged)
		{
            int rows = 0;
			if (grid != null)
			{
				//New flag is used here - we need to keep old models backwards compatible
				if (DatabaseCapabilities.Enabled(_de, grid.Report.Connection, DatabaseCapabilities.Capabilities.DrillthroughOnCellset) && grid.Report.ServerResourceID != null && grid.Report.SelectedCellOrdinal != -1)
				{
					//grid is cellset and we have edited cells
					Serialise(ExecuteGridFromCellset(), out rows);
				}
				else
				{
					Serialise(ExecuteGrid(), out rows);
				}
			}
			else if (instructions != null)
			{
				// With neither a grid nor instructions, nothing runs and the row count stays 0.
				Serialise(ExecuteInstructions(), out rows);
			} // We just don't do anything...

			
			_tbl.SpreadsheetDataCount = rows;
            cancelled = false;
            // Cancellation and paging are never reported.
            paged = false;
		}

		private IEnumerable<Action<RowsetReaderHandler>> ExecuteGrid()
		{
			// This is an iterator, so the check runs when Serialise starts enumerating rather than
			// when ExecuteGrid is called. The exception therefore surfaces from Serialise.
			if (!ValidateDrillthrough())
				throw new Exception("You can not drillthrough on a calculated measure.");

			var mrc = new ReportMemberCombinator(_de, grid.Report, false);
			// One executor is produced per report from the combinator, and each lambda captures
			// its own rep because foreach variables are per-iteration.
			foreach (Report rep in mrc)
			{
				yield return ser => _de.ExecuteDrillthroughReader(rep, MaxRows, ser);
			}
		}

		private IEnumerable<Action<RowsetReaderHandler>> ExecuteGridFromCellset()
		{
			var instruction = new CellsetDrillthroughInstruction(grid.Report.ServerResourceID, grid.Report.SelectedCellOrdinal);
			yield return ser => _de.ExecuteQueryReader(Connection, instruction, ser);
		}

		private IEnumerable<Action<RowsetReaderHandler>> ExecuteInstructions()
		{
			foreach (CustomInstruction instruction in instructions)
				yield return (ser => _de.ExecuteQueryReader(conn, instruction, ser));
		}

		/// <summary>
		/// Read all rowsets from the data returned from the query feed into the serialiser.
		/// </summary>
		private void Serialise(IEnumerable<Action<RowsetReaderHandler>> executors, out int rows)
		{
			// Headers stay on until some run returns rows, so an empty first result set does not
			// use them up. Trace: with base Y 5, a first run of 10 rows moves Y to 5+1+10=16, and
			// a second run of 4 rows moves it to 20. rows totals 14, and Y is reset to 5 at the
			// end.
			bool includeHeaders = true;
			Point basePosition = _tbl.Position;

			rows = 0;
			int resRows;
			foreach (var execution in executors)
			{
				RunSerialise(execution, includeHeaders, out resRows);

				if (includeHeaders && resRows > 0)
				{
					includeHeaders = false;
					_tbl.Position = new Point(_tbl.Position.X, _tbl.Position.Y + 1);
				}
				rows += resRows;
				_tbl.Position = new Point(_tbl.Position.X, _tbl.Position.Y + resRows);
			}
			// Restoring the base keeps the table anchored at its original cell after the stacked
			// writes.
			_tbl.Position = basePosition;
		}

		protected void RunSerialise(Action<RowsetReaderHandler> executor, bool WriteHeaders, out int rows)
		{
			// Only the table handler's output is read afterwards; the other handlers are created
			// by CreateHandler as part of the chain.
			RowsetReaderHandler handler = CreateHandler(null, out RowsetReaderPivotAtColumnHandler pv,
									out PagingReaderHandler pr, out DrillHandler dr, out ColumnAdjustingRowsetReaderHandler ard, out TableSerialiserHandler tsh);
			// Set before the executor runs, so the handler chain knows whether this run writes
			// headers.
			this.WriteHeaders = WriteHeaders;
			executor(handler);
			rows = tsh.RowCount;

			// Each run's rows are inserted into the sheet straight away, at the table's current
			// position.
			valuesToInsert = _displayHelper.GetValuesToInsert(tsh.Columns, tsh.Rows);
			InsertIntoSheet(valuesToInsert);

			Columns = tsh.ColumnCount;
			// Column definitions are replaced only on the header run, while Columns reflects the
			// most recent run.
			if (WriteHeaders)
			{
				_tbl.QueryColumns.Clear();
				_tbl.QueryColumns.AddRange(tsh.Columns);
				_tbl.DisplayColumns.Clear();
				_tbl.DisplayColumns.AddRange(tsh.Columns);
				_tbl.RecalcColumns();
			}
		}
	}
}
