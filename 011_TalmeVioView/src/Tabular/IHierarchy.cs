/*
 * Tabular hierarchy control located by table and hierarchy name, with caption and folder.
 */
namespace TalmeVio.View.Tabular
{
    public interface IHierarchy : IControl, IObjectWithDisplayFolder

    {
        string TableName { get; }
        string HierarchyName { get; }
        string Caption { get; }
    }
}
