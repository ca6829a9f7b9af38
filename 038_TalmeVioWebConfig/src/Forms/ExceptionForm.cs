/*
 * Shows a message with the full exception text in a read-only, scrollable box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Excel.UserInterface.Forms;

namespace TalmeVio.Web.Config.Forms
{
    /// <summary>
    /// Shows an error message with the full exception text below it.
    /// </summary>
    public class ExceptionForm : BaseForm
    {
        private Label _messageLabel;
        private TextBox _detailsTextbox;
        private Button _okButton;

        public ExceptionForm(string message, Exception ex)
        {
            InitializeComponent();
            _messageLabel.Text = message;
            // A null exception leaves the details box empty.
            _detailsTextbox.Text = ex == null ? string.Empty : ex.ToString();
        }

        /// <summary>
        /// Shows the exception in a modal form.
        /// </summary>
        public static void Show(Exception ex)
        {
            // ex must not be null here, because its Message is read for the label.
            using (var form = new ExceptionForm(ex.Message, ex))
            {
                form.ShowDialog();
            }
        }

        private void InitializeComponent()
        {
            _messageLabel = new Label();
            _detailsTextbox = new TextBox();
            _okButton = new Button();
            SuspendLayout();
            _messageLabel.Location = new Point(12, 9);
            _messageLabel.Size = new Size(460, 40);
            _messageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _detailsTextbox.Location = new Point(12, 52);
            _detailsTextbox.Size = new Size(460, 200);
            _detailsTextbox.Multiline = true;
            _detailsTextbox.ReadOnly = true;
            _detailsTextbox.ScrollBars = ScrollBars.Both;
            _detailsTextbox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _okButton.Text = "OK";
            _okButton.DialogResult = DialogResult.OK;
            _okButton.Location = new Point(397, 262);
            _okButton.Size = new Size(75, 23);
            _okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            AcceptButton = _okButton;
            ClientSize = new Size(484, 297);
            Controls.Add(_messageLabel);
            Controls.Add(_detailsTextbox);
            Controls.Add(_okButton);
            Text = "Error";
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }
    }
}
