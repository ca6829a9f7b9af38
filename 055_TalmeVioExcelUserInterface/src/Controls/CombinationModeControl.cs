/*
 * Shows a small drop-down button that displays and edits the combination mode of either a
 * SetFunction or a MemberSet, whichever object the constructor receives. Picking And, Or or Not
 * from the menu calls SetMode, which writes the mode into the bound object and then calls
 * UpdateControl to show the matching icon from imgModes. When a MemberSet is held it is used;
 * otherwise the SetFunction is read and written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Forms;
using Autofac;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class CombinationModeControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Each constructor sets one of these two and leaves the other null, and the null check on
        /// m_oMemberSet decides which object is read and written.
        /// </summary>
        SetFunction m_oSetFunction;
        MemberSet m_oMemberSet;

        private System.Windows.Forms.Panel panel1;
        private BaseToolStrip toolItems;
        private System.Windows.Forms.ToolStripDropDownButton butMode;
        private System.Windows.Forms.ToolStripMenuItem mnuAnd;
        private System.Windows.Forms.ToolStripMenuItem mnuOr;
        private System.Windows.Forms.ToolStripMenuItem mnuNot;
        private System.Windows.Forms.ImageList imgModes;
        private System.ComponentModel.IContainer components = null;

        #region Constructor
        public CombinationModeControl(SetFunction oSetFunction)
        {
            // InitializeComponent has to run before UpdateControl, because UpdateControl reads
            // butMode and imgModes, which it creates.
            InitializeComponent();
            TalmeVio.Excel.UserInterface.Forms.BaseForm.UpdateControls(this.Controls);

            m_oSetFunction = oSetFunction;

            UpdateControl();
        }

        public CombinationModeControl(MemberSet oMemberSet)
        {
            InitializeComponent();
            TalmeVio.Excel.UserInterface.Forms.BaseForm.UpdateControls(this.Controls);

            m_oMemberSet = oMemberSet;

            UpdateControl();
        }

        #endregion // Constructor

        #region Methods
        private void UpdateControl()
        {
            SetFunctionCombinationModes oMode;

            if (m_oMemberSet != null)
                oMode = m_oMemberSet.CombinationMode;
            else
                oMode = m_oSetFunction.CombinationMode;

            // The image index follows the keys given in InitializeComponent: Intersection uses 0
            // (logic_and.png), Union uses 2 (logic_or.png) and Exclude uses 1 (logic_not.png). Any
            // other value leaves the current image as it is.
            switch (oMode)
            {
                case SetFunctionCombinationModes.Intersection:
                    butMode.Image = imgModes.Images[0];
                    break;
                case SetFunctionCombinationModes.Union:
                    butMode.Image = imgModes.Images[2];
                    break;
                case SetFunctionCombinationModes.Exclude:
                    butMode.Image = imgModes.Images[1];
                    break;
            }
        }
		#endregion // Methods

		#region Events
		private void toolStripSplitButton1_ButtonClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The mode is stored in the bound object before the refresh, so the icon is read back from
        /// the stored value and not from the menu click.
        /// </summary>
        private void SetMode(SetFunctionCombinationModes oMode)
        {
            if (m_oMemberSet != null)
            {
                m_oMemberSet.CombinationMode = oMode;
            }
            else
            {
                m_oSetFunction.CombinationMode = oMode;
            }

            UpdateControl();
        }

        private void mnuAnd_Click(object sender, EventArgs e)
        {
            SetMode(SetFunctionCombinationModes.Intersection);
        }

        private void mnuOr_Click(object sender, EventArgs e)
        {
            SetMode(SetFunctionCombinationModes.Union);
        }

        private void mnuNot_Click(object sender, EventArgs e)
        {
            SetMode(SetFunctionCombinationModes.Exclude);
        }

        #endregion // Events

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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CombinationModeControl));
            this.panel1 = new System.Windows.Forms.Panel();
            this.toolItems = new BaseToolStrip();
            this.butMode = new System.Windows.Forms.ToolStripDropDownButton();
            this.mnuAnd = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuOr = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuNot = new System.Windows.Forms.ToolStripMenuItem();
            this.imgModes = new System.Windows.Forms.ImageList(this.components);
            this.panel1.SuspendLayout();
            this.toolItems.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.toolItems);
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(40, 31);
            this.panel1.TabIndex = 3;
            // 
            // toolItems
            // 
            this.toolItems.AllowDrop = true;
            this.toolItems.AllowMerge = false;
            this.toolItems.CanOverflow = false;
            this.toolItems.Dock = System.Windows.Forms.DockStyle.Fill;
            this.toolItems.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolItems.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.butMode});
            this.toolItems.Location = new System.Drawing.Point(0, 0);
            this.toolItems.Name = "toolItems";
            this.toolItems.Size = new System.Drawing.Size(38, 29);
            this.toolItems.TabIndex = 1;
            this.toolItems.Text = "toolStrip1";
            // 
            // butMode
            // 
            this.butMode.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butMode.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuOr,
            this.mnuAnd,
            this.mnuNot});
            this.butMode.Image = ((System.Drawing.Image)(resources.GetObject("butMode.Image")));
            this.butMode.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.butMode.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.butMode.Name = "butMode";
            this.butMode.Size = new System.Drawing.Size(37, 26);
            // 
            // mnuAnd
            // 
            this.mnuAnd.Image = ((System.Drawing.Image)(resources.GetObject("mnuAnd.Image")));
            this.mnuAnd.Name = "mnuAnd";
            this.mnuAnd.Size = new System.Drawing.Size(152, 22);
            this.mnuAnd.Text = "setModeAnd";
            this.mnuAnd.Click += new System.EventHandler(this.mnuAnd_Click);
            // 
            // mnuOr
            // 
            this.mnuOr.Image = ((System.Drawing.Image)(resources.GetObject("mnuOr.Image")));
            this.mnuOr.Name = "mnuOr";
            this.mnuOr.Size = new System.Drawing.Size(152, 22);
            this.mnuOr.Text = "setModeOr";
            this.mnuOr.Click += new System.EventHandler(this.mnuOr_Click);
            // 
            // mnuNot
            // 
            this.mnuNot.Image = ((System.Drawing.Image)(resources.GetObject("mnuNot.Image")));
            this.mnuNot.Name = "mnuNot";
            this.mnuNot.Size = new System.Drawing.Size(152, 22);
            this.mnuNot.Text = "setModeNot";
            this.mnuNot.Click += new System.EventHandler(this.mnuNot_Click);
            // 
            // imgModes
            // 
            this.imgModes.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgModes.ImageStream")));
            this.imgModes.TransparentColor = System.Drawing.Color.Transparent;
            this.imgModes.Images.SetKeyName(0, "logic_and.png");
            this.imgModes.Images.SetKeyName(1, "logic_not.png");
            this.imgModes.Images.SetKeyName(2, "logic_or.png");
            // 
            // CombinationModeControl
            // 
            this.Controls.Add(this.panel1);
            this.Name = "CombinationModeControl";
            this.Size = new System.Drawing.Size(47, 38);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.toolItems.ResumeLayout(false);
            this.toolItems.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
