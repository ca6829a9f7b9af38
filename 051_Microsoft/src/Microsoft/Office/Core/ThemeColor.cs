/*
 * Declares the COM interface for one theme colour, whose value is a read-write integer RGB
 * property that is also the default member.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [Guid("000C03A1-0000-0000-C000-000000000046")]
    [DefaultMember("RGB")]
    [TypeIdentifier]
    [ComImport]
    public interface ThemeColor : _IMsoDispObj
    {
	    /// <summary>
	    /// Callers turn this integer into a Color with ColorTranslator.FromOle.
	    /// </summary>
	    [DispId(0)]
	    int RGB
	    {
		    [DispId(0)]
		    [MethodImpl(MethodImplOptions.InternalCall)]
		    get;
		    [DispId(0)]
		    [MethodImpl(MethodImplOptions.InternalCall)]
		    [param: In]
		    set;
	    }
    }
}
