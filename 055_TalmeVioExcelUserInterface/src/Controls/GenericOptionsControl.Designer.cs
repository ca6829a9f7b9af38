namespace TalmeVio.Excel.UserInterface.Controls
{
    partial class GenericOptionsControl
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
            this.flowOptions = new System.Windows.Forms.FlowLayoutPanel();
            this.SuspendLayout();
            // 
            // flowOptions
            // 
            this.flowOptions.AutoSize = true;
            this.flowOptions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowOptions.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowOptions.Location = new System.Drawing.Point(3, 3);
            this.flowOptions.Name = "flowOptions";
            this.flowOptions.Size = new System.Drawing.Size(0, 0);
            this.flowOptions.TabIndex = 0;
            this.flowOptions.WrapContents = false;
            // 
            // GenericOptionsControl
            // 
            this.AutoScroll = true;
            this.Controls.Add(this.flowOptions);
            this.Name = "GenericOptionsControl";
            this.Size = new System.Drawing.Size(467, 250);
            this.ClientSizeChanged += new System.EventHandler(this.GenericOptionsControl_ClientSizeChanged);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flowOptions;



    }
}
