/*
 * Declares user32 imports for walking top-level and child windows through a callback, and for
 * reading each window's class name and text into a caller-sized StringBuilder. Window holds one
 * such record.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalmeVio.Excel.Addin.Win32
{
    /// <summary>The user32 calls EnumWindows uses to walk the window tree.</summary>
    public static class Functions
    {
        /// <summary>
        /// Called once for each window found. Returning false stops the walk, and lParam is the
        /// value passed to the enumerating call.
        /// </summary>
        public delegate bool EnumProc(IntPtr hwnd, int lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumProc callback, int lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(IntPtr hwndParent, EnumProc callback, int lParam);

        /// <summary>
        /// Returns the count of characters copied, or 0 on failure. At most maxCount characters,
        /// including the terminator, are written into the builder.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int InternalGetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);
    }

    /// <summary>One entry of EnumWindows.Windows: its depth, its parent's index and its texts.</summary>
    public struct Window
    {
        public int level;
        public int parent_id;
        public string class_name;
        public string text;
        public string internal_text;
        public string path;
    }
}
