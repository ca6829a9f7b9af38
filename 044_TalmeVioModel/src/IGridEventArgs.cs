/*
 * COM-visible dual-interface event arguments exposing the worksheet and grid as untyped objects.
 */
using System.Runtime.InteropServices;

namespace TalmeVio.Model
{
    /// <summary>
    /// COM clients bind to this Guid.
    /// </summary>
    [ComVisible(true)]
    [Guid("35E6A5F9-845C-4C8C-A9C1-A5A1989EEC29")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IGridEventArgs
    {
        object Worksheet
        {
            get;
        }

        object Grid
        {
            get;
        }
    }
}
