namespace TalmeVio.Excel.UserInterface.Forms
{
	partial class QueryTableConnection
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.butOK = new System.Windows.Forms.Button();
			this.butCancel = new System.Windows.Forms.Button();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.listDBs = new System.Windows.Forms.ListView();
			this.colHeadDBs = new System.Windows.Forms.ColumnHeader();
			this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
			this.ddlbType = new System.Windows.Forms.ComboBox();
			this.pnlFileName = new System.Windows.Forms.Panel();
			this.butBrowse = new System.Windows.Forms.Button();
			this.txtFileName = new System.Windows.Forms.TextBox();
			this.pnlCustom = new System.Windows.Forms.Panel();
			this.butTest = new System.Windows.Forms.Button();
			this.rngCustom = new TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeStringPicker();
			this.txtServer = new System.Windows.Forms.ComboBox();
			this.ddlbAuthType = new System.Windows.Forms.ComboBox();
			this.panMySQL = new System.Windows.Forms.Panel();
			this.txtMySQLPort = new System.Windows.Forms.TextBox();
			this.chkMySQLPort = new System.Windows.Forms.CheckBox();
			this.pnlConnect = new System.Windows.Forms.Panel();
			this.panelCredentials = new System.Windows.Forms.Panel();
			this.lblUserName = new System.Windows.Forms.Label();
			this.txtUserName = new System.Windows.Forms.TextBox();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.chkPromptLogin = new System.Windows.Forms.CheckBox();
			this.butConnect = new System.Windows.Forms.Button();
			this.dlgOpenFile = new System.Windows.Forms.OpenFileDialog();
			this.tabControl1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.flowLayoutPanel1.SuspendLayout();
			this.pnlFileName.SuspendLayout();
			this.pnlCustom.SuspendLayout();
			this.panMySQL.SuspendLayout();
			this.pnlConnect.SuspendLayout();
			this.panelCredentials.SuspendLayout();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 333);
			// 
			// butOK
			// 
			this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.butOK.Location = new System.Drawing.Point(435, 327);
			this.butOK.Name = "butOK";
			this.butOK.Size = new System.Drawing.Size(75, 23);
			this.butOK.TabIndex = 1;
			this.butOK.Text = "OK";
			this.butOK.UseVisualStyleBackColor = true;
			this.butOK.Click += new System.EventHandler(this.butOK_Click);
			// 
			// butCancel
			// 
			this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.butCancel.Location = new System.Drawing.Point(516, 327);
			this.butCancel.Name = "butCancel";
			this.butCancel.Size = new System.Drawing.Size(75, 23);
			this.butCancel.TabIndex = 2;
			this.butCancel.Text = "Cancel";
			this.butCancel.UseVisualStyleBackColor = true;
			// 
			// tabControl1
			// 
			this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Location = new System.Drawing.Point(12, 12);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(579, 309);
			this.tabControl1.TabIndex = 0;
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.listDBs);
			this.tabPage2.Controls.Add(this.flowLayoutPanel1);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
			this.tabPage2.Size = new System.Drawing.Size(571, 283);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "tabNewConnection";
			this.tabPage2.UseVisualStyleBackColor = true;
			// 
			// listDBs
			// 
			this.listDBs.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.colHeadDBs});
			this.listDBs.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listDBs.FullRowSelect = true;
			this.listDBs.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.listDBs.HideSelection = false;
			this.listDBs.LabelWrap = false;
			this.listDBs.Location = new System.Drawing.Point(3, 244);
			this.listDBs.MultiSelect = false;
			this.listDBs.Name = "listDBs";
			this.listDBs.Size = new System.Drawing.Size(565, 36);
			this.listDBs.TabIndex = 1;
			this.listDBs.UseCompatibleStateImageBehavior = false;
			this.listDBs.View = System.Windows.Forms.View.Details;
			this.listDBs.DoubleClick += new System.EventHandler(this.listDBs_DoubleClick);
			// 
			// colHeadDBs
			// 
			this.colHeadDBs.Text = "Databases";
			// 
			// flowLayoutPanel1
			// 
			this.flowLayoutPanel1.AutoSize = true;
			this.flowLayoutPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.flowLayoutPanel1.Controls.Add(this.ddlbType);
			this.flowLayoutPanel1.Controls.Add(this.pnlFileName);
			this.flowLayoutPanel1.Controls.Add(this.pnlCustom);
			this.flowLayoutPanel1.Controls.Add(this.txtServer);
			this.flowLayoutPanel1.Controls.Add(this.ddlbAuthType);
			this.flowLayoutPanel1.Controls.Add(this.panMySQL);
			this.flowLayoutPanel1.Controls.Add(this.pnlConnect);
			this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this.flowLayoutPanel1.Location = new System.Drawing.Point(3, 3);
			this.flowLayoutPanel1.Name = "flowLayoutPanel1";
			this.flowLayoutPanel1.Size = new System.Drawing.Size(565, 241);
			this.flowLayoutPanel1.TabIndex = 0;
			this.flowLayoutPanel1.WrapContents = false;
			this.flowLayoutPanel1.Resize += new System.EventHandler(this.flowLayoutPanel1_Resize);
			// 
			// ddlbType
			// 
			this.ddlbType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.ddlbType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ddlbType.FormattingEnabled = true;
			this.ddlbType.Items.AddRange(new object[] {
			"Server Based",
			"File Based"});
			this.ddlbType.Location = new System.Drawing.Point(3, 3);
			this.ddlbType.Name = "ddlbType";
			this.ddlbType.Size = new System.Drawing.Size(558, 21);
			this.ddlbType.TabIndex = 0;
			this.ddlbType.SelectedIndexChanged += new System.EventHandler(this.ddlbType_SelectedIndexChanged);
			// 
			// pnlFileName
			// 
			this.pnlFileName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.pnlFileName.AutoSize = true;
			this.pnlFileName.Controls.Add(this.butBrowse);
			this.pnlFileName.Controls.Add(this.txtFileName);
			this.pnlFileName.Location = new System.Drawing.Point(3, 30);
			this.pnlFileName.Name = "pnlFileName";
			this.pnlFileName.Size = new System.Drawing.Size(558, 23);
			this.pnlFileName.TabIndex = 19;
			// 
			// butBrowse
			// 
			this.butBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.butBrowse.Location = new System.Drawing.Point(525, 0);
			this.butBrowse.Name = "butBrowse";
			this.butBrowse.Size = new System.Drawing.Size(29, 20);
			this.butBrowse.TabIndex = 1;
			this.butBrowse.Text = "...";
			this.butBrowse.UseVisualStyleBackColor = true;
			this.butBrowse.Click += new System.EventHandler(this.butBrowse_Click);
			// 
			// txtFileName
			// 
			this.txtFileName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.txtFileName.Location = new System.Drawing.Point(0, 0);
			this.txtFileName.Name = "txtFileName";
			this.txtFileName.Size = new System.Drawing.Size(519, 20);
			this.txtFileName.TabIndex = 0;
			// 
			// pnlCustom
			// 
			this.pnlCustom.AutoSize = true;
			this.pnlCustom.Controls.Add(this.butTest);
			this.pnlCustom.Controls.Add(this.rngCustom);
			this.pnlCustom.Location = new System.Drawing.Point(3, 59);
			this.pnlCustom.Name = "pnlCustom";
			this.pnlCustom.Size = new System.Drawing.Size(554, 29);
			this.pnlCustom.TabIndex = 1;
			// 
			// butTest
			// 
			this.butTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.butTest.Location = new System.Drawing.Point(480, 3);
			this.butTest.Name = "butTest";
			this.butTest.Size = new System.Drawing.Size(74, 23);
			this.butTest.TabIndex = 1;
			this.butTest.Text = "Check";
			this.butTest.UseVisualStyleBackColor = true;
			this.butTest.Click += new System.EventHandler(this.butTest_Click);
			// 
			// rngCustom
			// 
			this.rngCustom.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.rngCustom.Location = new System.Drawing.Point(4, 4);
			this.rngCustom.Name = "rngCustom";
			this.rngCustom.PromptTitle = null;
			this.rngCustom.Range = null;
			this.rngCustom.Size = new System.Drawing.Size(470, 22);
			this.rngCustom.TabIndex = 0;
			this.rngCustom.TextboxReadOnly = false;
			// 
			// txtServer
			// 
			this.txtServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.txtServer.FormattingEnabled = true;
			this.txtServer.Location = new System.Drawing.Point(3, 94);
			this.txtServer.Name = "txtServer";
			this.txtServer.Size = new System.Drawing.Size(558, 21);
			this.txtServer.TabIndex = 2;
			// 
			// ddlbAuthType
			// 
			this.ddlbAuthType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.ddlbAuthType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ddlbAuthType.FormattingEnabled = true;
			this.ddlbAuthType.Location = new System.Drawing.Point(3, 121);
			this.ddlbAuthType.Name = "ddlbAuthType";
			this.ddlbAuthType.Size = new System.Drawing.Size(558, 21);
			this.ddlbAuthType.TabIndex = 3;
			this.ddlbAuthType.SelectedIndexChanged += new System.EventHandler(this.ddlbAuthType_SelectedIndexChanged);
			// 
			// panMySQL
			// 
			this.panMySQL.Controls.Add(this.txtMySQLPort);
			this.panMySQL.Controls.Add(this.chkMySQLPort);
			this.panMySQL.Location = new System.Drawing.Point(3, 148);
			this.panMySQL.Name = "panMySQL";
			this.panMySQL.Size = new System.Drawing.Size(554, 26);
			this.panMySQL.TabIndex = 4;
			// 
			// txtMySQLPort
			// 
			this.txtMySQLPort.Enabled = false;
			this.txtMySQLPort.Location = new System.Drawing.Point(128, 3);
			this.txtMySQLPort.Name = "txtMySQLPort";
			this.txtMySQLPort.Size = new System.Drawing.Size(100, 20);
			this.txtMySQLPort.TabIndex = 1;
			this.txtMySQLPort.Text = "3306";
			// 
			// chkMySQLPort
			// 
			this.chkMySQLPort.AutoSize = true;
			this.chkMySQLPort.Location = new System.Drawing.Point(4, 4);
			this.chkMySQLPort.Name = "chkMySQLPort";
			this.chkMySQLPort.Size = new System.Drawing.Size(98, 17);
			this.chkMySQLPort.TabIndex = 0;
			this.chkMySQLPort.Text = "chkMySQLPort";
			this.chkMySQLPort.UseVisualStyleBackColor = true;
			this.chkMySQLPort.CheckedChanged += new System.EventHandler(this.chkMySQLPort_CheckedChanged);
			// 
			// pnlConnect
			// 
			this.pnlConnect.Controls.Add(this.panelCredentials);
			this.pnlConnect.Controls.Add(this.chkPromptLogin);
			this.pnlConnect.Controls.Add(this.butConnect);
			this.pnlConnect.Location = new System.Drawing.Point(3, 180);
			this.pnlConnect.Name = "pnlConnect";
			this.pnlConnect.Size = new System.Drawing.Size(558, 58);
			this.pnlConnect.TabIndex = 5;
			// 
			// panelCredentials
			// 
			this.panelCredentials.Controls.Add(this.lblUserName);
			this.panelCredentials.Controls.Add(this.txtUserName);
			this.panelCredentials.Controls.Add(this.txtPassword);
			this.panelCredentials.Controls.Add(this.lblPassword);
			this.panelCredentials.Location = new System.Drawing.Point(4, 3);
			this.panelCredentials.Name = "panelCredentials";
			this.panelCredentials.Size = new System.Drawing.Size(550, 25);
			this.panelCredentials.TabIndex = 6;
			// 
			// lblUserName
			// 
			this.lblUserName.AutoSize = true;
			this.lblUserName.Location = new System.Drawing.Point(-3, 3);
			this.lblUserName.Name = "lblUserName";
			this.lblUserName.Size = new System.Drawing.Size(77, 13);
			this.lblUserName.TabIndex = 0;
			this.lblUserName.Text = "conLogonUser";
			// 
			// txtUserName
			// 
			this.txtUserName.Location = new System.Drawing.Point(80, 0);
			this.txtUserName.Name = "txtUserName";
			this.txtUserName.Size = new System.Drawing.Size(144, 20);
			this.txtUserName.TabIndex = 1;
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(399, 0);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.Size = new System.Drawing.Size(151, 20);
			this.txtPassword.TabIndex = 3;
			this.txtPassword.UseSystemPasswordChar = true;
			// 
			// lblPassword
			// 
			this.lblPassword.AutoSize = true;
			this.lblPassword.Location = new System.Drawing.Point(292, 3);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(101, 13);
			this.lblPassword.TabIndex = 2;
			this.lblPassword.Text = "conLogonPassword";
			// 
			// chkPromptLogin
			// 
			this.chkPromptLogin.AutoSize = true;
			this.chkPromptLogin.Location = new System.Drawing.Point(6, 32);
			this.chkPromptLogin.Name = "chkPromptLogin";
			this.chkPromptLogin.Size = new System.Drawing.Size(103, 17);
			this.chkPromptLogin.TabIndex = 5;
			this.chkPromptLogin.Text = "conPromptLogin";
			this.chkPromptLogin.UseVisualStyleBackColor = true;
			this.chkPromptLogin.CheckedChanged += new System.EventHandler(this.chkPromptLogin_CheckedChanged);
			// 
			// butConnect
			// 
			this.butConnect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.butConnect.Location = new System.Drawing.Point(480, 30);
			this.butConnect.Name = "butConnect";
			this.butConnect.Size = new System.Drawing.Size(75, 23);
			this.butConnect.TabIndex = 4;
			this.butConnect.Text = "Connect";
			this.butConnect.UseVisualStyleBackColor = true;
			this.butConnect.Click += new System.EventHandler(this.butConnect_Click);
			// 
			// QueryTableConnection
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(603, 360);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.butCancel);
			this.Controls.Add(this.butOK);
			this.DoubleBuffered = true;
			this.Name = "QueryTableConnection";
			this.Text = "Connection";
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.butOK, 0);
			this.Controls.SetChildIndex(this.butCancel, 0);
			this.Controls.SetChildIndex(this.tabControl1, 0);
			this.tabControl1.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.tabPage2.PerformLayout();
			this.flowLayoutPanel1.ResumeLayout(false);
			this.flowLayoutPanel1.PerformLayout();
			this.pnlFileName.ResumeLayout(false);
			this.pnlFileName.PerformLayout();
			this.pnlCustom.ResumeLayout(false);
			this.panMySQL.ResumeLayout(false);
			this.panMySQL.PerformLayout();
			this.pnlConnect.ResumeLayout(false);
			this.pnlConnect.PerformLayout();
			this.panelCredentials.ResumeLayout(false);
			this.panelCredentials.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Button butOK;
		private System.Windows.Forms.Button butCancel;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.ComboBox txtServer;
		private System.Windows.Forms.ListView listDBs;
		private System.Windows.Forms.ColumnHeader colHeadDBs;
		private System.Windows.Forms.Button butConnect;
		private System.Windows.Forms.ComboBox ddlbType;
		private System.Windows.Forms.OpenFileDialog dlgOpenFile;
		private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
		private System.Windows.Forms.Panel pnlConnect;
		private System.Windows.Forms.ComboBox ddlbAuthType;
		private System.Windows.Forms.Label lblUserName;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.TextBox txtUserName;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.Panel pnlFileName;
		private System.Windows.Forms.Button butBrowse;
		private System.Windows.Forms.TextBox txtFileName;
		private System.Windows.Forms.Panel pnlCustom;
		private System.Windows.Forms.Button butTest;
		private TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeStringPicker rngCustom;
		private System.Windows.Forms.Panel panMySQL;
		private System.Windows.Forms.TextBox txtMySQLPort;
		private System.Windows.Forms.CheckBox chkMySQLPort;
		private System.Windows.Forms.CheckBox chkPromptLogin;
		private System.Windows.Forms.Panel panelCredentials;
	}
}
