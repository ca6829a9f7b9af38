/*
 * Manages the SMTP server entries kept by Repository. The first load checks licence and
 * permission, localises labels and buttons, binds the list box sorted by description, and hides
 * the edit panel. Postbacks then go to the button handlers, where edit and add fill the panel and
 * the hidden id field carries either a server Guid or the marker "add" through to save. Save and
 * test both run ValidateSmtpServer before PopulateSmtpServer copies the fields into an SmtpServer.
 * Save inserts or updates that server, while test queues an immediate email through it. A null
 * server collection from the repository is treated as critical and hides the form.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Security;
using TalmeVio.Web.Licensing;
using System.Linq;
using System.Net.Mail;
using TalmeVio.Model.Scheduling;
using TalmeVio;

namespace SolreNix.WebForm.Scheduling
{
    public partial class SmtpConfiguration : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                if (!LicenseCheck.HasScheduling)
                    throw new Exception("Scheduling disabled.");
                if (!Permissions.IsAllowed("scheduling"))
                    throw new Exception("Access Denied.");

                // Runs only on the first request; postbacks skip straight to the clicked button's
                // handler.
                if (!Page.IsPostBack)
                {
                    SetString(editSmtpButton);
                    SetString(deleteSmtpButton);
                    SetString(addSmtpButton);
                    SetString(serverNameLabel);
                    SetString(serverPortLabel);
                    SetString(useSslLabel);
                    SetString(connectionTimeoutLabel);
                    SetString(fromAddressLabel);
                    SetString(accountNameLabel);
                    SetString(passwordLabel);
                    SetString(password2Label);
                    SetString(testButton);
                    SetString(saveButton);

                    PopulateSmtpServersList();
                    HideEditControls();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        /// <summary>
        /// Each server becomes an item whose value is its Guid string and whose text is its
        /// Description, ordered by that text. A null collection switches to the critical-error view
        /// instead.
        /// </summary>
        private void PopulateSmtpServersList()
        {
            SmtpServerCollection smtpServers = new Repository().GetSmtpServers();
            if (smtpServers == null)
            {
                ShowCriticalError();
                return;
            }

            this.smtpConfigurations.DataValueField = "Id";
            this.smtpConfigurations.DataTextField = "DisplayName";
            this.smtpConfigurations.DataSource = smtpServers.Select(s => new { Id = s.Guid.ToString(), DisplayName = s.Description })
                .OrderBy(s => s.DisplayName); ;
            this.smtpConfigurations.DataBind();
            this.editSmtpButton.Enabled = this.smtpConfigurations.Rows > 0;
        }

        protected void editSmtpButton_Click(object sender, EventArgs e)
        {
            try
            {
                HideErrors();
                // SelectedIndex is -1 when nothing is selected, and the click then does nothing.
                if (this.smtpConfigurations.SelectedIndex <= -1)
                    return;

                this.ShowEditControls();

                var repo = new Repository();
                var smtpServers = repo.GetSmtpServers();
                // The collection is fetched only to detect an unusable store; its contents are not
                // used here.
                if (smtpServers == null)
                {
                    ShowCriticalError();
                    return;
                }

                // SelectedValue is the Guid string bound in PopulateSmtpServersList, parsed back
                // here.
                var smtpServer = repo.GetSmtpServer(new Guid(smtpConfigurations.SelectedValue));
                // A server that has vanished since the list was bound falls back to a blank
                // new-entry form.
                if (smtpServer == null)
                {
                    ShowError("The selected SMTP server could not be found. A new entry has been created.");
                    PrepareNewSmtpServer();
                    return;
                }

                this.accountName.Text = smtpServer.AccountName;
                this.connectionTimeout.Text = smtpServer.ConnectionTimeout.ToString();
                this.id.Value = smtpServer.Guid.ToString();
                this.serverPort.Text = smtpServer.Port.ToString();
                this.serverName.Text = smtpServer.Server;
                this.useSsl.Checked = smtpServer.UseSSL;
                // A null Email is shown as an empty box, and both password boxes are cleared.
                this.fromAddress.Text = smtpServer.FromAddress.Email == null ? string.Empty : smtpServer.FromAddress.Email.ToString();
                this.password.Text = this.password2.Text = string.Empty;
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        protected void deleteSmtpButton_Click(object sender, EventArgs e)
        {
            try
            {
                HideErrors();
                if (this.smtpConfigurations.SelectedIndex <= -1)
                    return;

                // The edit panel closes first, so the fields of a deleted server do not stay on
                // screen.
                HideEditControls();

                var repo = new Repository();
                var smtpServers = repo.GetSmtpServers();
                if (smtpServers == null)
                {
                    ShowCriticalError();
                    return;
                }

                var smtpServer = repo.GetSmtpServer(new Guid(this.smtpConfigurations.SelectedValue));
                // A selection that no longer matches a stored server is ignored, and the list is
                // rebound only after an actual delete.
                if (smtpServer != null)
                {
                    repo.DeleteSmtpServer(smtpServer);
                    PopulateSmtpServersList();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        protected void addSmtpButton_Click(object sender, EventArgs e)
        {
            // No try block is needed here because PrepareNewSmtpServer catches its own exceptions.
            PrepareNewSmtpServer();
        }

        private void PrepareNewSmtpServer()
        {
            try
            {
                HideErrors();
                this.ShowEditControls();

                // "add" marks a new entry, so saveButton_Click skips the lookup for it and
                // inserts.
                this.id.Value = "add";
                this.accountName.Text = this.fromAddress.Text = this.serverName.Text = this.password.Text = this.password2.Text = string.Empty;
                // Defaults for a new entry: port 25 and a connection timeout of 30.
                this.serverPort.Text = "25";
                this.connectionTimeout.Text = "30";
                this.useSsl.Checked = false;
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        protected void saveButton_Click(object sender, EventArgs e)
        {
            try
            {
                HideErrors();
                var repo = new Repository();
                // Fetched only to stop with the critical-error view when the store returns null.
                var smtpServers = repo.GetSmtpServers();
                if (smtpServers == null)
                {
                    ShowCriticalError();
                    return;
                }

                List<string> errors = ValidateSmtpServer();
                if (errors.Count == 0)
                {
                    SmtpServer existingSmtpServer = null;
                    // Any other id is parsed as a Guid. If no server has that Guid, save falls
                    // back to an insert, so an entry deleted while open for editing is created
                    // again.
                    if (this.id.Value != "add")
                        existingSmtpServer = repo.GetSmtpServer(new Guid(this.id.Value));

                    bool insert = false;
                    if (existingSmtpServer == null)
                    {
                        insert = true;
                        existingSmtpServer = new SmtpServer();
                    }
                    PopulateSmtpServer(existingSmtpServer);

                    if (insert)
                        repo.AddSmtpServer(existingSmtpServer);
                    else
                        repo.UpdateSmtpServer(existingSmtpServer);
                    // After a successful save the list is rebound and the panel closed. With
                    // validation errors the panel stays open and shows the messages joined by "<br
                    // />".
                    PopulateSmtpServersList();
                    HideEditControls();
                }
                else
                    ShowError(string.Join("<br />", errors));
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, and returns an empty list when
        /// the input is valid. The port must parse as a ushort (0 to 65535), so "70000" fails. The
        /// timeout must parse as an int. Credentials are checked only when the account box or
        /// either password box has text.
        /// </summary>
        private List<string> ValidateSmtpServer()
        {
            List<string> errors = new List<string>();
            if (string.IsNullOrWhiteSpace(this.serverName.Text))
                errors.Add("The server name cannot be empty.");

            ushort nPort = 0;
            if (!ushort.TryParse(this.serverPort.Text, out nPort))
                errors.Add("Please enter a number for the port.");

            int nConnectionTimeout;
            if (!int.TryParse(this.connectionTimeout.Text, out nConnectionTimeout))
                errors.Add("Please enter a number for the connection timeout.");

            if (string.IsNullOrWhiteSpace(this.fromAddress.Text))
                errors.Add("The from address cannot be empty.");

            try
            {
                // MailAddress throws FormatException for malformed text and ArgumentException for
                // empty text, so a blank address gets both the empty and the invalid message.
                new MailAddress(this.fromAddress.Text);
            }
            catch (FormatException)
            {
                errors.Add("Invalid from address.");
            }
            catch (ArgumentException)
            {
                errors.Add("Invalid from address.");
            }

            // Example: account empty with passwords "x" and "x" gives the account-name error.
            // Account "a" with passwords "x" and "y" gives the mismatch error. All three empty
            // skip both checks.
            if (!string.IsNullOrEmpty(this.accountName.Text) || !string.IsNullOrEmpty(this.password.Text) || !string.IsNullOrEmpty(this.password2.Text))
            {
                if (string.IsNullOrWhiteSpace(this.accountName.Text))
                    errors.Add("The account name cannot be empty.");

                if (this.password.Text != this.password2.Text)
                    errors.Add("The passwords entered must match.");
            }

            return errors;
        }

        /// <summary>
        /// Parses the port and timeout again and throws ArgumentException on failure, so callers
        /// run ValidateSmtpServer first.
        /// </summary>
        private void PopulateSmtpServer(SmtpServer smtpEdit)
        {
            ushort nPort = 0;
            if (!ushort.TryParse(this.serverPort.Text, out nPort))
                throw new ArgumentException("nPort");

            int nConnectionTimeout;
            if (!int.TryParse(this.connectionTimeout.Text, out nConnectionTimeout))
                throw new ArgumentException("nConnectionTimeout");

            smtpEdit.AccountName = this.accountName.Text;
            smtpEdit.ConnectionTimeout = nConnectionTimeout;
            smtpEdit.FromAddress.Email = new MailAddress(this.fromAddress.Text);
            smtpEdit.Port = nPort;
            smtpEdit.Server = this.serverName.Text;
            smtpEdit.UseSSL = this.useSsl.Checked;
            // Empty password boxes keep the stored password unless the account name is cleared too.
            if (!string.IsNullOrEmpty(this.password.Text) || string.IsNullOrEmpty(this.accountName.Text))
                smtpEdit.Password = this.password.Text;
        }

        /// <summary>
        /// Builds an SmtpServer from the form without saving it, then asks Repository to queue an
        /// immediate test email to testEmailAddress through that server. The body is stamped with
        /// the current local date and time.
        /// </summary>
        protected void testButton_Click(object sender, EventArgs e)
        {
            try
            {
                HideErrors();
                // The panel is shown again so the entered settings stay visible next to any
                // message.
                this.ShowEditControls();

                List<string> errors = ValidateSmtpServer();
                if (errors.Count == 0)
                {
                    var smtpServer = new SmtpServer();
                    PopulateSmtpServer(smtpServer);

                    try
                    {
                        new Repository().AddImmediateRunEmail(
                            new MailAddress(this.testEmailAddress.Text),
                            smtpServer,
                            "TalmeVio Scheduling Service",
                            "This is a test email from the TalmeVio Scheduling Service, sent on " + DateTime.Now.ToLongDateString() + ", at " + DateTime.Now.ToLongTimeString() + ".");
                    }
                    catch (Exception ex)
                    {
                        // Failures of the queue call, including a test address that MailAddress
                        // rejects, are shown inline instead of going to the page-level handler.
                        ShowError(ex.Message);
                    }
                }
                else
                    ShowError(string.Join("<br />", errors));
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        /// <summary>
        /// Used whenever the repository returns no server collection; it hides form1 and the edit
        /// panel and shows criticalErrorText.
        /// </summary>
        private void ShowCriticalError()
        {
            this.criticalErrorText.Visible = true;
            this.form1.Visible = false;
            this.HideEditControls();
        }

        private void ShowError(string errorMessage)
        {
            // Uses InnerHtml so that the "<br />" separators from the validation list render as
            // line breaks.
            this.errorText.InnerHtml = errorMessage;
            this.errorText.Visible = true;
        }

        /// <summary>
        /// Called at the start of each handler so that messages from an earlier postback do not
        /// linger. It also shows form1 again after ShowCriticalError has hidden it.
        /// </summary>
        private void HideErrors()
        {
            this.errorText.InnerHtml = string.Empty;
            this.errorText.Visible = false;
            this.form1.Visible = true;
        }

        private void ShowEditControls()
        {
            this.editControls.Visible = true;
        }

        private void HideEditControls()
        {
            this.editControls.Visible = false;
        }
    }
}
