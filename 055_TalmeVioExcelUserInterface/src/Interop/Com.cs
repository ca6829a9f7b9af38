using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalmeVio.Excel.UserInterface.Interop
{
    /// <summary>
    /// Window and COM helpers of the controls Excel hosts: the registration steps their
    /// ComRegisterFunction/ComUnregisterFunction methods run, the Win32 window calls they need and
    /// the mouse cursor shown while dragging over the sheet.
    /// </summary>
    public static class Com
    {
        [DllImport("user32.dll")]
        public static extern IntPtr GetFocus();

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private static string ClassKey(Type t) => @"CLSID\" + t.GUID.ToString("B");

        /// <summary>
        /// Marks the registered class as an ActiveX control Excel can insert on a sheet: the
        /// Control and Programmable keys, and MiscStatus for how it is drawn.
        /// </summary>
        public static void Register(Type t)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ClassKey(t), true))
            {
                if (key == null)
                    return;
                key.CreateSubKey("Control")?.Close();
                key.CreateSubKey("Programmable")?.Close();
                using (RegistryKey misc = key.CreateSubKey("MiscStatus"))
                    misc?.SetValue("", "131457");
            }
        }

        /// <summary>Removes the keys Register added; keys already gone are ignored.</summary>
        public static void Unregister(Type t)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ClassKey(t), true))
            {
                if (key == null)
                    return;
                key.DeleteSubKey("Control", false);
                key.DeleteSubKey("Programmable", false);
                key.DeleteSubKeyTree("MiscStatus", false);
            }
        }

        public static void SetMouseCursor(Cursor cursor)
        {
            Cursor.Current = cursor;
        }

        public static void ResetMouseCursor()
        {
            Cursor.Current = Cursors.Default;
        }

        /// <summary>The cursor that says a drop is not allowed here.</summary>
        public static void SetMouseNoDragIcon()
        {
            Cursor.Current = Cursors.No;
        }
    }
}
