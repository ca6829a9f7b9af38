/*
 * Tabular measure control located by table and column name, with display folder.
 */
namespace TalmeVio.View.Tabular
{
    public interface IMeasure : IControl, IObjectWithDisplayFolder
    {
        string TableName { get; }
        string ColumnName { get; }
    }
}
