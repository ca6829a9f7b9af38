using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// This interop class is required to remove the Visual Studio dependency of Microsoft.Office.Interop.Excel.dll
    /// 
    /// It is a pain, but that is how it is.
    /// 
    /// An alternative to this is to set "Embed Interop Types" to false against Microsoft.Office.Interop.Excel, but
    /// that has its own downsides where you need to deploy the DLL into the Net of the user.
    /// 
    /// Key steps:
    /// 1) MSExcel types that missing this attribute.
    /// 2) Add the following definition indicating which type library is expected
    /// 
    ///  [System.Runtime.InteropServices.TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlCalculationState")]
    ///  
    /// Common library types are:
    ///  Windows 7           12.0
    ///  Windows 10          14.0
    /// 
    /// So if you need to add another MSExcel interface or type, look in the windows registry at the following location to find the CLSID for the item
    ///     HKEY_CLASS_ROOT\TypeLib
    /// Find the type definition for the MS Excel
    /// 
    /// "saving changes" to the registry will take a really long time, so do it at your own risk.
    /// </summary>
    [ComImport]
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifier]
    public interface _Workbook
    {
        /// <summary>
        /// This interface has no InterfaceType attribute, so it uses the default dual layout, and
        /// member order must follow the type library's vtable.
        /// </summary>
        [DispId(148)]
        Application Application { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][DispId(148)][return: MarshalAs(UnmanagedType.Interface)] get; }
        // Activates this workbook.Remarks   If the workbook has windows that
        // aren't explicitly hidden or visible, one of the visible windows
        // will be activated; otherwise, the first window in the window list
        // will be activated.

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [LCIDConversion(0)]
        [DispId(304)]
        void Activate();
        //Closes a workbook.
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [LCIDConversion(3)]
        [DispId(277)]
        void Close([In][Optional][MarshalAs(UnmanagedType.Struct)] object SaveChanges, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Filename, [In][Optional][MarshalAs(UnmanagedType.Struct)] object RouteWorkbook);

        // Saves changes to this workbook.Exceptions   Description
        //0x800A03EC Saving this file to disk may violate one or more
        // restrictions you have set for storing sensitive data.

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(283)]
        [LCIDConversion(0)]
        void Save();
    }
}
