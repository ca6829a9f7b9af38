using System.ComponentModel;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A ToolStripTextBox which raises an event when return is pressed.
    /// It has default handling for the enter key, which is used to *close* the menu.
    /// This is actually pretty useful in this case.
    /// </summary>
    internal class ToolStripTextBoxWithReturnHandling : ToolStripTextBox
    {
        /// <summary>
        /// Whether we can process keys. This is only true once the ProcessCmdKey event has been received.
        /// </summary>
        private bool _canProcessKeys = false;

        /// <summary>
        /// Raised when return was pressed.
        /// Set Cancel to true to force the control to reject the keypress event.
        /// </summary>
        public event CancelEventHandler? ReturnPressed;

        /// <summary>
        /// This method is called when return is pressed and the control must decide whether 
        /// to allow accepting the new value, or overriding that value with a new one.
        /// </summary>
        protected bool OnReturnPressed()
        {
            // With no handler the keypress is never cancelled.
            CancelEventHandler? handler = ReturnPressed;

            if (handler != null)
            {
                CancelEventArgs args = new CancelEventArgs(false);

                handler(this, args);

                return args.Cancel;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// ProcessCmdKey is the proper entry point for processing keyboard shortcuts.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message m, Keys keyData)
        {
            // Once set, this stays true. After the first ProcessCmdKey call, Enter is handled only
            // here, and OnKeyDown no longer raises ReturnPressed a second time.
            _canProcessKeys = true;

            // keyData includes modifiers, so Shift+Enter does not match. Returning true when a
            // handler sets Cancel marks the key as handled; returning false lets the default Enter
            // handling run.
            if (keyData == Keys.Enter || keyData == Keys.Return)
            {
                return OnReturnPressed();
            }
            else
            {
                return base.ProcessCmdKey(ref m, keyData);
            }
        }

        /// <summary>
        /// On Key Down intercept Return / Enter key and raise the ReturnPressed event
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!_canProcessKeys)
            {
                switch (e.KeyCode)
                {
                    case Keys.Enter:
                        // The cancel result is ignored here, and the key always reaches
                        // base.OnKeyDown.
                        OnReturnPressed();
                        break;
                }
            }

            base.OnKeyDown(e);
        }
    }
}
