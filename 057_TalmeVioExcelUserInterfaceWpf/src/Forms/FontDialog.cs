/*
 * Adapts the Windows Forms font dialog, with colour choice turned on, to IFontDialog. Font and
 * Color are copied into the dialog before it is shown and copied back afterwards. Close, Hide and
 * Show do nothing, so ShowDialog is the only working entry point.
 */
using System;
using System.Windows.Forms;
using TalmeVio.ViewModel.Forms;
using System.Windows;
using System.Drawing;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    public class FontDialog : IFontDialog
    {
        System.Windows.Forms.FontDialog _dialog;

        public FontDialog()
        {
            _dialog = new System.Windows.Forms.FontDialog();
            _dialog.ShowColor = true;
            // This prevents Arial/Latin from being automatically converted 
            // to the current writing script format of Windows.
            _dialog.AllowScriptChange = false;
        }

        public event EventHandler Closed;

        public void Close()
        {
        }

        public void Hide()
        {
        }

        public void Show()
        {
        }

        public Font Font { get; set; }

        public Color Color { get; set; }

        /// <summary>
        /// Font and Color are read back from the dialog whatever the result, not only on OK.
        /// </summary>
        public bool? ShowDialog()
        {
            _dialog.Font = Font;
            _dialog.Color = Color;
            var result = (_dialog.ShowDialog() == DialogResult.OK);
            Font = _dialog.Font;
            Color = _dialog.Color;
            return result;
        }
    }
}
