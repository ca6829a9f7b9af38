/*
 * An immutable record of one cube member placed in a worksheet cell. It holds the member's
 * caption, unique name and hierarchy, plus the sheet, column and row where it sits. All values are
 * fixed at construction and exposed read-only through IExcelCubeStoredItem.
 */
namespace TalmeVio.SpreadsheetFunctions
{
    class ExcelCubeMember : IExcelCubeStoredItem
    {
        readonly string m_Caption;
        readonly string m_UniqueName;
        readonly string m_Hierarchy;
        readonly string m_Worksheet;        
        readonly int m_Column;
        readonly int m_Row;

        /// <summary>
        /// The arguments are stored exactly as given, with no checks, so null strings and any
        /// integer positions are accepted.
        /// </summary>
        public ExcelCubeMember(string Caption, string UniqueName, string Hierarchy, string Worksheet, int Column, int Row)
        {
            m_Caption = Caption;
            m_UniqueName = UniqueName;
            m_Hierarchy = Hierarchy;
            m_Worksheet = Worksheet;            
            m_Column = Column;
            m_Row = Row;
        }

        public string Caption => m_Caption;

        public string UniqueName => m_UniqueName;

        public string Hierarchy => m_Hierarchy;

        public string Worksheet => m_Worksheet;

        public int Column => m_Column;

        public int Row => m_Row;
    }
}
