/*
 * Event arguments exposing worksheet, table and dimension as untyped objects, with no COM
 * attributes.
 */
namespace TalmeVio.Model
{
    public interface ITableDimensionEventArgs
    {
        object Worksheet
        {
            get;
        }

        object Table
        {
            get;
        }

        object Dimension
        {
            get;
        }
    }
}
