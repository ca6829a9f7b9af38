/*
 * Minimal OLAP object identity: its kind, unique name and caption.
 */
namespace TalmeVio.View
{
    public interface IOlapNode
    {
        OlapObjectType Type { get; }
        string UniqueName { get; }
        string Caption { get; }
    }
}
