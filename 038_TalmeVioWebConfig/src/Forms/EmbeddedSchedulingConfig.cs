/*
 * Edits scheduling settings that a WebServerManager stores as application settings for one website
 * and application, in a dialog with an email tab and a data source tab. The constructor builds the
 * controls and then reads every setting into them. The enable checkbox decides whether the tabs
 * can be edited, and the Use Exchange checkbox swaps the SMTP and Exchange panels. Pressing OK
 * writes the enable flag; only when scheduling is enabled does it also register the scheduling
 * user in the repository database and write the email and data settings, and then it closes the
 * dialog. Data source passwords and the Atoti client secret use a pair of keys: a plaintext key
 * that is read first and nulled on save, and an encrypted key written through StringCipher.
 */
using System;
using System.Configuration;
using TalmeVio.Web.Auth;
using TalmeVio.Excel.UserInterface.Forms;

namespace TalmeVio.Web.Config.Forms
{
    /// <summary>
    ///     A class for embedded scheduling configuration
    /// </summary>
    public class EmbeddedSchedulingConfig : BaseForm
    {
        /// <summary>
        /// Every read and write goes through this manager with _website and _application, so the
        /// whole dialog works on one application's settings.
        /// </summary>
        private readonly WebServerManager _webServerManager;
        private readonly string _website;
        private readonly string _application;
        /// <summary>
        /// Used only by SetEmbeddedScheduleUser when OK is pressed with scheduling enabled; loading
        /// never reads it.
        /// </summary>
        private readonly string _repositoryConnectionString;
        /// <summary>
        /// Holds the designer components, which Dispose releases when the container isn't null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Button _okButton;
        private System.Windows.Forms.CheckBox _enableCheckbox;
        private System.Windows.Forms.TabControl _tabControl;
        private System.Windows.Forms.TabPage _emailTab;
        private System.Windows.Forms.TabPage _dataTab;
        private System.Windows.Forms.Label _smtpSslLabel;
        private System.Windows.Forms.ComboBox _smtpSslCombo;
        private System.Windows.Forms.Label _smtpFromAddressLabel;
        private System.Windows.Forms.Label _smtpPortLabel;
        private System.Windows.Forms.NumericUpDown _smtpPortUpDown;
        private System.Windows.Forms.TextBox _smtpPasswordTextbox;
        private System.Windows.Forms.TextBox _smtpAccountNameTextbox;
        private System.Windows.Forms.TextBox _smtpFromAddressTextbox;
        private System.Windows.Forms.TextBox _smtpServerTextbox;
        private System.Windows.Forms.Label _smtpPasswordLabel;
        private System.Windows.Forms.Label _smtpAccountNameLabel;
        private System.Windows.Forms.Label _smtpServerLabel;
        private System.Windows.Forms.CheckBox _useExchangeCheckbox;
        private System.Windows.Forms.Label _powerBiClientSecretLabel;
        private System.Windows.Forms.TextBox _powerBiClientSecretTextbox;
        private System.Windows.Forms.Label _powerBiClientIdLabel;
        private System.Windows.Forms.TextBox _powerBiClientIdTextbox;
        private System.Windows.Forms.Label _azureSqlPasswordLabel;
        private System.Windows.Forms.TextBox _azureSqlPasswordTextbox;
        private System.Windows.Forms.Label _azureSqlUserLabel;
        private System.Windows.Forms.TextBox _azureSqlUserTextbox;
        private System.Windows.Forms.Label _powerBiTenantLabel;
        private System.Windows.Forms.TextBox _powerBiTenantTextbox;
        private System.Windows.Forms.Panel _smtpPanel;
        private System.Windows.Forms.Panel _exchangePanel;
        private System.Windows.Forms.TextBox _exchangeServerTextbox;
        private System.Windows.Forms.Label _exchangeServerLabel;
        private System.Windows.Forms.Label _exchangeFromAddressLabel;
        private System.Windows.Forms.Label _exchangeAccountNameLabel;
        private System.Windows.Forms.TextBox _exchangeAccountNameTextbox;
        private System.Windows.Forms.TextBox _exchangeFromAddressTextbox;
        private System.Windows.Forms.TextBox _exchangeClientIdTextbox;
        private System.Windows.Forms.Label _exchangeClientIdLabel;
        private System.Windows.Forms.Label _exchangeClientSecretLabel;
        private System.Windows.Forms.Label _exchangeTenantLabel;
        private System.Windows.Forms.TextBox _exchangeTenantTextbox;
        private System.Windows.Forms.TextBox _exchangeClientSecretTextbox;
        private System.Windows.Forms.Label _azureAsPasswordLabel;
        private System.Windows.Forms.TextBox _azureAsPasswordTextbox;
        private System.Windows.Forms.Label _azureAsUserLabel;
        private System.Windows.Forms.TextBox _azureAsUserTextbox;
        private System.Windows.Forms.TabControl _dataTabControl;
        private System.Windows.Forms.TabPage _dataAzureAnalysisServicesTab;
        private System.Windows.Forms.TabPage _dataAzureSqlTab;
        private System.Windows.Forms.TabPage _dataPowerBITab;
        private System.Windows.Forms.TabPage _dataTM1Tab;
        private System.Windows.Forms.Label _tm1CamNamespaceLabel;
        private System.Windows.Forms.TextBox _tm1CamNamespaceTextbox;
        private System.Windows.Forms.Label _tm1PasswordLabel;
        private System.Windows.Forms.TextBox _tm1PasswordTextbox;
        private System.Windows.Forms.Label _tm1UserLabel;
        private System.Windows.Forms.TextBox _tm1UserTextbox;
        private System.Windows.Forms.TabPage _dataDorriliaTab;
        private System.Windows.Forms.Label _dorriliaPasswordLabel;
        private System.Windows.Forms.TextBox _dorriliaPasswordTextbox;
        private System.Windows.Forms.Label _dorriliaUserLabel;
        private System.Windows.Forms.TextBox _dorriliaUserTextbox;
        /// <summary>
        /// tabAtoti, label1, label2 and label3 are the Atoti tab and its captions, which the
        /// designer sets to Password, User ID and Client Secret.
        /// </summary>
        private System.Windows.Forms.TabPage tabAtoti;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox _atotiPasswordTextbox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox _atotiUserTextbox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox _atotiClientSecretTextbox;

        /// <summary>
        /// The manager is used at once by LoadSettingsFromWebConfig, so it and the website and
        /// application names must already point to a readable configuration when the dialog is
        /// built.
        /// </summary>
        public EmbeddedSchedulingConfig(WebServerManager webServerManager, string website, string application, string repositoryConnectionString)
        {
            // The controls must exist before anything sets their values, so InitializeComponent
            // runs first. The fields are assigned before LoadSettingsFromWebConfig because it
            // reads through them.
            InitializeComponent();
            InitForm();
            _webServerManager = webServerManager;
            _website = website;
            _application = application;
            _repositoryConnectionString = repositoryConnectionString;
            LoadSettingsFromWebConfig();
            // Setting the enable checkbox during load raises CheckedChanged only when its value
            // changes. When it stays false the handler never runs, so this call brings the tab
            // control into line with the loaded value.
            UpdateEnabledness();
        }

