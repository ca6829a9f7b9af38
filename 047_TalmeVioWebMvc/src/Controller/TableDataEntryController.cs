using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.Controller
{
    /// <summary>
    /// Data-entry table controller whose recalculation is done by the web book.
    /// </summary>
    public class TableDataEntryController : TalmeVio.Controller.TableDataEntryController
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TableDataEntryController"/> class.
        /// </summary>
        /// <param name="table">
        /// The _table.
        /// </param>
        /// <param name="de">
        /// The de.
        /// </param>
        /// <param name="sheet">
        /// The sheet.
        /// </param>
        public TableDataEntryController(TalmeVio.Model.Table table, DataEngine de, TalmeVio.Model.Worksheet sheet)
            : base(table, de, sheet)
        {
        }

        /// <summary>
        /// Calculates the whole workbook, which must be a WebBook, rather than the table alone; any
        /// other book type throws an InvalidCastException.
        /// </summary>
        protected override void Calculate()
        {
            ((WebBook)this.Sheet.Workbook).Calculate();
        }
    }
}
