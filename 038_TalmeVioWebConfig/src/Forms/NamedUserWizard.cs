/*
 * Runs a repository setup wizard. Its pages detect a local SQL Server Express, offer to download
 * and install it, create and populate the repository database, and import a sample usage
 * dashboard. Most Commit handlers set e.Cancel and pick the next page themselves. The database
 * step runs when its page becomes selected. Download and setup-wait work runs on background
 * threads and is marshalled back with BeginInvoke before any control is touched. The fields set in
 * the constructor feed the database and import steps.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

using AeroWizard;

using TalmeVio.Data;
using TalmeVio.Repository;
using TalmeVio.Repository.Admin;
using TalmeVio.Resources;
using TalmeVio.Excel.UserInterface.Forms;

using Action = System.Action;

namespace TalmeVio.Web.Config.Forms
    {
    public class NamedUserWizard : BaseForm
        {
        /// <summary>
        /// InitializeComponent must run before anything touches the wizard controls. The stored
        /// values are read later by DoCreateDatabase, LoadUsageDashboard and RemapConnection.
        /// </summary>
        public NamedUserWizard(WebConfig webConfig, WebServerManager webserver, string webSite, string app, string dbSuffix)
            {
            InitializeComponent();
            InitForm();
            _dbSuffix = dbSuffix;
            _webConfig= webConfig;
            _webserver= webserver;
            _webSite = webSite;
            _app = app;
            }
        /// <summary>
        /// Passed unchanged to every LocalDBController call, so the instance check, connection
        /// string and remapped workbook connections all point at the same database.
        /// </summary>
        string _dbSuffix;
        WebServerManager _webserver;

        WebConfig _webConfig;
        string _webSite;
        string _app;

        /// <summary>
        /// Setting e.Cancel stops the wizard's own advance, so the branch below chooses the next
        /// page. The radio buttons share a page, so only one of them is checked and only one branch
        /// runs.
        /// </summary>
        private void wizardInstallSQL_Commit(object sender, WizardPageConfirmEventArgs e)
            {
            e.Cancel = true;
            // Install SQLServer based upon preferences
            if(rdoDownload.Checked)
                {
                // The page is switched before the download starts, so the progress bar and label
                // are already visible when the first progress event arrives.
                wizardSetup.NextPage(wizardInstallSQLExpress, true);
                InstallSQLExpress();
                }
            if(rdoManualInstall.Checked)
                {
                wizardSetup.NextPage(wizardWaitInstall, true);
                }
            if(rdoExistingSQL.Checked)
                {
                wizardSetup.NextPage(wizardManualSQLServer, true);
                }
            }
        /// <summary>
        /// Set by InstallSQLExpress and read by client_DownloadFileCompleted, which runs the file
        /// from this path.
        /// </summary>
        string _downloadedFileName;
        private void InstallSQLExpress()
            {
            // Navigation stays locked until the completion handler or the setup-wait thread
            // unlocks it.
            wizardInstallSQLExpress.AllowNext = false;
            wizardInstallSQLExpress.AllowBack = false;
            _downloadedFileName = System.IO.Path.GetTempPath() + "\\" + "SQLEXPR_X64_Enu.exe";

            // The WebClient events do not arrive on the UI thread, so both handlers wrap their
            // work in BeginInvoke.
            var t = new System.Threading.Thread(() => {
                // this code creates a downloader class that only downloads!
                System.Net.WebClient client = new System.Net.WebClient();
                client.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(client_DownloadFileCompleted);
                client.DownloadFileAsync(new Uri("https://downloads.example/downloads/SQLEXPR_x64_ENU.exe"), _downloadedFileName);
                });
            t.Start();
            }

        /// <summary>
        /// The percentage is truncated, not rounded. For example, 25,000,000 of 100,000,000 bytes
        /// gives 25.0, the bar is set to 25, and the label shows both raw byte counts.
        /// </summary>
        private void client_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
            {
            BeginInvoke((MethodInvoker)delegate
                {
                double bytesIn = double.Parse(e.BytesReceived.ToString());
                double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
                double percentage = bytesIn / totalBytes * 100;
                labelDownload.Text = "Downloaded " + e.BytesReceived.ToString() + " of " + e.TotalBytesToReceive.ToString();
                progressBar1.Value = int.Parse(Math.Truncate(percentage).ToString());
                });
            }

        /// <summary>
        /// If the download fails, only the error is shown and Back is re-enabled. On success the
        /// installer is started elevated: the "runas" verb only takes effect with UseShellExecute
        /// set to true.
        /// </summary>
        void client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
            {
            BeginInvoke((MethodInvoker)delegate
                {
                // This is the code that will run after the file has been downloaded!
                if(e.Error != null)
                    {
                    labelDownload.Text = e.Error.Message;
                    }
                else
                    {
                    labelDownload.Text = "Installing...";

                    // install package.
                    var process = new System.Diagnostics.Process();
                    string parameters = "/q /IAcceptSQLServerLicenseTerms /ACTION=Install /FEATURES=SQL /INSTANCENAME=SQLExpress /SQLSVCSTARTUPTYPE=Automatic /SQLSVCACCOUNT=\"NT AUTHORITY\\NETWORK SERVICE\" /SQLSYSADMINACCOUNTS=\"BUILTIN\\Administrators\" /AGTSVCACCOUNT=\"NT AUTHORITY\\Network Service\" /ADDCURRENTUSERASSQLADMIN=true";
                    process.StartInfo = new System.Diagnostics.ProcessStartInfo(_downloadedFileName, parameters);
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.Verb = "runas";
                    process.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(_downloadedFileName);
                    try
                        {
                        // A Win32Exception here, for example when the elevation prompt is
                        // declined, shows its message and unlocks Back, leaving Next disabled.
                        process.Start();
                        }
                    catch(Win32Exception ex)
                        {
                        labelDownload.Text = ex.Message;
                        wizardInstallSQLExpress.AllowBack = true;
                        return;
                        }
                    // WaitForExit blocks, so it runs on its own thread to keep the wizard
                    // responsive. The IsDisposed check avoids calling BeginInvoke on a form that
                    // has already been closed.
                    var waiter = new System.Threading.Thread(() => {
                        process.WaitForExit();
                        // The wizard may have been closed while setup ran.
                        if(IsDisposed)
                            return;
                        BeginInvoke((MethodInvoker)delegate
                            {
                            // An exit code of 0 means success; any other value is shown to the
                            // user. Both outcomes unlock Next and Back.
                            if(process.ExitCode == 0)
                                labelDownload.Text = "Setup completed successfully";
                            else
                                labelDownload.Text = "Setup failed, Exit code:" + process.ExitCode.ToString();
                            process.Close();
                            wizardInstallSQLExpress.AllowNext = true;
                            wizardInstallSQLExpress.AllowBack = true;
                            });
                        });
                    waiter.Start();
                    // Returning here skips the unlock below, so Back stays disabled until setup
                    // exits.
                    return;
                    }
                // Reached only after a download error.
                wizardInstallSQLExpress.AllowBack = true;
                });
            }

        private void wizardWelcome_Commit(object sender, WizardPageConfirmEventArgs e)
            {
            e.Cancel = true;
            // Auto detect SQLServer 
            CheckForSQLExpress();
            }

        /// <summary>
        /// Shared by the welcome, manual-install and auto-install pages. When the instance is found
        /// the wizard goes to the database page; otherwise it returns to the install-choice page,
        /// so a failed install loops back there.
        /// </summary>
        private void CheckForSQLExpress()
            {
            if(LocalDBController.CheckForSQLExpress())
                wizardSetup.NextPage(wizardCreateDatabase, true);
            else
                wizardSetup.NextPage(wizardInstallSQL, true);
            }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
            {
            System.Diagnostics.Process.Start("https://www.microsoft.com/en-us/download/details.aspx?id=55994");
            }

        private void wizardWaitInstall_Commit(object sender, WizardPageConfirmEventArgs e)
            {
            e.Cancel = true;
            CheckForSQLExpress();
            }

        private void wizardInstallSQLExpress_Commit(object sender, WizardPageConfirmEventArgs e)
            {
            e.Cancel = true;
            CheckForSQLExpress();
            }

        /// <summary>
        /// Database creation starts whenever the database page becomes selected, including repeat
        /// visits, not when it is committed.
        /// </summary>
        private void wizardSetup_SelectedPageChanged(object sender, EventArgs e)
            {
            if(wizardSetup.SelectedPage == wizardCreateDatabase)
                {
                DoCreateDatabase();
                }
            }

        /// <summary>
        /// Allows a single delayed retry for the life of the form. It is never reset, so any later
        /// miss goes straight to the failure message.
        /// </summary>
        bool _didRetry;
        /// <summary>
        /// Runs on the UI thread, so the page buttons are locked while it works. Next is enabled
        /// only on success. The finally block restores Back and Cancel after success, failure or an
        /// exception.
        /// </summary>
        private void DoCreateDatabase()
            {
            wizardCreateDatabase.AllowBack = false;
            wizardCreateDatabase.AllowCancel= false;
            wizardCreateDatabase.AllowNext = false;
            try
                {
                if(LocalDBController.CheckLocalDBInstance(_dbSuffix))
                    {
                    _webserver.SetApplicationSetting(_webSite, _app, "SQLRepositoryConnectionString", LocalDBController.GetLocalDBConnectionstring(_dbSuffix));
                    _webserver.SetApplicationSetting(_webSite, _app, "SQLMode", "RoleBased");
                    // The progress handler is attached only around UpdateRepository and
                    // SaveSQLConfig, after the connection string and SQL mode settings have been
                    // written.
                    _webConfig.CreateDBProgress += _webConfig_CreateDBProgress;
                    _webConfig.UpdateRepository();
                    _webConfig.SaveSQLConfig();
                    progressBar2.Value = 100;
                    labelcreateprogress.Text = "Finished";
                    wizardCreateDatabase.AllowNext= true;
                    _webConfig.CreateDBProgress -= _webConfig_CreateDBProgress;
                    }
                else
                    {
                    // Retry
                    if(!_didRetry)
                        {
                        _didRetry = true;
                        // Waits 10 seconds and calls itself once. The inner call's finally block
                        // and the outer one both restore Back and Cancel.
                        System.Threading.Thread.Sleep(10000);
                        DoCreateDatabase();
                        }
                    else
                        {
                        labelcreateprogress.Text = "Failed to create database";
                        }
                    }
                }
            finally
                {
                wizardCreateDatabase.AllowBack= true;
                wizardCreateDatabase.AllowCancel = true;
                }
            }

        /// <summary>
        /// The ratio is computed in doubles before scaling; for example, Current 30 of Max 120
        /// gives 25 and the label "25%". DoEvents lets the bar and label repaint while the database
        /// work holds the UI thread.
        /// </summary>
        private void _webConfig_CreateDBProgress(object sender, DBUpdater.ProgressEventArgs e)
            {
            progressBar2.Value = (int)((double)e.Current / (double)e.Max * 100);
            labelcreateprogress.Text = progressBar2.Value.ToString() + "%";
            Application.DoEvents();
            }

        /// <summary>
        /// The commit is not cancelled, so the wizard advances normally once the import returns.
        /// The cursor is restored even if the import throws.
        /// </summary>
        private void wizardLoadSamples_Commit(object sender, WizardPageConfirmEventArgs e)
            {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            try
                {
                if(chkUsageDashboard.Checked)
                    LoadUsageDashboard();
                }
            finally
                {

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                }

            }

        /// <summary>
        /// Opens usagereport.xl3rz relative to the current working directory. ReadRepositoryImport
        /// receives RemapConnection, which adjusts each packed file before it is imported.
        /// </summary>
        private void LoadUsageDashboard()
            {
            RepositoryIdentity identity = new RepositoryIdentity(System.Security.Principal.WindowsIdentity.GetCurrent(), null);
            SQLRepositoryController rc = new SQLRepositoryController(LocalDBController.GetLocalDBConnectionstring(_dbSuffix), identity, true, false, false, SQLRepositoryController.SqlMode.Standard, false, 0, null);
            string repositoryMessage = string.Empty;
            using (FileStream fs = new FileStream("usagereport.xl3rz", FileMode.Open))
                {
                foreach (KeyValuePair<string, Dictionary<string, byte[]>> kvp in rc.ReadRepositoryImport(fs, RemapConnection))
                {
                    // Every "Admin/" in the key is replaced with the chosen folder; for example,
                    // "Admin/Usage" with folder "Reports" becomes "Reports/Usage". With the
                    // default text "Admin", keys stay the same.
                    var remappedFolderName = new KeyValuePair<string, Dictionary<string, byte[]>>(kvp.Key.Replace(@"Admin/", txtUsageDashboard.Text + "/"), kvp.Value);
                
                rc.ImportReport(remappedFolderName, out repositoryMessage);
                    
                }
                }
            }

        /// <summary>
        /// Only an entry named workbook.xl3xml, matched case-insensitively, is changed; every other
        /// file's bytes are returned as given. Each sqlconnection under sqlconnections is replaced
        /// by a SQL Server connection to the local database that keeps the original id.
        /// </summary>
        byte[] RemapConnection(string filename, byte[] file)
            {
            if(filename.ToLower() == "workbook.xl3xml")
                {
                XDocument doc=null;
                using(var ms = new System.IO.MemoryStream(file))
                    {
                    doc = XDocument.Load(ms);
                    }
                // ToList takes a snapshot because ReplaceWith changes the tree during the loop.
                foreach(XElement sqlconnectionElem in doc.Root.Elements("sqlconnections").Elements("sqlconnection").ToList())
                    {
                    var connection = new RelationalConnection(RelationalConnectionType.SQLServer, new StringVariable(LocalDBController.GetLocalDBConnectionstring(_dbSuffix)));
                    string id = sqlconnectionElem.Attribute("id").Value;
                    // The id is carried over so references to the connection inside the workbook
                    // still match; a non-numeric id makes int.Parse throw.
                    connection.Id = int.Parse(id);
                    sqlconnectionElem.ReplaceWith(XElement.Parse(connection.Xml));

                    }
                // The writer reports UTF-8, so the saved XML declaration matches the UTF-8 bytes
                // produced next.
                using (var sw = new EncodedStringWriter())
                    {
                    doc.Save(sw);
                    file = Encoding.UTF8.GetBytes(sw.ToString());
                    }

                }
            return file;
            }

        /// <summary>
        /// Keeps the folder box and its label enabled only while the dashboard import is selected.
        /// </summary>
        private void chkUsageDashboard_CheckedChanged(object sender, EventArgs e)
            {
            txtUsageDashboard.Enabled = lblUsageDashboard.Enabled=chkUsageDashboard.Checked;
            }

        protected override void Dispose(bool disposing)
            {
            if(disposing && (components != null))
                {
                components.Dispose();
                }
            base.Dispose(disposing);
            }

        /// <summary>
        /// Builds the page sequence. The two install pages point their NextPage at the database
        /// page, and the existing-server page is itself a finish page. Downloading is the default
        /// choice, the dashboard import starts checked, and the folder defaults to "Admin".
        /// </summary>
        private void InitializeComponent()
            {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(NamedUserWizard));
            this.wizardSetup = new WizardControl();
            this.wizardWelcome = new WizardPage();
            this.label7 = new Label();
            this.wizardInstallSQL = new WizardPage();
            this.label1 = new Label();
            this.rdoExistingSQL = new RadioButton();
            this.rdoManualInstall = new RadioButton();
            this.rdoDownload = new RadioButton();
            this.wizardInstallSQLExpress = new WizardPage();
            this.progressBar1 = new ProgressBar();
            this.labelDownload = new Label();
            this.label2 = new Label();
            this.wizardCreateDatabase = new WizardPage();
            this.progressBar2 = new ProgressBar();
            this.labelcreateprogress = new Label();
            this.label9 = new Label();
            this.wizardWaitInstall = new WizardPage();
            this.label4 = new Label();
            this.label3 = new Label();
            this.linkLabel1 = new LinkLabel();
            this.wizardManualSQLServer = new WizardPage();
            this.label5 = new Label();
            this.wizardLoadSamples = new WizardPage();
            this.txtUsageDashboard = new TextBox();
            this.lblUsageDashboard = new Label();
            this.label8 = new Label();
            this.chkUsageDashboard = new CheckBox();
            this.wizardFinish = new WizardPage();
            this.label6 = new Label();
            ((ISupportInitialize)(this.wizardSetup)).BeginInit();
            this.wizardWelcome.SuspendLayout();
            this.wizardInstallSQL.SuspendLayout();
            this.wizardInstallSQLExpress.SuspendLayout();
            this.wizardCreateDatabase.SuspendLayout();
            this.wizardWaitInstall.SuspendLayout();
            this.wizardManualSQLServer.SuspendLayout();
            this.wizardLoadSamples.SuspendLayout();
            this.wizardFinish.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizardSetup
            // 
            this.wizardSetup.BackColor = Color.White;
            this.wizardSetup.Dock = DockStyle.Fill;
            this.wizardSetup.Font = new Font("Calibri", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.wizardSetup.Location = new Point(0, 0);
            this.wizardSetup.Name = "wizardSetup";
            this.wizardSetup.Pages.Add(this.wizardWelcome);
            this.wizardSetup.Pages.Add(this.wizardInstallSQL);
            this.wizardSetup.Pages.Add(this.wizardInstallSQLExpress);
            this.wizardSetup.Pages.Add(this.wizardWaitInstall);
            this.wizardSetup.Pages.Add(this.wizardManualSQLServer);
            this.wizardSetup.Pages.Add(this.wizardCreateDatabase);
            this.wizardSetup.Pages.Add(this.wizardLoadSamples);
            this.wizardSetup.Pages.Add(this.wizardFinish);
            this.wizardSetup.ShowProgressInTaskbarIcon = true;
            this.wizardSetup.Size = new Size(625, 349);
            this.wizardSetup.TabIndex = 0;
            this.wizardSetup.Text = TextResources.WebProductName;
            this.wizardSetup.Title = TextResources.WebProductName;
            this.wizardSetup.TitleIcon = ((Icon)(resources.GetObject("wizardSetup.TitleIcon")));
            this.wizardSetup.SelectedPageChanged += new EventHandler(this.wizardSetup_SelectedPageChanged);
            // 
            // wizardWelcome
            // 
            this.wizardWelcome.Controls.Add(this.label7);
            this.wizardWelcome.Name = "wizardWelcome";
            this.wizardWelcome.Size = new Size(578, 195);
            this.wizardWelcome.TabIndex = 0;
            this.wizardWelcome.Text = TextResources.WebProductName + " Repository Setup";
            this.wizardWelcome.Commit += new EventHandler<WizardPageConfirmEventArgs>(this.wizardWelcome_Commit);
            // 
            // label7
            // 
            this.label7.Dock = DockStyle.Fill;
            this.label7.Location = new Point(0, 0);
            this.label7.Name = "label7";
            this.label7.Size = new Size(578, 195);
            this.label7.TabIndex = 0;
            this.label7.Text = resources.GetString("label7.Text");
            // 
            // wizardInstallSQL
            // 
            this.wizardInstallSQL.Controls.Add(this.label1);
            this.wizardInstallSQL.Controls.Add(this.rdoExistingSQL);
            this.wizardInstallSQL.Controls.Add(this.rdoManualInstall);
            this.wizardInstallSQL.Controls.Add(this.rdoDownload);
            this.wizardInstallSQL.Name = "wizardInstallSQL";
            this.wizardInstallSQL.Size = new Size(578, 195);
            this.wizardInstallSQL.TabIndex = 1;
            this.wizardInstallSQL.Text = "Install SQLExpress";
            this.wizardInstallSQL.Commit += new EventHandler<WizardPageConfirmEventArgs>(this.wizardInstallSQL_Commit);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.World);
            this.label1.Location = new Point(13, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(308, 15);
            this.label1.TabIndex = 4;
            this.label1.Text = "SQLExpress needs to be installed locally please choose:";
            // 
            // rdoExistingSQL
            // 
            this.rdoExistingSQL.AutoSize = true;
            this.rdoExistingSQL.Location = new Point(52, 90);
            this.rdoExistingSQL.Name = "rdoExistingSQL";
            this.rdoExistingSQL.Size = new Size(147, 19);
            this.rdoExistingSQL.TabIndex = 3;
            this.rdoExistingSQL.Text = "Use existing SQL Server";
            this.rdoExistingSQL.UseVisualStyleBackColor = true;
            // 
            // rdoManualInstall
            // 
            this.rdoManualInstall.AutoSize = true;
            this.rdoManualInstall.Location = new Point(52, 64);
            this.rdoManualInstall.Name = "rdoManualInstall";
            this.rdoManualInstall.Size = new Size(278, 19);
            this.rdoManualInstall.TabIndex = 2;
            this.rdoManualInstall.Text = "Open browser to download and install manually";
            this.rdoManualInstall.UseVisualStyleBackColor = true;
            // 
            // rdoDownload
            // 
            this.rdoDownload.AutoSize = true;
            this.rdoDownload.Checked = true;
            this.rdoDownload.Location = new Point(52, 38);
            this.rdoDownload.Name = "rdoDownload";
            this.rdoDownload.Size = new Size(211, 19);
            this.rdoDownload.TabIndex = 1;
            this.rdoDownload.TabStop = true;
            this.rdoDownload.Text = "Download and install automatically";
            this.rdoDownload.UseVisualStyleBackColor = true;
            // 
            // wizardInstallSQLExpress
            // 
            this.wizardInstallSQLExpress.Controls.Add(this.progressBar1);
            this.wizardInstallSQLExpress.Controls.Add(this.labelDownload);
            this.wizardInstallSQLExpress.Controls.Add(this.label2);
            this.wizardInstallSQLExpress.Name = "wizardInstallSQLExpress";
            this.wizardInstallSQLExpress.NextPage = this.wizardCreateDatabase;
            this.wizardInstallSQLExpress.Size = new Size(578, 195);
            this.wizardInstallSQLExpress.TabIndex = 2;
            this.wizardInstallSQLExpress.Text = "Installing SQLExpress";
            this.wizardInstallSQLExpress.Commit += new EventHandler<WizardPageConfirmEventArgs>(this.wizardInstallSQLExpress_Commit);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(18, 39);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(406, 23);
            this.progressBar1.TabIndex = 7;
            // 
            // labelDownload
            // 
            this.labelDownload.Location = new Point(15, 65);
            this.labelDownload.Name = "labelDownload";
            this.labelDownload.Size = new Size(409, 25);
            this.labelDownload.TabIndex = 6;
            this.labelDownload.Text = "Downloading...";
            this.labelDownload.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.World);
            this.label2.Location = new Point(15, 11);
            this.label2.Name = "label2";
            this.label2.Size = new Size(117, 15);
            this.label2.TabIndex = 5;
            this.label2.Text = "Download progress:";
            // 
            // wizardCreateDatabase
            // 
            this.wizardCreateDatabase.Controls.Add(this.progressBar2);
            this.wizardCreateDatabase.Controls.Add(this.labelcreateprogress);
            this.wizardCreateDatabase.Controls.Add(this.label9);
            this.wizardCreateDatabase.Name = "wizardCreateDatabase";
            this.wizardCreateDatabase.Size = new Size(578, 195);
            this.wizardCreateDatabase.TabIndex = 5;
            this.wizardCreateDatabase.Text = "Populating Database";
            // 
            // progressBar2
            // 
            this.progressBar2.Location = new Point(15, 39);
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Size = new Size(406, 23);
            this.progressBar2.TabIndex = 10;
            // 
            // labelcreateprogress
            // 
            this.labelcreateprogress.Location = new Point(12, 65);
            this.labelcreateprogress.Name = "labelcreateprogress";
            this.labelcreateprogress.Size = new Size(409, 25);
            this.labelcreateprogress.TabIndex = 9;
            this.labelcreateprogress.Text = "Creating...";
            this.labelcreateprogress.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.World);
            this.label9.Location = new Point(12, 11);
            this.label9.Name = "label9";
            this.label9.Size = new Size(108, 15);
            this.label9.TabIndex = 8;
            this.label9.Text = "Creation progress:";
            // 
            // wizardWaitInstall
            // 
            this.wizardWaitInstall.Controls.Add(this.label4);
            this.wizardWaitInstall.Controls.Add(this.label3);
            this.wizardWaitInstall.Controls.Add(this.linkLabel1);
            this.wizardWaitInstall.Name = "wizardWaitInstall";
            this.wizardWaitInstall.NextPage = this.wizardCreateDatabase;
            this.wizardWaitInstall.Size = new Size(578, 195);
            this.wizardWaitInstall.TabIndex = 3;
            this.wizardWaitInstall.Text = "Manually Install SQLExpress";
            this.wizardWaitInstall.Commit += new EventHandler<WizardPageConfirmEventArgs>(this.wizardWaitInstall_Commit);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.World);
            this.label4.Location = new Point(13, 81);
            this.label4.Name = "label4";
            this.label4.Size = new Size(242, 15);
            this.label4.TabIndex = 6;
            this.label4.Text = "Click \"Next\" once installation has completed";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.World);
            this.label3.Location = new Point(13, 13);
            this.label3.Name = "label3";
            this.label3.Size = new Size(284, 15);
            this.label3.TabIndex = 5;
            this.label3.Text = "Download and run the setup from the following link:";
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new Point(34, 38);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new Size(159, 15);
            this.linkLabel1.TabIndex = 0;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Download SQLServer Express";
            this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // wizardManualSQLServer
            // 
            this.wizardManualSQLServer.Controls.Add(this.label5);
            this.wizardManualSQLServer.IsFinishPage = true;
            this.wizardManualSQLServer.Name = "wizardManualSQLServer";
            this.wizardManualSQLServer.Size = new Size(578, 195);
            this.wizardManualSQLServer.TabIndex = 4;
            this.wizardManualSQLServer.Text = "Existing SQL Server";
            // 
            // label5
            // 
            this.label5.Dock = DockStyle.Fill;
            this.label5.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.World);
            this.label5.Location = new Point(0, 0);
            this.label5.Name = "label5";
            this.label5.Size = new Size(578, 195);
            this.label5.TabIndex = 6;
            this.label5.Text = "Click finish to return to the configuration page, you can specificy the SQL Server details in the \"Repository Tab\"";
            // 
            // wizardLoadSamples
            // 
            this.wizardLoadSamples.Controls.Add(this.txtUsageDashboard);
            this.wizardLoadSamples.Controls.Add(this.lblUsageDashboard);
            this.wizardLoadSamples.Controls.Add(this.label8);
            this.wizardLoadSamples.Controls.Add(this.chkUsageDashboard);
            this.wizardLoadSamples.Name = "wizardLoadSamples";
            this.wizardLoadSamples.Size = new Size(578, 195);
            this.wizardLoadSamples.TabIndex = 6;
            this.wizardLoadSamples.Text = "Load sample reports";
            this.wizardLoadSamples.Commit += new EventHandler<WizardPageConfirmEventArgs>(this.wizardLoadSamples_Commit);
            // 
            // txtUsageDashboard
            // 
            this.txtUsageDashboard.Location = new Point(224, 70);
            this.txtUsageDashboard.Name = "txtUsageDashboard";
            this.txtUsageDashboard.Size = new Size(243, 23);
            this.txtUsageDashboard.TabIndex = 2;
            this.txtUsageDashboard.Text = "Admin";
            // 
            // lblUsageDashboard
            // 
            this.lblUsageDashboard.AutoSize = true;
            this.lblUsageDashboard.Location = new Point(113, 70);
            this.lblUsageDashboard.Name = "lblUsageDashboard";
            this.lblUsageDashboard.Size = new Size(104, 15);
            this.lblUsageDashboard.TabIndex = 1;
            this.lblUsageDashboard.Text = "Destination folder:";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new Point(21, 19);
            this.label8.Name = "label8";
            this.label8.Size = new Size(291, 15);
            this.label8.TabIndex = 1;
            this.label8.Text = "Select with sample reports to load into the Repository:";
            // 
            // chkUsageDashboard
            // 
            this.chkUsageDashboard.AutoSize = true;
            this.chkUsageDashboard.Checked = true;
            this.chkUsageDashboard.CheckState = CheckState.Checked;
            this.chkUsageDashboard.Location = new Point(37, 48);
            this.chkUsageDashboard.Name = "chkUsageDashboard";
            this.chkUsageDashboard.Size = new Size(117, 19);
            this.chkUsageDashboard.TabIndex = 0;
            this.chkUsageDashboard.Text = "Usage dashboard";
            this.chkUsageDashboard.UseVisualStyleBackColor = true;
            this.chkUsageDashboard.CheckedChanged += new EventHandler(this.chkUsageDashboard_CheckedChanged);
            // 
            // wizardFinish
            // 
            this.wizardFinish.Controls.Add(this.label6);
            this.wizardFinish.IsFinishPage = true;
            this.wizardFinish.Name = "wizardFinish";
            this.wizardFinish.Size = new Size(578, 195);
            this.wizardFinish.TabIndex = 7;
            this.wizardFinish.Text = "Completed";
            // 
            // label6
            // 
            this.label6.Dock = DockStyle.Fill;
            this.label6.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.World);
            this.label6.Location = new Point(0, 0);
            this.label6.Name = "label6";
            this.label6.Size = new Size(578, 195);
            this.label6.TabIndex = 7;
            this.label6.Text = "Setup has completed";
            // 
            // NamedUserWizard
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(625, 349);
            this.Controls.Add(this.wizardSetup);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "NamedUserWizard";
            this.Text = "Repository Wizard";
            ((ISupportInitialize)(this.wizardSetup)).EndInit();
            this.wizardWelcome.ResumeLayout(false);
            this.wizardInstallSQL.ResumeLayout(false);
            this.wizardInstallSQL.PerformLayout();
            this.wizardInstallSQLExpress.ResumeLayout(false);
            this.wizardInstallSQLExpress.PerformLayout();
            this.wizardCreateDatabase.ResumeLayout(false);
            this.wizardCreateDatabase.PerformLayout();
            this.wizardWaitInstall.ResumeLayout(false);
            this.wizardWaitInstall.PerformLayout();
            this.wizardManualSQLServer.ResumeLayout(false);
            this.wizardLoadSamples.ResumeLayout(false);
            this.wizardLoadSamples.PerformLayout();
            this.wizardFinish.ResumeLayout(false);
            this.ResumeLayout(false);
            }

        private IContainer components = null;
        private WizardControl wizardSetup;
        private WizardPage wizardWelcome;
        private WizardPage wizardInstallSQL;
        private RadioButton rdoExistingSQL;
        private RadioButton rdoManualInstall;
        private RadioButton rdoDownload;
        private WizardPage wizardInstallSQLExpress;
        private WizardPage wizardWaitInstall;
        private LinkLabel linkLabel1;
        private Label label1;
        private Label label2;
        private WizardPage wizardCreateDatabase;
        private Label label4;
        private Label label3;
        private WizardPage wizardManualSQLServer;
        private Label label5;
        private WizardPage wizardLoadSamples;
        private WizardPage wizardFinish;
        private Label label6;
        private Label label7;
        private ProgressBar progressBar1;
        private Label labelDownload;
        private ProgressBar progressBar2;
        private Label labelcreateprogress;
        private Label label9;
        private TextBox txtUsageDashboard;
        private Label lblUsageDashboard;
        private Label label8;
        private CheckBox chkUsageDashboard;

        /// <summary>
        /// A plain StringWriter reports UTF-16, which XDocument.Save would write into the XML
        /// declaration. This override makes the declaration read utf-8 instead.
        /// </summary>
        private class EncodedStringWriter : System.IO.StringWriter
            {
                 public override System.Text.Encoding Encoding
                 {
                     get { return System.Text.Encoding.UTF8; }
                 }
            }
        }
    }
