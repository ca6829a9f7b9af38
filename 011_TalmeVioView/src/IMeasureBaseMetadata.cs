/*
 * Measure metadata with names, description and group; IsCalculated is nullable, so it may carry no
 * value.
 */
namespace TalmeVio.View
{
    public interface IMeasureBaseMetadata : IDisplayFolderedMetadata
    {
        string UniqueName { get; }
        string Caption { get; }
        string Description { get; }
        string MeasureGroup { get; }
        bool? IsCalculated { get; }
    }
}
