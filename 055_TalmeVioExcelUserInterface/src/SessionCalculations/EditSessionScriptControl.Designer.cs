using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Controls;

namespace TalmeVio.Excel.UserInterface.SessionCalculations
{
    partial class EditSessionScriptControl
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
            this._showCaptionsLink = new System.Windows.Forms.LinkLabel();
            System.Windows.Forms.Label _expressionLabel = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // _expressionLabel
            // 
            _expressionLabel.AutoSize = true;
            _expressionLabel.Location = new System.Drawing.Point(-3, 0);
            _expressionLabel.Name = "_expressionLabel";
            _expressionLabel.Size = new System.Drawing.Size(100, 13);
            _expressionLabel.TabIndex = 0;
            _expressionLabel.Text = "sessCalcExpression";
            // 
            // _expressionTextbox
            // 
            _expressionTextbox.AcceptsTab = true;
            _expressionTextbox.AllowDrop = true;
            _expressionTextbox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _expressionTextbox.Location = new System.Drawing.Point(0, 16);
            _expressionTextbox.Name = "_expressionTextbox";
            _expressionTextbox.Size = new System.Drawing.Size(613, 416);
            _expressionTextbox.TabIndex = 1;
            _expressionTextbox.Text = "";
            _expressionTextbox.TextChanged += _expressionTextbox_TextChanged;
            // 
            // _showCaptionsLink
            // 
            _showCaptionsLink.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _showCaptionsLink.AutoSize = true;
            _showCaptionsLink.Location = new System.Drawing.Point(511, 435);
            _showCaptionsLink.Name = "_showCaptionsLink";
            _showCaptionsLink.Size = new System.Drawing.Size(99, 13);
            _showCaptionsLink.TabIndex = 22;
            _showCaptionsLink.TabStop = true;
            _showCaptionsLink.Text = "Show with captions";
            _showCaptionsLink.LinkClicked += _showCaptionsLink_LinkClicked;
            // 
            // EditSessionScriptControl
            // 
            Controls.Add(_showCaptionsLink);
            Controls.Add(_expressionTextbox);
            Controls.Add(_expressionLabel);
            Name = "EditSessionScriptControl";
            Size = new System.Drawing.Size(613, 448);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private MDXTextBox _expressionTextbox;
        private LinkLabel _showCaptionsLink;
    }
}
