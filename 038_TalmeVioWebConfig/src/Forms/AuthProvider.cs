/*
 * Loads the identity-provider application settings into one text box each when the form is built
 * and writes them all back when OK is clicked. Cancel writes nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Excel.UserInterface.Forms;

namespace TalmeVio.Web.Config.Forms
{
    /// <summary>
    /// Edits the site's external identity provider settings (the AuthSso* application settings the sign-in pages
    /// read). Values are read from the site's web.config when the form opens and written back on OK; an empty box
    /// writes an empty value.
    /// </summary>
    public class AuthProvider : BaseForm
    {
        /// <summary>
        /// The order of these names fixes which text box edits which setting. AuthSsoClientSecret
        /// gets a masked box.
        /// </summary>
        private static readonly string[] Settings =
        {
            "AuthSsoType", "AuthOidcUrl", "AuthSsoClientID", "AuthSsoClientSecret", "AuthSsoScopes", "AuthSsoReturnUrl",
            "AuthRolesClaimNames", "AuthGroupClaimNames"
        };

        private readonly string _site;
        private readonly string _directory;
        private readonly WebServerManager _webserver;
        private readonly TextBox[] _values = new TextBox[Settings.Length];

        public AuthProvider(string site, string directory, WebServerManager webserver)
        {
            _site = site;
            _directory = directory;
            _webserver = webserver;
            InitializeComponent();
            // A missing setting (null) shows as an empty box.
            for (int i = 0; i < Settings.Length; i++)
                _values[i].Text = _webserver.GetApplicationSetting(_site, _directory, Settings[i]) ?? string.Empty;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Every setting is written, changed or not, trimmed; this runs in the Click handler
            // before the OK DialogResult closes the form.
            for (int i = 0; i < Settings.Length; i++)
                _webserver.SetApplicationSetting(_site, _directory, Settings[i], _values[i].Text.Trim());
        }

        /// <summary>
        /// Rows sit 28 pixels apart. With the eight settings the buttons are placed at 20 + 8 × 28
        /// = 244, and the client height becomes 279.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            for (int i = 0; i < Settings.Length; i++)
            {
                Controls.Add(new Label { Text = Settings[i] + ":", Location = new Point(12, 15 + i * 28), Size = new Size(140, 20) });
                _values[i] = new TextBox { Location = new Point(155, 12 + i * 28), Size = new Size(330, 20), UseSystemPasswordChar = Settings[i] == "AuthSsoClientSecret" };
                Controls.Add(_values[i]);
            }
            int buttonsTop = 20 + Settings.Length * 28;
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(329, buttonsTop), Size = new Size(75, 23) };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(410, buttonsTop), Size = new Size(75, 23) };
            okButton.Click += OkButton_Click;
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(497, buttonsTop + 35);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "Identity Provider";
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }
    }
}
