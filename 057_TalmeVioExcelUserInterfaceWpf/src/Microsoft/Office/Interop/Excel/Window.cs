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
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020893-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifier]
    public interface Window
    {
        /// <summary>
        /// Object typed because the property can hold a number or a boolean, marshalled as a
        /// VARIANT.
        /// </summary>
        [DispId(663)]
        object Zoom { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][DispId(663)][return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][DispId(663)][param: In][param: MarshalAs(UnmanagedType.Struct)] set; }
    }
}
