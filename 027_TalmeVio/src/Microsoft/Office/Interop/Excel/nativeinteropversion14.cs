/*
 * Declares COM interfaces for Excel data bars, color formats, icon criteria and connections, so
 * managed code can call them through IDispatch by dispatch ID. Each interface is matched to the
 * Excel type by its GUID. Each accessor carries the dispatch ID the call is sent with, so the C#
 * member names and their order do not decide which Excel member is reached. Databar hands out
 * DataBarBorder and NegativeBarFormat objects, and most colors come back as objects rather than
 * assignable values. Warnings about missing XML documentation are switched off for the file and
 * restored at its end.
 */
#pragma warning disable 1591

namespace Microsoft.Office.Interop.Excel
{
    using System.Runtime.InteropServices;
    using System;
    
    
    /// <summary>
    /// ComImport together with TypeIdentifier lets this local declaration stand for the COM
    /// interface with this GUID, so it is treated as the same type as any other declaration
    /// carrying that GUID; DefaultMember names _Default as the default member.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("00024486-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Reflection.DefaultMemberAttribute("_Default")]
    public interface Connections:System.Collections.IEnumerable {
        
        /// <summary>
        /// Dispatch ID -4 is the standard ID for a collection's enumerator. The custom marshaler
        /// wraps the IEnumVARIANT that Excel returns in an IEnumerator, which lets foreach run over
        /// the collection. The new modifier hides IEnumerable.GetEnumerator behind this marshaled
        /// version.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        [System.Runtime.InteropServices.PreserveSigAttribute()]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, Cu" +
            "stomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3" +
            "a")]
        new System.Collections.IEnumerator GetEnumerator();
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("000244BE-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface DataBarBorder {
        
        /// <summary>
        /// The property, its getter and its setter all carry 108, so reads and writes of Type reach
        /// the same Excel member.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(108)]
        XlDataBarBorderType Type {
            [System.Runtime.InteropServices.DispIdAttribute(108)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(108)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            set;
        }
        
        /// <summary>
        /// Color has only a getter, marshaled as IDispatch, so callers cannot assign a color here;
        /// they receive the color object and work on it.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(99)]
        object Color {
            [System.Runtime.InteropServices.DispIdAttribute(99)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
            get;
        }
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("00024496-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface Databar {
        
        /// <summary>
        /// Direction is a plain int, whereas the other settable properties here are typed with Xl
        /// enums.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(168)]
        int Direction {
            [System.Runtime.InteropServices.DispIdAttribute(168)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(168)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            set;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(2941)]
        XlDataBarFillType BarFillType {
            [System.Runtime.InteropServices.DispIdAttribute(2941)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(2941)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            set;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(2942)]
        XlDataBarAxisPosition AxisPosition {
            [System.Runtime.InteropServices.DispIdAttribute(2942)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(2942)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            set;
        }
        
        /// <summary>
        /// Like DataBarBorder.Color, AxisColor is a read-only IDispatch object rather than a
        /// settable value.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2943)]
        object AxisColor {
            [System.Runtime.InteropServices.DispIdAttribute(2943)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
            get;
        }
        
        /// <summary>
        /// BarBorder and NegativeBarFormat are returned as interface pointers, so a write such as
        /// BarBorder.Type is a call on the object Excel handed out.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2944)]
        DataBarBorder BarBorder {
            [System.Runtime.InteropServices.DispIdAttribute(2944)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(2945)]
        NegativeBarFormat NegativeBarFormat {
            [System.Runtime.InteropServices.DispIdAttribute(2945)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("00024491-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface FormatColor {
        
        /// <summary>
        /// Unlike the IDispatch color getters above, this Color is marshaled as a VARIANT in both
        /// directions. Whatever the VARIANT holds comes back as object, and the setter accepts an
        /// object.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(99)]
        object Color {
            [System.Runtime.InteropServices.DispIdAttribute(99)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(99)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            [param: System.Runtime.InteropServices.In()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
            set;
        }
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("00024498-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IconCriteria:System.Collections.IEnumerable {
        
        /// <summary>
        /// Count, reached through dispatch ID 118, is the number of criteria; the icon copy loop
        /// bounds its indexing by it.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(118)]
        int Count {
            [System.Runtime.InteropServices.DispIdAttribute(118)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            get;
        }
        
        /// <summary>
        /// The indexer is the default member, with dispatch ID 0, under the name _Default. Index
        /// travels as a VARIANT, so an int such as 1 arrives as a VARIANT integer.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        IconCriterion this[
            [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)] [System.Runtime.InteropServices.In()] object Index] {
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [System.Runtime.InteropServices.PreserveSigAttribute()]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }
}
#pragma warning restore 1591
