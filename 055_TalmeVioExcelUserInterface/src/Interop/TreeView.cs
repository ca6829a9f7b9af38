/*
 * Win32 window style and extended window style bits, plus one tree view extended style, as flag
 * enums for native window calls.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Core;

namespace TalmeVio.Excel.UserInterface.Interop
{
    /// <summary>
    /// Window styles
    /// </summary>
    [Flags]
    public enum WindowStyles : uint
    {
        /// <summary>
        /// The underlying type must be uint because WS_POPUP, 0x80000000, exceeds int. Zero members
        /// like this one name the absence of bits, so HasFlag on them is always true.
        /// </summary>
        WS_OVERLAPPED = 0x00000000,
        WS_POPUP = 0x80000000,
        WS_CHILD = 0x40000000,
        WS_MINIMIZE = 0x20000000,
        WS_VISIBLE = 0x10000000,
        WS_DISABLED = 0x08000000,
        WS_CLIPSIBLINGS = 0x04000000,
        WS_CLIPCHILDREN = 0x02000000,
        WS_MAXIMIZE = 0x01000000,
        WS_BORDER = 0x00800000,
        WS_DLGFRAME = 0x00400000,
        WS_VSCROLL = 0x00200000,
        WS_HSCROLL = 0x00100000,
        WS_SYSMENU = 0x00080000,
        WS_THICKFRAME = 0x00040000,
        WS_GROUP = 0x00020000,
        WS_TABSTOP = 0x00010000,

        /// <summary>
        /// These reuse the WS_GROUP and WS_TABSTOP bits, and the kind of window decides which
        /// meaning applies, so a test for one also matches the other.
        /// </summary>
        WS_MINIMIZEBOX = 0x00020000,
        WS_MAXIMIZEBOX = 0x00010000,

        WS_CAPTION = WS_BORDER | WS_DLGFRAME,
        WS_TILED = WS_OVERLAPPED,
        WS_ICONIC = WS_MINIMIZE,
        WS_SIZEBOX = WS_THICKFRAME,
        /// <summary>
        /// This refers forward to WS_OVERLAPPEDWINDOW, which C# permits; that works out to
        /// 0x00C00000 | 0x00080000 | 0x00040000 | 0x00020000 | 0x00010000 = 0x00CF0000.
        /// </summary>
        WS_TILEDWINDOW = WS_OVERLAPPEDWINDOW,

        // Common Window Styles

        WS_OVERLAPPEDWINDOW = WS_OVERLAPPED |
                              WS_CAPTION |
                              WS_SYSMENU |
                              WS_THICKFRAME |
                              WS_MINIMIZEBOX |
                              WS_MAXIMIZEBOX,

        WS_POPUPWINDOW = WS_POPUP |
                         WS_BORDER |
                         WS_SYSMENU,

        WS_CHILDWINDOW = WS_CHILD,


        //
        // Extended Window Styles
        //

        WS_EX_DLGMODALFRAME = 0x00000001,
        WS_EX_NOPARENTNOTIFY = 0x00000004,
        WS_EX_TOPMOST = 0x00000008,
        WS_EX_ACCEPTFILES = 0x00000010,
        WS_EX_TRANSPARENT = 0x00000020,

        WS_EX_MDICHILD = 0x00000040,
        WS_EX_TOOLWINDOW = 0x00000080,
        WS_EX_WINDOWEDGE = 0x00000100,
        WS_EX_CLIENTEDGE = 0x00000200,
        WS_EX_CONTEXTHELP = 0x00000400,

        WS_EX_RIGHT = 0x00001000,
        WS_EX_LEFT = 0x00000000,
        WS_EX_RTLREADING = 0x00002000,
        WS_EX_LTRREADING = 0x00000000,
        WS_EX_LEFTSCROLLBAR = 0x00004000,
        WS_EX_RIGHTSCROLLBAR = 0x00000000,

        /// <summary>
        /// Extended styles travel in a separate argument, so their bits overlap the plain ones; for
        /// example, this and WS_TABSTOP are both 0x00010000. Keep the two families in separate
        /// values.
        /// </summary>
        WS_EX_CONTROLPARENT = 0x00010000,
        WS_EX_STATICEDGE = 0x00020000,
        WS_EX_APPWINDOW = 0x00040000,

        WS_EX_OVERLAPPEDWINDOW = (WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE),
        WS_EX_PALETTEWINDOW = (WS_EX_WINDOWEDGE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST),

        WS_EX_LAYERED = 0x00080000,
        WS_EX_NOINHERITLAYOUT = 0x00100000, // Disable inheritence of mirroring by children
        WS_EX_LAYOUTRTL = 0x00400000, // Right to left mirroring
        WS_EX_COMPOSITED = 0x02000000,
        WS_EX_NOACTIVATE = 0x08000000
    }

    /// <summary>
    /// Extened window styles for the tree view ...
    /// </summary>
    [Flags]
    public enum TreeViewControlExtendedStyles : uint
    {
        /// <summary>
        /// Applied by message to an existing tree view, not through the window creation styles.
        /// </summary>
        TVS_EX_DOUBLEBUFFER = 0x0004,
    }
}