        private void LoadSettingsFromWebConfig()
        {
            // enabled
            var enabled = GetApplicationSetting("EnableScheduling");
            // bool.TryParse accepts true or false in any letter case. A missing, empty or other
            // value fails and leaves scheduling off, so an unset key reads as disabled.
            if (bool.TryParse(enabled, out var enabledBool))
            {
                _enableCheckbox.Checked = enabledBool;
            }
            else
            {
                _enableCheckbox.Checked = false;
            }

            // Both local functions only fill controls. They run whatever the enable flag says, so
            // the settings of a disabled schedule still show, greyed out.
            LoadEmailSettings();
            LoadDataSettings();

            void LoadEmailSettings()
            {
                // email settings
                var scheduleEmailType = GetApplicationSetting("ScheduleEmailType");
                // Only a stored type of Exchange, in any letter case, selects the Exchange panel.
                // Smtp, an empty or missing value, or any other text loads the SMTP fields.
                // Server, user and from address share their keys across both modes, so they fill
                // whichever panel is chosen.
                if (string.Equals(scheduleEmailType, "Exchange", StringComparison.InvariantCultureIgnoreCase))
                {
                    // exchange
                    _useExchangeCheckbox.Checked = true;
                    // Setting Checked to true on the line above raised CheckedChanged, so
                    // UpdateEmailControls has already shown the Exchange panel and hidden the SMTP
                    // one.
                    _exchangeServerTextbox.Text = GetApplicationSetting("ScheduleEmailServer");
                    _exchangeAccountNameTextbox.Text = GetApplicationSetting("ScheduleEmailUser");
                    _exchangeFromAddressTextbox.Text = GetApplicationSetting("ScheduleEmailFrom");
                    _exchangeClientIdTextbox.Text = GetApplicationSetting("ScheduleClientId");
                    _exchangeClientSecretTextbox.Text = GetApplicationSetting("ScheduleClientSecret");
                    _exchangeTenantTextbox.Text = GetApplicationSetting("ScheduleTenant");
                }
                else
                {
                    // False matches the designer state, where the SMTP panel is visible and the
                    // Exchange panel hidden, so the panels are right even though no event fires.
                    _useExchangeCheckbox.Checked = false;
                    _smtpServerTextbox.Text = GetApplicationSetting("ScheduleEmailServer");
                    // The up-down accepts only 1 to 65535. A stored number outside that range,
                    // such as 0 or 70000, is skipped, as is a value that isn't a number, and the
                    // default of 25 stays.
                    if (int.TryParse(GetApplicationSetting("ScheduleEmailPort"), out var smtpPort)
                        && smtpPort >= _smtpPortUpDown.Minimum && smtpPort <= _smtpPortUpDown.Maximum)
                    {
                        _smtpPortUpDown.Value = smtpPort;
                    }
                    _smtpAccountNameTextbox.Text = GetApplicationSetting("ScheduleEmailUser");
                    _smtpPasswordTextbox.Text = GetApplicationSetting("ScheduleEmailPassword");
                    _smtpFromAddressTextbox.Text = GetApplicationSetting("ScheduleEmailFrom");
                    // The combo is a DropDownList holding None, StartTls, Ssl and Auto, so the
                    // stored text is matched against those items rather than kept as typed text.
                    _smtpSslCombo.Text = GetApplicationSetting("ScheduleEmailSSLType");
                }
            }

            void LoadDataSettings()
            {
                // azure analysis services
                _azureAsUserTextbox.Text = GetApplicationSetting("ScheduleASUserID");
                // The first key named is the encrypted one and the second the plaintext one;
                // GetEncryptedApplicationSetting decides which of them supplies the value.
                _azureAsPasswordTextbox.Text = GetEncryptedApplicationSetting("ScheduleASPassword", "ScheduleASFinalPassword");

                // azure sql
                _azureSqlUserTextbox.Text = GetApplicationSetting("ScheduleAzureSqlUserID");
                _azureSqlPasswordTextbox.Text = GetEncryptedApplicationSetting("ScheduleAzureSqlPassword", "ScheduleAzureSqlFinalPassword");

                // power bi
                _powerBiClientIdTextbox.Text = GetApplicationSetting("SchedulePowerBiClientID");
                // Unlike the other secrets on this tab, the Power BI client secret is read and
                // written as plain text under a single key.
                _powerBiClientSecretTextbox.Text = GetApplicationSetting("SchedulePowerBiClientSecret");
                _powerBiTenantTextbox.Text = GetApplicationSetting("SchedulePowerBiTenant");

                // dorrilia
                _dorriliaUserTextbox.Text = GetApplicationSetting("ScheduleDorriliaUserID");
                _dorriliaPasswordTextbox.Text = GetEncryptedApplicationSetting("ScheduleDorriliaPassword", "ScheduleDorriliaFinalPassword");

                // tm1
                _tm1UserTextbox.Text = GetApplicationSetting("ScheduleTM1UserID");
                _tm1PasswordTextbox.Text = GetEncryptedApplicationSetting("ScheduleTM1Password", "ScheduleTM1FinalPassword");
                _tm1CamNamespaceTextbox.Text = GetApplicationSetting("ScheduleTM1CamNamespace");

                // atoti
                _atotiUserTextbox.Text = GetApplicationSetting("ScheduleAtotiUserID");
                _atotiPasswordTextbox.Text = GetEncryptedApplicationSetting("ScheduleAtotiPassword", "ScheduleAtotiFinalPassword");
                // The Atoti client secret uses the same encrypted and plaintext key pair as the
                // passwords.
                _atotiClientSecretTextbox.Text = GetEncryptedApplicationSetting("ScheduleAtotiClientSecret", "ScheduleAtotiFinalClientSecret");
            }
        }

        /// <summary>
        /// Event-handler form of UpdateEnabledness, wired in InitializeComponent to the enable
        /// checkbox's CheckedChanged.
        /// </summary>
        private void UpdateEnabledness(object sender, EventArgs e)
        {
            UpdateEnabledness();
        }

        private void UpdateEnabledness()
        {
            // Disabling the outer tab control disables every control on the email and data tabs
            // with it. The enable checkbox and the OK and Cancel buttons sit outside it and stay
            // usable.
            _tabControl.Enabled = _enableCheckbox.Checked;
        }

