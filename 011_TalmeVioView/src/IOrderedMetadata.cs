/*
 * Metadata with caption and unique name, plus an optional ordinal used for ordering.
 */
namespace TalmeVio.View
{
    public interface IOrderedMetadata
    {
        string Caption { get; }
        string UniqueName { get; }
        int? Ordinal { get; }
    }
}
