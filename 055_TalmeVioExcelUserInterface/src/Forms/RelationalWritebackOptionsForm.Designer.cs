using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using TalmeVio.Controller.Writeback;
using TalmeVio.Data;

namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class RelationalWritebackOptionsForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label _serverLabel;
        private System.Windows.Forms.Label _databaseLabel;
        private System.Windows.Forms.Label _typeLabel;
        private System.Windows.Forms.Label _connectionsLabel;

        private System.Windows.Forms.TextBox _serverTextbox;
        private System.Windows.Forms.TextBox _databaseTextbox;
        private System.Windows.Forms.Button generatesql;
        private System.Windows.Forms.CheckBox chkDisableDummyWriteback;
        private System.Windows.Forms.NumericUpDown numTimeout;
        private System.Windows.Forms.CheckBox chkTimeout;
        private System.Windows.Forms.CheckBox chkTrackWritebackBatches;
        private System.Windows.Forms.ComboBox _typeCombo;
        private RelationalConnectionsComboBox _connectionsCombo;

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
            this._serverLabel = new System.Windows.Forms.Label();
            this._databaseLabel = new System.Windows.Forms.Label();
            this._serverTextbox = new System.Windows.Forms.TextBox();
            this._databaseTextbox = new System.Windows.Forms.TextBox();
            this.generatesql = new System.Windows.Forms.Button();
            this.chkDisableDummyWriteback = new System.Windows.Forms.CheckBox();
            this.numTimeout = new System.Windows.Forms.NumericUpDown();
            this.chkTimeout = new System.Windows.Forms.CheckBox();
            this.chkTrackWritebackBatches = new System.Windows.Forms.CheckBox();
            this._typeCombo = new System.Windows.Forms.ComboBox();
            this._typeLabel = new System.Windows.Forms.Label();
            this._connectionsCombo = new RelationalConnectionsComboBox();
            this._connectionsLabel = new System.Windows.Forms.Label();
            var _okButton = new System.Windows.Forms.Button();
            var _cancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numTimeout)).BeginInit();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 202);
            // 
            // _okButton
            // 
            _okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            _okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            _okButton.Location = new System.Drawing.Point(263, 202);
            _okButton.Name = "_okButton";
            _okButton.Size = new System.Drawing.Size(75, 23);
            _okButton.TabIndex = 6;
            _okButton.Text = "OK";
            _okButton.UseVisualStyleBackColor = true;
            // 
            // _cancelButton
            // 
            _cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            _cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _cancelButton.Location = new System.Drawing.Point(344, 202);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new System.Drawing.Size(75, 23);
            _cancelButton.TabIndex = 7;
            _cancelButton.Text = "Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            // 
            // _serverLabel
            // 
            this._serverLabel.AutoSize = true;
            this._serverLabel.Location = new System.Drawing.Point(12, 42);
            this._serverLabel.Name = "_serverLabel";
            this._serverLabel.Size = new System.Drawing.Size(38, 13);
            this._serverLabel.TabIndex = 0;
            this._serverLabel.Text = "Server";
            // 
            // _databaseLabel
            // 
            this._databaseLabel.AutoSize = true;
            this._databaseLabel.Location = new System.Drawing.Point(12, 68);
            this._databaseLabel.Name = "_databaseLabel";
            this._databaseLabel.Size = new System.Drawing.Size(53, 13);
            this._databaseLabel.TabIndex = 2;
            this._databaseLabel.Text = "Database";
            // 
            // _serverTextbox
            // 
            this._serverTextbox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._serverTextbox.Location = new System.Drawing.Point(125, 39);
            this._serverTextbox.Name = "_serverTextbox";
            this._serverTextbox.Size = new System.Drawing.Size(294, 20);
            this._serverTextbox.TabIndex = 1;
            // 
            // _databaseTextbox
            // 
            this._databaseTextbox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._databaseTextbox.Location = new System.Drawing.Point(125, 65);
            this._databaseTextbox.Name = "_databaseTextbox";
            this._databaseTextbox.Size = new System.Drawing.Size(294, 20);
            this._databaseTextbox.TabIndex = 3;
            // 
            // generatesql
            // 
            this.generatesql.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.generatesql.Location = new System.Drawing.Point(31, 202);
            this.generatesql.Name = "generatesql";
            this.generatesql.Size = new System.Drawing.Size(75, 23);
            this.generatesql.TabIndex = 5;
            this.generatesql.Text = "SampleSql";
            this.generatesql.UseVisualStyleBackColor = true;
            this.generatesql.Click += new System.EventHandler(this.generatesql_Click);
            // 
            // chkDisableDummyWriteback
            // 
            this.chkDisableDummyWriteback.AutoSize = true;
            this.chkDisableDummyWriteback.Location = new System.Drawing.Point(15, 129);
            this.chkDisableDummyWriteback.Name = "chkDisableDummyWriteback";
            this.chkDisableDummyWriteback.Size = new System.Drawing.Size(138, 17);
            this.chkDisableDummyWriteback.TabIndex = 4;
            this.chkDisableDummyWriteback.Text = "wbNoDummyWriteback";
            this.chkDisableDummyWriteback.UseVisualStyleBackColor = true;
            // 
            // numTimeout
            // 
            this.numTimeout.Location = new System.Drawing.Point(125, 93);
            this.numTimeout.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.numTimeout.Name = "numTimeout";
            this.numTimeout.Size = new System.Drawing.Size(120, 20);
            this.numTimeout.TabIndex = 100001;
            // 
            // chkTimeout
            // 
            this.chkTimeout.AutoSize = true;
            this.chkTimeout.Location = new System.Drawing.Point(15, 95);
            this.chkTimeout.Name = "chkTimeout";
            this.chkTimeout.Size = new System.Drawing.Size(64, 17);
            this.chkTimeout.TabIndex = 100002;
            this.chkTimeout.Text = "Timeout";
            this.chkTimeout.UseVisualStyleBackColor = true;
            this.chkTimeout.CheckedChanged += new System.EventHandler(this.chkTimeout_CheckedChanged);
            // 
            // chkTrackWritebackBatches
            // 
            this.chkTrackWritebackBatches.AutoSize = true;
            this.chkTrackWritebackBatches.Location = new System.Drawing.Point(15, 153);
            this.chkTrackWritebackBatches.Name = "chkTrackWritebackBatches";
            this.chkTrackWritebackBatches.Size = new System.Drawing.Size(160, 17);
            this.chkTrackWritebackBatches.TabIndex = 100003;
            this.chkTrackWritebackBatches.Text = "chkTrackWritebackBatches";
            this.chkTrackWritebackBatches.UseVisualStyleBackColor = true;
            // 
            // _typeCombo
            // 
            this._typeCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._typeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._typeCombo.FormattingEnabled = true;
            this._typeCombo.Location = new System.Drawing.Point(125, 12);
            this._typeCombo.Name = "_typeCombo";
            this._typeCombo.Size = new System.Drawing.Size(294, 21);
            this._typeCombo.TabIndex = 100004;
            this._typeCombo.SelectedIndexChanged += new System.EventHandler(this._typeCombo_SelectedIndexChanged);
            // 
            // _typeLabel
            // 
            this._typeLabel.AutoSize = true;
            this._typeLabel.Location = new System.Drawing.Point(12, 15);
            this._typeLabel.Name = "_typeLabel";
            this._typeLabel.Size = new System.Drawing.Size(31, 13);
            this._typeLabel.TabIndex = 100005;
            this._typeLabel.Text = "Type";
            // 
            // _connectionsCombo
            // 
            this._connectionsCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._connectionsCombo.Location = new System.Drawing.Point(125, 39);
            this._connectionsCombo.Name = "_connectionsCombo";
            this._connectionsCombo.Size = new System.Drawing.Size(294, 21);
            this._connectionsCombo.TabIndex = 100006;
            // 
            // _connectionsLabel
            // 
            this._connectionsLabel.AutoSize = true;
            this._connectionsLabel.Location = new System.Drawing.Point(12, 42);
            this._connectionsLabel.Name = "_connectionsLabel";
            this._connectionsLabel.Size = new System.Drawing.Size(61, 13);
            this._connectionsLabel.TabIndex = 100007;
            this._connectionsLabel.Text = "Connection";
            // 
            // RelationalWritebackOptionsForm
            // 
            this.AcceptButton = _okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = _cancelButton;
            this.ClientSize = new System.Drawing.Size(431, 237);
            this.Controls.Add(this._connectionsLabel);
            this.Controls.Add(this._connectionsCombo);
            this.Controls.Add(this._typeLabel);
            this.Controls.Add(this._typeCombo);
            this.Controls.Add(this.chkTrackWritebackBatches);
            this.Controls.Add(this.chkTimeout);
            this.Controls.Add(this.numTimeout);
            this.Controls.Add(this.chkDisableDummyWriteback);
            this.Controls.Add(_cancelButton);
            this.Controls.Add(this.generatesql);
            this.Controls.Add(_okButton);
            this.Controls.Add(this._databaseTextbox);
            this.Controls.Add(this._databaseLabel);
            this.Controls.Add(this._serverTextbox);
            this.Controls.Add(this._serverLabel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(439, 137);
            this.Name = "RelationalWritebackOptionsForm";
            this.Text = "RelationalWritebackOptionsFormTitle";
            this.Controls.SetChildIndex(this._serverLabel, 0);
            this.Controls.SetChildIndex(this._serverTextbox, 0);
            this.Controls.SetChildIndex(this._databaseLabel, 0);
            this.Controls.SetChildIndex(this._databaseTextbox, 0);
            this.Controls.SetChildIndex(_okButton, 0);
            this.Controls.SetChildIndex(this.generatesql, 0);
            this.Controls.SetChildIndex(_cancelButton, 0);
            this.Controls.SetChildIndex(this.chkDisableDummyWriteback, 0);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.numTimeout, 0);
            this.Controls.SetChildIndex(this.chkTimeout, 0);
            this.Controls.SetChildIndex(this.chkTrackWritebackBatches, 0);
            this.Controls.SetChildIndex(this._typeCombo, 0);
            this.Controls.SetChildIndex(this._typeLabel, 0);
            this.Controls.SetChildIndex(this._connectionsCombo, 0);
            this.Controls.SetChildIndex(this._connectionsLabel, 0);
            ((System.ComponentModel.ISupportInitialize)(this.numTimeout)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
