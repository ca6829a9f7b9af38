/*
 * COM-visible dual-interface event arguments exposing a slicer as an untyped object.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio.Model
{
    /// <summary>
    /// COM clients bind to this Guid.
    /// </summary>
    [ComVisible(true)]
    [Guid("5464BF61-90E3-4D6B-B2DA-8CA7C125AC9A")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISlicerEventArgs
    {
        object Slicer
        {
            get;
        }
    }
}
