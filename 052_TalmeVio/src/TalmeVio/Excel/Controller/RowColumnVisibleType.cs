/*
 * Two-value selector that tells code to act on either rows or columns.
 */
namespace TalmeVio.Excel.Controller
{
    public enum RowColumnVisibleType
    {
        Row,
        Column,
    }
}
