using System;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Simple class to read a rowset from source and generate the outputs.
    /// </summary>
    /// <remarks>This is used by the Database layer to read rowsets, and the Report Parser to 
    /// read data from rowsets during parsing of Report for .control instructions (e.g. .calculation) 
    /// and the parsing itself.</remarks>
    public class RowsetReader : RowsetSchemaReader
    {
        /// <summary>
        /// Holds the Row value of the last row added. OnBegin resets it to -1 so that the first
        /// OnData call always starts a new row.
        /// </summary>
        private int rowindex;
        private object[] rowdata;

        public override bool ReadData
        {
            get { return true; }
        }

        public override void OnBegin()
        {
            base.OnBegin();
            rowindex = -1;
        }

        /// <summary>
        /// Creates a row if one does not already exist, at index 'row'
        /// </summary>
        /// <param name="row">The row to check or create.</param>
        private void CheckRow(int row)
        {
            // A row is appended whenever the incoming Row number differs from the previous one.
            // Values for a row must therefore arrive together, and revisiting an earlier row
            // number adds a new row instead of updating the old one.
            if (row != rowindex)
            {
                // The array is sized from the headers, so headers must be read before data, and a
                // Column index past that count throws.
                rowdata = new object[Rowset.Columns.Count];
                Rowset.Data.Add(rowdata);
                rowindex = row;
            }
        }

        public override void OnData(int Column, int Row, bool? Value)
        {
            CheckRow(Row);
            rowdata[Column] = Value;
        }

        public override void OnData(int Column, int Row, DateTime? Value)
        {
            CheckRow(Row);
            rowdata[Column] = Value;
        }

        public override void OnData(int Column, int Row, double? Value)
        {
            CheckRow(Row);
            rowdata[Column] = Value;
        }

        public override void OnData(int Column, int Row, string Value)
        {
            CheckRow(Row);
            rowdata[Column] = Value;
        }
    }
}
