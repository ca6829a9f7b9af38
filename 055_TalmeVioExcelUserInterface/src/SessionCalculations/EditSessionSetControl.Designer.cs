using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.MemberTreeView;

namespace TalmeVio.Excel.UserInterface.SessionCalculations
{
    partial class EditSessionSetControl
    {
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._expressionTextbox = new TalmeVio.Excel.UserInterface.Controls.MDXTextBox();
            this._visibleCheckbox = new System.Windows.Forms.CheckBox();
            this._nameTextbox = new System.Windows.Forms.TextBox();
            this._showCaptionsLink = new System.Windows.Forms.LinkLabel();
            this._dynamicCheckbox = new System.Windows.Forms.CheckBox();
            this._displayFolderComboBox = new TalmeVio.Excel.UserInterface.Controls.MemberTreeView.DisplayFolderTreeViewComboBox();
            this._displayFolderLabel = new System.Windows.Forms.Label();
            System.Windows.Forms.Label _expressionLabel = new System.Windows.Forms.Label();
            System.Windows.Forms.Label _nameLabel = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // _expressionLabel
            // 
            _expressionLabel.AutoSize = true;
            _expressionLabel.Location = new System.Drawing.Point(-3, 47);
            _expressionLabel.Name = "_expressionLabel";
            _expressionLabel.Size = new System.Drawing.Size(100, 13);
            _expressionLabel.TabIndex = 3;
            _expressionLabel.Text = "sessCalcExpression";
            // 
            // _nameLabel
            // 
            _nameLabel.AutoSize = true;
            _nameLabel.Location = new System.Drawing.Point(-3, 0);
            _nameLabel.Name = "_nameLabel";
            _nameLabel.Size = new System.Drawing.Size(77, 13);
            _nameLabel.TabIndex = 0;
            _nameLabel.Text = "sessCalcName";
            // 
            // _expressionTextbox
            // 
            this._expressionTextbox.AcceptsTab = true;
            this._expressionTextbox.AllowDrop = true;
            this._expressionTextbox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._expressionTextbox.Location = new System.Drawing.Point(0, 63);
            this._expressionTextbox.Name = "_expressionTextbox";
            this._expressionTextbox.Size = new System.Drawing.Size(613, 336);
            this._expressionTextbox.TabIndex = 4;
            this._expressionTextbox.Text = "";
            this._expressionTextbox.TextChanged += _expressionTextbox_TextChanged;
            // 
            // _visibleCheckbox
            // 
            this._visibleCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._visibleCheckbox.AutoSize = true;
            this._visibleCheckbox.Location = new System.Drawing.Point(3, 405);
            this._visibleCheckbox.Name = "_visibleCheckbox";
            this._visibleCheckbox.Size = new System.Drawing.Size(98, 17);
            this._visibleCheckbox.TabIndex = 2;
            this._visibleCheckbox.Text = "sessCalcVisible";
            this._visibleCheckbox.UseVisualStyleBackColor = true;
            this._visibleCheckbox.CheckedChanged += _visibleCheckbox_CheckedChanged;
            // 
            // _nameTextbox
            // 
            this._nameTextbox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._nameTextbox.Location = new System.Drawing.Point(0, 16);
            this._nameTextbox.Name = "_nameTextbox";
            this._nameTextbox.Size = new System.Drawing.Size(613, 20);
            this._nameTextbox.TabIndex = 1;
            this._nameTextbox.TextChanged += _nameTextbox_TextChanged;
            // 
            // _showCaptionsLink
            // 
            this._showCaptionsLink.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._showCaptionsLink.AutoSize = true;
            this._showCaptionsLink.Location = new System.Drawing.Point(511, 435);
            this._showCaptionsLink.Name = "_showCaptionsLink";
            this._showCaptionsLink.Size = new System.Drawing.Size(99, 13);
            this._showCaptionsLink.TabIndex = 22;
            this._showCaptionsLink.TabStop = true;
            this._showCaptionsLink.Text = "Show with captions";
            this._showCaptionsLink.LinkClicked += _showCaptionsLink_LinkClicked;
            // 
            // _dynamicCheckbox
            // 
            this._dynamicCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._dynamicCheckbox.AutoSize = true;
            this._dynamicCheckbox.Location = new System.Drawing.Point(3, 428);
            this._dynamicCheckbox.Name = "_dynamicCheckbox";
            this._dynamicCheckbox.Size = new System.Drawing.Size(109, 17);
            this._dynamicCheckbox.TabIndex = 23;
            this._dynamicCheckbox.Text = "sessCalcDynamic";
            this._dynamicCheckbox.UseVisualStyleBackColor = true;
            this._dynamicCheckbox.CheckedChanged += _dynamicCheckbox_CheckedChanged;
            // 
            // _displayFolderComboBox
            // 
            this._displayFolderComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._displayFolderComboBox.DropDownHeight = 160;
            this._displayFolderComboBox.FormattingEnabled = true;
            this._displayFolderComboBox.IntegralHeight = false;
            this._displayFolderComboBox.Location = new System.Drawing.Point(164, 426);
            this._displayFolderComboBox.Name = "_displayFolderComboBox";
            this._displayFolderComboBox.Size = new System.Drawing.Size(163, 21);
            this._displayFolderComboBox.TabIndex = 24;
            this._displayFolderComboBox.SelectionChanged += _displayFolderComboBox_SelectionChanged;
            this._displayFolderComboBox.TextChanged += _displayFolderComboBox_TextChanged;
            // 
            // _displayFolderLabel
            // 
            this._displayFolderLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._displayFolderLabel.AutoSize = true;
            this._displayFolderLabel.Location = new System.Drawing.Point(161, 406);
            this._displayFolderLabel.Name = "_displayFolderLabel";
            this._displayFolderLabel.Size = new System.Drawing.Size(112, 13);
            this._displayFolderLabel.TabIndex = 25;
            this._displayFolderLabel.Text = "sessCalcDisplayFolder";
            // 
            // EditSessionSetControl
            // 
            this.Controls.Add(this._displayFolderLabel);
            this.Controls.Add(this._displayFolderComboBox);
            this.Controls.Add(this._dynamicCheckbox);
            this.Controls.Add(this._showCaptionsLink);
            this.Controls.Add(this._expressionTextbox);
            this.Controls.Add(this._visibleCheckbox);
            this.Controls.Add(_expressionLabel);
            this.Controls.Add(this._nameTextbox);
            this.Controls.Add(_nameLabel);
            this.Name = "EditSessionSetControl";
            this.Size = new System.Drawing.Size(613, 448);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private MDXTextBox _expressionTextbox;
        private CheckBox _visibleCheckbox;
        private TextBox _nameTextbox;
        private LinkLabel _showCaptionsLink;
        private CheckBox _dynamicCheckbox;
        private Label _displayFolderLabel;
        private DisplayFolderTreeViewComboBox _displayFolderComboBox;
    }
}
