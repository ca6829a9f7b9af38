namespace TalmeVio.Excel.Installer.Utility
{
    /// <summary>Provides a form for choosing which versions of Excel to install DorriliaXL In.</summary>
    public partial class ExcelVersionSelectionForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListView _versionsListView;
        private System.Windows.Forms.CheckBox _advancedControlsCheckbox;
        private System.Windows.Forms.Label _helpLabel;
        private System.Windows.Forms.Button _enableAllButton;
        private System.Windows.Forms.Button _disableAllButton;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Button _okButton;

        /// <summary>Clean up any resources being used.</summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.Windows.Forms.ColumnHeader versionColumnHeader;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExcelVersionSelectionForm));
            this._cancelButton = new System.Windows.Forms.Button();
            this._okButton = new System.Windows.Forms.Button();
            this._helpLabel = new System.Windows.Forms.Label();
            this._versionsListView = new System.Windows.Forms.ListView();
            this._advancedControlsCheckbox = new System.Windows.Forms.CheckBox();
            this._enableAllButton = new System.Windows.Forms.Button();
            this._disableAllButton = new System.Windows.Forms.Button();
            versionColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            versionColumnHeader.Text = "Version";
            versionColumnHeader.Width = 200;
            this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(296, 209);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(75, 23);
            this._cancelButton.TabIndex = 1;
            this._cancelButton.Text = "Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            this._cancelButton.Visible = false;
            this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._okButton.Location = new System.Drawing.Point(215, 209);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(75, 23);
            this._okButton.TabIndex = 1;
            this._okButton.Text = "OK";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Visible = false;
            this._okButton.Click += new System.EventHandler(this.ApplyChanges);
            this._helpLabel.Location = new System.Drawing.Point(13, 13);
            this._helpLabel.Name = "_helpLabel";
            this._helpLabel.Size = new System.Drawing.Size(358, 19);
            this._helpLabel.TabIndex = 2;
            this._helpLabel.Text = "Select the Excel versions in which to enable DorriliaXL";
            this._helpLabel.Visible = false;
            this._versionsListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._versionsListView.CheckBoxes = true;
            this._versionsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            versionColumnHeader});
            this._versionsListView.FullRowSelect = true;
            this._versionsListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this._versionsListView.HideSelection = false;
            this._versionsListView.Location = new System.Drawing.Point(12, 35);
            this._versionsListView.Name = "_versionsListView";
            this._versionsListView.ShowGroups = false;
            this._versionsListView.Size = new System.Drawing.Size(359, 168);
            this._versionsListView.TabIndex = 0;
            this._versionsListView.UseCompatibleStateImageBehavior = false;
            this._versionsListView.View = System.Windows.Forms.View.Details;
            this._versionsListView.Visible = false;
            this._advancedControlsCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._advancedControlsCheckbox.AutoSize = true;
            this._advancedControlsCheckbox.Location = new System.Drawing.Point(12, 213);
            this._advancedControlsCheckbox.Name = "_advancedControlsCheckbox";
            this._advancedControlsCheckbox.Size = new System.Drawing.Size(136, 17);
            this._advancedControlsCheckbox.TabIndex = 3;
            this._advancedControlsCheckbox.Text = "Use advanced controls";
            this._advancedControlsCheckbox.UseVisualStyleBackColor = true;
            this._advancedControlsCheckbox.CheckedChanged += new System.EventHandler(this.UpdateAdvancedControls);
            this._enableAllButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._enableAllButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._enableAllButton.Location = new System.Drawing.Point(12, 12);
            this._enableAllButton.Name = "_enableAllButton";
            this._enableAllButton.Size = new System.Drawing.Size(359, 75);
            this._enableAllButton.TabIndex = 4;
            this._enableAllButton.Text = "Enable";
            this._enableAllButton.UseVisualStyleBackColor = true;
            this._enableAllButton.Click += new System.EventHandler(this._enableAllButton_Click);
            this._disableAllButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._disableAllButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._disableAllButton.Location = new System.Drawing.Point(12, 103);
            this._disableAllButton.Name = "_disableAllButton";
            this._disableAllButton.Size = new System.Drawing.Size(359, 75);
            this._disableAllButton.TabIndex = 4;
            this._disableAllButton.Text = "Disable";
            this._disableAllButton.UseVisualStyleBackColor = true;
            this._disableAllButton.Click += new System.EventHandler(this._disableAllButton_Click);
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(383, 244);
            this.Controls.Add(this._disableAllButton);
            this.Controls.Add(this._enableAllButton);
            this.Controls.Add(this._advancedControlsCheckbox);
            this.Controls.Add(this._helpLabel);
            this.Controls.Add(this._okButton);
            this.Controls.Add(this._cancelButton);
            this.Controls.Add(this._versionsListView);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "ExcelVersionSelectionForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Enable DorriliaXL";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>Provides information on a single Excel instance for use in a <see cref="System.Windows.Forms.ListViewItem"/>.</summary>
        class ExcelVersionListViewItem : System.Windows.Forms.ListViewItem
        {
            /// <summary>Gets the information about the Excel Version</summary>
            public ExcelVersionInfo VersionInfo { get; private set; }

            /// <summary>Gets the AddinSettings for the version</summary>
            public TalmeVioAddinSettings AddinSettings { get; private set; }

            /// <summary>Provides the name of the appropriate Excel version.</summary>
            public string Version { get { return VersionInfo.ToString(); } }

            /// <summary>Creates a new <see cref="ExcelVersionListViewItem"/> for a specified Excel version.</summary>
            /// <param name="version">The Excel version to which the <see cref="ExcelVersionListViewItem"/> refers.</param>
            /// <param name="settings">The Addin Settings</param>
            /// <param name="defaultCheckednessToTrue">Indicates if the checkedness of this Excel instance is to default to checked</param>
            public ExcelVersionListViewItem(ExcelVersion version, TalmeVioAddinSettings settings, bool defaultCheckednessToTrue)
            {
                VersionInfo = new ExcelVersionInfo(version);
                AddinSettings = settings;

                Text = VersionInfo.ToString();
                Checked = settings.AddinIsEnabledForVersion(version) || (VersionInfo.IsInstalled && defaultCheckednessToTrue);
            }
        }
    }
}