        /// <summary>
        /// Wired to the OK button's Click. OK has no DialogResult, so the form closes only through
        /// the Close call at the end. Cancel closes through its DialogResult of Cancel without
        /// running this handler.
        /// </summary>
        private void SaveSettingsToWebConfig(object sender, EventArgs e)
        {
            // Writes happen one at a time with no rollback. An exception from any setter or from
            // SetEmbeddedScheduleUser skips Close and leaves the keys already written in place.
            if (_enableCheckbox.Checked)
            {
                SetApplicationSetting("EnableScheduling", "true");

                // Set the scheduling user
                TalmeVio.Repository.Admin.SQLAdminController.SetEmbeddedScheduleUser(_repositoryConnectionString);

                // save email settings
                SaveEmailSettings();

                // save data settings
                SaveDataSettings();

            }
            else
            {
                // Only the flag is written when scheduling is disabled. The email and data keys
                // keep their earlier values, so edits made in the controls are dropped, and
                // enabling again later loads the old values.
                SetApplicationSetting("EnableScheduling", "false");
            }

            // close form
            Close();

            void SaveEmailSettings()
            {
                // Each mode writes only its own keys. Exchange leaves ScheduleEmailPort,
                // ScheduleEmailPassword and ScheduleEmailSSLType untouched, and SMTP leaves
                // ScheduleClientId, ScheduleClientSecret and ScheduleTenant untouched. Server,
                // user and from address are overwritten by whichever panel is active.
                if (_useExchangeCheckbox.Checked)
                {
                    SetApplicationSetting("ScheduleEmailType", "Exchange");
                    SetApplicationSetting("ScheduleEmailServer", _exchangeServerTextbox.Text);
                    SetApplicationSetting("ScheduleEmailUser", _exchangeAccountNameTextbox.Text);
                    SetApplicationSetting("ScheduleEmailFrom", _exchangeFromAddressTextbox.Text);
                    SetApplicationSetting("ScheduleClientId", _exchangeClientIdTextbox.Text);
                    SetApplicationSetting("ScheduleClientSecret", _exchangeClientSecretTextbox.Text);
                    SetApplicationSetting("ScheduleTenant", _exchangeTenantTextbox.Text);
                }
                else
                {
                    // Written as Smtp, although loading treats any value other than Exchange the
                    // same way.
                    SetApplicationSetting("ScheduleEmailType", "Smtp");
                    SetApplicationSetting("ScheduleEmailServer", _smtpServerTextbox.Text);
                    // The value is a whole-number decimal held between 1 and 65535, so the default
                    // writes as 25, which int.TryParse in LoadEmailSettings reads back.
                    SetApplicationSetting("ScheduleEmailPort", _smtpPortUpDown.Value.ToString());
                    SetApplicationSetting("ScheduleEmailUser", _smtpAccountNameTextbox.Text);
                    SetApplicationSetting("ScheduleEmailPassword", _smtpPasswordTextbox.Text);
                    SetApplicationSetting("ScheduleEmailFrom", _smtpFromAddressTextbox.Text);
                    SetApplicationSetting("ScheduleEmailSSLType", _smtpSslCombo.Text);
                }
            }

            void SaveDataSettings()
            {
                // save Analysis Services settings
                SetApplicationSetting("ScheduleASUserID", _azureAsUserTextbox.Text);
                // Each data password is written encrypted on every save, even when its textbox is
                // empty. SetEncryptedApplicationSetting first overwrites a non-empty plaintext key
                // with null.
                SetEncryptedApplicationSetting("ScheduleASPassword", "ScheduleASFinalPassword", _azureAsPasswordTextbox.Text);

                // save Azure SQL settings
                SetApplicationSetting("ScheduleAzureSqlUserID", _azureSqlUserTextbox.Text);
                SetEncryptedApplicationSetting("ScheduleAzureSqlPassword", "ScheduleAzureSqlFinalPassword", _azureSqlPasswordTextbox.Text);

                // save Power BI settings
                SetApplicationSetting("SchedulePowerBiClientID", _powerBiClientIdTextbox.Text);
                SetApplicationSetting("SchedulePowerBiClientSecret", _powerBiClientSecretTextbox.Text);
                SetApplicationSetting("SchedulePowerBiTenant", _powerBiTenantTextbox.Text);

                // save Dorrilia settings
                SetApplicationSetting("ScheduleDorriliaUserID", _dorriliaUserTextbox.Text);
                SetEncryptedApplicationSetting("ScheduleDorriliaPassword", "ScheduleDorriliaFinalPassword", _dorriliaPasswordTextbox.Text);

                // save TM1 settings
                SetApplicationSetting("ScheduleTM1UserID", _tm1UserTextbox.Text);
                SetEncryptedApplicationSetting("ScheduleTM1Password", "ScheduleTM1FinalPassword", _tm1PasswordTextbox.Text);
                SetApplicationSetting("ScheduleTM1CamNamespace", _tm1CamNamespaceTextbox.Text);

                // save Atoti settings
                SetApplicationSetting("ScheduleAtotiUserID", _atotiUserTextbox.Text);
                SetEncryptedApplicationSetting("ScheduleAtotiPassword", "ScheduleAtotiFinalPassword", _atotiPasswordTextbox.Text);
                SetEncryptedApplicationSetting("ScheduleAtotiClientSecret", "ScheduleAtotiFinalClientSecret", _atotiClientSecretTextbox.Text);
            }
        }

        /// <summary>
        /// Every write is tied to the dialog's website and application; GetApplicationSetting below
        /// does the same for reads.
        /// </summary>
        private void SetApplicationSetting(string setting, string value)
        {
            _webServerManager.SetApplicationSetting(_website, _application, setting, value);
        }

        private string GetApplicationSetting(string setting)
        {
            return _webServerManager.GetApplicationSetting(_website, _application, setting);
        }

