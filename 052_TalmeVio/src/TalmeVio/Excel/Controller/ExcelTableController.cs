using System;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using Workbook = TalmeVio.Model.Workbook;

namespace TalmeVio.Excel.Controller
{
    /// <summary>
    /// Controls the interaction between a data table and the view.
    /// This is the linking code between the data, the dialogs and the spreadsheet.
    /// </summary>
    public class ExcelTableController : TableController
    {
        /// <summary>
        /// The workbook the table is linked to; the base controller only sees the data engine and
        /// table.
        /// </summary>
        public Workbook Book { get; private set; }

        public event EventHandler<EventArgs<Connection>> ConnectionAdded;
        protected void OnConnectionAdded(Connection connection)
        {
            ConnectionAdded?.Invoke(this, new EventArgs<Connection>(connection));
        }

        public ExcelTableController(DataEngine de, Workbook book, Table tbl) : base(de, tbl)
        {
            Book = book;
        }

        /// <summary>Prepares a published table for insertion into this workbook: a new identity and the book's connection.</summary>
        public PublishedTable ConvertFavouriteForInsert(PublishedTable fav)
        {
            fav.Table.Guid = Guid.NewGuid();
            Book.UpdateConnection(fav.Table.Query);
            return fav;
        }
    }
}
