/*
 * Declares the COM interface whose one method creates a custom task pane from a control identifier
 * and a title.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [Guid("000C033D-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [ComImport]
    public interface ICTPFactory
    {
	    [DispId(1)]
	    [MethodImpl(MethodImplOptions.InternalCall)]
	    [return: MarshalAs(UnmanagedType.Interface)]
	    CustomTaskPane CreateCTP([In][MarshalAs(UnmanagedType.BStr)] string CTPAxID, [In][MarshalAs(UnmanagedType.BStr)] string CTPTitle, [In][Optional][MarshalAs(UnmanagedType.Struct)] object CTPParentWindow);
    }
}
