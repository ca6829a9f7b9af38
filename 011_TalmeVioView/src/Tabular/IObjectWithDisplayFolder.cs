/*
 * Any tabular object that reports the display folder it sits in.
 */
namespace TalmeVio.View.Tabular
{
    public interface IObjectWithDisplayFolder
    {
        string DisplayFolder { get; }
    }
}
