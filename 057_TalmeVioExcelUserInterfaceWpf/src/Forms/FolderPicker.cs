/*
 * Adapts the Windows Forms folder browser to IFolderPicker. FolderName goes in as the starting
 * path and receives the chosen path when the user confirms. Only ShowDialog is usable here: Close,
 * Hide and Show throw NotSupportedException, and the Closed event is never raised in this class.
 */
using System;
using System.Windows.Forms;
using TalmeVio.ViewModel.Forms;
using System.Windows;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Provides a folder browser dialog.
    /// </summary>
    public class FolderPicker : IFolderPicker
    {
        /// <summary>
        /// Gets or sets the folder name selected.
        /// </summary>
        /// <value>The folder name selected.</value>
        public string FolderName { get; set; }
        public bool ShowNewFolderButton { get; set; }
        public event EventHandler Closed;

        public void Close()
        {
            throw new NotSupportedException();
        }

        public void Hide()
        {
            throw new NotSupportedException();
        }

        public void Show()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns true with FolderName updated only on OK. Any other dialog result returns false
        /// and leaves FolderName unchanged, so null is never returned. The dialog is disposed by
        /// the using block after each call.
        /// </summary>
        public bool? ShowDialog()
        {
            bool? result = null;

            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = this.FolderName;
                dialog.ShowNewFolderButton = ShowNewFolderButton;

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    this.FolderName = dialog.SelectedPath;
                    result = true;
                }
                else
                {
                    result = false;
                }
                return result;
            }
        }
    }
}
