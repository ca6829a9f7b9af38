namespace TalmeVio.Excel.UserInterface.Controls
{
    partial class MemberPropertiesControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this._showSelectedPropertiesOnlyCheckbox = new System.Windows.Forms.CheckBox();
            this._filterPropertiesByLevelCheckbox = new System.Windows.Forms.CheckBox();
            this._showSystemPropertiesCheckbox = new System.Windows.Forms.CheckBox();
            this._headerLayoutPanel = new System.Windows.Forms.Panel();
            this._captionLabel = new System.Windows.Forms.Label();
            this._levelLabel = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this._propertiesGrid = new MemberPropertiesFlowContainer();
            this._filterPropertiesByLevelCombobox = new LevelTreeViewComboBox();
            this._headerLayoutPanel.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // _showSelectedPropertiesOnlyCheckbox
            // 
            this._showSelectedPropertiesOnlyCheckbox.AutoSize = true;
            this._showSelectedPropertiesOnlyCheckbox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._showSelectedPropertiesOnlyCheckbox.Location = new System.Drawing.Point(192, 4);
            this._showSelectedPropertiesOnlyCheckbox.Name = "_showSelectedPropertiesOnlyCheckbox";
            this._showSelectedPropertiesOnlyCheckbox.Size = new System.Drawing.Size(247, 17);
            this._showSelectedPropertiesOnlyCheckbox.TabIndex = 1;
            this._showSelectedPropertiesOnlyCheckbox.Text = "dimShowSelectedPropertiesOnly";
            this._showSelectedPropertiesOnlyCheckbox.UseVisualStyleBackColor = true;
            this._showSelectedPropertiesOnlyCheckbox.CheckedChanged += new System.EventHandler(this._showSelectedPropertiesOnlyCheckbox_CheckedChanged);
            // 
            // _filterPropertiesByLevelCheckbox
            // 
            this._filterPropertiesByLevelCheckbox.AutoSize = true;
            this._filterPropertiesByLevelCheckbox.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this._filterPropertiesByLevelCheckbox.Dock = System.Windows.Forms.DockStyle.Left;
            this._filterPropertiesByLevelCheckbox.Location = new System.Drawing.Point(0, 0);
            this._filterPropertiesByLevelCheckbox.Name = "_filterPropertiesByLevelCheckbox";
            this._filterPropertiesByLevelCheckbox.Size = new System.Drawing.Size(149, 22);
            this._filterPropertiesByLevelCheckbox.TabIndex = 3;
            this._filterPropertiesByLevelCheckbox.Text = "dimFilterPropertiesByLevel";
            this._filterPropertiesByLevelCheckbox.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this._filterPropertiesByLevelCheckbox.UseVisualStyleBackColor = true;
            this._filterPropertiesByLevelCheckbox.CheckedChanged += new System.EventHandler(this.OnFilterPropertiesByLevelCheckboxChanged);
            // 
            // _showSystemPropertiesCheckbox
            // 
            this._showSystemPropertiesCheckbox.AutoSize = true;
            this._showSystemPropertiesCheckbox.Dock = System.Windows.Forms.DockStyle.Left;
            this._showSystemPropertiesCheckbox.Location = new System.Drawing.Point(4, 4);
            this._showSystemPropertiesCheckbox.Name = "_showSystemPropertiesCheckbox";
            this._showSystemPropertiesCheckbox.Size = new System.Drawing.Size(188, 17);
            this._showSystemPropertiesCheckbox.TabIndex = 2;
            this._showSystemPropertiesCheckbox.Text = "dimShowSystemMemberProperties";
            this._showSystemPropertiesCheckbox.UseVisualStyleBackColor = true;
            this._showSystemPropertiesCheckbox.Click += new System.EventHandler(this._showSystemPropertiesCheckbox_Click);
            // 
            // _headerLayoutPanel
            // 
            this._headerLayoutPanel.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this._headerLayoutPanel.Controls.Add(this._captionLabel);
            this._headerLayoutPanel.Controls.Add(this._levelLabel);
            this._headerLayoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this._headerLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this._headerLayoutPanel.Name = "_headerLayoutPanel";
            this._headerLayoutPanel.Size = new System.Drawing.Size(443, 23);
            this._headerLayoutPanel.TabIndex = 6;
            // 
            // _captionLabel
            // 
            this._captionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._captionLabel.AutoEllipsis = true;
            this._captionLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this._captionLabel.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this._captionLabel.Location = new System.Drawing.Point(65, 0);
            this._captionLabel.Margin = new System.Windows.Forms.Padding(0);
            this._captionLabel.Name = "_captionLabel";
            this._captionLabel.Size = new System.Drawing.Size(169, 23);
            this._captionLabel.TabIndex = 7;
            this._captionLabel.Text = "dimMemberProp";
            this._captionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._captionLabel.Click += new System.EventHandler(this._captionLabel_Click);
            // 
            // _levelLabel
            // 
            this._levelLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._levelLabel.AutoEllipsis = true;
            this._levelLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this._levelLabel.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this._levelLabel.Location = new System.Drawing.Point(243, 0);
            this._levelLabel.Margin = new System.Windows.Forms.Padding(0);
            this._levelLabel.Name = "_levelLabel";
            this._levelLabel.Size = new System.Drawing.Size(175, 23);
            this._levelLabel.TabIndex = 8;
            this._levelLabel.Text = "dimLevel";
            this._levelLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._levelLabel.Click += new System.EventHandler(this._levelLabel_Click);
            // 
            // panel1
            // 
            this.panel1.AutoSize = true;
            this.panel1.Controls.Add(this._showSelectedPropertiesOnlyCheckbox);
            this.panel1.Controls.Add(this._showSystemPropertiesCheckbox);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 262);
            this.panel1.Name = "panel1";
            this.panel1.Padding = new System.Windows.Forms.Padding(4);
            this.panel1.Size = new System.Drawing.Size(443, 25);
            this.panel1.TabIndex = 7;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this._filterPropertiesByLevelCombobox);
            this.panel2.Controls.Add(this._filterPropertiesByLevelCheckbox);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 287);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(443, 22);
            this.panel2.TabIndex = 0;
            // 
            // _propertiesGrid
            // 
            this._propertiesGrid.AllowDrop = true;
            this._propertiesGrid.AutoScroll = true;
            this._propertiesGrid.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this._propertiesGrid.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._propertiesGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._propertiesGrid.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this._propertiesGrid.GroupPropertiesByName = false;
            this._propertiesGrid.Location = new System.Drawing.Point(0, 23);
            this._propertiesGrid.Name = "_propertiesGrid";
            this._propertiesGrid.ShowPropertiesForLevel = null;
            this._propertiesGrid.ShowSelectedPropertiesOnly = false;
            this._propertiesGrid.ShowSystemProperties = false;
            this._propertiesGrid.Size = new System.Drawing.Size(443, 239);
            this._propertiesGrid.TabIndex = 0;
            this._propertiesGrid.WrapContents = false;
            this._propertiesGrid.PropertiesEdited += new System.EventHandler(this._propertiesGrid_PropertiesEdited);
            this._propertiesGrid.MemberPropertySortTypeChanged += new System.EventHandler(this._propertiesGrid_PropertySortDirectionChanged);
            this._propertiesGrid.Resize += new System.EventHandler(this.ResizeHeaders);
            // 
            // _filterPropertiesByLevelCombobox
            // 
            this._filterPropertiesByLevelCombobox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._filterPropertiesByLevelCombobox.DropDownHeight = 159;
            this._filterPropertiesByLevelCombobox.FormattingEnabled = true;
            this._filterPropertiesByLevelCombobox.IntegralHeight = false;
            this._filterPropertiesByLevelCombobox.Location = new System.Drawing.Point(149, 0);
            this._filterPropertiesByLevelCombobox.Name = "_filterPropertiesByLevelCombobox";
            this._filterPropertiesByLevelCombobox.Size = new System.Drawing.Size(294, 21);
            this._filterPropertiesByLevelCombobox.TabIndex = 4;
            this._filterPropertiesByLevelCombobox.SelectionChanged += new System.EventHandler(this.CheckFilterPropertiesByLevelProperties);
            // 
            // MemberPropertiesControl
            // 
            this.Controls.Add(this._propertiesGrid);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this._headerLayoutPanel);
            this.MinimumSize = new System.Drawing.Size(210, 100);
            this.Name = "MemberPropertiesControl";
            this.Size = new System.Drawing.Size(443, 309);
            this._headerLayoutPanel.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private MemberPropertiesFlowContainer _propertiesGrid;
        private LevelTreeViewComboBox _filterPropertiesByLevelCombobox;
        private System.Windows.Forms.CheckBox _showSelectedPropertiesOnlyCheckbox;
        private System.Windows.Forms.CheckBox _filterPropertiesByLevelCheckbox;
        private System.Windows.Forms.CheckBox _showSystemPropertiesCheckbox;
        private System.Windows.Forms.Panel _headerLayoutPanel;
        private System.Windows.Forms.Label _captionLabel;
        private System.Windows.Forms.Label _levelLabel;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
    }
}
