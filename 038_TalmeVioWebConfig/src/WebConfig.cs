/*
 * Provides a Windows Forms console that configures one web application on the local web server:
 * the user picks a site and a virtual directory, then reads and writes its authentication mode,
 * license file, SQL repository settings and site customisation. Control flows as a chain. Connect
 * fills the site list, selecting a site runs UpdateDirectories, and selecting a directory runs
 * ddlbDirectory_SelectedIndexChanged, which loads the license, the authentication, the licensing
 * tab, the repository tab and the customisation tab in that order. Almost every action reads the
 * current site and directory from the two combo boxes and passes them to the shared _webserver,
 * mostly as named application settings. The _inSetup flag stops the save-on-change handlers from
 * writing settings back while UpdateRepository is loading values into the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.DirectoryServices.ActiveDirectory;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Windows.Forms;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Repository.Admin;
using TalmeVio.Resources;
using TalmeVio.Web.Config.Forms;
using TalmeVio.Web.Config.Forms.SQLAdmin;
using TalmeVio.Web.Licensing;

namespace TalmeVio.Web.Config
{
    /// <summary>
    /// A single form holds all four tabs. Both combo boxes must have a selection before most
    /// handlers run, because many of them call SelectedItem.ToString() without a null check.
    /// </summary>
    public class WebConfig : BaseForm
    {
        /// <summary>
        /// Created once in Connect against "localhost" and used by every later read or write of
        /// site settings. It stays null if Connect throws, and the site list then stays empty and
        /// disabled.
        /// </summary>
        private WebServerManager _webserver;
        /// <summary>
        /// Holds the repository bar colour last loaded from or written to the site's
        /// Customisation.css. Cancel restores the colour panel from it. It is Color.Empty when no
        /// CSS file or selection exists.
        /// </summary>
        private Color _repositoryColor;
        /// <summary>
        /// Holds the last loaded or saved HideRepBarOnLoad value ("Always", "IfStartUpReport",
        /// "Never", or whatever the setting held). Cancel uses it to restore the radio buttons.
        /// </summary>
        private string _hideRepBarOnLoad;
        /// <summary>
        /// Holds the last loaded or saved UseNewPortal flag, so Cancel can put the check box back.
        /// </summary>
        private bool _useNewPortal;
        /// <summary>
        /// When true, the legacy "Domain based" and "Hybrid mode" SQL options stay visible even
        /// when the site is not using them (see UpdateSqlMode).
        /// </summary>
        private bool _alwaysAllowLegacySqlModes;
        /// <summary>
        /// Set only for the duration of UpdateRepository. While it is true, the chkUseSQL and
        /// SQL-mode CheckedChanged handlers return at once, so loading values into the controls
        /// does not call SaveSQLConfig and rewrite the site's settings.
        /// </summary>
        private bool _inSetup = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox ddlbWebsite;
        private System.Windows.Forms.Label lblSite;
        private System.Windows.Forms.Label lblDir;
        private System.Windows.Forms.ComboBox ddlbDirectory;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ColorDialog colorDialog1;
        private System.Windows.Forms.TabControl tabAdv;
        private System.Windows.Forms.TabPage tabAuthentication;
        private Button butConfigureProvider;
        private RadioButton rdoProvider;
        private CheckBox chkHttps;
        private Button butApplyMain;
        private Panel pnlAnonDetails;
        private TextBox txtAnonID;
        private TextBox txtAnonPwd;
        private Label label2;
        private Label label3;
        private Button butRepository;
        private RichTextBox txtDescription;
        private RadioButton rdoWindows;
        private RadioButton rdoAnon;
        private RadioButton rdoBasic;
        private TabPage tabLicensing;
        private Button butUpdateSubscription;
        private TextBox txtMachineID;
        private RichTextBox txtLicense;
        private Label label1;
        private Button butBrowseLicense;
        private TabPage tabSQL;
        private GroupBox groupSQL;
        private TextBox txtConnString;
        private CheckBox chkCustomConnString;
        private TextBox txtDatabase;
        private TextBox txtSqlServer;
        private Label label8;
        private Label label7;
        private Panel panelConnected;
        private Label lblMixedDescription;
        private Label lblDomainDescription;
        private Label label4;
        private Button butImportRepo;
        private TextBox txtDomain;
        private Button butUpdateUsers;
        private RadioButton rdoRoleBased;
        private Button butBrowseUsers;
        private RadioButton rdoStandard;
        private RadioButton rdoMixed;
        private Label lblDomain;
        private Button butConnect;
        private CheckBox chkUseSQL;
        private TabPage tabPage1;
        private GroupBox groupBox1;
        private CheckBox chkUseNewPortal;
        private Panel panel1;
        private RadioButton rdoAlways;
        private RadioButton rdoIfStartupReport;
        private Label label5;
        private RadioButton rdoNever;
        private Button btnCancelCustomisation;
        private Button btnSaveCustomisation;
        private Button btnRevertDefault;
        private Panel repositoryColorPanel;
        private Button repositoryColorBtn;
        private Label label11;
        private Button butEnablePowerBIVisual;
        private Button butEnableScheduler;
        private Button butImportAuthCertificate;

        /// <summary>
        /// The argument is stored before InitializeComponent because UpdateSqlMode reads it during
        /// the first load.
        /// </summary>
        public WebConfig(bool alwaysAllowLegacySqlModes)
        {
            _alwaysAllowLegacySqlModes = alwaysAllowLegacySqlModes;
            // Controls must exist before InitForm and Connect touch them.
            InitializeComponent();
            InitForm();
            SetTitleBarVersion();
            // Runs last because it sets the site selection, which fires the whole load chain
            // through the SelectedIndexChanged handlers.
            Connect();
        }

        private void SetTitleBarVersion()
        {
            Text = Text + " - " + TalmeVio.Reflection.Assembly.GetVersion();
        }

        /// <summary>
        /// Lists the local server's websites and selects the first one. Any failure is shown in
        /// ExceptionForm, and the form then opens with an empty site list.
        /// </summary>
        private void Connect()
        {
            try
            {
                _webserver = new WebServerManager("localhost");
                ddlbWebsite.Items.Clear();
                foreach (string site in _webserver.Websites)
                {
                    ddlbWebsite.Items.Add(site);
                }
                // Setting SelectedIndex fires ddlbWebsite_SelectedIndexChanged, which fills the
                // directory list and in turn selects a directory. With no sites, nothing further
                // loads.
                if (ddlbWebsite.Items.Count > 0) ddlbWebsite.SelectedIndex = 0;
                // Both controls start disabled in the designer and are enabled here only when the
                // server reports IsValid.
                lblSite.Enabled = _webserver.IsValid;
                ddlbWebsite.Enabled = _webserver.IsValid;
            }
            catch (Exception Ex)
            {
                ExceptionForm.Show(Ex);
            }

        }

        /// <summary>
        /// Rebuilds the virtual directory list for the selected site. It prefers the known
        /// directory name that comes earliest in directoryNames, and otherwise picks the first
        /// directory returned. Assigning SelectedItem fires ddlbDirectory_SelectedIndexChanged,
        /// which loads that directory's settings.
        /// </summary>
        private void UpdateDirectories()
        {
            // The list is cleared even when no site is selected, so the directory controls end up
            // disabled below.
            ddlbDirectory.Items.Clear();
            if (ddlbWebsite.SelectedItem != null)
            {
                var dirs = _webserver.GetVirtualDirectories(ddlbWebsite.SelectedItem.ToString());
                // int.MaxValue means no known name was found. For example, if a site has
                // "/SolreNix" and "/LordanorXLWeb", the indexes are 2 and 1, so "/LordanorXLWeb"
                // is selected.
                int bestImport = int.MaxValue;
                var directoryNames = new[] { "/DorriliaXLWeb", "/LordanorXLWeb", "/SolreNix" };
                foreach (string dir in dirs)
                {
                    ddlbDirectory.Items.Add(dir);
                    // IndexOf on the array returns -1 for names not in the list, which are still
                    // added but are never preferred.
                    int import = directoryNames.IndexOf(dir);
                    if (import != -1 && (import < bestImport))
                        bestImport = import;
                }
                

                if (bestImport != int.MaxValue)
                {
                    // Only reached when a known name was found, so the item is guaranteed to be in
                    // the list.
                    ddlbDirectory.SelectedItem = directoryNames[bestImport];
                }
                else if (dirs.Any())
                {
                    // Falls back to the first directory in the server's order. If there are none,
                    // nothing is selected and no settings load.
                    ddlbDirectory.SelectedItem = dirs.First();
                }
            }
            // The label and combo box are enabled together, only when at least one directory
            // exists.
            lblDir.Enabled = ddlbDirectory.Items.Count > 0;
            ddlbDirectory.Enabled = lblDir.Enabled;
        }

        /// <summary>
        /// Refreshing the directory list is what loads settings for the newly chosen site. Errors
        /// go to ExceptionForm instead of escaping the event.
        /// </summary>
        private void ddlbWebsite_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            try
            {
                UpdateDirectories();
            }
            catch (Exception ex)
            {
                ExceptionForm.Show(ex);
            }
        }

        /// <summary>
        /// Loads every tab for the selected site and directory. The license must be loaded first,
        /// because GetAuthentication is passed LicenseCheck.HasAuthProviders, and the later
        /// licensing, repository and customisation steps all read LicenseCheck state.
        /// </summary>
        private void ddlbDirectory_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            try
            {
                if (ddlbDirectory.SelectedItem != null && ddlbWebsite.SelectedItem != null)
                {
                    LoadLicenceFile();

                    try
                    {
                        // Reads the authentication settings into _webserver, where
                        // WebSiteAuthType, ConfigAuthType, ConfigSecure and the anonymous
                        // credentials are read next. On failure the handler returns before
                        // touching any other tab.
                        _webserver.GetAuthentication(ddlbWebsite.SelectedItem.ToString(), ddlbDirectory.SelectedItem.ToString(), LicenseCheck.HasAuthProviders);
                    }
                    catch (Exception Ex)
                    {
                        MessageBox.Show("Unable to read website configuration:\n" + Ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // Checking a radio button fires its CheckedChanged handler, which fills
                    // txtDescription and shows or hides the anonymous credentials panel. A type
                    // not listed leaves the previous choice.
                    switch (_webserver.WebSiteAuthType)
                    {
                        case WebAuthType.Anon:
                            rdoAnon.Checked = true;
                            break;
                        case WebAuthType.Basic:
                            rdoBasic.Checked = true;
                            break;
                        case WebAuthType.Windows:
                            rdoWindows.Checked = true;
                            break;
                        case WebAuthType.Forms:
                            rdoProvider.Checked = true;
                            break;

                    }
                    // Anonymous ID and password are loaded whatever the mode is, so they survive a
                    // switch back to Anonymous before Apply.
                    chkHttps.Checked = _webserver.ConfigSecure;
                    txtAnonID.Text = _webserver.AnonUserID;
                    txtAnonPwd.Text = _webserver.AnonPassword;

                    // When the site's own authentication type differs from the one recorded in
                    // web.config, the Apply button gets an error icon. Clicking Apply writes both
                    // through SetAuthentication.
                    if (_webserver.WebSiteAuthType != _webserver.ConfigAuthType)
                    {
                        errorProvider1.SetError(butApplyMain, "Website config doesn't match web.config - will be fixed by clicking apply");
                    }
                    else
                    {
                        errorProvider1.Clear();
                    }

                    // UpdateLicensing may add or remove the SQL tab, and it sets the auth provider
                    // controls. UpdateRepository runs after it so chkUseSQL reflects the site
                    // before UpdateAuthProviderControls runs again.
                    UpdateLicensing();

                    UpdateRepository();

                    // Customisation is loaded last and leaves Save and Cancel disabled, so the
                    // radio changes it makes do not look like user edits.
                    SetCustomisationOptions();
                }
            }
            catch (Exception Ex)
            {
                ExceptionForm.Show(Ex);
            }
        }

        /// <summary>
        /// Loads the SQL repository tab from the site's settings. An empty
        /// SQLRepositoryConnectionString means SQL is off. Otherwise the server, database, custom
        /// string flag and SQL mode are rebuilt from it, and a connection is attempted. _inSetup is
        /// held true throughout and reset in finally, so the control changes made here never
        /// trigger SaveSQLConfig.
        /// </summary>
        internal void UpdateRepository()
        {
            _inSetup = true;
            try
            {
                string site = ddlbWebsite.SelectedItem.ToString();
                string dir = ddlbDirectory.SelectedItem.ToString();
                // The setting name must match the one written by SaveSQLConfig and read by
                // CheckSQLForNamedUser.
                string connectionString = _webserver.GetApplicationSetting(site, dir, "SQLRepositoryConnectionString");
                if (!string.IsNullOrEmpty(connectionString))
                {
                    chkUseSQL.Checked = true;

                    // The constructor throws on a malformed string, and the caller's catch then
                    // reports it. The server and database boxes are filled even for a custom
                    // string, so they show its DataSource and InitialCatalog.
                    var builder = new SqlConnectionStringBuilder(connectionString);
                    txtSqlServer.Text = builder.DataSource;
                    txtDatabase.Text = builder.InitialCatalog;

                    string mode = _webserver.GetApplicationSetting(site, dir, "SQLMode");

                    // This must be false before the comparison below. Otherwise
                    // GetRepositorySqlConnectionString would return txtConnString instead of
                    // building a string from the server and database boxes just filled.
                    chkCustomConnString.Checked = false;
                    // The string counts as non-custom only if it matches exactly what this form
                    // would build from its parts, either with or without TrustServerCertificate.
                    // Any extra keyword, different order or different spelling marks it custom and
                    // puts the raw text in txtConnString.
                    if (connectionString != GetRepositorySqlConnectionString(false) && connectionString != GetRepositorySqlConnectionString(true))
                    {
                        chkCustomConnString.Checked = true;
                        txtConnString.Text = connectionString;
                    }
                    UpdateConnectionStringControls();

                    // Standard is checked first as the default. Checking RoleBased or Mixed
                    // afterwards clears it automatically, since the three share a panel. For
                    // example, mode "RoleBased" ends with only RoleBased checked, while a missing
                    // or unknown mode leaves Standard checked.
                    rdoStandard.Checked = true;
                    rdoRoleBased.Checked = mode == "RoleBased";
                    rdoMixed.Checked = mode == "MixedMode";

                    // UpdateSqlMode runs while _inSetup is still true, which is the only time it
                    // changes the visibility of the legacy modes.
                    UpdateUseSQL();
                    UpdateSqlMode();
                    ConnectSQL();
                }
                else
                {
                    chkUseSQL.Checked = false;
                    UpdateUseSQL();
                }

                // Runs on both branches because the provider option depends on chkUseSQL.
                UpdateAuthProviderControls();
            }
            finally
            {
                // Reset in finally so a failed connect cannot leave the save handlers permanently
                // disabled.
                _inSetup = false;
            }
        }

        /// <summary>
        /// Writes a named application setting for the currently selected site and directory. Both
        /// combo boxes must have a selection.
        /// </summary>
        private void SetApplicationSetting(string setting, string value)
        {
            string site = ddlbWebsite.SelectedItem.ToString();
            string dir = ddlbDirectory.SelectedItem.ToString();
            _webserver.SetApplicationSetting(site, dir, setting, value);
        }

        /// <summary>
        /// Reads a named application setting for the current site and directory.
        /// </summary>
        private string GetApplicationSetting(string setting)
        {
            string site = ddlbWebsite.SelectedItem.ToString();
            string dir = ddlbDirectory.SelectedItem.ToString();
            return _webserver.GetApplicationSetting(site, dir, setting);
        }

        /// <summary>
        /// Writes the repository connection string, a default for UseAppPoolUserForSQLRepository,
        /// and the SQL mode for the current site. When SQL is off, an empty connection string is
        /// written, which UpdateRepository later reads as "SQL not used".
        /// </summary>
        internal void SaveSQLConfig()
        {
            string site = ddlbWebsite.SelectedItem.ToString();
            string dir = ddlbDirectory.SelectedItem.ToString();

            // The string is built from the controls as they are now, so for a non-custom string
            // this includes TrustServerCertificate.
            string repString = GetRepositorySqlConnectionString();
            _webserver.SetApplicationSetting(site, dir, "SQLRepositoryConnectionString", repString);

            // "true" is written only when the setting is missing or blank. An existing value,
            // including "false", is left alone.
            var currentUseAppPool = _webserver.GetApplicationSetting(site, dir, "UseAppPoolUserForSQLRepository");
            if (string.IsNullOrWhiteSpace(currentUseAppPool))
            {
                _webserver.SetApplicationSetting(site, dir, "UseAppPoolUserForSQLRepository", "true");
            }

            // Maps the radio buttons to the stored names: RoleBased → "RoleBased", Mixed →
            // "MixedMode", anything else → "Standard". UpdateRepository matches on these same
            // strings.
            string newMode = "Standard";
            if (rdoRoleBased.Checked)
                newMode = "RoleBased";
            else if (rdoMixed.Checked)
                newMode = "MixedMode";

            // rdoRoleBased.Enabled reads false while its parent panelConnected or groupSQL is
            // disabled, so the database is updated only after a connection has succeeded. Any
            // exception here is caught, and SQLMode is still written below.
            if (!string.IsNullOrEmpty(repString) && rdoRoleBased.Enabled)
            {
                try
                {
                    if (SQLAdminController.UpdateSQLMode(repString, rdoRoleBased.Checked))
                    {
                        MessageBox.Show("A default Role has been created granting Authenticated Users access to " + TextResources.WebProductName + " - you can edit this via the Admin App", TextResources.WebProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch
                {
                }
            }

            // The mode setting is written last, after the database update attempt.
            _webserver.SetApplicationSetting(site, dir, "SQLMode", newMode);
        }

        /// <summary>
        /// Builds the repository connection string from the SQL tab. It returns "" when SQL is off,
        /// the raw text when a custom string is chosen, and otherwise a string using Windows
        /// integrated security. skipTrustServer omits TrustServerCertificate, which
        /// UpdateRepository uses to recognise strings saved without it.
        /// </summary>
        private string GetRepositorySqlConnectionString(bool skipTrustServer = false)
        {
            if (chkUseSQL.Checked)
            {
                if (chkCustomConnString.Checked)
                    return txtConnString.Text;

                // For example, server "(local)" and database "Repo" give Data Source=(local),
                // Initial Catalog=Repo and Integrated Security=True, plus
                // TrustServerCertificate=True unless it is skipped.
                var builder = new SqlConnectionStringBuilder();
                builder.DataSource = txtSqlServer.Text;
                builder.InitialCatalog = txtDatabase.Text;
                builder.IntegratedSecurity = true;

                if (!skipTrustServer)
                    builder.TrustServerCertificate = true;

                return builder.ConnectionString;
            }

            return "";
        }

        /// <summary>
        /// Reloads the license and rebuilds the licensing text, the error icon, the SQL tab's
        /// presence and the subscription button. A named-user license may then open the named-user
        /// wizard. It does nothing without both selections.
        /// </summary>
        private void UpdateLicensing()
        {
            if (ddlbDirectory.SelectedItem != null && ddlbWebsite.SelectedItem != null)
            {
                LoadLicenceFile();

                // The time is captured once so the expiry check and the day count below use the
                // same instant.
                var currentDate = DateTime.Now;
                txtMachineID.Text = LicenseCheck.GetMachineID();
                string licenseText = "";
                if (!string.IsNullOrEmpty(LicenseCheck.Company))
                {
                    licenseText += "\nLicensed to: " + LicenseCheck.Company;
                }

                // The same MaxConcurrentUsers value is labelled as named or concurrent users,
                // depending on the license type.
                if (LicenseCheck.IsNamedUser)
                {
                    licenseText += "\nMaximum Named Users: " + LicenseCheck.MaxConcurrentUsers;
                }
                else
                {
                    licenseText += "\nMaximum Concurrent Users: " + LicenseCheck.MaxConcurrentUsers;
                }

                // DateTime.MaxValue stands for "no expiry", so the date line is left out in that
                // case.
                licenseText += (LicenseCheck.ExpireDate < DateTime.MaxValue) ? "\nExpiration date: " + LicenseCheck.ExpireDate.ToShortDateString() : "";
                licenseText += (LicenseCheck.IsValid) ? "" : "\nEXPIRED";
                licenseText += "\n";

                // The detailed expiry block applies only to a future expiry on a non-subscription
                // license. More than 400 days away shows N/A. For example, with 30.6 days left,
                // Convert.ToInt32 rounds to 31 for "Days til expiry".
                if (LicenseCheck.ExpireDate > currentDate && !LicenseCheck.IsSubscription)
                {
                    var timeToExpiry = LicenseCheck.ExpireDate - currentDate;
                    if (timeToExpiry.TotalDays > 400)
                    {
                        licenseText += "\nExpiry Date: N/A";
                    }
                    else
                    {
                        licenseText += "\nExpiry Date: " + LicenseCheck.ExpireDate.ToShortDateString();
                        licenseText += "\nDays til expiry: " + Convert.ToInt32(timeToExpiry.TotalDays);
                    }

                }

                licenseText += "\n";
                licenseText += "\nCan Connect to Cubes: " + LicenseCheck.CanConnectToCubes.ToString();
                licenseText += "\nCan use Maps: " + LicenseCheck.CanMap.ToString();
                licenseText += "\nHas Analytics: " + LicenseCheck.HasAnalytics.ToString();
                licenseText += "\nHas iApp: " + LicenseCheck.HasiApp.ToString();
                licenseText += "\nHas Scheduling: " + LicenseCheck.HasScheduling.ToString();
                licenseText += "\nHas Auth Provider: " + LicenseCheck.HasAuthProviders.ToString();

                // An invalid license switches to the Licensing tab and flags the browse button. A
                // valid one clears every error icon on the form, including the Apply mismatch icon
                // set earlier in the directory load.
                if (!LicenseCheck.IsValid)
                {
                    tabAdv.SelectTab(tabLicensing);
                    errorProvider1.SetError(butBrowseLicense, "License has expired");
                }
                else
                {
                    errorProvider1.Clear();
                }

                // The SQL tab exists only when the license has scheduling. The Contains check
                // stops it being added twice when licensing reloads.
                if (LicenseCheck.HasScheduling)
                {
                    if (!tabAdv.Controls.Contains(tabSQL))
                        tabAdv.Controls.Add(tabSQL);
                }
                else
                {
                    tabAdv.Controls.Remove(tabSQL);
                }

                if (LicenseCheck.IsSubscription)
                {
                    licenseText += "\nSubscription valid until " + LicenseCheck.SubscriptionEndDate;
                }

                butUpdateSubscription.Enabled = LicenseCheck.IsSubscription;

                // The provider option depends on both the license and chkUseSQL, so it is
                // refreshed after a license change.
                UpdateAuthProviderControls();

                // TrimStart drops the leading newline, because every line above is appended with
                // "\n" in front.
                txtLicense.Text = licenseText.TrimStart();

                // Runs after the text is set, so the wizard opens over an up-to-date licensing
                // tab.
                if (LicenseCheck.IsNamedUser)
                {
                    CheckSQLForNamedUser();
                }
            }
        }

        /// <summary>
        /// Loads the license file named "xl3web.license" from the selected directory's physical
        /// folder into the static LicenseCheck state, which the rest of the form reads.
        /// </summary>
        private void LoadLicenceFile()
        {
            var site = ddlbWebsite.SelectedItem.ToString();
            var directory = ddlbDirectory.SelectedItem.ToString();
            LicenseCheck.LoadLicense(_webserver.PhysicalPath(site, directory) + "\\xl3web.license");
        }

        /// <summary>
        /// Shows the provider radio and its Configure button only when the license allows auth
        /// providers and SQL is on. butApply_Click uses this visibility to decide whether Forms
        /// mode may be chosen.
        /// </summary>
        private void UpdateAuthProviderControls()
        {
            butConfigureProvider.Visible = rdoProvider.Visible = LicenseCheck.HasAuthProviders && chkUseSQL.Checked;
        }

        /// <summary>
        /// Anonymous is the only mode that shows the credentials panel. The other three handlers
        /// hide it.
        /// </summary>
        private void rdoAnon_CheckedChanged(object sender, System.EventArgs e)
        {
            txtDescription.Text = "All users will connect to underlying data sources as the same user.\nDatasource server can be different to the web server.\nThe repository access will be the same for all users.";
            pnlAnonDetails.Visible = true;
        }

        private void rdoBasic_CheckedChanged(object sender, System.EventArgs e)
        {
            txtDescription.Text = "User will be prompted for a user-id and password, datasource access will be made as that user.\nDatasource server can be different to the web server.";
            pnlAnonDetails.Visible = false;
        }

        private void rdoWindows_CheckedChanged(object sender, System.EventArgs e)
        {
            txtDescription.Text = "Current user credentials will be passed to the server automatically.\nDatasource can only be on a different server if Kerberos is enabled:\nhttp://support.microsoft.com/kb/917409";
            pnlAnonDetails.Visible = false;
        }

        /// <summary>
        /// Writes the chosen authentication mode, the HTTPS flag and the anonymous credentials to
        /// the site. When the provider option is visible, it also updates the repository's provider
        /// flag and the AuthServiceProviderLogin setting.
        /// </summary>
        private void butApply_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (ddlbDirectory.SelectedItem != null && ddlbWebsite.SelectedItem != null)
                {
                    var site = ddlbWebsite.SelectedItem.ToString();
                    var directory = ddlbDirectory.SelectedItem.ToString();

                    // Anonymous is the fallback. Forms is chosen only if the provider radio is
                    // visible, SQL is on and the radio is checked, so a checked but hidden
                    // provider radio applies as Anonymous.
                    WebAuthType newAuth = WebAuthType.Anon;
                    if (rdoBasic.Checked)
                        newAuth = WebAuthType.Basic;
                    else if (rdoWindows.Checked)
                        newAuth = WebAuthType.Windows;
                    else if (rdoProvider.Visible && chkUseSQL.Checked && rdoProvider.Checked)
                        newAuth = WebAuthType.Forms;

                    // The anonymous credentials are passed whatever the mode is. The last argument
                    // tells SetAuthentication whether the provider option is available.
                    _webserver.SetAuthentication(site, directory, newAuth, chkHttps.Checked, txtAnonID.Text, txtAnonPwd.Text, rdoProvider.Visible);

                    if (rdoProvider.Visible)
                    {
                        var allowProvider = "false";
                        if (chkUseSQL.Checked)
                        {
                            // Uses the connection string built from the current controls, which
                            // may differ from the saved one if the SQL tab was edited without
                            // connecting.
                            SQLAdminController.UpdateProvider(GetRepositorySqlConnectionString(), rdoProvider.Checked);
                            if (rdoProvider.Checked)
                                allowProvider = "true";
                        }

                        // Written as "false" when SQL is off or the provider is unchecked, and as
                        // "true" only when both are on.
                        SetApplicationSetting("AuthServiceProviderLogin", allowProvider);
                    }

                    MessageBox.Show(TextResources.WebProductName + " Settings applied!", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                ExceptionForm.Show(ex);
            }
        }

        private void txtDescription_LinkClicked(object sender, System.Windows.Forms.LinkClickedEventArgs e)
        {
            Help.ShowHelp(this, e.LinkText);
        }

        /// <summary>
        /// Opens the Windows Security properties page for the file-based "Repository" folder under
        /// the site's physical path. The button is disabled while the SQL repository is in use.
        /// </summary>
        private void butRepository_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (ddlbDirectory.SelectedItem != null && ddlbWebsite.SelectedItem != null)
                {
                    var site = ddlbWebsite.SelectedItem.ToString();
                    var directory = ddlbDirectory.SelectedItem.ToString();
                    // Object type 2 is SHOP_FILEPATH, so the path is treated as a file-system
                    // path. Environment variables in the physical path are expanded first.
                    SHObjectProperties(0, 2, Environment.ExpandEnvironmentVariables(_webserver.PhysicalPath(site, directory)) + "\\Repository", "Security");
                }
            }
            catch (Exception ex)
            {
                ExceptionForm.Show(ex);
            }
        }

        /// <summary>
        /// P/Invoke to the shell function that opens an object's Properties dialog on the named
        /// page. The window handle is passed as a uint, and 0 is used for no owner.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHObjectProperties", SetLastError = true)]
        private static extern bool SHObjectProperties(uint hwnd, uint shopObjectType, [MarshalAs(UnmanagedType.LPWStr)] string pszObjectName, [MarshalAs(UnmanagedType.LPWStr)] string pszPropertyPage);

        /// <summary>
        /// Lets the user pick an xl3web.license file, loads it, copies it into the site's folder,
        /// recycles the application and refreshes the licensing tab. A subscription license is also
        /// updated online through UpdateSubscription.
        /// </summary>
        private void butBrowseLicense_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (ddlbDirectory.SelectedItem != null && ddlbWebsite.SelectedItem != null)
                {
                    var site = ddlbWebsite.SelectedItem.ToString();
                    var directory = ddlbDirectory.SelectedItem.ToString();
                    using (var open = new OpenFileDialog())
                    {
                        open.Title = "License File";
                        open.Filter = "License Files (xl3web.license)|xl3web.license";

                        if (open.ShowDialog() == DialogResult.OK)
                        {
                            // The license is loaded from the chosen file before copying, so
                            // LicenseCheck reflects the new file even when it came from elsewhere.
                            LicenseCheck.LoadLicense(open.FileName);

                            var licenceLoc = _webserver.PhysicalPath(site, directory) + "\\xl3web.license";
                            // The path comparison ignores case. The existing file is deleted first
                            // because File.Copy without overwrite throws when the target exists.
                            // Choosing the installed file itself skips the copy.
                            if (licenceLoc.ToLower() != open.FileName.ToLower())
                            {
                                if (File.Exists(licenceLoc)) File.Delete(licenceLoc);
                                File.Copy(open.FileName, licenceLoc);
                            }

                            // Recycling lets the running site pick up the new file.
                            _webserver.RecycleApplication(site, directory);
                            UpdateLicensing();

                            if (LicenseCheck.IsSubscription)
                            {
                                UpdateSubscription();
                            }

                            // A license that is not valid and has no real expiry date (still
                            // DateTime.MaxValue) is reported as not being a license. One with a
                            // real date is shown as expired by UpdateLicensing instead.
                            if (!LicenseCheck.IsValid && !(LicenseCheck.ExpireDate < DateTime.MaxValue))
                            {
                                MessageBox.Show("The file you have selected does not appear to be a valid " + TextResources.WebProductName + " License", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionForm.Show(ex);
            }
        }

        /// <summary>
        /// A user toggle of SQL saves at once. When switched off, SaveSQLConfig writes an empty
        /// connection string. During UpdateRepository the _inSetup guard prevents this.
        /// </summary>
        private void chkUseSQL_CheckedChanged(object sender, System.EventArgs e)
        {
            if (_inSetup) return;

            UpdateUseSQL();
            SaveSQLConfig();
        }

        /// <summary>
        /// Swaps between the file repository button and the SQL group, and fills empty SQL fields
        /// with defaults: "(local)", the product name as the database, and the current domain.
        /// </summary>
        private void UpdateUseSQL()
        {
            butRepository.Enabled = !chkUseSQL.Checked;
            groupSQL.Enabled = chkUseSQL.Checked;
            if (chkUseSQL.Checked)
            {
                // Defaults fill only empty boxes, so values loaded from the site are kept.
                if (txtSqlServer.Text == "") txtSqlServer.Text = "(local)";
                if (txtDatabase.Text == "") txtDatabase.Text = TalmeVio.Resources.TextResources.WebProductName;
                if (txtDomain.Text == "")
                {
                    try
                    {
                        // Domain.GetCurrentDomain throws when the machine is not in a domain, and
                        // the box is then left empty.
                        txtDomain.Text = Domain.GetCurrentDomain().Name;
                    }
                    catch
                    {
                        txtDomain.Text = "";
                    }
                }
            }

            UpdateAuthProviderControls();
        }

        /// <summary>
        /// Runs the Active Directory import against the server and database boxes, not a custom
        /// connection string. The domain is stored only when the import reports success.
        /// </summary>
        private void butUpdateUsers_Click(object sender, System.EventArgs e)
        {
            using (var controller = new SQLAdminController(txtSqlServer.Text, txtDatabase.Text, false))
            {
                if (controller.RunActiveDirectoryUpdate(txtDomain.Text))
                {
                    controller.UpdateDomain(txtDomain.Text);
                    MessageBox.Show("Active directory imported!");
                }
                else
                {
                    MessageBox.Show("Invalid domain or LDAP query");
                }
            }
        }

        /// <summary>
        /// Opens the administration dialog on the repository, using the connection string built
        /// from the current controls. Errors are shown in a modal ExceptionForm.
        /// </summary>
        private void butBrowseUsers_Click(object sender, System.EventArgs e)
        {
            try
            {
                using (var controller = new SQLAdminController(GetRepositorySqlConnectionString()))
                using (var frm = new SQLAdministration(controller))
                {
                    frm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                using (var error = new ExceptionForm("Error", ex))
                {
                    error.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Connects first and saves afterwards, so SaveSQLConfig sees panelConnected enabled and
        /// can update the SQL mode in the database.
        /// </summary>
        private void butConnect_Click(object sender, System.EventArgs e)
        {
            ConnectSQL();
            SaveSQLConfig();
        }

        /// <summary>
        /// Checks the server, makes sure the repository database exists and is current, reads the
        /// stored domain, refreshes a subscription quietly, then enables the connected panel. Any
        /// exception disables that panel.
        /// </summary>
        private void ConnectSQL()
        {
            try
            {
                bool valid = true;
                // A custom connection string skips server validation and goes straight to the
                // database check.
                if (!chkCustomConnString.Checked)
                {
                    valid = SQLAdminController.ValidateServer(txtSqlServer.Text);
                }

                // An invalid server skips the create/upgrade step, but the controller below still
                // tries to connect, and a failure there lands in the catch.
                if (valid)
                {
                    var site = ddlbWebsite.SelectedItem.ToString();
                    var directory = ddlbDirectory.SelectedItem.ToString();
                    // If the user declines creating or upgrading the database, the method returns
                    // here and panelConnected keeps whatever state it had.
                    if (!CheckRepositoryDatabaseUpdated(GetRepositorySqlConnectionString(), _webserver.GetApplicationPoolUserName(site, directory), false, DbUpdater_CreateDBProgress))
                        return;
                }

                // A stored domain replaces the text box only when it is non-empty.
                using (var controller = new SQLAdminController(GetRepositorySqlConnectionString()))
                {
                    var domain = controller.GetDomain();
                    if (!string.IsNullOrEmpty(domain))
                    {
                        txtDomain.Text = domain;
                    }
                }

                // Passing false suppresses the success message box. Error messages from the update
                // are still shown.
                if (LicenseCheck.IsSubscription)
                {
                    UpdateSubscription(false);
                }

                panelConnected.Enabled = true;
            }
            catch (Exception Ex)
            {
                // A failed connection turns off every control that needs the database, including
                // the mode radios checked in SaveSQLConfig.
                panelConnected.Enabled = false;
                using (var frm = new ExceptionForm(Ex.Message, Ex))
                {
                    frm.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Raised with the repository creation progress forwarded from DbUpdater_CreateDBProgress
        /// while ConnectSQL creates a database.
        /// </summary>
        public event EventHandler<DBUpdater.ProgressEventArgs> CreateDBProgress;

        /// <summary>
        /// Makes sure the repository database has the current structure. It returns false only when
        /// the user declines the prompt. A version with Major 0 is treated as an empty database and
        /// created. A lower version than the updater's is upgraded. Anything else returns true
        /// unchanged. silent skips every prompt and message and applies permissions without a
        /// dialog.
        /// </summary>
        public static bool CheckRepositoryDatabaseUpdated(string connectionString, string appPoolUserName = @"IIS APPPOOL\TalmeVio", bool silent = false, EventHandler<DBUpdater.ProgressEventArgs> onProgressAction = null)
        {
            bool isLocalDB = false;
            var builder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            string databaseName = builder.InitialCatalog;
            // The comparison ignores case but is exact. For example "LOCALHOST\SQLEXPRESS"
            // matches, while "(local)\sqlexpress" or ".\SQLEXPRESS" does not, and those are
            // prompted for like any other server.
            if (builder.DataSource.ToLower() == @"localhost\sqlexpress")
            {
                isLocalDB = true;
            }

            var updater = new DBUpdaterSQL(connectionString);
            Version v = SQLAdminController.GetDatabaseVersion(connectionString);
            // For example, version 0.0 goes to creation, while version 2.1 against an updater
            // version of 2.3 goes to the upgrade branch below.
            if (v.Major == 0)
            {
                //Create the database
                bool create = false;
                // Creation is automatic for the local SQL Express instance or in silent mode.
                // Otherwise the user is asked.
                if (isLocalDB || silent)
                {
                    create = true;
                }
                else
                {
                    create = MessageBox.Show("The database: " + databaseName + " needs to be populated with the repository structure, do that now?", TextResources.WebProductName, MessageBoxButtons.YesNo) == DialogResult.Yes;
                }

                if (create)
                {
                    // The progress handler is attached only when creating. Upgrades report no
                    // progress.
                    if (onProgressAction != null)
                        updater.CreateDBProgress += onProgressAction;
                    updater.CreateDatabase();
                    // After creation, the application pool user is granted access, silently in the
                    // same cases where creation needed no prompt, and otherwise through the
                    // ApplyAppPoolPermissions dialog.
                    if (isLocalDB || silent)
                    {
                        ApplyAppPoolPermissions.ApplyPermissions(connectionString, databaseName, appPoolUserName);
                    }
                    else
                    {
                        using (var apply = new ApplyAppPoolPermissions(connectionString, databaseName, appPoolUserName))
                        {
                            apply.ShowDialog();
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            else if (v < updater.DatabaseVersion)
            {
                // In silent mode the upgrade runs with no prompt and no "Database Updated!"
                // message.
                if (silent || MessageBox.Show("The database: " + databaseName + " needs to be upgraded. Upgrade now?", TextResources.WebProductName, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    updater.UpdateDatabase();
                    if (!silent)
                    {
                        MessageBox.Show("Database Updated!");
                    }
                }
                else
                {
                    return false;
                }
            }

            // Also reached when the database is already at or above the updater's version.
            return true;
        }

        /// <summary>
        /// Relays the updater's progress events to subscribers of CreateDBProgress, keeping the
        /// original sender.
        /// </summary>
        private void DbUpdater_CreateDBProgress(object sender, DBUpdater.ProgressEventArgs e)
        {
            CreateDBProgress?.Invoke(sender, e);
        }

        /// <summary>
        /// Imports a file-based repository folder into the SQL database named in the server and
        /// database boxes, using role-based import when that mode is checked.
        /// </summary>
        private void butImportRepo_Click(object sender, System.EventArgs e)
        {
            using (var browser = new FolderBrowserDialog())
            {
                if (browser.ShowDialog() == DialogResult.OK)
                {
                    var repImporter = new SQLRepositoryImporter(txtSqlServer.Text, txtDatabase.Text, rdoRoleBased.Checked);
                    repImporter.ImportFolder(browser.SelectedPath);
                    MessageBox.Show("Repository load completed!");
                }
            }
        }

        /// <summary>
        /// Enables the domain controls only in Standard (domain-based) mode. Visibility is changed
        /// only during UpdateRepository, so a legacy mode the site already uses stays visible after
        /// the user switches away from it.
        /// </summary>
        private void UpdateSqlMode()
        {
            txtDomain.Enabled = rdoStandard.Checked;
            butUpdateUsers.Enabled = rdoStandard.Checked;
            if (_inSetup)
            {
                // A legacy option and its descriptions show when it is the loaded mode or when
                // _alwaysAllowLegacySqlModes is set. For example, a site loaded in RoleBased mode
                // with the flag off hides both Standard and Mixed.
                rdoStandard.Visible = lblDomain.Visible = txtDomain.Visible = butUpdateUsers.Visible = lblDomainDescription.Visible = rdoStandard.Checked || _alwaysAllowLegacySqlModes;
                rdoMixed.Visible = lblMixedDescription.Visible = rdoMixed.Checked || _alwaysAllowLegacySqlModes;
            }
        }

        /// <summary>
        /// Each of the three mode handlers fires when its radio gains or loses the check, so one
        /// user change calls SaveSQLConfig from both the old and new radio's handler.
        /// </summary>
        private void rdoRoleBased_CheckedChanged(object sender, System.EventArgs e)
        {
            if (_inSetup) return;

            SaveSQLConfig();
            UpdateSqlMode();
        }

        private void rdoStandard_CheckedChanged(object sender, System.EventArgs e)
        {
            if (_inSetup) return;

            SaveSQLConfig();
            UpdateSqlMode();
        }

        private void rdoMixed_CheckedChanged(object sender, System.EventArgs e)
        {
            if (_inSetup) return;

            SaveSQLConfig();
            UpdateSqlMode();
        }

        /// <summary>
        /// Only switches which inputs are editable. Nothing is saved until Connect or another save
        /// path runs.
        /// </summary>
        private void chkCustomConnString_CheckedChanged(object sender, EventArgs e)
        {
            UpdateConnectionStringControls();
        }

        /// <summary>
        /// The server and database boxes and the custom string box are mutually exclusive in what
        /// can be edited.
        /// </summary>
        private void UpdateConnectionStringControls()
        {
            txtDatabase.Enabled = txtSqlServer.Enabled = !chkCustomConnString.Checked;
            txtConnString.Enabled = chkCustomConnString.Checked;
        }

        /// <summary>
        /// Copies a chosen .pfx file to Xml/Auth/certificate.pfx under the site folder and stores
        /// its password encrypted in AuthCertificatePassword. An empty or cancelled password prompt
        /// stops the import before any file is copied.
        /// </summary>
        private void butImportAuthCertificate_Click(object sender, EventArgs e)
        {
            var site = ddlbWebsite.SelectedItem.ToString();
            var directory = ddlbDirectory.SelectedItem.ToString();
            using (var open = new OpenFileDialog())
            {
                open.Filter = "Certificate File (*.pfx)|*.pfx";

                if (open.ShowDialog() == DialogResult.OK)
                {
                    var password = PromptText.ShowPrompt("Enter password for certificate", true);
                    if (!string.IsNullOrEmpty(password))
                    {
                        // The physical path is expanded for environment variables before the
                        // relative folder is appended.
                        var certLoc = Environment.ExpandEnvironmentVariables(_webserver.PhysicalPath(site, directory)) + @"/Xml/Auth/certificate.pfx";
                        var certLocImport = open.FileName;
                        // Same rule as the license copy. Paths that differ only in case are
                        // treated as the same file, and an existing certificate is deleted because
                        // File.Copy would not overwrite it.
                        if (certLoc.ToLower() != certLocImport.ToLower())
                        {
                            if (File.Exists(certLoc)) File.Delete(certLoc);
                            File.Copy(certLocImport, certLoc);
                        }
                        // The password is stored only in encrypted form. The second argument is
                        // the key passed to the encoder.
                        _webserver.SetApplicationSetting(site, directory, "AuthCertificatePassword", TalmeVio.Security.Cryptography.StringCipher.Encrypt_PasswordEncoder(password, "<password-encoder-key>"));
                        MessageBox.Show("Certificate imported!");
                    }
                }
            }
        }

        /// <summary>
        /// Shares the description box and hides the anonymous panel like the other authentication
        /// radios.
        /// </summary>
        private void rdoProvider_CheckedChanged(object sender, EventArgs e)
        {
            txtDescription.Text = "An external identity provider will be used to authenitcate the user. For many datasource types a identity mapping will need to be configured";
            pnlAnonDetails.Visible = false;
        }

        /// <summary>
        /// Opens the provider configuration dialog for the selected site and directory, sharing the
        /// same _webserver.
        /// </summary>
        private void butConfigureProvider_Click(object sender, EventArgs e)
        {
            using (var frm = new AuthProvider(ddlbWebsite.SelectedItem.ToString(), ddlbDirectory.SelectedItem.ToString(), _webserver))
            {
                frm.ShowDialog();
            }
        }

        /// <summary>
        /// Enables the visual support for the selected site through a separate manager, telling it
        /// whether the site currently uses Windows authentication, as last read by
        /// GetAuthentication.
        /// </summary>
        private void butEnablePowerBIVisual_Click(object sender, EventArgs e)
        {
            var site = ddlbWebsite.SelectedItem.ToString();
            var directory = ddlbDirectory.SelectedItem.ToString();
            using (var manager = new PowerBIWebServerManager("localhost", _webserver.WebSiteAuthType == WebAuthType.Windows))
            {
                manager.EnablePowerBIVisualSupport(site, directory);
            }
        }

        /// <summary>
        /// The scheduler dialog needs a repository connection string. With SQL off,
        /// GetRepositorySqlConnectionString returns "" and the user is told to set SQL up first.
        /// </summary>
        private void butEnableEmbeddedScheduler_Click(object sender, EventArgs e)
        {
            var repString = GetRepositorySqlConnectionString();
            if (string.IsNullOrEmpty(repString))
            {
                MessageBox.Show("Please set up SQL Repository first.");
                return;
            }
            using (var frm = new EmbeddedSchedulingConfig(_webserver, ddlbWebsite.SelectedItem.ToString(), ddlbDirectory.SelectedItem.ToString(), repString))
            {
                frm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Loads the customisation controls from the site's CSS file and settings. It then disables
        /// Save and Cancel, because checking a hide-bar radio or the portal box here fires the
        /// handlers that enable them.
        /// </summary>
        private void SetCustomisationOptions()
        {
            _repositoryColor = GetRepositoryColor();
            repositoryColorPanel.BackColor = _repositoryColor;
            // Color.Empty means no CSS file, which disables colour editing. Transparent (an
            // unrecognised value) still allows editing.
            repositoryColorPanel.Enabled = repositoryColorBtn.Enabled = !_repositoryColor.IsEmpty;

            var site = ddlbWebsite.SelectedItem.ToString();
            var directory = ddlbDirectory.SelectedItem.ToString();
            _hideRepBarOnLoad = _webserver.GetApplicationSetting(site, directory, "HideRepBarOnLoad");
            // Matching is exact and case-sensitive. Any value other than "Always" or
            // "IfStartUpReport", including a missing setting, shows Never.
            switch (_hideRepBarOnLoad)
            {
                case "Always":
                    rdoAlways.Checked = true;
                    break;
                case "IfStartUpReport":
                    rdoIfStartupReport.Checked = true;
                    break;
                default:
                    rdoNever.Checked = true;
                    break;
            }

            string useNewPortalStr = _webserver.GetApplicationSetting(site, directory, "UseNewPortal");
            // A missing setting means false. A present value must parse as a boolean, for example
            // "true" or "False", or Convert.ToBoolean throws and the directory load reports the
            // error.
            _useNewPortal = !string.IsNullOrEmpty(useNewPortalStr) && Convert.ToBoolean(useNewPortalStr);
            chkUseNewPortal.Checked = _useNewPortal;

            btnSaveCustomisation.Enabled = false;
            btnCancelCustomisation.Enabled = false;
        }

        /// <summary>
        /// Re-reads the colour from the CSS file before opening the dialog, so the dialog starts
        /// from the saved colour rather than an unsaved panel colour. Choosing a colour only
        /// updates the panel and enables Save and Cancel.
        /// </summary>
        private void repositoryColorBtn_Click(object sender, EventArgs e)
        {
            _repositoryColor = GetRepositoryColor();
            if (!_repositoryColor.IsEmpty)
            {
                colorDialog1.Color = _repositoryColor;
                if (colorDialog1.ShowDialog() == DialogResult.OK)
                {
                    repositoryColorPanel.BackColor = colorDialog1.Color;
                    btnSaveCustomisation.Enabled = true;
                    btnCancelCustomisation.Enabled = true;
                }
            }
        }

        private string FindColorString(string txt)
        {
            string startTag = "/*Color ";
            string endTag = " endColor*/";
            int startIndex = txt.IndexOf(startTag) + startTag.Length;
            int endIndex = txt.IndexOf(endTag);
            return txt.Substring(startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Writes a colour into Customisation.css as an HTML colour string. String.Replace swaps
        /// every occurrence of the old value in the file, not only the one between the markers.
        /// Nothing happens if the file does not exist.
        /// </summary>
        private void SetRepositoryColor(Color color)
        {
            var site = ddlbWebsite.SelectedItem.ToString();
            var directory = ddlbDirectory.SelectedItem.ToString();

            var cssPath = Environment.ExpandEnvironmentVariables(_webserver.PhysicalPath(site, directory)) + "/Css/Customisation.css";
            if (File.Exists(cssPath)) {
                var cssContent = File.ReadAllText(cssPath);
                string repColorStr = FindColorString(cssContent);
                // ColorTranslator.ToHtml writes known colours by name, for example "Red", and
                // others as "#rrggbb".
                cssContent = cssContent.Replace(repColorStr, ColorTranslator.ToHtml(color));
                File.WriteAllText(cssPath, cssContent);
            }
        }

        /// <summary>
        /// Reads the repository bar colour from the site's CSS. A value starting with "#" is parsed
        /// as HTML, a known colour name is looked up, and anything else gives Transparent.
        /// Color.Empty means no selection or no file, which SetCustomisationOptions uses to disable
        /// editing.
        /// </summary>
        private Color GetRepositoryColor()
        {
            var site = ddlbWebsite.SelectedItem?.ToString();
            var directory = ddlbDirectory.SelectedItem?.ToString();

            // Null-conditional reads let this run before both lists have a selection.
            if (site != null && directory != null)
            {
                var cssPath = Environment.ExpandEnvironmentVariables(_webserver.PhysicalPath(site, directory)) + "/Css/Customisation.css";
                if (File.Exists(cssPath)) {
                    var cssContent = File.ReadAllText(cssPath);
                    string repColorStr = FindColorString(cssContent);
                    if (repColorStr.StartsWith("#"))
                    {
                        return ColorTranslator.FromHtml(repColorStr);
                    }
                    else if (Color.FromName(repColorStr).IsKnownColor)
                    {
                        return Color.FromName(repColorStr);
                    }

                    // For example, "rgb(1,2,3)" is neither "#"-prefixed nor a known name, so it
                    // yields Transparent.
                    return Color.Transparent;
                }
            }

            // Empty, unlike Transparent, tells callers there is nothing to edit.
            return Color.Empty;
        }

        /// <summary>
        /// Saves the colour, the hide-bar choice and the portal flag, and updates the cached fields
        /// so a later Cancel returns to these values.
        /// </summary>
        private void btnSaveCustomisation_Click(object sender, EventArgs e)
        {
            _repositoryColor = repositoryColorPanel.BackColor;
            SetRepositoryColor(_repositoryColor);

            // The stored strings must match the ones SetCustomisationOptions and Cancel switch on,
            // including the "IfStartUpReport" spelling.
            if (rdoAlways.Checked)
            {
                _hideRepBarOnLoad = "Always";
            }
            else if (rdoIfStartupReport.Checked)
            {
                _hideRepBarOnLoad = "IfStartUpReport";
            }
            else
            {
                _hideRepBarOnLoad = "Never";
            }
            SetApplicationSetting("HideRepBarOnLoad", _hideRepBarOnLoad);

            _useNewPortal = chkUseNewPortal.Checked;
            // Written in lower case, for example "true", which Convert.ToBoolean reads back in
            // SetCustomisationOptions.
            SetApplicationSetting("UseNewPortal", _useNewPortal.ToString().ToLower());
            // The new portal sets the runtime target framework to "4.8". Turning it off passes
            // null for that value.
            _webserver.SetHttpRuntimeTargetFramework(ddlbWebsite.SelectedItem.ToString(), ddlbDirectory.SelectedItem.ToString(), _useNewPortal ? "4.8" : null);

            btnSaveCustomisation.Enabled = false;
            btnCancelCustomisation.Enabled = false;
        }

        /// <summary>
        /// Puts the controls back to the cached values from the last load or save. The radio and
        /// check box changes re-enable Save and Cancel through their handlers, so both are disabled
        /// again at the end.
        /// </summary>
        private void btnCancelCustomisation_Click(object sender, EventArgs e)
        {
            //Reset the color
            repositoryColorPanel.BackColor = _repositoryColor;

            //Restore previously saved settings
            switch (_hideRepBarOnLoad)
            {
                case "Always":
                    rdoAlways.Checked = true;
                    break;
                case "IfStartUpReport":
                    rdoIfStartupReport.Checked = true;
                    break;
                default:
                    rdoNever.Checked = true;
                    break;
            }

            // Setting the check box fires chkOldStyling_CheckedChanged, which is why the buttons
            // are disabled after this.
            chkUseNewPortal.Checked = _useNewPortal;

            btnSaveCustomisation.Enabled = false;
            btnCancelCustomisation.Enabled = false;
        }

        /// <summary>
        /// After confirmation, writes the default bar colour to the CSS and sets HideRepBarOnLoad
        /// to "Never" at once, without needing Save. The UseNewPortal setting is left unchanged.
        /// </summary>
        private void btnRevertDefault_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Revert all style settings to the default?", "Confirm", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                // Sets the default value that Revert writes into Customisation.css.
                var defaultRepColor = ColorTranslator.FromHtml("#3f4455");
                SetRepositoryColor(defaultRepColor);
                repositoryColorPanel.BackColor = defaultRepColor;
                _repositoryColor = defaultRepColor;

                // The setting is written before the radio is checked. Checking it fires
                // HideRepBarOptionsChanged, so the buttons are disabled again just below.
                SetApplicationSetting("HideRepBarOnLoad", "Never");
                rdoNever.Checked = true;
                _hideRepBarOnLoad = "Never";

                // Leaving Save enabled here would let a later Save write the same default values
                // again.
                btnSaveCustomisation.Enabled = false;
                btnCancelCustomisation.Enabled = false;
            }

        }

        /// <summary>
        /// Shared by the three hide-bar radios. Any change, including one made in code, marks the
        /// customisation as unsaved.
        /// </summary>
        private void HideRepBarOptionsChanged(object sender, EventArgs e)
        {
            btnSaveCustomisation.Enabled = true;
            btnCancelCustomisation.Enabled = true;
        }

        /// <summary>
        /// Wired to the new-portal check box, so toggling it marks the customisation as unsaved.
        /// </summary>
        private void chkOldStyling_CheckedChanged(object sender, EventArgs e)
        {
            btnSaveCustomisation.Enabled = true;
            btnCancelCustomisation.Enabled = true;
        }

        /// <summary>
        /// Runs a subscription update with its messages, then recycles and refreshes licensing a
        /// second time after UpdateSubscription has already done both.
        /// </summary>
        private void butUpdateSubscription_Click(object sender, EventArgs e)
        {
            UpdateSubscription();

            var site = ddlbWebsite.SelectedItem.ToString();
            var directory = ddlbDirectory.SelectedItem.ToString();
            _webserver.RecycleApplication(site, directory);
            UpdateLicensing();
        }

        /// <summary>
        /// Recycles the application, asks LicenseCheck to update the license file in the site
        /// folder, and reports the result. A non-empty LicenseCheck.Message is treated as a
        /// resource key and shown instead of the success text. Licensing is refreshed afterwards.
        /// </summary>
        private void UpdateSubscription(bool showOKMessage = true)
        {
            var site = ddlbWebsite.SelectedItem.ToString();
            var directory = ddlbDirectory.SelectedItem.ToString();
            _webserver.RecycleApplication(site, directory);
            LicenseCheck.UpdateLicense(_webserver.PhysicalPath(site, directory) + "\\xl3web.license");
            // A message is always shown when one is present. showOKMessage only suppresses the
            // success text.
            if (!string.IsNullOrEmpty(LicenseCheck.Message))
            {
                MessageBox.Show(TextResources.GetString(LicenseCheck.Message));
            }
            else if (showOKMessage)
            {
                MessageBox.Show("Your license updated successfully");
            }
            UpdateLicensing();
        }

        /// <summary>
        /// Opens the named-user wizard when the site has no repository connection string. The
        /// wizard gets a LocalDBSuffix that is created once and then reused from the site's
        /// settings.
        /// </summary>
        private void CheckSQLForNamedUser()
        {
            var site = ddlbWebsite.SelectedItem.ToString();
            var directory = ddlbDirectory.SelectedItem.ToString();
            // Any non-empty string counts as configured, even one the form would treat as custom.
            var sqlConnection = _webserver.GetApplicationSetting(site, directory, "SQLRepositoryConnectionString");
            if (string.IsNullOrEmpty(sqlConnection))
            {
                var phyLoc = _webserver.PhysicalPath(site, directory);

                string dbSuffix = _webserver.GetApplicationSetting(site, directory, "LocalDBSuffix");
                if (string.IsNullOrEmpty(dbSuffix))
                {
                    // A new GUID without dashes gives a 32-character hex suffix. It is saved
                    // before the wizard opens, so a cancelled wizard still reuses it next time.
                    dbSuffix = Guid.NewGuid().ToString().Replace("-", "");
                    _webserver.SetApplicationSetting(site, directory, "LocalDBSuffix", dbSuffix);
                }

                using (var frm = new NamedUserWizard(this, _webserver, site, directory, dbSuffix))
                {
                    frm.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Disposes the designer container, which owns the error provider and tooltip, before the
        /// base form cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the four tabs and wires the handlers. ddlbWebsite, ddlbDirectory, groupSQL and
        /// panelConnected start disabled until Connect, UpdateUseSQL and ConnectSQL enable them.
        /// The SQL tab is added here but may be removed by UpdateLicensing. Some handlers are wired
        /// under other names: chkUseNewPortal uses chkOldStyling_CheckedChanged, and
        /// butEnableScheduler uses butEnableEmbeddedScheduler_Click.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new ComponentResourceManager(typeof(WebConfig));
            ddlbWebsite = new ComboBox();
            lblSite = new Label();
            lblDir = new Label();
            ddlbDirectory = new ComboBox();
            errorProvider1 = new ErrorProvider(components);
            toolTip1 = new ToolTip(components);
            chkHttps = new CheckBox();
            colorDialog1 = new ColorDialog();
            tabPage1 = new TabPage();
            groupBox1 = new GroupBox();
            chkUseNewPortal = new CheckBox();
            panel1 = new Panel();
            rdoAlways = new RadioButton();
            rdoIfStartupReport = new RadioButton();
            label5 = new Label();
            rdoNever = new RadioButton();
            btnCancelCustomisation = new Button();
            btnSaveCustomisation = new Button();
            btnRevertDefault = new Button();
            repositoryColorPanel = new Panel();
            repositoryColorBtn = new Button();
            label11 = new Label();
            butEnablePowerBIVisual = new Button();
            butEnableScheduler = new Button();
            butImportAuthCertificate = new Button();
            tabSQL = new TabPage();
            groupSQL = new GroupBox();
            txtConnString = new TextBox();
            chkCustomConnString = new CheckBox();
            txtDatabase = new TextBox();
            txtSqlServer = new TextBox();
            label8 = new Label();
            label7 = new Label();
            panelConnected = new Panel();
            lblMixedDescription = new Label();
            lblDomainDescription = new Label();
            label4 = new Label();
            butImportRepo = new Button();
            txtDomain = new TextBox();
            butUpdateUsers = new Button();
            rdoRoleBased = new RadioButton();
            butBrowseUsers = new Button();
            rdoStandard = new RadioButton();
            rdoMixed = new RadioButton();
            lblDomain = new Label();
            butConnect = new Button();
            chkUseSQL = new CheckBox();
            tabLicensing = new TabPage();
            butUpdateSubscription = new Button();
            txtMachineID = new TextBox();
            txtLicense = new RichTextBox();
            label1 = new Label();
            butBrowseLicense = new Button();
            tabAuthentication = new TabPage();
            butConfigureProvider = new Button();
            rdoProvider = new RadioButton();
            butApplyMain = new Button();
            pnlAnonDetails = new Panel();
            txtAnonID = new TextBox();
            txtAnonPwd = new TextBox();
            label2 = new Label();
            label3 = new Label();
            butRepository = new Button();
            txtDescription = new RichTextBox();
            rdoWindows = new RadioButton();
            rdoAnon = new RadioButton();
            rdoBasic = new RadioButton();
            tabAdv = new TabControl();
            ((ISupportInitialize)errorProvider1).BeginInit();
            tabPage1.SuspendLayout();
            groupBox1.SuspendLayout();
            panel1.SuspendLayout();
            tabSQL.SuspendLayout();
            groupSQL.SuspendLayout();
            panelConnected.SuspendLayout();
            tabLicensing.SuspendLayout();
            tabAuthentication.SuspendLayout();
            pnlAnonDetails.SuspendLayout();
            tabAdv.SuspendLayout();
            SuspendLayout();
            // 
            // ddlbWebsite
            // 
            ddlbWebsite.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            ddlbWebsite.DropDownStyle = ComboBoxStyle.DropDownList;
            ddlbWebsite.Enabled = false;
            ddlbWebsite.FormattingEnabled = true;
            ddlbWebsite.Location = new Point(7, 17);
            ddlbWebsite.Name = "ddlbWebsite";
            ddlbWebsite.Size = new Size(722, 21);
            ddlbWebsite.TabIndex = 1;
            ddlbWebsite.SelectedIndexChanged += ddlbWebsite_SelectedIndexChanged;
            // 
            // lblSite
            // 
            lblSite.AutoSize = true;
            lblSite.Enabled = false;
            lblSite.Location = new Point(4, 1);
            lblSite.Name = "lblSite";
            lblSite.Size = new Size(28, 13);
            lblSite.TabIndex = 0;
            lblSite.Text = "Site:";
            // 
            // lblDir
            // 
            lblDir.AutoSize = true;
            lblDir.Enabled = false;
            lblDir.Location = new Point(4, 41);
            lblDir.Name = "lblDir";
            lblDir.Size = new Size(84, 13);
            lblDir.TabIndex = 2;
            lblDir.Text = "Virtual Directory:";
            // 
            // ddlbDirectory
            // 
            ddlbDirectory.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            ddlbDirectory.DropDownStyle = ComboBoxStyle.DropDownList;
            ddlbDirectory.Enabled = false;
            ddlbDirectory.FormattingEnabled = true;
            ddlbDirectory.Location = new Point(7, 57);
            ddlbDirectory.Name = "ddlbDirectory";
            ddlbDirectory.Size = new Size(722, 21);
            ddlbDirectory.TabIndex = 3;
            ddlbDirectory.SelectedIndexChanged += ddlbDirectory_SelectedIndexChanged;
            // 
            // errorProvider1
            // 
            errorProvider1.ContainerControl = this;
            // 
            // chkHttps
            // 
            chkHttps.AutoSize = true;
            chkHttps.Location = new Point(6, 222);
            chkHttps.Name = "chkHttps";
            chkHttps.Size = new Size(157, 17);
            chkHttps.TabIndex = 8;
            chkHttps.Text = "Website is setup as HTTPS";
            toolTip1.SetToolTip(chkHttps, "You will need to configure HTTPS in IIS manually, this setting just ensures the web.config has additional settings to support that");
            chkHttps.UseVisualStyleBackColor = true;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(groupBox1);
            tabPage1.Controls.Add(butEnablePowerBIVisual);
            tabPage1.Controls.Add(butEnableScheduler);
            tabPage1.Controls.Add(butImportAuthCertificate);
            tabPage1.Location = new Point(4, 22);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(3);
            tabPage1.Size = new Size(718, 397);
            tabPage1.TabIndex = 4;
            tabPage1.Text = "Advanced";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            groupBox1.Controls.Add(chkUseNewPortal);
            groupBox1.Controls.Add(panel1);
            groupBox1.Controls.Add(btnCancelCustomisation);
            groupBox1.Controls.Add(btnSaveCustomisation);
            groupBox1.Controls.Add(btnRevertDefault);
            groupBox1.Controls.Add(repositoryColorPanel);
            groupBox1.Controls.Add(repositoryColorBtn);
            groupBox1.Controls.Add(label11);
            groupBox1.Location = new Point(6, 64);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(706, 327);
            groupBox1.TabIndex = 3;
            groupBox1.TabStop = false;
            groupBox1.Text = "Site Customisation";
            // 
            // chkUseNewPortal
            // 
            chkUseNewPortal.AutoSize = true;
            chkUseNewPortal.Location = new Point(11, 72);
            chkUseNewPortal.Name = "chkUseNewPortal";
            chkUseNewPortal.Size = new Size(97, 17);
            chkUseNewPortal.TabIndex = 10;
            chkUseNewPortal.Text = "Use new portal";
            chkUseNewPortal.UseVisualStyleBackColor = true;
            chkUseNewPortal.CheckedChanged += chkOldStyling_CheckedChanged;
            // 
            // panel1
            // 
            panel1.Controls.Add(rdoAlways);
            panel1.Controls.Add(rdoIfStartupReport);
            panel1.Controls.Add(label5);
            panel1.Controls.Add(rdoNever);
            panel1.Location = new Point(11, 119);
            panel1.Name = "panel1";
            panel1.Size = new Size(137, 84);
            panel1.TabIndex = 9;
            // 
            // rdoAlways
            // 
            rdoAlways.AutoSize = true;
            rdoAlways.Location = new Point(6, 62);
            rdoAlways.Name = "rdoAlways";
            rdoAlways.Size = new Size(58, 17);
            rdoAlways.TabIndex = 11;
            rdoAlways.TabStop = true;
            rdoAlways.Text = "Always";
            rdoAlways.UseVisualStyleBackColor = true;
            rdoAlways.CheckedChanged += HideRepBarOptionsChanged;
            // 
            // rdoIfStartupReport
            // 
            rdoIfStartupReport.AutoSize = true;
            rdoIfStartupReport.Location = new Point(6, 39);
            rdoIfStartupReport.Name = "rdoIfStartupReport";
            rdoIfStartupReport.Size = new Size(96, 17);
            rdoIfStartupReport.TabIndex = 10;
            rdoIfStartupReport.TabStop = true;
            rdoIfStartupReport.Text = "If startup report";
            rdoIfStartupReport.UseVisualStyleBackColor = true;
            rdoIfStartupReport.CheckedChanged += HideRepBarOptionsChanged;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(-3, 0);
            label5.Name = "label5";
            label5.Size = new Size(145, 13);
            label5.TabIndex = 9;
            label5.Text = "Hide Repository Bar On Load";
            // 
            // rdoNever
            // 
            rdoNever.AutoSize = true;
            rdoNever.Location = new Point(6, 16);
            rdoNever.Name = "rdoNever";
            rdoNever.Size = new Size(54, 17);
            rdoNever.TabIndex = 8;
            rdoNever.TabStop = true;
            rdoNever.Text = "Never";
            rdoNever.UseVisualStyleBackColor = true;
            rdoNever.CheckedChanged += HideRepBarOptionsChanged;
            // 
            // btnCancelCustomisation
            // 
            btnCancelCustomisation.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnCancelCustomisation.Enabled = false;
            btnCancelCustomisation.Location = new Point(92, 298);
            btnCancelCustomisation.Name = "btnCancelCustomisation";
            btnCancelCustomisation.RightToLeft = RightToLeft.No;
            btnCancelCustomisation.Size = new Size(75, 23);
            btnCancelCustomisation.TabIndex = 7;
            btnCancelCustomisation.Text = "Cancel";
            btnCancelCustomisation.UseVisualStyleBackColor = true;
            btnCancelCustomisation.Click += btnCancelCustomisation_Click;
            // 
            // btnSaveCustomisation
            // 
            btnSaveCustomisation.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnSaveCustomisation.Enabled = false;
            btnSaveCustomisation.Location = new Point(11, 298);
            btnSaveCustomisation.Name = "btnSaveCustomisation";
            btnSaveCustomisation.Size = new Size(75, 23);
            btnSaveCustomisation.TabIndex = 6;
            btnSaveCustomisation.Text = "Save";
            btnSaveCustomisation.UseVisualStyleBackColor = true;
            btnSaveCustomisation.Click += btnSaveCustomisation_Click;
            // 
            // btnRevertDefault
            // 
            btnRevertDefault.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnRevertDefault.Location = new Point(558, 298);
            btnRevertDefault.Name = "btnRevertDefault";
            btnRevertDefault.Size = new Size(142, 23);
            btnRevertDefault.TabIndex = 4;
            btnRevertDefault.Text = "Revert to default";
            btnRevertDefault.UseVisualStyleBackColor = true;
            btnRevertDefault.Click += btnRevertDefault_Click;
            // 
            // repositoryColorPanel
            // 
            repositoryColorPanel.BorderStyle = BorderStyle.FixedSingle;
            repositoryColorPanel.Location = new Point(11, 43);
            repositoryColorPanel.Name = "repositoryColorPanel";
            repositoryColorPanel.Size = new Size(104, 23);
            repositoryColorPanel.TabIndex = 3;
            // 
            // repositoryColorBtn
            // 
            repositoryColorBtn.Location = new Point(121, 43);
            repositoryColorBtn.Name = "repositoryColorBtn";
            repositoryColorBtn.Size = new Size(27, 23);
            repositoryColorBtn.TabIndex = 2;
            repositoryColorBtn.Text = "...";
            repositoryColorBtn.UseVisualStyleBackColor = true;
            repositoryColorBtn.Click += repositoryColorBtn_Click;
            // 
            // label11
            // 
            label11.AutoSize = true;
            label11.Location = new Point(8, 26);
            label11.Name = "label11";
            label11.Size = new Size(103, 13);
            label11.TabIndex = 1;
            label11.Text = "Repository Bar Color";
            // 
            // butEnablePowerBIVisual
            // 
            butEnablePowerBIVisual.Location = new Point(6, 35);
            butEnablePowerBIVisual.Name = "butEnablePowerBIVisual";
            butEnablePowerBIVisual.Size = new Size(225, 23);
            butEnablePowerBIVisual.TabIndex = 1;
            butEnablePowerBIVisual.Text = "Enable PowerBI Visual Support";
            butEnablePowerBIVisual.UseVisualStyleBackColor = true;
            butEnablePowerBIVisual.Click += butEnablePowerBIVisual_Click;
            // 
            // butEnableScheduler
            // 
            butEnableScheduler.Location = new Point(237, 6);
            butEnableScheduler.Name = "butEnableScheduler";
            butEnableScheduler.Size = new Size(225, 23);
            butEnableScheduler.TabIndex = 0;
            butEnableScheduler.Text = "Configure Scheduler";
            butEnableScheduler.UseVisualStyleBackColor = true;
            butEnableScheduler.Click += butEnableEmbeddedScheduler_Click;
            // 
            // butImportAuthCertificate
            // 
            butImportAuthCertificate.Location = new Point(6, 6);
            butImportAuthCertificate.Name = "butImportAuthCertificate";
            butImportAuthCertificate.Size = new Size(225, 23);
            butImportAuthCertificate.TabIndex = 0;
            butImportAuthCertificate.Text = "Import Auth-broker certificate";
            butImportAuthCertificate.UseVisualStyleBackColor = true;
            butImportAuthCertificate.Click += butImportAuthCertificate_Click;
            // 
            // tabSQL
            // 
            tabSQL.Controls.Add(groupSQL);
            tabSQL.Controls.Add(chkUseSQL);
            tabSQL.Location = new Point(4, 22);
            tabSQL.Name = "tabSQL";
            tabSQL.Padding = new Padding(3);
            tabSQL.Size = new Size(718, 397);
            tabSQL.TabIndex = 3;
            tabSQL.Text = "Sql Repository";
            tabSQL.UseVisualStyleBackColor = true;
            // 
            // groupSQL
            // 
            groupSQL.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            groupSQL.Controls.Add(txtConnString);
            groupSQL.Controls.Add(chkCustomConnString);
            groupSQL.Controls.Add(txtDatabase);
            groupSQL.Controls.Add(txtSqlServer);
            groupSQL.Controls.Add(label8);
            groupSQL.Controls.Add(label7);
            groupSQL.Controls.Add(panelConnected);
            groupSQL.Controls.Add(butConnect);
            groupSQL.Enabled = false;
            groupSQL.Location = new Point(6, 31);
            groupSQL.Name = "groupSQL";
            groupSQL.Size = new Size(706, 360);
            groupSQL.TabIndex = 1;
            groupSQL.TabStop = false;
            groupSQL.Text = "SQL Repository";
            // 
            // txtConnString
            // 
            txtConnString.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtConnString.Location = new Point(166, 78);
            txtConnString.Name = "txtConnString";
            txtConnString.Size = new Size(531, 20);
            txtConnString.TabIndex = 7;
            // 
            // chkCustomConnString
            // 
            chkCustomConnString.AutoSize = true;
            chkCustomConnString.Location = new Point(11, 78);
            chkCustomConnString.Name = "chkCustomConnString";
            chkCustomConnString.Size = new Size(148, 17);
            chkCustomConnString.TabIndex = 6;
            chkCustomConnString.Text = "Custom connection string:";
            chkCustomConnString.UseVisualStyleBackColor = true;
            chkCustomConnString.CheckedChanged += chkCustomConnString_CheckedChanged;
            // 
            // txtDatabase
            // 
            txtDatabase.Location = new Point(69, 49);
            txtDatabase.Name = "txtDatabase";
            txtDatabase.Size = new Size(242, 20);
            txtDatabase.TabIndex = 3;
            // 
            // txtSqlServer
            // 
            txtSqlServer.Location = new Point(69, 28);
            txtSqlServer.Name = "txtSqlServer";
            txtSqlServer.Size = new Size(242, 20);
            txtSqlServer.TabIndex = 1;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new Point(8, 52);
            label8.Name = "label8";
            label8.Size = new Size(56, 13);
            label8.TabIndex = 2;
            label8.Text = "Database:";
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(8, 28);
            label7.Name = "label7";
            label7.Size = new Size(41, 13);
            label7.TabIndex = 0;
            label7.Text = "Server:";
            // 
            // panelConnected
            // 
            panelConnected.Controls.Add(lblMixedDescription);
            panelConnected.Controls.Add(lblDomainDescription);
            panelConnected.Controls.Add(label4);
            panelConnected.Controls.Add(butImportRepo);
            panelConnected.Controls.Add(txtDomain);
            panelConnected.Controls.Add(butUpdateUsers);
            panelConnected.Controls.Add(rdoRoleBased);
            panelConnected.Controls.Add(butBrowseUsers);
            panelConnected.Controls.Add(rdoStandard);
            panelConnected.Controls.Add(rdoMixed);
            panelConnected.Controls.Add(lblDomain);
            panelConnected.Enabled = false;
            panelConnected.Location = new Point(11, 137);
            panelConnected.Name = "panelConnected";
            panelConnected.Size = new Size(694, 215);
            panelConnected.TabIndex = 5;
            // 
            // lblMixedDescription
            // 
            lblMixedDescription.AutoSize = true;
            lblMixedDescription.Location = new Point(25, 138);
            lblMixedDescription.Name = "lblMixedDescription";
            lblMixedDescription.Size = new Size(466, 13);
            lblMixedDescription.TabIndex = 12;
            lblMixedDescription.Text = "Enables report usage tracking and text commentary - reports are stored in filesystem or SharePoint";
            // 
            // lblDomainDescription
            // 
            lblDomainDescription.AutoSize = true;
            lblDomainDescription.Location = new Point(25, 82);
            lblDomainDescription.Name = "lblDomainDescription";
            lblDomainDescription.Size = new Size(388, 13);
            lblDomainDescription.TabIndex = 11;
            lblDomainDescription.Text = "Active directory groups and users are granted permissions to reports/functionaility";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(25, 24);
            label4.Name = "label4";
            label4.Size = new Size(521, 13);
            label4.TabIndex = 10;
            label4.Text = "Active directory groups and users are assigned to roles. Roles are granted permissions to reports/functionaility";
            // 
            // butImportRepo
            // 
            butImportRepo.Location = new Point(188, 171);
            butImportRepo.Name = "butImportRepo";
            butImportRepo.Size = new Size(178, 23);
            butImportRepo.TabIndex = 4;
            butImportRepo.Text = "Import Repository";
            butImportRepo.UseVisualStyleBackColor = true;
            butImportRepo.Click += butImportRepo_Click;
            // 
            // txtDomain
            // 
            txtDomain.Location = new Point(155, 58);
            txtDomain.Name = "txtDomain";
            txtDomain.Size = new Size(271, 20);
            txtDomain.TabIndex = 1;
            // 
            // butUpdateUsers
            // 
            butUpdateUsers.Location = new Point(543, 58);
            butUpdateUsers.Name = "butUpdateUsers";
            butUpdateUsers.Size = new Size(148, 21);
            butUpdateUsers.TabIndex = 2;
            butUpdateUsers.Text = "Load Domain Information";
            butUpdateUsers.UseVisualStyleBackColor = true;
            butUpdateUsers.Click += butUpdateUsers_Click;
            // 
            // rdoRoleBased
            // 
            rdoRoleBased.AutoSize = true;
            rdoRoleBased.Location = new Point(4, 4);
            rdoRoleBased.Name = "rdoRoleBased";
            rdoRoleBased.Size = new Size(79, 17);
            rdoRoleBased.TabIndex = 7;
            rdoRoleBased.TabStop = true;
            rdoRoleBased.Text = "Role based";
            rdoRoleBased.UseVisualStyleBackColor = true;
            rdoRoleBased.CheckedChanged += rdoRoleBased_CheckedChanged;
            // 
            // butBrowseUsers
            // 
            butBrowseUsers.Location = new Point(3, 171);
            butBrowseUsers.Name = "butBrowseUsers";
            butBrowseUsers.Size = new Size(178, 23);
            butBrowseUsers.TabIndex = 3;
            butBrowseUsers.Text = "Administration";
            butBrowseUsers.UseVisualStyleBackColor = true;
            butBrowseUsers.Click += butBrowseUsers_Click;
            // 
            // rdoStandard
            // 
            rdoStandard.AutoSize = true;
            rdoStandard.Location = new Point(4, 61);
            rdoStandard.Name = "rdoStandard";
            rdoStandard.Size = new Size(93, 17);
            rdoStandard.TabIndex = 8;
            rdoStandard.TabStop = true;
            rdoStandard.Text = "Domain based";
            rdoStandard.UseVisualStyleBackColor = true;
            rdoStandard.CheckedChanged += rdoStandard_CheckedChanged;
            // 
            // rdoMixed
            // 
            rdoMixed.AutoSize = true;
            rdoMixed.Location = new Point(3, 118);
            rdoMixed.Name = "rdoMixed";
            rdoMixed.Size = new Size(84, 17);
            rdoMixed.TabIndex = 9;
            rdoMixed.TabStop = true;
            rdoMixed.Text = "Hybrid mode";
            rdoMixed.UseVisualStyleBackColor = true;
            rdoMixed.CheckedChanged += rdoMixed_CheckedChanged;
            // 
            // lblDomain
            // 
            lblDomain.AutoSize = true;
            lblDomain.Location = new Point(103, 63);
            lblDomain.Name = "lblDomain";
            lblDomain.Size = new Size(46, 13);
            lblDomain.TabIndex = 0;
            lblDomain.Text = "Domain:";
            // 
            // butConnect
            // 
            butConnect.Location = new Point(14, 108);
            butConnect.Name = "butConnect";
            butConnect.Size = new Size(72, 23);
            butConnect.TabIndex = 4;
            butConnect.Text = "Connect";
            butConnect.UseVisualStyleBackColor = true;
            butConnect.Click += butConnect_Click;
            // 
            // chkUseSQL
            // 
            chkUseSQL.AutoSize = true;
            chkUseSQL.Location = new Point(6, 7);
            chkUseSQL.Name = "chkUseSQL";
            chkUseSQL.Size = new Size(221, 17);
            chkUseSQL.TabIndex = 0;
            chkUseSQL.Text = "Use SQL for Dorrilia XL Web Repository";
            chkUseSQL.UseVisualStyleBackColor = true;
            chkUseSQL.CheckedChanged += chkUseSQL_CheckedChanged;
            // 
            // tabLicensing
            // 
            tabLicensing.Controls.Add(butUpdateSubscription);
            tabLicensing.Controls.Add(txtMachineID);
            tabLicensing.Controls.Add(txtLicense);
            tabLicensing.Controls.Add(label1);
            tabLicensing.Controls.Add(butBrowseLicense);
            tabLicensing.Location = new Point(4, 22);
            tabLicensing.Name = "tabLicensing";
            tabLicensing.Padding = new Padding(3);
            tabLicensing.Size = new Size(718, 397);
            tabLicensing.TabIndex = 1;
            tabLicensing.Text = "Licensing";
            tabLicensing.UseVisualStyleBackColor = true;
            // 
            // butUpdateSubscription
            // 
            butUpdateSubscription.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            butUpdateSubscription.Location = new Point(122, 368);
            butUpdateSubscription.Name = "butUpdateSubscription";
            butUpdateSubscription.Size = new Size(133, 23);
            butUpdateSubscription.TabIndex = 4;
            butUpdateSubscription.Text = "Update Subscription";
            butUpdateSubscription.UseVisualStyleBackColor = true;
            butUpdateSubscription.Click += butUpdateSubscription_Click;
            // 
            // txtMachineID
            // 
            txtMachineID.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            txtMachineID.Location = new Point(527, 370);
            txtMachineID.Name = "txtMachineID";
            txtMachineID.ReadOnly = true;
            txtMachineID.Size = new Size(185, 20);
            txtMachineID.TabIndex = 3;
            // 
            // txtLicense
            // 
            txtLicense.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtLicense.BackColor = SystemColors.Window;
            txtLicense.BorderStyle = BorderStyle.None;
            txtLicense.Cursor = Cursors.Arrow;
            txtLicense.Location = new Point(7, 6);
            txtLicense.Name = "txtLicense";
            txtLicense.ReadOnly = true;
            txtLicense.Size = new Size(335, 246);
            txtLicense.TabIndex = 0;
            txtLicense.Text = "";
            // 
            // label1
            // 
            label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            label1.AutoSize = true;
            label1.Location = new Point(456, 373);
            label1.Name = "label1";
            label1.Size = new Size(65, 13);
            label1.TabIndex = 2;
            label1.Text = "Machine ID:";
            // 
            // butBrowseLicense
            // 
            butBrowseLicense.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            butBrowseLicense.Location = new Point(6, 368);
            butBrowseLicense.Name = "butBrowseLicense";
            butBrowseLicense.Size = new Size(110, 23);
            butBrowseLicense.TabIndex = 1;
            butBrowseLicense.Text = "Apply New Key";
            butBrowseLicense.UseVisualStyleBackColor = true;
            butBrowseLicense.Click += butBrowseLicense_Click;
            // 
            // tabAuthentication
            // 
            tabAuthentication.Controls.Add(butConfigureProvider);
            tabAuthentication.Controls.Add(rdoProvider);
            tabAuthentication.Controls.Add(chkHttps);
            tabAuthentication.Controls.Add(butApplyMain);
            tabAuthentication.Controls.Add(pnlAnonDetails);
            tabAuthentication.Controls.Add(butRepository);
            tabAuthentication.Controls.Add(txtDescription);
            tabAuthentication.Controls.Add(rdoWindows);
            tabAuthentication.Controls.Add(rdoAnon);
            tabAuthentication.Controls.Add(rdoBasic);
            tabAuthentication.Location = new Point(4, 22);
            tabAuthentication.Name = "tabAuthentication";
            tabAuthentication.Padding = new Padding(3);
            tabAuthentication.Size = new Size(718, 397);
            tabAuthentication.TabIndex = 0;
            tabAuthentication.Text = "Authentication";
            tabAuthentication.UseVisualStyleBackColor = true;
            // 
            // butConfigureProvider
            // 
            butConfigureProvider.Location = new Point(174, 175);
            butConfigureProvider.Name = "butConfigureProvider";
            butConfigureProvider.Size = new Size(75, 23);
            butConfigureProvider.TabIndex = 0;
            butConfigureProvider.Text = "Configure";
            butConfigureProvider.UseVisualStyleBackColor = true;
            butConfigureProvider.Click += butConfigureProvider_Click;
            // 
            // rdoProvider
            // 
            rdoProvider.AutoSize = true;
            rdoProvider.Location = new Point(6, 175);
            rdoProvider.Name = "rdoProvider";
            rdoProvider.Size = new Size(111, 17);
            rdoProvider.TabIndex = 9;
            rdoProvider.TabStop = true;
            rdoProvider.Text = "Customer Provider";
            rdoProvider.UseVisualStyleBackColor = true;
            rdoProvider.CheckedChanged += rdoProvider_CheckedChanged;
            // 
            // butApplyMain
            // 
            butApplyMain.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            butApplyMain.Location = new Point(637, 368);
            butApplyMain.Name = "butApplyMain";
            butApplyMain.Size = new Size(75, 23);
            butApplyMain.TabIndex = 7;
            butApplyMain.Text = "Apply";
            butApplyMain.UseVisualStyleBackColor = true;
            butApplyMain.Click += butApply_Click;
            // 
            // pnlAnonDetails
            // 
            pnlAnonDetails.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pnlAnonDetails.Controls.Add(txtAnonID);
            pnlAnonDetails.Controls.Add(txtAnonPwd);
            pnlAnonDetails.Controls.Add(label2);
            pnlAnonDetails.Controls.Add(label3);
            pnlAnonDetails.Location = new Point(174, 91);
            pnlAnonDetails.Name = "pnlAnonDetails";
            pnlAnonDetails.Size = new Size(288, 60);
            pnlAnonDetails.TabIndex = 5;
            pnlAnonDetails.Visible = false;
            // 
            // txtAnonID
            // 
            txtAnonID.Location = new Point(68, 3);
            txtAnonID.Name = "txtAnonID";
            txtAnonID.Size = new Size(214, 20);
            txtAnonID.TabIndex = 1;
            // 
            // txtAnonPwd
            // 
            txtAnonPwd.Location = new Point(68, 34);
            txtAnonPwd.Name = "txtAnonPwd";
            txtAnonPwd.Size = new Size(214, 20);
            txtAnonPwd.TabIndex = 3;
            txtAnonPwd.UseSystemPasswordChar = true;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(19, 6);
            label2.Name = "label2";
            label2.Size = new Size(46, 13);
            label2.TabIndex = 0;
            label2.Text = "User ID:";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(6, 34);
            label3.Name = "label3";
            label3.Size = new Size(56, 13);
            label3.TabIndex = 2;
            label3.Text = "Password:";
            // 
            // butRepository
            // 
            butRepository.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            butRepository.Location = new Point(1, 368);
            butRepository.Name = "butRepository";
            butRepository.Size = new Size(127, 23);
            butRepository.TabIndex = 6;
            butRepository.Text = "Repository Access";
            butRepository.UseVisualStyleBackColor = true;
            butRepository.Click += butRepository_Click;
            // 
            // txtDescription
            // 
            txtDescription.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            txtDescription.BackColor = SystemColors.Window;
            txtDescription.BorderStyle = BorderStyle.None;
            txtDescription.Cursor = Cursors.Arrow;
            txtDescription.Location = new Point(161, 6);
            txtDescription.Name = "txtDescription";
            txtDescription.ReadOnly = true;
            txtDescription.Size = new Size(301, 129);
            txtDescription.TabIndex = 4;
            txtDescription.Text = "";
            txtDescription.LinkClicked += txtDescription_LinkClicked;
            // 
            // rdoWindows
            // 
            rdoWindows.AutoSize = true;
            rdoWindows.Location = new Point(6, 52);
            rdoWindows.Name = "rdoWindows";
            rdoWindows.Size = new Size(69, 17);
            rdoWindows.TabIndex = 2;
            rdoWindows.TabStop = true;
            rdoWindows.Text = "Windows";
            rdoWindows.UseVisualStyleBackColor = true;
            rdoWindows.CheckedChanged += rdoWindows_CheckedChanged;
            // 
            // rdoAnon
            // 
            rdoAnon.AutoSize = true;
            rdoAnon.Location = new Point(6, 6);
            rdoAnon.Name = "rdoAnon";
            rdoAnon.Size = new Size(80, 17);
            rdoAnon.TabIndex = 0;
            rdoAnon.TabStop = true;
            rdoAnon.Text = "Anonymous";
            rdoAnon.UseVisualStyleBackColor = true;
            rdoAnon.CheckedChanged += rdoAnon_CheckedChanged;
            // 
            // rdoBasic
            // 
            rdoBasic.AutoSize = true;
            rdoBasic.Location = new Point(6, 29);
            rdoBasic.Name = "rdoBasic";
            rdoBasic.Size = new Size(51, 17);
            rdoBasic.TabIndex = 1;
            rdoBasic.TabStop = true;
            rdoBasic.Text = "Basic";
            rdoBasic.UseVisualStyleBackColor = true;
            rdoBasic.CheckedChanged += rdoBasic_CheckedChanged;
            // 
            // tabAdv
            // 
            tabAdv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabAdv.Controls.Add(tabAuthentication);
            tabAdv.Controls.Add(tabLicensing);
            tabAdv.Controls.Add(tabSQL);
            tabAdv.Controls.Add(tabPage1);
            tabAdv.Location = new Point(7, 84);
            tabAdv.Name = "tabAdv";
            tabAdv.SelectedIndex = 0;
            tabAdv.Size = new Size(726, 423);
            tabAdv.TabIndex = 4;
            // 
            // WebConfig
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(745, 519);
            Controls.Add(ddlbDirectory);
            Controls.Add(tabAdv);
            Controls.Add(ddlbWebsite);
            Controls.Add(lblDir);
            Controls.Add(lblSite);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "WebConfig";
            Text = "Dorrilia XL Web Management Console";
            ((ISupportInitialize)errorProvider1).EndInit();
            tabPage1.ResumeLayout(false);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            tabSQL.ResumeLayout(false);
            tabSQL.PerformLayout();
            groupSQL.ResumeLayout(false);
            groupSQL.PerformLayout();
            panelConnected.ResumeLayout(false);
            panelConnected.PerformLayout();
            tabLicensing.ResumeLayout(false);
            tabLicensing.PerformLayout();
            tabAuthentication.ResumeLayout(false);
            tabAuthentication.PerformLayout();
            pnlAnonDetails.ResumeLayout(false);
            pnlAnonDetails.PerformLayout();
            tabAdv.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }

}
