/*
 * Tabular control standing for a display folder, identified by its name.
 */
namespace TalmeVio.View.Tabular
{
    public interface IDisplayFolder : IControl
    {
        string Name { get; }
    }
}
