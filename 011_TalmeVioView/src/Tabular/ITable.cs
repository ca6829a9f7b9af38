/*
 * Tabular table control identified only by its table name.
 */
namespace TalmeVio.View.Tabular
{
    public interface ITable : IControl
    {
        string TableName { get; }
    }
}
