namespace TalmeVio.Excel.UserInterface.Controls.ColourPicker
{
    partial class GradientPicker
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
      this.btnGradient = new System.Windows.Forms.Button();
      this.picGradient = new System.Windows.Forms.PictureBox();
      ((System.ComponentModel.ISupportInitialize) (this.picGradient)).BeginInit();
      this.SuspendLayout();
      // 
      // btnGradient
      // 
      this.btnGradient.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnGradient.Location = new System.Drawing.Point(107, 1);
      this.btnGradient.Name = "btnGradient";
      this.btnGradient.Size = new System.Drawing.Size(24, 23);
      this.btnGradient.TabIndex = 4;
      this.btnGradient.Text = "...";
      this.btnGradient.UseVisualStyleBackColor = true;
      this.btnGradient.Click += new System.EventHandler(this.btnGradient_Click);
      // 
      // picGradient
      // 
      this.picGradient.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      this.picGradient.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.picGradient.Location = new System.Drawing.Point(0, 1);
      this.picGradient.Name = "picGradient";
      this.picGradient.Size = new System.Drawing.Size(104, 23);
      this.picGradient.TabIndex = 5;
      this.picGradient.TabStop = false;
      // 
      // GradientPicker
      // 
      this.Controls.Add(this.btnGradient);
      this.Controls.Add(this.picGradient);
      this.Name = "GradientPicker";
      this.Size = new System.Drawing.Size(131, 25);
      ((System.ComponentModel.ISupportInitialize) (this.picGradient)).EndInit();
      this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button btnGradient;
        private System.Windows.Forms.PictureBox picGradient;
    }
}
