namespace TalmeVio.Excel.UserInterface.Controls.ColourPicker
{
    partial class ColourPickerItem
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
            this.SuspendLayout();
            // 
            // ColourPickerItem
            // 
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Name = "ColourPickerItem";
            this.Size = new System.Drawing.Size(17, 15);
            this.Click += new System.EventHandler(this.ColourPickerItem_Click);
            this.DoubleClick += new System.EventHandler(this.ColourPickerItem_DoubleClick);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ColourPickerItem_MouseDown);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
