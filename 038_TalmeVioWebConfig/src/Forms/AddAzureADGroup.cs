using System;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Excel.UserInterface.Forms;

namespace TalmeVio.Web.Config.Forms
{
    /// <summary>
    /// Asks for an Azure Active Directory group to add to a role: its object ID and a description shown in the
    /// role's member list. OK is enabled once an object ID is entered. When editing a member, its object ID (the
    /// member's key) is shown read-only and only the description changes.
    /// </summary>
    public class AddAzureADGroup : BaseForm
    {
        private TextBox _objectIdTextbox;
        private TextBox _descriptionTextbox;
        private Button _okButton;

        public AddAzureADGroup()
        {
            InitializeComponent();
        }

        public bool IsEditing
        {
            get => _objectIdTextbox.ReadOnly;
            set => _objectIdTextbox.ReadOnly = value;
        }

        public string ObjectID
        {
            get => _objectIdTextbox.Text.Trim();
            set => _objectIdTextbox.Text = value;
        }

        public string Description
        {
            get => _descriptionTextbox.Text.Trim();
            set => _descriptionTextbox.Text = value;
        }

        private void InitializeComponent()
        {
            var objectIdLabel = new Label { Text = "Group object ID:", Location = new Point(12, 15), Size = new Size(110, 20) };
            var descriptionLabel = new Label { Text = "Description:", Location = new Point(12, 45), Size = new Size(110, 20) };
            _objectIdTextbox = new TextBox { Location = new Point(125, 12), Size = new Size(300, 20) };
            _descriptionTextbox = new TextBox { Location = new Point(125, 42), Size = new Size(300, 20) };
            _okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(269, 78), Size = new Size(75, 23), Enabled = false };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(350, 78), Size = new Size(75, 23) };
            _objectIdTextbox.TextChanged += (s, e) => _okButton.Enabled = ObjectID.Length > 0;
            SuspendLayout();
            Controls.AddRange(new Control[] { objectIdLabel, _objectIdTextbox, descriptionLabel, _descriptionTextbox, _okButton, cancelButton });
            AcceptButton = _okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(437, 113);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "Add Azure AD Group";
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }
    }
}
