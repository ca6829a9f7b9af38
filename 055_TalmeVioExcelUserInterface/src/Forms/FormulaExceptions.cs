/*
 * Builds a read-only list of recorded errors of one kind chosen by the caller. Function and query
 * errors come from the workbook set, and writeback errors come from a single workbook. Each kind's
 * entries are sorted on their time field, newest first, and Add turns each one into a row.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Lists the errors recorded while worksheet functions, their queries or writebacks ran: time,
    /// message and, for queries, the query text. Newest first.
    /// </summary>
    public class FormulaExceptions : Form
    {
        /// <summary>
        /// Chooses which list is shown. Its name also starts the window title; for example, Query
        /// gives "Query exceptions".
        /// </summary>
        public enum ExceptionTypes
        {
            Function,
            Query,
            Writeback
        }

        private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true };

        public FormulaExceptions(WorkbookSet wbs, Workbook wb, ExceptionTypes exType)
        {
            Text = exType + " exceptions";
            Size = new System.Drawing.Size(700, 400);
            StartPosition = FormStartPosition.CenterParent;
            _list.Columns.Add("Time", 140);
            _list.Columns.Add("Message", 300);
            _list.Columns.Add("Detail", 240);
            Controls.Add(_list);

            switch (exType)
            {
                case ExceptionTypes.Function:
                    // Function entries hold the exception in Item1 and the time in Item2, and they
                    // have no detail column.
                    foreach (var ex in wbs.FunctionExceptions.OrderByDescending(e => e.Item2))
                        Add(ex.Item2, ex.Item1, null);
                    break;
                case ExceptionTypes.Query:
                    // Query entries wrap both the exception and the query text in Item1.
                    foreach (var ex in wbs.QueryExceptions.OrderByDescending(e => e.Item2))
                        Add(ex.Item2, ex.Item1.Exception, ex.Item1.Query);
                    break;
                case ExceptionTypes.Writeback:
                    // With no workbook, the writeback list stays empty.
                    if (wb != null)
                    {
                        // Writeback entries keep the time in Item3 and the exception in Item2. The
                        // detail is Item1's connection, which is blank when it has none.
                        foreach (var ex in wb.WritebackExceptions.OrderByDescending(e => e.Item3))
                            Add(ex.Item3, ex.Item2, ex.Item1.Connection?.ToString());
                    }
                    break;
            }
        }

        /// <summary>
        /// The time uses the current culture's general short format, a short date followed by a
        /// short time. A null exception leaves the message cell empty.
        /// </summary>
        private void Add(DateTime time, Exception ex, string detail)
        {
            _list.Items.Add(new ListViewItem(new[] { time.ToString("g"), ex?.Message, detail }));
        }
    }
}
