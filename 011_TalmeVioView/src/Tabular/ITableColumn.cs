/*
 * Tabular column control located by table and column name, with display folder.
 */
namespace TalmeVio.View.Tabular
{
    public interface ITableColumn : IControl, IObjectWithDisplayFolder
    {
        string TableName { get; }
        string ColumnName { get; }
    }
}
