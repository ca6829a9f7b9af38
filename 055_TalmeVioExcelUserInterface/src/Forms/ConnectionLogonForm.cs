/*
 * Logs the user on to a data connection before the workbook uses it. The static entry points first
 * try stored credentials: a session cache, an OAuth token or a saved user name. Only then do they
 * show this form, a text prompt, a web sign-in dialog or an interactive sign-in checker. The form
 * wraps exactly one of two connection kinds, either a `Connection` or a `RelationalConnection`.
 * Its OK handler writes the typed credentials into that connection and tests them against the data
 * engine. On success it records the user name, and the session password if enabled, in the
 * workbook set's user settings.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Utility;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using AnchorStyles = System.Windows.Forms.AnchorStyles;
using Workbook = TalmeVio.Excel.Model.Workbook;

namespace TalmeVio.Excel.UserInterface.Forms
{
  public class ConnectionLogonForm : BaseForm
  {
    /// <summary>
    /// Whichever of the two connection fields the constructor set; the typed constructors set only
    /// one of them.
    /// </summary>
    private IConnection Connection
    {
      get { return m_oConn ?? (IConnection)m_oSqlConn; }
    }

    /// <summary>
    /// Key under which session credentials are cached and connections are matched; throws if
    /// neither connection field is set.
    /// </summary>
    private string Server
    {
      get 
      {
        if (m_oConn != null)
          return UserPassword.GetPasswordKey(m_oConn);
        if (m_oSqlConn != null)
          return UserPassword.GetPasswordKey(m_oSqlConn);
        throw new ArgumentException("No connection");
      }
    }

    /// <summary>
    /// Picks the constructor from the runtime type; any other `IConnection` implementation throws
    /// `NotImplementedException`.
    /// </summary>
    private static ConnectionLogonForm CreateForm(WorkbookSet wbs, IConnection conn)
    {
      if (conn is Connection)
        return new ConnectionLogonForm(wbs, (Connection)conn);
      if (conn is RelationalConnection)
        return new ConnectionLogonForm(wbs, (RelationalConnection)conn);
      throw new NotImplementedException("Unknown connection type");
    }

    private WorkbookSet m_oWbs;
    private Connection m_oConn;
    private RelationalConnection m_oSqlConn;

    private Label lblConnection;
    private Label label2;
    private Label label3;
    private TextBox txtUserID;
    private TextBox txtPassword;
    private Button butCancel;
    private Button butOK;
    private Label label1;
    private CheckBox chkSavePassword;
    private CheckBox chkSessionPassword;

    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Shared setup for both typed constructors, which chain here before filling in connection
    /// details.
    /// </summary>
    private ConnectionLogonForm(WorkbookSet wbs)
    {
      InitializeComponent();

      UpdateForm(this);

      // Store object references.
      m_oWbs = wbs;

      chkSessionPassword.Checked = m_oWbs.UserSettings.SaveSessionPasswords;

      if (m_oWbs.UserSettings.HideSavePassword)
      {
        chkSavePassword.Visible = false;
      }
    }

    private ConnectionLogonForm(WorkbookSet wbs, Connection oConn)
      : this(wbs)
    {
      // With a database the caption names the full connection; without one, only the server is
      // described.
      if (!string.IsNullOrEmpty(oConn.Database.Value))
      {
        lblConnection.Text = ObjectDescriptionHelper.GetConnectionCaption(oConn, true, true);
      }
      else
      {
        lblConnection.Text = ObjectDescriptionHelper.GetServerDescription(oConn);
      }
      txtUserID.Text = oConn.UserID;
      txtPassword.Text = oConn.Password;
      chkSavePassword.Checked = oConn.SavePassword;
      
      m_oConn = oConn;

      // In-memory-storage connections force session-only passwords and lock both checkboxes, and
      // take the user name from the in-memory-storage settings instead of the per-connection
      // store.
      if (m_oConn.ResolverType == ResolverTypes.InMemoryStorage)
      {
        chkSavePassword.Checked = false;
        chkSavePassword.Enabled = false;
        chkSessionPassword.Checked = true;
        chkSessionPassword.Enabled = false;
        if (string.IsNullOrEmpty(txtUserID.Text))
        {
          txtUserID.Text = m_oWbs.UserSettings.Ims.UserName;
        }
      }
      else
      {
        LoadUserName();
      }
    }

    /// <summary>
    /// Relational connections never offer saving the password, so that checkbox is hidden
    /// regardless of settings.
    /// </summary>
    private ConnectionLogonForm(WorkbookSet wbs, RelationalConnection oSqlConn)
      : this(wbs)
    {
      chkSavePassword.Visible = false;

      lblConnection.Text = oSqlConn.Server + " - " + oSqlConn.Database;
      txtUserID.Text = oSqlConn.PromptedUserID;
      txtPassword.Text = oSqlConn.PromptedPassword;

      m_oSqlConn = oSqlConn;

      LoadUserName();
    }

    /// <summary>
    /// Fills an empty user ID from the name saved for this connection; when a user ID is present,
    /// focus moves straight to the password box.
    /// </summary>
    private void LoadUserName()
    {
      if (String.IsNullOrEmpty(txtUserID.Text))
      {
        txtUserID.Text = m_oWbs.UserSettings.UserNames[Connection];
      }

      if (!String.IsNullOrEmpty(txtUserID.Text))
      {
        txtPassword.Select();
      }
    }

    private void SaveUserName()
    {
      m_oWbs.UserSettings.UserNames[Connection] = txtUserID.Text;
    }

		/// <summary>
		/// OK already carries `DialogResult.OK`, so each failure path sets `DialogResult.None` to
		/// keep the dialog open for another attempt.
		/// </summary>
		private void butOK_Click(object sender, EventArgs e)
		{
      // The session-password preference is stored before validation, so it sticks even if the
      // connection test fails.
      m_oWbs.UserSettings.SaveSessionPasswords = chkSessionPassword.Checked;

      if ( chkSavePassword.Checked )
      {
        if (MessageBox.Show(TextResources.GetString("connSaveWarning"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel )
        {
          this.DialogResult = DialogResult.None;
          return;
        }
      }

      bool bConnSuccess;
      if (m_oSqlConn != null)
      {
        m_oSqlConn.PromptedUserID = txtUserID.Text;
        m_oSqlConn.PromptedPassword = txtPassword.Text;
        // Check we can connect
        try
        {
          // The database list is fetched only to prove the credentials work; if the provider lacks
          // databases, success is assumed without this call.
          if (m_oWbs.DataEngine.GetProviderSupportsProp(m_oSqlConn, "REL_HAS_DATABASES"))
          {
            var oDatabases = m_oWbs.DataEngine.GetDatabases(m_oSqlConn);
          }
          bConnSuccess = true;
        }
        catch (Exception ex)
        {
          bConnSuccess = false;
          ex = CheckException(ex);
          MessageBox.Show("There was a problem with the connection:\n" + ex.Message, ex);
          DialogResult = DialogResult.None;
        }
      }
      else
      {
        m_oConn.UserID = txtUserID.Text;
        m_oConn.Password = txtPassword.Text;
        m_oConn.SavePassword = chkSavePassword.Checked;

        // Check we can connect
        try
        {
          // Zero catalogs is treated as a failed logon, so the user stays in the dialog.
          m_oWbs.DataEngine.RetryAllConnections();
          var oCatalogs = m_oWbs.DataEngine.GetCatalogs(m_oConn, null);
          if (oCatalogs.Count == 0)
          {
            throw new Exception("No databases found");
          }
          // Success
          bConnSuccess = true;
        }
        catch (Exception ex)
        {
          bConnSuccess = false;
          ex = CheckException(ex);
          MessageBox.Show("There was a problem with the connection:\n" + ex.Message, ex);
          DialogResult = DialogResult.None;
        }
      }

      // If successful connection then store this info
      if (bConnSuccess)
      {
        if (m_oWbs.UserSettings.SaveSessionPasswords)
        {
          // Cached under the password key, which `DoConnectionLogonInteractive` looks up to skip
          // the prompt next time.
          m_oWbs.UserSettings.SessionUserAndPasswords[Server] = new Tuple<string, string>(txtUserID.Text, txtPassword.Text);
        }
        if (m_oConn != null && m_oConn.ResolverType == ResolverTypes.InMemoryStorage)
        {
          m_oWbs.UserSettings.Ims.UserName = txtUserID.Text;
        }
        else
        {
					SaveUserName();
				}

        if (m_oConn != null)
        {
          Workbook wb = m_oWbs.GetWorkbook();
          // Copies the save-password choice to every other workbook connection with the same
          // authentication type and password key, so those connections stay consistent.
          foreach (Connection c in wb.Connections.Where(c => c.Id != m_oConn.Id && c.AuthenticationType == m_oConn.AuthenticationType && UserPassword.GetPasswordKey(c) == UserPassword.GetPasswordKey(m_oConn)))
          {
            c.SavePassword = m_oConn.SavePassword;
          }
        }
      }
    }

    /// <summary>
    /// Replaces an HTTP protocol error whose message contains 401 with a localized unauthorized
    /// message, keeping the original as the inner exception; other exceptions pass through
    /// unchanged.
    /// </summary>
    private static Exception CheckException(Exception ex)
    {
      var nex = ex.FindException<System.Net.WebException>(nex => nex.Status == System.Net.WebExceptionStatus.ProtocolError && nex.Message.Contains("401"));
      if (nex != null)
      {
        ex = new Exception(TextResources.GetString("Unauthorized"), ex);
      }
      return ex;
    }

    /// <summary>
    /// Show the logon form to the user.
    /// </summary>
    public static bool DoConnectionLogon(WorkbookSet wbs, Connection oConn)
    {
      // Registering the token key as non-persisted keeps the OAuth token only in the connection's
      // in-memory properties.
      if (oConn.RequiresPassword.Value && oConn.AuthenticationType == AuthenticationTypes.OAuth)
      {
        oConn.Properties.NonPersistedKeys.Add("XL3_AUTHTOKEN");
      }

      if (oConn.ResolverType == ResolverTypes.SeeTalmeVioFile)
      {
        // Flat file DataAccesses will use the Window's credentails.
        // If they don't work then a TestConnection will fail without asking for credentials
        return true;
      }

      // The interactive result is overridden below: a successful silent sign-in returns true
      // whatever the form returned.
      bool bResult = DoConnectionLogonInteractive(wbs, oConn);

      if (oConn.Type.CanHaveInteractiveSignIn())
      {
        var checker = ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>();

        try
        {
          checker.TryAccessWithSilentSignIn(oConn, null);
          return true; // Checker succeeded
        }
        catch (Exception ex)
        {
          var logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
          logger.Error(ex, "Error in DoConnectionLogon, TryAccessWithSilentSignIn");

          // Silent sign-in failed, so an interactive sign-in follows; if that also fails, the
          // earlier result from the logon form stands.
          try
          {
            checker.TryAccessWithInteractiveSignIn(oConn, false, null);
            bResult = true; // Checker succeeded
          }
          catch (Exception ex2)
          {
            logger.Error(ex2, "Error in DoConnectionLogon, TryAccessWithInteractiveSignIn");

            // Don't show exception here.
          }
        }
      }

      return bResult;
    }

    /// <summary>
    /// For PivotalHD relational connections using Windows authentication with credential prompting,
    /// a name saved earlier is copied into an empty prompted user ID before prompting.
    /// </summary>
    public static bool DoSqlConnectionLogon(WorkbookSet wbs, RelationalConnection oConn)
    {
      if ((oConn.Type == RelationalConnectionType.PivotalHD) && oConn.PromptCredentials && oConn.AuthenticationType == AuthenticationTypes.Windows && oConn.PromptedUserID.IsNullOrEmpty())
      {
        string savedName = wbs.UserSettings.UserNames[oConn];
        if (!savedName.IsNullOrEmpty())
        {
          oConn.PromptedUserID = savedName;
        }
      }

      return DoConnectionLogonInteractive(wbs, oConn);
    }

    /// <summary>
    /// Returns true when credentials are available or were obtained, and false when the user
    /// cancels or the connection cannot be logged on interactively.
    /// </summary>
    private static bool DoConnectionLogonInteractive(WorkbookSet wbs, IConnection oConn)
    {
      // Early exit if we have all password information.
      if (!(oConn.RequiresLogon &&
        (oConn.AuthenticationType != AuthenticationTypes.UsernamePassword || oConn.Password == null) &&
        (oConn.AuthenticationType != AuthenticationTypes.Pat || oConn.Password == null) &&
        (oConn.AuthenticationType != AuthenticationTypes.OAuth || !oConn.Properties.ContainsKey("XL3_AUTHTOKEN")) &&
        (oConn.AuthenticationType != AuthenticationTypes.Windows || !oConn.Properties.ContainsKey("XL3_SECURITYTOKEN")) &&
        !(oConn.AuthenticationType == AuthenticationTypes.AzureEndpoint && oConn.Properties.ContainsKey("XL3_SECURITYTOKEN"))))
      {
        return true;
      }
      else
      {
        // Hyperlink connections cannot be prompted, so missing credentials simply fail.
        if ((oConn is Connection databaseConnection) && (databaseConnection.Type == Data.ConnectionType.Hyperlink))
        {
          return false;
        }

        switch (oConn.AuthenticationType)
        {
          case AuthenticationTypes.UsernamePassword:
          case AuthenticationTypes.Pat:
            {
              // Credentials entered earlier in the session are reused without showing any dialog.
              if (wbs.UserSettings.SessionUserAndPasswords.TryGetValue(UserPassword.GetPasswordKey(oConn), out Tuple<string, string> userPassword))
              {
                oConn.Username = userPassword.Item1;
                oConn.Password = userPassword.Item2;
                return true;
              }
              else
              {
                if (oConn.AuthenticationType == AuthenticationTypes.Pat)
                {
                  void setTitle(ITextPrompt f) { f.Title = TextResources.GetString("AuthenticationTypes.Pat"); f.IsPassword = true; }

                  // The prompt writes its text into the password only when the dialog returns a
                  // value, and a missing result counts as cancel.
                  bool result = FormExtensions.ShowDialog<ITextPrompt>(setTitle, f => oConn.Password = f.Text).GetValueOrDefault();
                  if (result)
                  {
                    string key = UserPassword.GetPasswordKey(oConn);
                    wbs.UserSettings.SessionUserAndPasswords[key] = new Tuple<string, string>(oConn.Username, oConn.Password);
                    return true;
                  }
                  else
                  {
                    return false;
                  }
                }

                using (ConnectionLogonForm frmLogon = CreateForm(wbs, oConn))
                {
                  if (frmLogon.ShowDialog() == DialogResult.OK)
                  {
                    return true;
                  }

                  // Cancelling the logon form leaves the password as an empty string rather than
                  // whatever was typed.
                  oConn.Password = "";
                  return false;
                }
              }
            }

          case AuthenticationTypes.OAuth:
            {
              if (wbs.UserSettings.SessionAuthCodes.TryGetValue(UserPassword.GetPasswordKey(oConn), out string authCode))
              {
                oConn.Properties["XL3_AUTHTOKEN"] = authCode;
                return true;
              }
              else
              {
                FormExtensions.ShowDialog<IWebAuthentication>(f => { f.AuthType = WebAuthenticationTypes.Gui; f.Endpoint = oConn.Server; }, f => { wbs.UserSettings.SessionAuthCodes[UserPassword.GetPasswordKey(oConn)] = f.AuthCode; oConn.Properties["XL3_AUTHTOKEN"] = f.AuthCode; });
                // Success is judged by whether the token was stored, which happens only in the
                // dialog's completion callback.
                return oConn.Properties.ContainsKey("XL3_AUTHTOKEN");
              }
              
            }
          case AuthenticationTypes.Saml:
            {
              // Use IdP initiated SSO
              string endpoint = "https://sso.example/trust/saml2/http-post/sso/000000";
              string samlResponse = "";

              // Credentials are cleared first, so a cancelled dialog leaves an empty password and
              // the method returns false.
              oConn.Username = "";
              oConn.Password = "";

              if (FormExtensions.ShowDialog<IWebAuthentication>(f => { f.AuthType = WebAuthenticationTypes.FormsSaml2; f.Endpoint = endpoint; }, f => samlResponse = f.SamlResponse).GetValueOrDefault())
              {
                oConn.Username = "";
                // The SAML response travels in the password field with an empty user name.
                oConn.Password = samlResponse;
              }

              return oConn.Password.IsNotNullOrEmpty();
            }
          
          case AuthenticationTypes.TalmeVioBroker: // SQF-298
            {
              string samlResponse = null;

              oConn.Username = "";
              oConn.Password = "";

              // The broker dialog starts minimised and uses the web server address from user
              // settings; its auth package becomes the password.
              if (FormExtensions.ShowDialog<IWebAuthentication>(f => { f.StartMinimised = true; f.AuthType = WebAuthenticationTypes.FormsTalmeVio; f.TalmeVioServer = wbs.UserSettings.WebServerAddress; }, f => samlResponse = f.AuthPackage).GetValueOrDefault())
              {
                oConn.Username = "";
                oConn.Password = samlResponse;
              }

              return oConn.Password.IsNotNullOrEmpty();
            }

          case AuthenticationTypes.Windows:
          case AuthenticationTypes.AzureEndpoint:
            {
              // Errors from interactive sign-in are shown to the user and reported as a failed
              // logon.
              var checker = ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>();
              try
              {
                checker.TryAccessWithInteractiveSignIn(oConn, false, null);
                return true;
              }
              catch (Exception ex)
              {
                MessageBox.Show(ex);
                return false;
              }
            }

          // Any other authentication type reaching the prompt stage throws.
          default:
            throw new NotImplementedException();
        }
      }
    }

    /// <summary>
    /// Fixed design-change version reported to the base form.
    /// </summary>
    protected override Version FormDesignChangeVersion
    {
      get { return new Version(8, 2, 0, 0); }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout. OK is the accept button, so Enter runs `butOK_Click`. Each control is moved
    /// to child index 0 in turn, which sets the stacking order.
    /// </summary>
    private void InitializeComponent()
    {
      this.lblConnection = new Label();
      this.label2 = new Label();
      this.label3 = new Label();
      this.txtUserID = new TextBox();
      this.txtPassword = new TextBox();
      this.butCancel = new Button();
      this.butOK = new Button();
      this.label1 = new Label();
      this.chkSavePassword = new CheckBox();
      this.chkSessionPassword = new CheckBox();
      this.SuspendLayout();
      // 
      // butBaseHelp
      // 
      this.butBaseHelp.Location = new Point(3, 216);
      // 
      // lblConnection
      // 
      this.lblConnection.AutoSize = true;
      this.lblConnection.Location = new Point(9, 35);
      this.lblConnection.Name = "lblConnection";
      this.lblConnection.Size = new Size(71, 13);
      this.lblConnection.TabIndex = 1;
      this.lblConnection.Text = "lblConnection";
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new Point(9, 63);
      this.label2.Name = "label2";
      this.label2.Size = new Size(77, 13);
      this.label2.TabIndex = 2;
      this.label2.Text = "conLogonUser";
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new Point(9, 109);
      this.label3.Name = "label3";
      this.label3.Size = new Size(101, 13);
      this.label3.TabIndex = 4;
      this.label3.Text = "conLogonPassword";
      // 
      // txtUserID
      // 
      this.txtUserID.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.txtUserID.Location = new Point(12, 79);
      this.txtUserID.Name = "txtUserID";
      this.txtUserID.Size = new Size(376, 20);
      this.txtUserID.TabIndex = 3;
      // 
      // txtPassword
      // 
      this.txtPassword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.txtPassword.Location = new Point(12, 125);
      this.txtPassword.Name = "txtPassword";
      this.txtPassword.Size = new Size(376, 20);
      this.txtPassword.TabIndex = 5;
      this.txtPassword.UseSystemPasswordChar = true;
      // 
      // butCancel
      // 
      this.butCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.butCancel.DialogResult = DialogResult.Cancel;
      this.butCancel.Location = new Point(313, 216);
      this.butCancel.Name = "butCancel";
      this.butCancel.Size = new Size(75, 23);
      this.butCancel.TabIndex = 9;
      this.butCancel.Text = "Cancel";
      this.butCancel.UseVisualStyleBackColor = true;
      // 
      // butOK
      // 
      this.butOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.butOK.DialogResult = DialogResult.OK;
      this.butOK.Location = new Point(227, 216);
      this.butOK.Name = "butOK";
      this.butOK.Size = new Size(75, 23);
      this.butOK.TabIndex = 8;
      this.butOK.Text = "OK";
      this.butOK.UseVisualStyleBackColor = true;
      this.butOK.Click += new EventHandler(this.butOK_Click);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new Point(9, 9);
      this.label1.Name = "label1";
      this.label1.Size = new Size(108, 13);
      this.label1.TabIndex = 0;
      this.label1.Text = "conLogonDescription";
      // 
      // chkSavePassword
      // 
      this.chkSavePassword.AutoSize = true;
      this.chkSavePassword.Location = new Point(12, 184);
      this.chkSavePassword.Name = "chkSavePassword";
      this.chkSavePassword.Size = new Size(115, 17);
      this.chkSavePassword.TabIndex = 7;
      this.chkSavePassword.Text = "conSavePassword";
      this.chkSavePassword.UseVisualStyleBackColor = true;
      // 
      // chkSessionPassword
      // 
      this.chkSessionPassword.AutoSize = true;
      this.chkSessionPassword.Location = new Point(12, 157);
      this.chkSessionPassword.Name = "chkSessionPassword";
      this.chkSessionPassword.Size = new Size(127, 17);
      this.chkSessionPassword.TabIndex = 6;
      this.chkSessionPassword.Text = "conSessionPassword";
      this.chkSessionPassword.UseVisualStyleBackColor = true;
      // 
      // ConnectionLogonForm
      // 
      this.AcceptButton = this.butOK;
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.ClientSize = new Size(400, 243);
      this.Controls.Add(this.chkSessionPassword);
      this.Controls.Add(this.chkSavePassword);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.butOK);
      this.Controls.Add(this.butCancel);
      this.Controls.Add(this.txtPassword);
      this.Controls.Add(this.txtUserID);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.lblConnection);
      this.Name = "ConnectionLogonForm";
      this.Text = "ConnectionLogonForm";
      this.Controls.SetChildIndex(this.butBaseHelp, 0);
      this.Controls.SetChildIndex(this.lblConnection, 0);
      this.Controls.SetChildIndex(this.label2, 0);
      this.Controls.SetChildIndex(this.label3, 0);
      this.Controls.SetChildIndex(this.txtUserID, 0);
      this.Controls.SetChildIndex(this.txtPassword, 0);
      this.Controls.SetChildIndex(this.butCancel, 0);
      this.Controls.SetChildIndex(this.butOK, 0);
      this.Controls.SetChildIndex(this.label1, 0);
      this.Controls.SetChildIndex(this.chkSavePassword, 0);
      this.Controls.SetChildIndex(this.chkSessionPassword, 0);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

  }
}
