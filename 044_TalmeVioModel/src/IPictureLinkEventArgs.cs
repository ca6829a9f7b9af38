/*
 * COM-visible dual-interface event arguments exposing a picture link as an untyped object.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio.Model
{
    /// <summary>
    /// COM clients bind to this Guid.
    /// </summary>
    [ComVisible(true)]
    [Guid("88CE856A-E0CC-4841-865D-179B1FDFA2B3")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPictureLinkEventArgs
    {
        object PictureLink
        {
            get;
        }
    }
}
