/*
 * Builds a flat list of every top-level window and all its descendants, each with its class name,
 * window text, internal text, depth, parent index and a bracketed path of titles. Each callback
 * appends an entry and then enumerates that window's children, passing the new entry's index as
 * their parent id, so a child's level and path come from that entry. Because child enumeration
 * also reaches grandchildren, seen_children keeps each descendant from being listed twice.
 */
using System;
using System.Collections;
using System.Text;
using TalmeVio;

namespace TalmeVio.Excel.Addin.Win32
{
    public class EnumWindows
    {
        /// <summary>
        /// Holds entries in enumeration order. A child's parent_id is its parent's index in this
        /// list, and top-level windows have -1.
        /// </summary>
        public ArrayList Windows = new ArrayList();
        private Hashtable seen_children = new Hashtable();
        public EnumWindows(bool print_to_log)
        {
            Windows.Clear();
            // The whole enumeration runs synchronously inside the constructor, so Windows is
            // complete once construction returns.
            Win32.Functions.EnumWindows(new Win32.Functions.EnumProc(enum_window_call_back), 0);
        }

        private bool enum_window_call_back(IntPtr hwnd, int lValue)
        {
            Window window = default(Window);

            window.level = 0;
            window.parent_id = -1;

            // One 255-character buffer is reused for the class name, the text and the internal
            // text in turn.
            StringBuilder class_name = new StringBuilder(255);
            Win32.Functions.GetClassName(hwnd, class_name, 255);
            window.class_name = class_name.ToString();

            Win32.Functions.GetWindowText(hwnd, class_name, 255);
            window.text = class_name.ToString();

            Win32.Functions.InternalGetWindowText(hwnd, class_name, 255);
            window.internal_text = class_name.ToString();

            // For example, a top-level window titled "Book1" gets the path "[Book1]", and a child
            // titled "Grid" gets "[Book1][Grid]".
            window.path = "[" + window.text + "]";


            Windows.Add(window);

            // Windows.Count - 1 is the index of the entry just added, which becomes the parent id
            // of its children.
            Win32.Functions.EnumChildWindows(hwnd, new Win32.Functions.EnumProc(enum_child_window_call_back), Windows.Count - 1);

            return true;
        }

        private bool enum_child_window_call_back(IntPtr hwnd, int parent_id)
        {
            // A descendant already listed under its direct parent is skipped when an ancestor's
            // enumeration reaches it again.
            if (seen_children.ContainsKey(hwnd))
                return true;
            seen_children.Add(hwnd, null);

            Window window = default(Window);

            // Each child is one level deeper than the entry at parent_id.
            window.level = ((Window)Windows[parent_id]).level + 1;
            window.parent_id = parent_id;

            StringBuilder class_name = new StringBuilder(255);
            Win32.Functions.GetClassName(hwnd, class_name, 255);
            window.class_name = class_name.ToString();

            Win32.Functions.GetWindowText(hwnd, class_name, 255);
            window.text = class_name.ToString();

            Win32.Functions.InternalGetWindowText(hwnd, class_name, 255);
            window.internal_text = class_name.ToString();

            window.path = ((Window)Windows[parent_id]).path
                + "[" + window.text + "]";

            Windows.Add(window);

            Win32.Functions.EnumChildWindows(hwnd, new Win32.Functions.EnumProc(enum_child_window_call_back), Windows.Count - 1);

            return true;
        }
    }
}
