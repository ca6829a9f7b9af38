/*
 * Metadata exposing the display folder it is grouped under.
 */
namespace TalmeVio.View
{
    public interface IDisplayFolderedMetadata
    {
        string DisplayFolder { get; }
    }
}
