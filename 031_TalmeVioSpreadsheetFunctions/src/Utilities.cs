using System;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.SpreadsheetFunctions.Queries;


namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// The Cube UDFS cause cells to become dependent on individual cells/ranges, but these results are usually
    /// retrieved in a single query.  To prevent pointless recalc, a helper cell is used to generate
    /// the query.  The all other dependencies are cut 
    /// </summary>
    public struct FormulaCell
    {
        private string _formula;    
        private string _worksheet;
        private int _column;
        private int _row;

        /// <summary>
        /// The formula text is kept alongside the position. GetCell drops it, so identity rests on
        /// sheet, column and row alone.
        /// </summary>
        public FormulaCell(string formula, string worksheet, int column, int row)
        {
            _formula = formula;
            _worksheet = worksheet;
            _column = column;
            _row = row;
        }

        public string Formula
        {
            get { return _formula; }
        }

        public string Worksheet
        {
            get { return _worksheet; }
        }

        public int Column
        {
            get { return _column; }
        }

        public int Row
        {
            get { return _row; }
        }

        /// <summary>
        /// Returns the cell that the query begins in (cell references are stripped from UDF based cells)
        /// </summary>
        public Cell GetCell()
        {
            return new Cell(Worksheet, Column, Row);
        }
    }

    /// <summary>
    /// Simple class holding one cell, comparable to get collections
    /// </summary>
    public struct Cell : IEquatable<Cell>
    {
        private string _worksheet;
        private int _column;
        private int _row;

        public Cell(string worksheet, int column, int row)
        {
            _worksheet = worksheet;
            _column = column;
            _row = row;
        }

        public string Worksheet
        {
            get { return _worksheet; }
        }

        public int Column
        {
            get { return _column; }
        }

        public int Row
        {
            get { return _row; }
        }

        /// <summary>
        /// Combines the same three fields that Equals compares, so equal cells hash alike.
        /// unchecked lets the multiply wrap instead of throwing in a checked build. A null
        /// Worksheet, as in default(Cell), throws here.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Worksheet.GetHashCode();
                hash = hash * 23 + Column.GetHashCode();
                hash = hash * 23 + Row.GetHashCode();
                return hash;
            }
        }

        public override bool Equals(Object obj)
        {
            return obj is Cell && this.Equals((Cell)obj);
        }

        public bool Equals(Cell other)
        {
            // Worksheet names use ordinal, case-sensitive string equality, so "Sheet1" and
            // "sheet1" count as different cells.
            return other.Worksheet == this.Worksheet &&
                    other.Column == this.Column &&
                    other.Row == this.Row;
        }
    }
}
