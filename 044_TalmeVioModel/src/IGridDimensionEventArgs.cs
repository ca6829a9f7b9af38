/*
 * COM-visible dual-interface event arguments giving the worksheet, grid and dimension involved,
 * each as an untyped object.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio.Model
{
    /// <summary>
    /// COM clients bind to this fixed Guid.
    /// </summary>
    [ComVisible(true)]
    [Guid("0B81F9B2-030A-42F8-A711-57C098827449")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IGridDimensionEventArgs
    {
        object Worksheet
        {
            get;
        }

        object Grid
        {
            get;
        }

        object Dimension
        {
            get;
        }
    }
}
