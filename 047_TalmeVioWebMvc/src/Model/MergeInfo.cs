/*
 * Plain mutable record with no logic: each of its eight properties reads and writes its own
 * private field with no checks, and until set the numbers are 0, the flag is false and CellToWrite
 * is null. It pairs a SpreadsheetGear range with span counts kept twice, once under the plain
 * names and once under the Html names, so the two sets can differ.
 */
using SpreadsheetGear;

namespace TalmeVio.Web.Mvc.Model
{
    public class MergeInfo
    {
        private IRange m_cellToWrite;
        public IRange CellToWrite
        {
            get { return m_cellToWrite; }
            set { m_cellToWrite = value; }
        }

        private int m_colSpan;
        public int ColSpan
        {
            get { return m_colSpan; }
            set { m_colSpan = value; }
        }

        private int m_rowSpan;
        public int RowSpan
        {
            get { return m_rowSpan; }
            set { m_rowSpan = value; }
        }

        private int m_HtmlColSpan;
        public int HtmlColSpan
        {
            get { return m_HtmlColSpan; }
            set { m_HtmlColSpan = value; }
        }

        private int m_HtmlRowSpan;
        public int HtmlRowSpan
        {
            get { return m_HtmlRowSpan; }
            set { m_HtmlRowSpan = value; }
        }

        private bool m_MergeComplete;
        public bool MergeComplete
        {
            get { return m_MergeComplete; }
            set { m_MergeComplete = value; }
        }

        private int m_Column;
        public int Column
        {
            get { return m_Column; }
            set { m_Column = value; }
        }

        private int m_Row;
        public int Row
        {
            get { return m_Row; }
            set { m_Row = value; }
        }
    }
}
