namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// Cached key for member lookups
    /// </summary>
    internal class MemberLookup
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="caption">Member Caption</param>
        /// <param name="uniqueName">Member Unique Name</param>
        /// <param name="column">Column that the member should exist within</param>
        /// <param name="row">Row that the member should exist within</param>
        /// <param name="worksheet">Worksheet that the member should exist within</param>
        public MemberLookup(string caption, string uniqueName, string worksheet, int column, int row)
        {
            // The argument order here is worksheet, column, row, which differs from the order of
            // the parameter documentation.
            this.Caption = caption;
            this.UniqueName = uniqueName;
            this.Worksheet = worksheet;
            this.Column = column;
            this.Row = row;
        }

        /// <summary>
        /// Get/Set the caption
        /// </summary>
        public string Caption { get; private set; }

        /// <summary>
        /// Get/Set the unique name
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// Get the Worksheet name
        /// </summary>
        public string Worksheet { get; private set; }

        /// <summary>
        /// Get the Column
        /// </summary>
        public int Column { get; private set; }

        /// <summary>
        /// Get the Row
        /// </summary>
        public int Row { get; private set; }
    }
}
