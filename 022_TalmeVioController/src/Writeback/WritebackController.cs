/*
 * Chooses a writeback handler from the connection's WritebackType and forwards capability queries
 * and writes to it, so callers work the same way for every supported connection type. Committed
 * on-grid writes stamp the target with a write count and a UTC time. UpdateOriginalValues
 * re-queries the current values of a set of tuples and stores them as their initial values.
 * RedoWrites puts written values or formulas back into worksheet cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Readers;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using ValueTuple = TalmeVio.Data.ValueTuple;
using WritebackOptions = TalmeVio.Model.WritebackOptions;

namespace TalmeVio.Controller.Writeback
{
    public class WritebackController
    {
        private readonly DataEngine _de;
        private readonly WritebackHandler _handler;
        private readonly TalmeVioLogger _logger;

        public WritebackController(DataEngine de, Workbook book, Connection conn)
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            _de = de;
            switch(conn.WritebackType)
            {
                case ConnectionWritebackType.AnalysisServices:
                    // Native cube connections of the Lordanor type use their own handler; all other
                    // native connections go through the Analysis Services handler.
                    if (conn.Type.IsLordanor())
                        _handler = new LordanorWritebackHandler(de, book);
                    else
                        _handler = new AnalysisServicesWritebackHandler(de, book);
                    break;
                case ConnectionWritebackType.Relational:
                    _handler = new RelationalWritebackHandler(de, book);
                    break;
                case ConnectionWritebackType.Worksheet:
                    _handler = new WorksheetWritebackHandler(de, book, conn, null);
                    break;
                case ConnectionWritebackType.Rest:
                    _handler = new RestWritebackHandler(de, book);
                    break;
                default:
                    // Any other writeback type is rejected, so every constructed instance has a
                    // handler.
                    throw new ArgumentException("Invalid WritebackType");
            }

        }

        public bool SupportsSpreading
        {
            get { return _handler.SupportsSpreading; }
        }

        public bool AllowsAsync
        {
            get { return _handler.AllowsAsync; }
        }

        public bool WritebackCells(WritebackEventArgs e)
        {
            // Only the synchronous overload logs the write count.
            _logger.Information("Sending {count} writes to {conn}.", e.Values.Count, e.Connection);
            var result = _handler.WritebackCells(e);
            RecordSubmit(e, result);
            return result;
        }

        public bool WritebackCells(WritebackEventArgs e, out IAsyncResult result)
        {
            // The returned flag, not the completion of result, decides whether the submit is
            // recorded.
            var returnResult = _handler.WritebackCells(e, out result);
            RecordSubmit(e, returnResult);
            return returnResult;
        }

        private static void RecordSubmit(WritebackEventArgs e, bool committed)
        {
            // Nothing is recorded for a failed write, a missing target, null options or any entry
            // mode other than OnGrid.
            if (!committed || e.Target == null || e.Options?.EntryMode != WritebackEntryMode.OnGrid)
            {
                return;
            }
            e.Target.LastSubmit = new WritebackSubmitInfo
            {
                WriteCount = e.Values.Count,
                Date = System.DateTimeOffset.UtcNow,
            };
        }

        public void WritebackMemberProperties(Connection conn, List<Tuple<string, string, object>> writebacks)
        {
            _handler.WritebackMemberProperties(conn, writebacks);
        }

        public bool IsConnectionWriteable(Connection connection)
        {
            return _handler.IsConnectionWriteable(connection);
        }

        public bool IsCellTupleWriteable(Connection conn, WritebackOptions wboptions, Range cell, string[] Tuples, string[] hierarchies)
        {
            // The cell's own IsWriteable flag is consulted only when the handler asks for cell
            // checks, and the tuple check must pass as well; e.g. with CheckCellIsWritable false,
            // a read-only cell still passes if its tuple is writeable.
            return ((!CheckCellIsWritable(conn) || cell.IsWriteable) && IsTupleWriteable(conn, wboptions, Tuples, hierarchies));
        }

        public bool CheckCellIsWritable(Connection conn)
        {
            return _handler.CheckCellIsWritable(conn);
        }

        public bool IsTupleWriteable(Connection conn, WritebackOptions wboptions, string[] Tuples, string[] hierarchies)
        {
            return _handler.IsTupleWriteable(conn, wboptions, Tuples, hierarchies);
        }


        public bool CanUpdateOriginalValues(Connection conn)
        {
            return _handler.CanUpdateOriginalValues(conn);
        }

        public void UpdateOriginalValuesIfRequired(Connection connection, IEnumerable<ValueTuple> tuples)
        {
            // Only handlers that need original values trigger the update, and it still requires
            // CanUpdateOriginalValues before any query runs.
            if (_handler.RequiresOriginalValue(connection))
            {
                UpdateOriginalValuesIfSupported(connection, tuples);
            }
        }

        //This method will set the correct original value so TalmeVio can work
        //effectively with formula based input cells. This method will check to see
        //whether this writeback is appropriate or if we can update the values.
        public void UpdateOriginalValuesIfSupported(Connection connection, IEnumerable<ValueTuple> tuples)
        {
            if (!CanUpdateOriginalValues(connection))
                return;

            UpdateOriginalValues(connection, tuples);
        }

        //This method will set the correct original value so TalmeVio can work
        //effectively with formula based input cells.  This method is responsible
        //for performing this action, it will ALWAYS update the cells provided
        public void UpdateOriginalValues(Connection connection, IEnumerable<ValueTuple> tuples)
        {
            // The tuples become the column axis of a fresh report, so the returned data can be
            // paired with the tuples by position.
            var report = _de.BuildReport(connection, true);

            var reportController = new ReportController(_de, report);
            reportController.SetupAxis(Axes.Columns, tuples.Select(t => t.Tuple), CustomSelectionItem.MemberModes.ForwardFunction);

            // NonEmpty is turned off so that empty cells still produce a column; otherwise the
            // data would shift and be paired with the wrong tuple.
            report.Axes[Axes.Columns].NonEmpty = false;
            var reader = new MemberInfoAndDataReader();
            _de.ExecuteQueryReader(report, reader);

            // Zip pairs by position and stops at the shorter sequence, so with three tuples and
            // two values the third tuple keeps its old InitialValue.
            foreach (var (tup, val) in tuples.Zip(reader.Data, (tup, val) => (tup, val)))
            {
                tup.InitialValue = val;
            }
        }

        public void RedoWrites(IList<Range> writtenCells, List<ValueTuple> writes, bool redoFormulae)
        {
            // writes is indexed in step with writtenCells, so it needs at least as many entries.
            for (int i = 0; i < writtenCells.Count; i++)
            {
                ValueTuple w = writes[i];
                RangeBasedValueTuple ftup = w as RangeBasedValueTuple;
                // Range-based writes restore their formula; plain writes restore the value and,
                // when one was recorded, the number format.
                if (ftup != null)
                    writtenCells[i].Formula = ftup.Formula;
                else
                {
                    writtenCells[i].Value = w.NewValue;
                    if (w.NumberFormat != null)
                        writtenCells[i].NumberFormat = w.NumberFormat;
                }
            }
        }

        public void RedoWrites(Worksheet sheet, List<ValueTuple> writes, bool redoFormulae)
        {
            // Each write's CellAddress is resolved on the sheet, giving one cell per write in the
            // same order.
            var writtenCells = writes.Select(w => sheet.Cells[w.CellAddress]).ToList();
            RedoWrites(writtenCells, writes, redoFormulae);
        }
    }
}
