/*
 * An immutable record of a cube set stored in a worksheet cell. It holds one caption for the whole
 * set, arrays of member unique names and member captions, the hierarchy, a reverse-order flag, and
 * the sheet, column and row of the cell.
 */
namespace TalmeVio.SpreadsheetFunctions
{
    class ExcelCubeSet : IExcelCubeStoredItem
    {
        readonly string m_Caption;
        readonly string[] m_UniqueNames;
        readonly string[] m_Captions;
        readonly string m_Hierarchy;
        readonly bool m_ReverseOrder;        
        readonly string m_Worksheet;
        readonly int m_Column;
        readonly int m_Row;

        /// <summary>
        /// Both arrays are kept by reference, not copied, so later changes the caller makes to them
        /// show through UniqueNames and Captions. Nothing checks that the two arrays have the same
        /// length.
        /// </summary>
        public ExcelCubeSet(string Caption, string[] UniqueNames, string[] Captions, string Hierarchy, bool ReverseOrder, string Worksheet, int Column, int Row)
        {
            m_Caption = Caption;
            m_UniqueNames = UniqueNames;
            m_Captions = Captions;            
            m_Hierarchy = Hierarchy;
            m_ReverseOrder = ReverseOrder;            
            m_Worksheet = Worksheet;            
            m_Column = Column;
            m_Row = Row;
        }

        public string Caption => m_Caption;

        public string[] UniqueNames => m_UniqueNames;

        public string[] Captions => m_Captions;

        public string Hierarchy => m_Hierarchy;

        public bool ReverseOrder => m_ReverseOrder;

        public string Worksheet => m_Worksheet;

        public int Column => m_Column;

        public int Row => m_Row;
    }
}
