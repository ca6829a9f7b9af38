using System;
using System.Windows.Forms;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface
{
    /// <summary>
    /// The add-in's message box: System.Windows.Forms.MessageBox with the add-in's name as the default caption, plus
    /// overloads that report an exception. The WPF overload serves the WPF controls in this namespace.
    /// </summary>
    public static class MessageBox
    {
        public static DialogResult Show(string text) => Show(text, TextResources.AddinName);

        public static DialogResult Show(string text, string caption) => Show(text, caption, MessageBoxButtons.OK);

        public static DialogResult Show(string text, MessageBoxButtons buttons) => Show(text, TextResources.AddinName, buttons);

        public static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon) => Show(text, TextResources.AddinName, buttons, icon);

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) => Show(text, caption, buttons, MessageBoxIcon.None);

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return System.Windows.Forms.MessageBox.Show(text, caption, buttons, icon);
        }

        /// <summary>Reports an exception: its message and those of its inner exceptions.</summary>
        public static DialogResult Show(Exception ex) => Show(null, ex);

        /// <summary>Reports an exception under a message of the caller's.</summary>
        public static DialogResult Show(string text, Exception ex)
        {
            var message = text;
            for (var e = ex; e != null; e = e.InnerException)
                message = string.IsNullOrEmpty(message) ? e.Message : message + Environment.NewLine + Environment.NewLine + e.Message;
            return Show(message, TextResources.AddinName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static System.Windows.MessageBoxResult Show(string text, string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon)
        {
            return System.Windows.MessageBox.Show(text, caption, button, icon);
        }
    }
}
