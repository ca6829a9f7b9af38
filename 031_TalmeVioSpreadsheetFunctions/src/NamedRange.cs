namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// Represents a named range in a worksheet
    /// </summary>
    internal struct NamedRange
    {
        /// <summary>
        /// Column and row are zero-based, while worksheet addresses are one-based, so cell A1 is
        /// stored as column 0, row 0.
        /// </summary>
        readonly string _name;
        readonly string _worksheet;
        readonly int _column;
        readonly int _row;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name of the range</param>
        /// <param name="worksheet">Name of worksheet</param>
        /// <param name="column">Indexed from 0</param>
        /// <param name="row">Indexed from 0</param>
        internal NamedRange(string name, string worksheet, int column, int row)
        {
            // The values are stored exactly as passed, without checking them.
            _name = name;
            _worksheet = worksheet;
            _column = column;
            _row = row;

        }

        /// <summary>
        /// Returns the range name
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Returns the worksheet name
        /// </summary>
        public string Worksheet => _worksheet;

        /// <summary>
        /// Returns the column index of this range.  Indexed from 0
        /// </summary>
        public int Column => _column;
        
        /// <summary>
        /// Returns the row index of this range.  Indexed from 0
        /// </summary>
        public int Row => _row;
    }
}
