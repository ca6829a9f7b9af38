/*
 * Tabular level control located by table, hierarchy and level name, with caption.
 */
namespace TalmeVio.View.Tabular
{
    public interface ILevel : IControl
    {
        string TableName { get; }
        string HierarchyName { get; }
        string LevelName { get; }
        string Caption { get; }
    }
}
