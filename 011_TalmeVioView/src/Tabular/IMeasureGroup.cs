/*
 * Tabular measure group control, identified only by its table name.
 */
namespace TalmeVio.View.Tabular
{
    public interface IMeasureGroup : IControl
    {
        string TableName { get; }
    }
}
