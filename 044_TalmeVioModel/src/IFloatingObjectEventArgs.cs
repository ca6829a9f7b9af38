/*
 * COM-visible dual-interface event arguments carrying a floating object as an untyped object.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio.Model
{
    /// <summary>
    /// COM clients bind to this Guid.
    /// </summary>
    [ComVisible(true)]
    [Guid("CA8F6125-9EBF-45E3-8280-F87B582366C5")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IFloatingObjectEventArgs
    {
        object FloatingObject
        {
            get;
        }
    }
}
