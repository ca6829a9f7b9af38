using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls.Table
{
    partial class ColumnOrderControl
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

				#region Component Designer generated code

				/// <summary> 
				/// Required method for Designer support - do not modify 
				/// the contents of this method with the code editor.
				/// </summary>
				private void InitializeComponent()
				{
					this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
					this._buttonPanel = new System.Windows.Forms.Panel();
					this._resetButton = new System.Windows.Forms.Button();
					this._checkAllButton = new System.Windows.Forms.Button();
					this._uncheckAllButton = new System.Windows.Forms.Button();
					this._columnOrderFlowContainer = new TalmeVio.Excel.UserInterface.Controls.Table.ColumnOrderFlowContainer();
					this._enabledCheckbox = new System.Windows.Forms.CheckBox();
					this.tableLayoutPanel.SuspendLayout();
					this.SuspendLayout();
					// 
					// tableLayoutPanel
					// 
					this.tableLayoutPanel.ColumnCount = 1;
					this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
					this.tableLayoutPanel.Controls.Add(this._buttonPanel, 0, 2);
					this.tableLayoutPanel.Controls.Add(this._columnOrderFlowContainer, 0, 1);
					this.tableLayoutPanel.Controls.Add(this._enabledCheckbox, 0, 0);
					this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
					this.tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
					this.tableLayoutPanel.Name = "tableLayoutPanel";
					this.tableLayoutPanel.RowCount = 3;
					this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 24F));
					this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
					this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 29F));
					this.tableLayoutPanel.Size = new System.Drawing.Size(379, 317);
					this.tableLayoutPanel.TabIndex = 0;
					// 
					// _buttonPanel
					// 
					this._buttonPanel.Controls.Add(this._checkAllButton);
					this._buttonPanel.Controls.Add(this._uncheckAllButton);
					this._buttonPanel.Controls.Add(this._resetButton);
					this._buttonPanel.Dock = System.Windows.Forms.DockStyle.Fill;
					this._buttonPanel.Name = "_buttonPanel";
					// 
					// _resetButton
					// 
					this._resetButton.Dock = System.Windows.Forms.DockStyle.Right;
					this._resetButton.Location = new System.Drawing.Point(276, 291);
					this._resetButton.Name = "_resetButton";
					this._resetButton.Size = new System.Drawing.Size(100, 23);
					this._resetButton.TabIndex = 0;
					this._resetButton.Text = "tabularResetColumnDisplay";
					this._resetButton.UseVisualStyleBackColor = true;
					this._resetButton.Click += new System.EventHandler(this._resetButton_Click);
					// 
					// _checkAllButton
					// 
					this._checkAllButton.Dock = System.Windows.Forms.DockStyle.Right;
					this._checkAllButton.Location = new System.Drawing.Point(276, 291);
					this._checkAllButton.Name = "_checkAllButton";
					this._checkAllButton.Size = new System.Drawing.Size(100, 23);
					this._checkAllButton.TabIndex = 0;
					this._checkAllButton.Text = "checkAll";
					this._checkAllButton.UseVisualStyleBackColor = true;
					this._checkAllButton.Click += new System.EventHandler(this._checkAllButton_Click);
					// 
					// _uncheckAllButton
					// 
					this._uncheckAllButton.Dock = System.Windows.Forms.DockStyle.Right;
					this._uncheckAllButton.Location = new System.Drawing.Point(276, 291);
					this._uncheckAllButton.Name = "_uncheckAllButton";
					this._uncheckAllButton.Size = new System.Drawing.Size(100, 23);
					this._uncheckAllButton.TabIndex = 0;
					this._uncheckAllButton.Text = "uncheckAll";
					this._uncheckAllButton.UseVisualStyleBackColor = true;
					this._uncheckAllButton.Click += new System.EventHandler(this._uncheckAllButton_Click);
					// 
					// _columnOrderFlowContainer
					// 
					this._columnOrderFlowContainer.AllowDrop = true;
					this._columnOrderFlowContainer.AutoScroll = true;
					this._columnOrderFlowContainer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
					this._columnOrderFlowContainer.Dock = System.Windows.Forms.DockStyle.Fill;
					this._columnOrderFlowContainer.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
					this._columnOrderFlowContainer.Location = new System.Drawing.Point(3, 27);
					this._columnOrderFlowContainer.Name = "_columnOrderFlowContainer";
					this._columnOrderFlowContainer.Size = new System.Drawing.Size(373, 258);
					this._columnOrderFlowContainer.TabIndex = 1;
					this._columnOrderFlowContainer.WrapContents = false;
					// 
					// _enabledCheckbox
					// 
					this._enabledCheckbox.AutoSize = true;
					this._enabledCheckbox.Location = new System.Drawing.Point(3, 3);
					this._enabledCheckbox.Name = "_enabledCheckbox";
					this._enabledCheckbox.Size = new System.Drawing.Size(160, 17);
					this._enabledCheckbox.TabIndex = 2;
					this._enabledCheckbox.Text = "tabularEnableColumnDisplay";
					this._enabledCheckbox.UseVisualStyleBackColor = true;
					this._enabledCheckbox.CheckedChanged += new System.EventHandler(this.UpdateColumnOrderEnabledness);
					// 
					// ColumnOrderControl
					// 
					this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
					this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
					this.Controls.Add(this.tableLayoutPanel);
					this.Name = "ColumnOrderControl";
					this.Size = new System.Drawing.Size(379, 317);
					this.tableLayoutPanel.ResumeLayout(false);
					this.tableLayoutPanel.PerformLayout();
					this.ResumeLayout(false);

				}

				#endregion
				private TableLayoutPanel tableLayoutPanel;
				private Panel _buttonPanel;
				private Button _resetButton;
				private Button _checkAllButton;
				private Button _uncheckAllButton;
				private ColumnOrderFlowContainer _columnOrderFlowContainer;
				private CheckBox _enabledCheckbox;
    }
}