        /// <summary>
        /// Returns the plaintext key's value when it is non-empty, and otherwise decrypts the
        /// encrypted key. A failed decryption is swallowed and the empty or null plaintext value
        /// comes back, so the textbox shows blank instead of an error. Example: plaintext empty and
        /// the encrypted key decrypts to abc gives abc; plaintext holding xyz gives xyz, and the
        /// encrypted key is never read.
        /// </summary>
        private string GetEncryptedApplicationSetting(string encryptedSetting, string plaintextSetting)
        {
            string value = GetApplicationSetting(plaintextSetting);
            if (string.IsNullOrEmpty(value))
            {
                string encryptedValue = GetApplicationSetting(encryptedSetting);
                if (!string.IsNullOrEmpty(encryptedValue))
                {
                    try
                    {
                        // Decrypt here and Encrypt in SetEncryptedApplicationSetting both take
                        // null as the second argument, so values saved by this dialog are read
                        // back with the same argument.
                        value = TalmeVio.Security.Cryptography.StringCipher.Decrypt(encryptedValue, null);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
    
            return value;
        }

        /// <summary>
        /// The plaintext key is overwritten with null only when it holds text.
        /// GetEncryptedApplicationSetting reads the plaintext key first, so a value left there
        /// would otherwise take priority over the encrypted one written next.
        /// </summary>
        private void SetEncryptedApplicationSetting(string encryptedSetting, string plaintextSetting, string value)
        {
            if (!string.IsNullOrEmpty(GetApplicationSetting(plaintextSetting)))
            {
                SetApplicationSetting(plaintextSetting,null);
            }
    
            // The encrypted key is written on every call, whatever the plaintext key held.
            SetApplicationSetting(encryptedSetting, TalmeVio.Security.Cryptography.StringCipher.Encrypt(value, null));
        }

        /// <summary>
        /// Wired to the Use Exchange checkbox's CheckedChanged.
        /// </summary>
        private void UpdateEmailControls(object sender, EventArgs e)
        {
            UpdateEmailControls();
        }

        private void UpdateEmailControls()
        {
            // Both panels share one location and size, and these two lines set opposite values, so
            // exactly one of them is visible at a time.
            _smtpPanel.Visible = !_useExchangeCheckbox.Checked;
            _exchangePanel.Visible = _useExchangeCheckbox.Checked;
        }

        /// <summary>
        ///   Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit dispose, not during
            // finalization; the base form is disposed in both cases.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EmbeddedSchedulingConfig));
            this._azureSqlPasswordLabel = new System.Windows.Forms.Label();
            this._azureSqlPasswordTextbox = new System.Windows.Forms.TextBox();
            this._azureSqlUserLabel = new System.Windows.Forms.Label();
            this._azureSqlUserTextbox = new System.Windows.Forms.TextBox();
            this._powerBiTenantLabel = new System.Windows.Forms.Label();
            this._powerBiTenantTextbox = new System.Windows.Forms.TextBox();
            this._powerBiClientSecretLabel = new System.Windows.Forms.Label();
            this._powerBiClientSecretTextbox = new System.Windows.Forms.TextBox();
            this._powerBiClientIdLabel = new System.Windows.Forms.Label();
            this._powerBiClientIdTextbox = new System.Windows.Forms.TextBox();
            this._azureAsPasswordLabel = new System.Windows.Forms.Label();
            this._azureAsPasswordTextbox = new System.Windows.Forms.TextBox();
            this._azureAsUserLabel = new System.Windows.Forms.Label();
            this._azureAsUserTextbox = new System.Windows.Forms.TextBox();
            this._cancelButton = new System.Windows.Forms.Button();
            this._okButton = new System.Windows.Forms.Button();
            this._enableCheckbox = new System.Windows.Forms.CheckBox();
            this._tabControl = new System.Windows.Forms.TabControl();
            this._emailTab = new System.Windows.Forms.TabPage();
            this._exchangePanel = new System.Windows.Forms.Panel();
            this._exchangeClientIdTextbox = new System.Windows.Forms.TextBox();
            this._exchangeClientIdLabel = new System.Windows.Forms.Label();
            this._exchangeClientSecretLabel = new System.Windows.Forms.Label();
            this._exchangeTenantLabel = new System.Windows.Forms.Label();
            this._exchangeTenantTextbox = new System.Windows.Forms.TextBox();
            this._exchangeClientSecretTextbox = new System.Windows.Forms.TextBox();
            this._exchangeServerTextbox = new System.Windows.Forms.TextBox();
            this._exchangeServerLabel = new System.Windows.Forms.Label();
            this._exchangeFromAddressLabel = new System.Windows.Forms.Label();
            this._exchangeAccountNameLabel = new System.Windows.Forms.Label();
            this._exchangeAccountNameTextbox = new System.Windows.Forms.TextBox();
            this._exchangeFromAddressTextbox = new System.Windows.Forms.TextBox();
            this._useExchangeCheckbox = new System.Windows.Forms.CheckBox();
            this._smtpPanel = new System.Windows.Forms.Panel();
            this._smtpServerTextbox = new System.Windows.Forms.TextBox();
            this._smtpServerLabel = new System.Windows.Forms.Label();
            this._smtpSslCombo = new System.Windows.Forms.ComboBox();
            this._smtpFromAddressLabel = new System.Windows.Forms.Label();
            this._smtpPortUpDown = new System.Windows.Forms.NumericUpDown();
            this._smtpSslLabel = new System.Windows.Forms.Label();
            this._smtpPasswordTextbox = new System.Windows.Forms.TextBox();
            this._smtpAccountNameLabel = new System.Windows.Forms.Label();
            this._smtpAccountNameTextbox = new System.Windows.Forms.TextBox();
            this._smtpPasswordLabel = new System.Windows.Forms.Label();
            this._smtpFromAddressTextbox = new System.Windows.Forms.TextBox();
            this._smtpPortLabel = new System.Windows.Forms.Label();
            this._dataTab = new System.Windows.Forms.TabPage();
            this._dataTabControl = new System.Windows.Forms.TabControl();
            this._dataAzureAnalysisServicesTab = new System.Windows.Forms.TabPage();
            this._dataAzureSqlTab = new System.Windows.Forms.TabPage();
            this._dataPowerBITab = new System.Windows.Forms.TabPage();
            this._dataDorriliaTab = new System.Windows.Forms.TabPage();
            this._dorriliaPasswordLabel = new System.Windows.Forms.Label();
            this._dorriliaPasswordTextbox = new System.Windows.Forms.TextBox();
            this._dorriliaUserLabel = new System.Windows.Forms.Label();
            this._dorriliaUserTextbox = new System.Windows.Forms.TextBox();
            this._dataTM1Tab = new System.Windows.Forms.TabPage();
            this._tm1CamNamespaceLabel = new System.Windows.Forms.Label();
            this._tm1CamNamespaceTextbox = new System.Windows.Forms.TextBox();
            this._tm1PasswordLabel = new System.Windows.Forms.Label();
            this._tm1PasswordTextbox = new System.Windows.Forms.TextBox();
            this._tm1UserLabel = new System.Windows.Forms.Label();
            this._tm1UserTextbox = new System.Windows.Forms.TextBox();
            this.tabAtoti = new System.Windows.Forms.TabPage();
            this.label1 = new System.Windows.Forms.Label();
            this._atotiPasswordTextbox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this._atotiUserTextbox = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this._atotiClientSecretTextbox = new System.Windows.Forms.TextBox();
            this._tabControl.SuspendLayout();
            this._emailTab.SuspendLayout();
            this._exchangePanel.SuspendLayout();
            this._smtpPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._smtpPortUpDown)).BeginInit();
            this._dataTab.SuspendLayout();
            this._dataTabControl.SuspendLayout();
            this._dataAzureAnalysisServicesTab.SuspendLayout();
            this._dataAzureSqlTab.SuspendLayout();
            this._dataPowerBITab.SuspendLayout();
            this._dataDorriliaTab.SuspendLayout();
            this._dataTM1Tab.SuspendLayout();
            this.tabAtoti.SuspendLayout();
            this.SuspendLayout();
            // 
            // _azureSqlPasswordLabel
            // 
            this._azureSqlPasswordLabel.AutoSize = true;
            this._azureSqlPasswordLabel.Location = new System.Drawing.Point(6, 79);
            this._azureSqlPasswordLabel.Name = "_azureSqlPasswordLabel";
            this._azureSqlPasswordLabel.Size = new System.Drawing.Size(53, 13);
            this._azureSqlPasswordLabel.TabIndex = 0;
            this._azureSqlPasswordLabel.Text = "Password";
            // 
            // _azureSqlPasswordTextbox
            // 
            this._azureSqlPasswordTextbox.Location = new System.Drawing.Point(9, 95);
            this._azureSqlPasswordTextbox.Name = "_azureSqlPasswordTextbox";
            this._azureSqlPasswordTextbox.Size = new System.Drawing.Size(160, 20);
            this._azureSqlPasswordTextbox.TabIndex = 1;
            this._azureSqlPasswordTextbox.UseSystemPasswordChar = true;
            // 
            // _azureSqlUserLabel
            // 
            this._azureSqlUserLabel.AutoSize = true;
            this._azureSqlUserLabel.Location = new System.Drawing.Point(6, 16);
            this._azureSqlUserLabel.Name = "_azureSqlUserLabel";
            this._azureSqlUserLabel.Size = new System.Drawing.Size(43, 13);
            this._azureSqlUserLabel.TabIndex = 0;
            this._azureSqlUserLabel.Text = "User ID";
            // 
            // _azureSqlUserTextbox
            // 
            this._azureSqlUserTextbox.Location = new System.Drawing.Point(9, 32);
            this._azureSqlUserTextbox.Name = "_azureSqlUserTextbox";
            this._azureSqlUserTextbox.Size = new System.Drawing.Size(160, 20);
            this._azureSqlUserTextbox.TabIndex = 1;
            // 
            // _powerBiTenantLabel
            // 
            this._powerBiTenantLabel.AutoSize = true;
            this._powerBiTenantLabel.Location = new System.Drawing.Point(6, 159);
            this._powerBiTenantLabel.Name = "_powerBiTenantLabel";
            this._powerBiTenantLabel.Size = new System.Drawing.Size(41, 13);
            this._powerBiTenantLabel.TabIndex = 0;
            this._powerBiTenantLabel.Text = "Tenant";
            // 
            // _powerBiTenantTextbox
            // 
            this._powerBiTenantTextbox.Location = new System.Drawing.Point(9, 175);
            this._powerBiTenantTextbox.Name = "_powerBiTenantTextbox";
            this._powerBiTenantTextbox.Size = new System.Drawing.Size(160, 20);
            this._powerBiTenantTextbox.TabIndex = 1;
            // 
            // _powerBiClientSecretLabel
            // 
            this._powerBiClientSecretLabel.AutoSize = true;
            this._powerBiClientSecretLabel.Location = new System.Drawing.Point(6, 79);
            this._powerBiClientSecretLabel.Name = "_powerBiClientSecretLabel";
            this._powerBiClientSecretLabel.Size = new System.Drawing.Size(65, 13);
            this._powerBiClientSecretLabel.TabIndex = 0;
            this._powerBiClientSecretLabel.Text = "Client secret";
            // 
            // _powerBiClientSecretTextbox
            // 
            this._powerBiClientSecretTextbox.Location = new System.Drawing.Point(9, 95);
            this._powerBiClientSecretTextbox.Name = "_powerBiClientSecretTextbox";
            this._powerBiClientSecretTextbox.Size = new System.Drawing.Size(160, 20);
            this._powerBiClientSecretTextbox.TabIndex = 1;
            // 
            // _powerBiClientIdLabel
            // 
            this._powerBiClientIdLabel.AutoSize = true;
            this._powerBiClientIdLabel.Location = new System.Drawing.Point(6, 16);
            this._powerBiClientIdLabel.Name = "_powerBiClientIdLabel";
            this._powerBiClientIdLabel.Size = new System.Drawing.Size(47, 13);
            this._powerBiClientIdLabel.TabIndex = 0;
            this._powerBiClientIdLabel.Text = "Client ID";
            // 
            // _powerBiClientIdTextbox
            // 
            this._powerBiClientIdTextbox.Location = new System.Drawing.Point(9, 32);
            this._powerBiClientIdTextbox.Name = "_powerBiClientIdTextbox";
            this._powerBiClientIdTextbox.Size = new System.Drawing.Size(160, 20);
            this._powerBiClientIdTextbox.TabIndex = 1;
            // 
            // _azureAsPasswordLabel
            // 
            this._azureAsPasswordLabel.AutoSize = true;
            this._azureAsPasswordLabel.Location = new System.Drawing.Point(6, 79);
            this._azureAsPasswordLabel.Name = "_azureAsPasswordLabel";
            this._azureAsPasswordLabel.Size = new System.Drawing.Size(53, 13);
            this._azureAsPasswordLabel.TabIndex = 0;
            this._azureAsPasswordLabel.Text = "Password";
            // 
            // _azureAsPasswordTextbox
            // 
            this._azureAsPasswordTextbox.Location = new System.Drawing.Point(9, 95);
            this._azureAsPasswordTextbox.Name = "_azureAsPasswordTextbox";
            this._azureAsPasswordTextbox.Size = new System.Drawing.Size(160, 20);
            this._azureAsPasswordTextbox.TabIndex = 1;
            this._azureAsPasswordTextbox.UseSystemPasswordChar = true;
            // 
            // _azureAsUserLabel
            // 
            this._azureAsUserLabel.AutoSize = true;
            this._azureAsUserLabel.Location = new System.Drawing.Point(6, 16);
            this._azureAsUserLabel.Name = "_azureAsUserLabel";
            this._azureAsUserLabel.Size = new System.Drawing.Size(43, 13);
            this._azureAsUserLabel.TabIndex = 0;
            this._azureAsUserLabel.Text = "User ID";
            // 
            // _azureAsUserTextbox
            // 
            this._azureAsUserTextbox.Location = new System.Drawing.Point(9, 32);
            this._azureAsUserTextbox.Name = "_azureAsUserTextbox";
            this._azureAsUserTextbox.Size = new System.Drawing.Size(160, 20);
            this._azureAsUserTextbox.TabIndex = 1;
            // 
            // _cancelButton
            // 
            this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(495, 350);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(75, 23);
            this._cancelButton.TabIndex = 0;
            this._cancelButton.Text = "Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            // 
            // _okButton
            // 
            this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._okButton.Location = new System.Drawing.Point(414, 350);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(75, 23);
            this._okButton.TabIndex = 0;
            this._okButton.Text = "OK";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Click += new System.EventHandler(SaveSettingsToWebConfig);
            // 
            // _enableCheckbox
            // 
            this._enableCheckbox.AutoSize = true;
            this._enableCheckbox.Location = new System.Drawing.Point(12, 12);
            this._enableCheckbox.Name = "_enableCheckbox";
            this._enableCheckbox.Size = new System.Drawing.Size(169, 17);
            this._enableCheckbox.TabIndex = 1;
            this._enableCheckbox.Text = "Enable Scheduling";
            this._enableCheckbox.UseVisualStyleBackColor = true;
            this._enableCheckbox.CheckedChanged += new System.EventHandler(UpdateEnabledness);
            // 
            // _tabControl
            // 
            this._tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._tabControl.Controls.Add(this._emailTab);
            this._tabControl.Controls.Add(this._dataTab);
            this._tabControl.Location = new System.Drawing.Point(12, 35);
            this._tabControl.Name = "_tabControl";
            this._tabControl.SelectedIndex = 0;
            this._tabControl.Size = new System.Drawing.Size(557, 309);
            this._tabControl.TabIndex = 2;
            // 
            // _emailTab
            // 
            this._emailTab.Controls.Add(this._exchangePanel);
            this._emailTab.Controls.Add(this._useExchangeCheckbox);
            this._emailTab.Controls.Add(this._smtpPanel);
            this._emailTab.Location = new System.Drawing.Point(4, 22);
            this._emailTab.Name = "_emailTab";
            this._emailTab.Padding = new System.Windows.Forms.Padding(3);
            this._emailTab.Size = new System.Drawing.Size(549, 303);
            this._emailTab.TabIndex = 0;
            this._emailTab.Text = "Email";
            this._emailTab.UseVisualStyleBackColor = true;
            // 
            // _exchangePanel
            // 
            this._exchangePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._exchangePanel.Controls.Add(this._exchangeClientIdTextbox);
            this._exchangePanel.Controls.Add(this._exchangeClientIdLabel);
            this._exchangePanel.Controls.Add(this._exchangeClientSecretLabel);
            this._exchangePanel.Controls.Add(this._exchangeTenantLabel);
            this._exchangePanel.Controls.Add(this._exchangeTenantTextbox);
            this._exchangePanel.Controls.Add(this._exchangeClientSecretTextbox);
            this._exchangePanel.Controls.Add(this._exchangeServerTextbox);
            this._exchangePanel.Controls.Add(this._exchangeServerLabel);
            this._exchangePanel.Controls.Add(this._exchangeFromAddressLabel);
            this._exchangePanel.Controls.Add(this._exchangeAccountNameLabel);
            this._exchangePanel.Controls.Add(this._exchangeAccountNameTextbox);
            this._exchangePanel.Controls.Add(this._exchangeFromAddressTextbox);
            this._exchangePanel.Location = new System.Drawing.Point(9, 42);
            this._exchangePanel.Name = "_exchangePanel";
            this._exchangePanel.Size = new System.Drawing.Size(534, 235);
            this._exchangePanel.TabIndex = 32;
            this._exchangePanel.Visible = false;
            // 
            // _exchangeClientIdTextbox
            // 
            this._exchangeClientIdTextbox.Location = new System.Drawing.Point(278, 27);
            this._exchangeClientIdTextbox.Name = "_exchangeClientIdTextbox";
            this._exchangeClientIdTextbox.Size = new System.Drawing.Size(175, 20);
            this._exchangeClientIdTextbox.TabIndex = 32;
            // 
            // _exchangeClientIdLabel
            // 
            this._exchangeClientIdLabel.AutoSize = true;
            this._exchangeClientIdLabel.Location = new System.Drawing.Point(275, 11);
            this._exchangeClientIdLabel.Name = "_exchangeClientIdLabel";
            this._exchangeClientIdLabel.Size = new System.Drawing.Size(47, 13);
            this._exchangeClientIdLabel.TabIndex = 35;
            this._exchangeClientIdLabel.Text = "Client ID";
            // 
            // _exchangeClientSecretLabel
            // 
            this._exchangeClientSecretLabel.AutoSize = true;
            this._exchangeClientSecretLabel.Location = new System.Drawing.Point(275, 78);
            this._exchangeClientSecretLabel.Name = "_exchangeClientSecretLabel";
            this._exchangeClientSecretLabel.Size = new System.Drawing.Size(65, 13);
            this._exchangeClientSecretLabel.TabIndex = 36;
            this._exchangeClientSecretLabel.Text = "Client secret";
            // 
            // _exchangeTenantLabel
            // 
            this._exchangeTenantLabel.AutoSize = true;
            this._exchangeTenantLabel.Location = new System.Drawing.Point(275, 145);
            this._exchangeTenantLabel.Name = "_exchangeTenantLabel";
            this._exchangeTenantLabel.Size = new System.Drawing.Size(41, 13);
            this._exchangeTenantLabel.TabIndex = 37;
            this._exchangeTenantLabel.Text = "Tenant";
            // 
            // _exchangeTenantTextbox
            // 
            this._exchangeTenantTextbox.Location = new System.Drawing.Point(278, 161);
            this._exchangeTenantTextbox.Name = "_exchangeTenantTextbox";
            this._exchangeTenantTextbox.Size = new System.Drawing.Size(175, 20);
            this._exchangeTenantTextbox.TabIndex = 34;
            // 
            // _exchangeClientSecretTextbox
            // 
            this._exchangeClientSecretTextbox.Location = new System.Drawing.Point(278, 94);
            this._exchangeClientSecretTextbox.Name = "_exchangeClientSecretTextbox";
            this._exchangeClientSecretTextbox.Size = new System.Drawing.Size(175, 20);
            this._exchangeClientSecretTextbox.TabIndex = 33;
            // 
            // _exchangeServerTextbox
            // 
            this._exchangeServerTextbox.Location = new System.Drawing.Point(6, 28);
            this._exchangeServerTextbox.Name = "_exchangeServerTextbox";
            this._exchangeServerTextbox.Size = new System.Drawing.Size(175, 20);
            this._exchangeServerTextbox.TabIndex = 26;
            this._exchangeServerTextbox.Text = "https://outlook.office365.com/EWS/Exchange.asmx";
            // 
            // _exchangeServerLabel
            // 
            this._exchangeServerLabel.AutoSize = true;
            this._exchangeServerLabel.Location = new System.Drawing.Point(3, 12);
            this._exchangeServerLabel.Name = "_exchangeServerLabel";
            this._exchangeServerLabel.Size = new System.Drawing.Size(38, 13);
            this._exchangeServerLabel.TabIndex = 29;
            this._exchangeServerLabel.Text = "Server";
            // 
            // _exchangeFromAddressLabel
            // 
            this._exchangeFromAddressLabel.AutoSize = true;
            this._exchangeFromAddressLabel.Location = new System.Drawing.Point(3, 79);
            this._exchangeFromAddressLabel.Name = "_exchangeFromAddressLabel";
            this._exchangeFromAddressLabel.Size = new System.Drawing.Size(70, 13);
            this._exchangeFromAddressLabel.TabIndex = 30;
            this._exchangeFromAddressLabel.Text = "From address";
            // 
            // _exchangeAccountNameLabel
            // 
            this._exchangeAccountNameLabel.AutoSize = true;
            this._exchangeAccountNameLabel.Location = new System.Drawing.Point(3, 146);
            this._exchangeAccountNameLabel.Name = "_exchangeAccountNameLabel";
            this._exchangeAccountNameLabel.Size = new System.Drawing.Size(76, 13);
            this._exchangeAccountNameLabel.TabIndex = 31;
            this._exchangeAccountNameLabel.Text = "Account name";
            // 
            // _exchangeAccountNameTextbox
            // 
            this._exchangeAccountNameTextbox.Location = new System.Drawing.Point(6, 162);
            this._exchangeAccountNameTextbox.Name = "_exchangeAccountNameTextbox";
            this._exchangeAccountNameTextbox.Size = new System.Drawing.Size(175, 20);
            this._exchangeAccountNameTextbox.TabIndex = 28;
            // 
            // _exchangeFromAddressTextbox
            // 
            this._exchangeFromAddressTextbox.Location = new System.Drawing.Point(6, 95);
            this._exchangeFromAddressTextbox.Name = "_exchangeFromAddressTextbox";
            this._exchangeFromAddressTextbox.Size = new System.Drawing.Size(175, 20);
            this._exchangeFromAddressTextbox.TabIndex = 27;
            // 
            // _useExchangeCheckbox
            // 
            this._useExchangeCheckbox.AutoSize = true;
            this._useExchangeCheckbox.Location = new System.Drawing.Point(9, 19);
            this._useExchangeCheckbox.Name = "_useExchangeCheckbox";
            this._useExchangeCheckbox.Size = new System.Drawing.Size(96, 17);
            this._useExchangeCheckbox.TabIndex = 30;
            this._useExchangeCheckbox.Text = "Use Exchange";
            this._useExchangeCheckbox.UseVisualStyleBackColor = true;
            this._useExchangeCheckbox.CheckedChanged += new System.EventHandler(UpdateEmailControls);
            // 
            // _smtpPanel
            // 
            this._smtpPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._smtpPanel.Controls.Add(this._smtpServerTextbox);
            this._smtpPanel.Controls.Add(this._smtpServerLabel);
            this._smtpPanel.Controls.Add(this._smtpSslCombo);
            this._smtpPanel.Controls.Add(this._smtpFromAddressLabel);
            this._smtpPanel.Controls.Add(this._smtpPortUpDown);
            this._smtpPanel.Controls.Add(this._smtpSslLabel);
            this._smtpPanel.Controls.Add(this._smtpPasswordTextbox);
            this._smtpPanel.Controls.Add(this._smtpAccountNameLabel);
            this._smtpPanel.Controls.Add(this._smtpAccountNameTextbox);
            this._smtpPanel.Controls.Add(this._smtpPasswordLabel);
            this._smtpPanel.Controls.Add(this._smtpFromAddressTextbox);
            this._smtpPanel.Controls.Add(this._smtpPortLabel);
            this._smtpPanel.Location = new System.Drawing.Point(9, 42);
            this._smtpPanel.Name = "_smtpPanel";
            this._smtpPanel.Size = new System.Drawing.Size(534, 235);
            this._smtpPanel.TabIndex = 31;
            // 
            // _smtpServerTextbox
            // 
            this._smtpServerTextbox.Location = new System.Drawing.Point(6, 28);
            this._smtpServerTextbox.Name = "_smtpServerTextbox";
            this._smtpServerTextbox.Size = new System.Drawing.Size(175, 20);
            this._smtpServerTextbox.TabIndex = 0;
            // 
            // _smtpServerLabel
            // 
            this._smtpServerLabel.AutoSize = true;
            this._smtpServerLabel.Location = new System.Drawing.Point(3, 12);
            this._smtpServerLabel.Name = "_smtpServerLabel";
            this._smtpServerLabel.Size = new System.Drawing.Size(38, 13);
            this._smtpServerLabel.TabIndex = 16;
            this._smtpServerLabel.Text = "Server";
            // 
            // _smtpSslCombo
            // 
            this._smtpSslCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._smtpSslCombo.FormattingEnabled = true;
            this._smtpSslCombo.Items.AddRange(new object[] {
            "None",
            "StartTls",
            "Ssl",
            "Auto"});
            this._smtpSslCombo.Location = new System.Drawing.Point(307, 28);
            this._smtpSslCombo.Name = "_smtpSslCombo";
            this._smtpSslCombo.Size = new System.Drawing.Size(121, 21);
            this._smtpSslCombo.TabIndex = 2;
            // 
            // _smtpFromAddressLabel
            // 
            this._smtpFromAddressLabel.AutoSize = true;
            this._smtpFromAddressLabel.Location = new System.Drawing.Point(3, 79);
            this._smtpFromAddressLabel.Name = "_smtpFromAddressLabel";
            this._smtpFromAddressLabel.Size = new System.Drawing.Size(70, 13);
            this._smtpFromAddressLabel.TabIndex = 23;
            this._smtpFromAddressLabel.Text = "From address";
            // 
            // _smtpPortUpDown
            // 
            this._smtpPortUpDown.Location = new System.Drawing.Point(207, 28);
            this._smtpPortUpDown.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this._smtpPortUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this._smtpPortUpDown.Name = "_smtpPortUpDown";
            this._smtpPortUpDown.Size = new System.Drawing.Size(73, 20);
            this._smtpPortUpDown.TabIndex = 1;
            this._smtpPortUpDown.Value = new decimal(new int[] {
            25,
            0,
            0,
            0});
            // 
            // _smtpSslLabel
            // 
            this._smtpSslLabel.AutoSize = true;
            this._smtpSslLabel.Location = new System.Drawing.Point(304, 12);
            this._smtpSslLabel.Name = "_smtpSslLabel";
            this._smtpSslLabel.Size = new System.Drawing.Size(27, 13);
            this._smtpSslLabel.TabIndex = 23;
            this._smtpSslLabel.Text = "SSL";
            // 
            // _smtpPasswordTextbox
            // 
            this._smtpPasswordTextbox.Location = new System.Drawing.Point(207, 162);
            this._smtpPasswordTextbox.Name = "_smtpPasswordTextbox";
            this._smtpPasswordTextbox.Size = new System.Drawing.Size(175, 20);
            this._smtpPasswordTextbox.TabIndex = 28;
            this._smtpPasswordTextbox.UseSystemPasswordChar = true;
            // 
            // _smtpAccountNameLabel
            // 
            this._smtpAccountNameLabel.AutoSize = true;
            this._smtpAccountNameLabel.Location = new System.Drawing.Point(3, 146);
            this._smtpAccountNameLabel.Name = "_smtpAccountNameLabel";
            this._smtpAccountNameLabel.Size = new System.Drawing.Size(76, 13);
            this._smtpAccountNameLabel.TabIndex = 25;
            this._smtpAccountNameLabel.Text = "Account name";
            // 
            // _smtpAccountNameTextbox
            // 
            this._smtpAccountNameTextbox.Location = new System.Drawing.Point(6, 162);
            this._smtpAccountNameTextbox.Name = "_smtpAccountNameTextbox";
            this._smtpAccountNameTextbox.Size = new System.Drawing.Size(175, 20);
            this._smtpAccountNameTextbox.TabIndex = 4;
            // 
            // _smtpPasswordLabel
            // 
            this._smtpPasswordLabel.AutoSize = true;
            this._smtpPasswordLabel.Location = new System.Drawing.Point(204, 146);
            this._smtpPasswordLabel.Name = "_smtpPasswordLabel";
            this._smtpPasswordLabel.Size = new System.Drawing.Size(53, 13);
            this._smtpPasswordLabel.TabIndex = 27;
            this._smtpPasswordLabel.Text = "Password";
            // 
            // _smtpFromAddressTextbox
            // 
            this._smtpFromAddressTextbox.Location = new System.Drawing.Point(6, 95);
            this._smtpFromAddressTextbox.Name = "_smtpFromAddressTextbox";
            this._smtpFromAddressTextbox.Size = new System.Drawing.Size(175, 20);
            this._smtpFromAddressTextbox.TabIndex = 3;
            // 
            // _smtpPortLabel
            // 
            this._smtpPortLabel.AutoSize = true;
            this._smtpPortLabel.Location = new System.Drawing.Point(204, 12);
            this._smtpPortLabel.Name = "_smtpPortLabel";
            this._smtpPortLabel.Size = new System.Drawing.Size(26, 13);
            this._smtpPortLabel.TabIndex = 18;
            this._smtpPortLabel.Text = "Port";
            // 
            // _dataTab
            // 
            this._dataTab.Controls.Add(this._dataTabControl);
            this._dataTab.Location = new System.Drawing.Point(4, 22);
            this._dataTab.Name = "_dataTab";
            this._dataTab.Padding = new System.Windows.Forms.Padding(3);
            this._dataTab.Size = new System.Drawing.Size(549, 303);
            this._dataTab.TabIndex = 1;
            this._dataTab.Text = "Data Sources";
            this._dataTab.UseVisualStyleBackColor = true;
            // 
            // _dataTabControl
            // 
            this._dataTabControl.Controls.Add(this._dataAzureAnalysisServicesTab);
            this._dataTabControl.Controls.Add(this._dataAzureSqlTab);
            this._dataTabControl.Controls.Add(this._dataPowerBITab);
            this._dataTabControl.Controls.Add(this._dataDorriliaTab);
            this._dataTabControl.Controls.Add(this._dataTM1Tab);
            this._dataTabControl.Controls.Add(this.tabAtoti);
            this._dataTabControl.Location = new System.Drawing.Point(6, 6);
            this._dataTabControl.Name = "_dataTabControl";
            this._dataTabControl.SelectedIndex = 0;
            this._dataTabControl.Size = new System.Drawing.Size(537, 274);
            this._dataTabControl.TabIndex = 3;
            // 
            // _dataAzureAnalysisServicesTab
            // 
            this._dataAzureAnalysisServicesTab.Controls.Add(this._azureAsPasswordLabel);
            this._dataAzureAnalysisServicesTab.Controls.Add(this._azureAsPasswordTextbox);
            this._dataAzureAnalysisServicesTab.Controls.Add(this._azureAsUserLabel);
            this._dataAzureAnalysisServicesTab.Controls.Add(this._azureAsUserTextbox);
            this._dataAzureAnalysisServicesTab.Location = new System.Drawing.Point(4, 22);
            this._dataAzureAnalysisServicesTab.Name = "_dataAzureAnalysisServicesTab";
            this._dataAzureAnalysisServicesTab.Padding = new System.Windows.Forms.Padding(3);
            this._dataAzureAnalysisServicesTab.Size = new System.Drawing.Size(529, 248);
            this._dataAzureAnalysisServicesTab.TabIndex = 0;
            this._dataAzureAnalysisServicesTab.Text = "Azure Analysis Services";
            this._dataAzureAnalysisServicesTab.UseVisualStyleBackColor = true;
            // 
            // _dataAzureSqlTab
            // 
            this._dataAzureSqlTab.Controls.Add(this._azureSqlPasswordLabel);
            this._dataAzureSqlTab.Controls.Add(this._azureSqlPasswordTextbox);
            this._dataAzureSqlTab.Controls.Add(this._azureSqlUserLabel);
            this._dataAzureSqlTab.Controls.Add(this._azureSqlUserTextbox);
            this._dataAzureSqlTab.Location = new System.Drawing.Point(4, 22);
            this._dataAzureSqlTab.Name = "_dataAzureSqlTab";
            this._dataAzureSqlTab.Padding = new System.Windows.Forms.Padding(3);
            this._dataAzureSqlTab.Size = new System.Drawing.Size(529, 248);
            this._dataAzureSqlTab.TabIndex = 1;
            this._dataAzureSqlTab.Text = "Azure SQL";
            this._dataAzureSqlTab.UseVisualStyleBackColor = true;
            // 
            // _dataPowerBITab
            // 
            this._dataPowerBITab.Controls.Add(this._powerBiTenantLabel);
            this._dataPowerBITab.Controls.Add(this._powerBiTenantTextbox);
            this._dataPowerBITab.Controls.Add(this._powerBiClientSecretLabel);
            this._dataPowerBITab.Controls.Add(this._powerBiClientSecretTextbox);
            this._dataPowerBITab.Controls.Add(this._powerBiClientIdLabel);
            this._dataPowerBITab.Controls.Add(this._powerBiClientIdTextbox);
            this._dataPowerBITab.Location = new System.Drawing.Point(4, 22);
            this._dataPowerBITab.Name = "_dataPowerBITab";
            this._dataPowerBITab.Padding = new System.Windows.Forms.Padding(3);
            this._dataPowerBITab.Size = new System.Drawing.Size(529, 248);
            this._dataPowerBITab.TabIndex = 2;
            this._dataPowerBITab.Text = "Power BI";
            this._dataPowerBITab.UseVisualStyleBackColor = true;
            // 
            // _dataDorriliaTab
            // 
            this._dataDorriliaTab.Controls.Add(this._dorriliaPasswordLabel);
            this._dataDorriliaTab.Controls.Add(this._dorriliaPasswordTextbox);
            this._dataDorriliaTab.Controls.Add(this._dorriliaUserLabel);
            this._dataDorriliaTab.Controls.Add(this._dorriliaUserTextbox);
            this._dataDorriliaTab.Location = new System.Drawing.Point(4, 22);
            this._dataDorriliaTab.Name = "_dataDorriliaTab";
            this._dataDorriliaTab.Padding = new System.Windows.Forms.Padding(3);
            this._dataDorriliaTab.Size = new System.Drawing.Size(529, 248);
            this._dataDorriliaTab.TabIndex = 4;
            this._dataDorriliaTab.Text = "Dorrilia";
            this._dataDorriliaTab.UseVisualStyleBackColor = true;
            // 
            // _dorriliaPasswordLabel
            // 
            this._dorriliaPasswordLabel.AutoSize = true;
            this._dorriliaPasswordLabel.Location = new System.Drawing.Point(6, 79);
            this._dorriliaPasswordLabel.Name = "_dorriliaPasswordLabel";
            this._dorriliaPasswordLabel.Size = new System.Drawing.Size(53, 13);
            this._dorriliaPasswordLabel.TabIndex = 2;
            this._dorriliaPasswordLabel.Text = "Password";
            // 
            // _dorriliaPasswordTextbox
            // 
            this._dorriliaPasswordTextbox.Location = new System.Drawing.Point(9, 95);
            this._dorriliaPasswordTextbox.Name = "_dorriliaPasswordTextbox";
            this._dorriliaPasswordTextbox.Size = new System.Drawing.Size(160, 20);
            this._dorriliaPasswordTextbox.TabIndex = 4;
            this._dorriliaPasswordTextbox.UseSystemPasswordChar = true;
            // 
            // _dorriliaUserLabel
            // 
            this._dorriliaUserLabel.AutoSize = true;
            this._dorriliaUserLabel.Location = new System.Drawing.Point(6, 16);
            this._dorriliaUserLabel.Name = "_dorriliaUserLabel";
            this._dorriliaUserLabel.Size = new System.Drawing.Size(43, 13);
            this._dorriliaUserLabel.TabIndex = 3;
            this._dorriliaUserLabel.Text = "User ID";
            // 
            // _dorriliaUserTextbox
            // 
            this._dorriliaUserTextbox.Location = new System.Drawing.Point(9, 32);
            this._dorriliaUserTextbox.Name = "_dorriliaUserTextbox";
            this._dorriliaUserTextbox.Size = new System.Drawing.Size(160, 20);
            this._dorriliaUserTextbox.TabIndex = 5;
            // 
            // _dataTM1Tab
            // 
            this._dataTM1Tab.Controls.Add(this._tm1CamNamespaceLabel);
            this._dataTM1Tab.Controls.Add(this._tm1CamNamespaceTextbox);
            this._dataTM1Tab.Controls.Add(this._tm1PasswordLabel);
            this._dataTM1Tab.Controls.Add(this._tm1PasswordTextbox);
            this._dataTM1Tab.Controls.Add(this._tm1UserLabel);
            this._dataTM1Tab.Controls.Add(this._tm1UserTextbox);
            this._dataTM1Tab.Location = new System.Drawing.Point(4, 22);
            this._dataTM1Tab.Name = "_dataTM1Tab";
            this._dataTM1Tab.Padding = new System.Windows.Forms.Padding(3);
            this._dataTM1Tab.Size = new System.Drawing.Size(529, 248);
            this._dataTM1Tab.TabIndex = 3;
            this._dataTM1Tab.Text = "TM1";
            this._dataTM1Tab.UseVisualStyleBackColor = true;
            // 
            // _tm1CamNamespaceLabel
            // 
            this._tm1CamNamespaceLabel.AutoSize = true;
            this._tm1CamNamespaceLabel.Location = new System.Drawing.Point(6, 142);
            this._tm1CamNamespaceLabel.Name = "_tm1CamNamespaceLabel";
            this._tm1CamNamespaceLabel.Size = new System.Drawing.Size(87, 13);
            this._tm1CamNamespaceLabel.TabIndex = 6;
            this._tm1CamNamespaceLabel.Text = "CAMNamespace";
            // 
            // _tm1CamNamespaceTextbox
            // 
            this._tm1CamNamespaceTextbox.Location = new System.Drawing.Point(9, 158);
            this._tm1CamNamespaceTextbox.Name = "_tm1CamNamespaceTextbox";
            this._tm1CamNamespaceTextbox.Size = new System.Drawing.Size(160, 20);
            this._tm1CamNamespaceTextbox.TabIndex = 7;
            // 
            // _tm1PasswordLabel
            // 
            this._tm1PasswordLabel.AutoSize = true;
            this._tm1PasswordLabel.Location = new System.Drawing.Point(6, 79);
            this._tm1PasswordLabel.Name = "_tm1PasswordLabel";
            this._tm1PasswordLabel.Size = new System.Drawing.Size(53, 13);
            this._tm1PasswordLabel.TabIndex = 2;
            this._tm1PasswordLabel.Text = "Password";
            // 
            // _tm1PasswordTextbox
            // 
            this._tm1PasswordTextbox.Location = new System.Drawing.Point(9, 95);
            this._tm1PasswordTextbox.Name = "_tm1PasswordTextbox";
            this._tm1PasswordTextbox.Size = new System.Drawing.Size(160, 20);
            this._tm1PasswordTextbox.TabIndex = 5;
            this._tm1PasswordTextbox.UseSystemPasswordChar = true;
            // 
            // _tm1UserLabel
            // 
            this._tm1UserLabel.AutoSize = true;
            this._tm1UserLabel.Location = new System.Drawing.Point(6, 16);
            this._tm1UserLabel.Name = "_tm1UserLabel";
            this._tm1UserLabel.Size = new System.Drawing.Size(43, 13);
            this._tm1UserLabel.TabIndex = 3;
            this._tm1UserLabel.Text = "User ID";
            // 
            // _tm1UserTextbox
            // 
            this._tm1UserTextbox.Location = new System.Drawing.Point(9, 32);
            this._tm1UserTextbox.Name = "_tm1UserTextbox";
            this._tm1UserTextbox.Size = new System.Drawing.Size(160, 20);
            this._tm1UserTextbox.TabIndex = 4;
            // 
            // tabAtoti
            // 
            this.tabAtoti.Controls.Add(this.label3);
            this.tabAtoti.Controls.Add(this._atotiClientSecretTextbox);
            this.tabAtoti.Controls.Add(this.label1);
            this.tabAtoti.Controls.Add(this._atotiPasswordTextbox);
            this.tabAtoti.Controls.Add(this.label2);
            this.tabAtoti.Controls.Add(this._atotiUserTextbox);
            this.tabAtoti.Location = new System.Drawing.Point(4, 22);
            this.tabAtoti.Name = "tabAtoti";
            this.tabAtoti.Padding = new System.Windows.Forms.Padding(3);
            this.tabAtoti.Size = new System.Drawing.Size(529, 248);
            this.tabAtoti.TabIndex = 5;
            this.tabAtoti.Text = "Atoti";
            this.tabAtoti.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 79);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(53, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "Password";
            // 
            // _atotiPasswordTextbox
            // 
            this._atotiPasswordTextbox.Location = new System.Drawing.Point(9, 95);
            this._atotiPasswordTextbox.Name = "_atotiPasswordTextbox";
            this._atotiPasswordTextbox.Size = new System.Drawing.Size(160, 20);
            this._atotiPasswordTextbox.TabIndex = 8;
            this._atotiPasswordTextbox.UseSystemPasswordChar = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 16);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(43, 13);
            this.label2.TabIndex = 7;
            this.label2.Text = "User ID";
            // 
            // _atotiUserTextbox
            // 
            this._atotiUserTextbox.Location = new System.Drawing.Point(9, 32);
            this._atotiUserTextbox.Name = "_atotiUserTextbox";
            this._atotiUserTextbox.Size = new System.Drawing.Size(160, 20);
            this._atotiUserTextbox.TabIndex = 9;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 140);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(67, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "Client Secret";
            // 
            // _atotiClientSecretTextbox
            // 
            this._atotiClientSecretTextbox.Location = new System.Drawing.Point(9, 156);
            this._atotiClientSecretTextbox.Name = "_atotiClientSecretTextbox";
            this._atotiClientSecretTextbox.Size = new System.Drawing.Size(160, 20);
            this._atotiClientSecretTextbox.TabIndex = 11;
            this._atotiClientSecretTextbox.UseSystemPasswordChar = true;
            // 
            // EmbeddedSchedulingConfig
            // 
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(582, 385);
            this.Controls.Add(this._tabControl);
            this.Controls.Add(this._enableCheckbox);
            this.Controls.Add(this._okButton);
            this.Controls.Add(this._cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "EmbeddedSchedulingConfig";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Scheduling Configuration";
            this._tabControl.ResumeLayout(false);
            this._emailTab.ResumeLayout(false);
            this._emailTab.PerformLayout();
            this._exchangePanel.ResumeLayout(false);
            this._exchangePanel.PerformLayout();
            this._smtpPanel.ResumeLayout(false);
            this._smtpPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._smtpPortUpDown)).EndInit();
            this._dataTab.ResumeLayout(false);
            this._dataTabControl.ResumeLayout(false);
            this._dataAzureAnalysisServicesTab.ResumeLayout(false);
            this._dataAzureAnalysisServicesTab.PerformLayout();
            this._dataAzureSqlTab.ResumeLayout(false);
            this._dataAzureSqlTab.PerformLayout();
            this._dataPowerBITab.ResumeLayout(false);
            this._dataPowerBITab.PerformLayout();
            this._dataDorriliaTab.ResumeLayout(false);
            this._dataDorriliaTab.PerformLayout();
            this._dataTM1Tab.ResumeLayout(false);
            this._dataTM1Tab.PerformLayout();
            this.tabAtoti.ResumeLayout(false);
            this.tabAtoti.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
