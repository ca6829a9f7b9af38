using System.Reflection;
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
    [Guid("00020846-0000-0000-C000-000000000046")]
    [DefaultMember("_Default")]
    [System.Runtime.InteropServices.TypeIdentifier]
    public interface Range
    {
        /// <summary>
        /// The DispId must match the Excel type library entry, because calls are dispatched by that
        /// number, not by name.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(235)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object Select();
    }
}
