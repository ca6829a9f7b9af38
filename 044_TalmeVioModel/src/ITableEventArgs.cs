/*
 * Event arguments exposing worksheet and table as untyped objects.
 */
namespace TalmeVio.Model
{
    public interface ITableEventArgs
    {
        object Worksheet
        {
            get;
        }

        object Table
        {
            get;
        }
    }
}
