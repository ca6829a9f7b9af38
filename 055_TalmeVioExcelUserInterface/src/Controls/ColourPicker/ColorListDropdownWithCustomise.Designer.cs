using System;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using System.ComponentModel;
using System.Drawing;
using AnchorStyles = System.Windows.Forms.AnchorStyles;

namespace TalmeVio.Excel.UserInterface.Controls.ColourPicker
{
    public partial class ColorListDropdownWithCustomise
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
      this.btnColourCustomise = new System.Windows.Forms.Button();
      this.colorList = new TalmeVio.Excel.UserInterface.Controls.ColourPicker.ColorListDropdown();
      this.SuspendLayout();
      // 
      // btnColourCustomise
      // 
      this.btnColourCustomise.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Right));
      this.btnColourCustomise.Location = new System.Drawing.Point(127, 0);
      this.btnColourCustomise.Name = "btnColourCustomise";
      this.btnColourCustomise.Size = new System.Drawing.Size(24, 21);
      this.btnColourCustomise.TabIndex = 1;
      this.btnColourCustomise.Text = "...";
      this.btnColourCustomise.UseVisualStyleBackColor = true;
      this.btnColourCustomise.Click += new System.EventHandler(this.btnColourCustomise_Click);
      // 
      // colorList
      // 
      this.colorList.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right));
      this.colorList.DrawMode = DrawMode.OwnerDrawFixed;
      this.colorList.DropDownStyle = ComboBoxStyle.DropDownList;
      this.colorList.FormattingEnabled = true;
      this.colorList.Location = new System.Drawing.Point(0, 0);
      this.colorList.Name = "colorList";
      this.colorList.Size = new System.Drawing.Size(124, 21);
      this.colorList.TabIndex = 0;
      this.colorList.SelectedIndexChanged += new System.EventHandler(this.colorList_SelectedIndexChanged);
      // 
      // ColorListDropdownWithCustomise
      // 
      this.Controls.Add(this.btnColourCustomise);
      this.Controls.Add(this.colorList);
      this.Name = "ColorListDropdownWithCustomise";
      this.Size = new System.Drawing.Size(151, 21);
      this.ResumeLayout(false);

        }
        #endregion

        private ColorListDropdown colorList;
        private System.Windows.Forms.Button btnColourCustomise;
    }
}
