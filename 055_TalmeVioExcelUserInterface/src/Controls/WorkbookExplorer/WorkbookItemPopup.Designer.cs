namespace TalmeVio.Excel.UserInterface.Controls.WorkbookExplorer
{
    partial class WorkbookItemPopup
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
            this.components = new System.ComponentModel.Container();
            this.panelMain = new RoundedPanel(this.components);
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabGridOverview = new System.Windows.Forms.TabPage();
            this.linkEditGrid = new System.Windows.Forms.LinkLabel();
            this.picGrid = new System.Windows.Forms.PictureBox();
            this.tabSlicerOverview = new System.Windows.Forms.TabPage();
            this.picSlicer = new System.Windows.Forms.PictureBox();
            this.linkEditSlicer = new System.Windows.Forms.LinkLabel();
            this.panelMain.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabGridOverview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picGrid)).BeginInit();
            this.tabSlicerOverview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picSlicer)).BeginInit();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 222);
            // 
            // panelMain
            // 
            this.panelMain.BorderColor = System.Drawing.Color.SlateGray;
            this.panelMain.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.panelMain.Controls.Add(this.tabControl1);
            this.panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelMain.DrawBorder = true;
            this.panelMain.Location = new System.Drawing.Point(0, 0);
            this.panelMain.Name = "panelMain";
            this.panelMain.Padding = new System.Windows.Forms.Padding(3);
            this.panelMain.Size = new System.Drawing.Size(446, 249);
            this.panelMain.TabIndex = 100000;
            this.panelMain.Title = "label1";
            this.panelMain.TitleIndented = false;
            this.panelMain.TitleVisible = true;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabGridOverview);
            this.tabControl1.Controls.Add(this.tabSlicerOverview);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(3, 23);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(440, 223);
            this.tabControl1.TabIndex = 1;
            // 
            // tabGridOverview
            // 
            this.tabGridOverview.Controls.Add(this.linkEditGrid);
            this.tabGridOverview.Controls.Add(this.picGrid);
            this.tabGridOverview.Location = new System.Drawing.Point(4, 22);
            this.tabGridOverview.Name = "tabGridOverview";
            this.tabGridOverview.Padding = new System.Windows.Forms.Padding(3);
            this.tabGridOverview.Size = new System.Drawing.Size(432, 197);
            this.tabGridOverview.TabIndex = 0;
            this.tabGridOverview.Text = "wbExplorerGridOverview";
            this.tabGridOverview.UseVisualStyleBackColor = true;
            // 
            // linkEditGrid
            // 
            this.linkEditGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.linkEditGrid.AutoSize = true;
            this.linkEditGrid.Location = new System.Drawing.Point(7, 181);
            this.linkEditGrid.Name = "linkEditGrid";
            this.linkEditGrid.Size = new System.Drawing.Size(96, 13);
            this.linkEditGrid.TabIndex = 1;
            this.linkEditGrid.TabStop = true;
            this.linkEditGrid.Text = "wbExplorerEditGrid";
            // 
            // picGrid
            // 
            this.picGrid.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.picGrid.Location = new System.Drawing.Point(7, 7);
            this.picGrid.Name = "picGrid";
            this.picGrid.Size = new System.Drawing.Size(182, 166);
            this.picGrid.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picGrid.TabIndex = 0;
            this.picGrid.TabStop = false;
            // 
            // tabSlicerOverview
            // 
            this.tabSlicerOverview.Controls.Add(this.picSlicer);
            this.tabSlicerOverview.Controls.Add(this.linkEditSlicer);
            this.tabSlicerOverview.Location = new System.Drawing.Point(4, 22);
            this.tabSlicerOverview.Name = "tabSlicerOverview";
            this.tabSlicerOverview.Padding = new System.Windows.Forms.Padding(3);
            this.tabSlicerOverview.Size = new System.Drawing.Size(432, 197);
            this.tabSlicerOverview.TabIndex = 1;
            this.tabSlicerOverview.Text = "wbExplorerSlicerOverview";
            this.tabSlicerOverview.UseVisualStyleBackColor = true;
            // 
            // picSlicer
            // 
            this.picSlicer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.picSlicer.Location = new System.Drawing.Point(9, 12);
            this.picSlicer.Name = "picSlicer";
            this.picSlicer.Size = new System.Drawing.Size(417, 45);
            this.picSlicer.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picSlicer.TabIndex = 3;
            this.picSlicer.TabStop = false;
            // 
            // linkEditSlicer
            // 
            this.linkEditSlicer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.linkEditSlicer.AutoSize = true;
            this.linkEditSlicer.Location = new System.Drawing.Point(6, 181);
            this.linkEditSlicer.Name = "linkEditSlicer";
            this.linkEditSlicer.Size = new System.Drawing.Size(103, 13);
            this.linkEditSlicer.TabIndex = 2;
            this.linkEditSlicer.TabStop = true;
            this.linkEditSlicer.Text = "wbExplorerEditSlicer";
            // 
            // WorkbookItemPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(446, 249);
            this.ControlBox = false;
            this.Controls.Add(this.panelMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.HideHelpButton = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WorkbookItemPopup";
            this.ShowIcon = false;
            this.Text = "WorkbookItemPopup";
            this.Controls.SetChildIndex(this.panelMain, 0);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.panelMain.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabGridOverview.ResumeLayout(false);
            this.tabGridOverview.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picGrid)).EndInit();
            this.tabSlicerOverview.ResumeLayout(false);
            this.tabSlicerOverview.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picSlicer)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private RoundedPanel panelMain;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabGridOverview;
        private System.Windows.Forms.TabPage tabSlicerOverview;
        private System.Windows.Forms.LinkLabel linkEditGrid;
        private System.Windows.Forms.PictureBox picGrid;
        private System.Windows.Forms.PictureBox picSlicer;
        private System.Windows.Forms.LinkLabel linkEditSlicer;
    }
}
