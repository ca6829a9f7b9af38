using TalmeVio.Model;

namespace TalmeVio.SpreadsheetFunctions.Client
{
    [System.Diagnostics.DebuggerDisplay("{SheetName} - {Column}, {Row}")]
    public class CellLocation
    {
        /// <summary>
        /// Where possible, save the workbook reference, this allows us to use more accurate hash table comparisons
        /// </summary>
        public readonly Workbook Workbook;

        public readonly string SheetName;
        public readonly int Column;
        public readonly int Row;

        /// <summary>
        /// Create a cell location, don't save the workbook reference.
        /// </summary>
        public CellLocation(string sheetName, int column, int row) : this(null, sheetName, column, row) { }

        public CellLocation(Workbook workbook, string sheetName, int column, int row)
        {
            Workbook = workbook;
            SheetName = sheetName;
            Column = column;
            Row = row;
        }

        public override bool Equals(object obj)
        {
            // Types must match exactly, so a derived instance never equals a base one.
            if (obj is null || GetType() != obj.GetType())
                return false;

            var index = (CellLocation)obj;
            // A location built without a workbook never equals one built with a workbook, even
            // with the same sheet, column and row.
            return Workbook == index.Workbook && SheetName == index.SheetName && Column == index.Column && Row == index.Row;
        }

        public override int GetHashCode()
        {
            // SheetName must be non-null here. Column 3, row 5 and column 5, row 3 both hash 3 ^ 5
            // = 6; Equals still tells them apart.
            if (Workbook == null)
                return SheetName.GetHashCode() ^ Column.GetHashCode() ^ Row.GetHashCode();
            else
                return Workbook.GetHashCode() ^ SheetName.GetHashCode() ^ Column.GetHashCode() ^ Row.GetHashCode();
        }
    }
}
