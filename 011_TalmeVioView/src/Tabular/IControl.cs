/*
 * Base for tabular controls: a DAX name and whether it is an existing selection.
 */
namespace TalmeVio.View.Tabular
{
    public interface IControl
    {
        string DaxName { get; }

        bool IsExistingSelection { get; }
    }
}
