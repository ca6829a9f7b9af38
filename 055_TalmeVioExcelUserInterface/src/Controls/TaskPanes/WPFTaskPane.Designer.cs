using System.Windows.Forms.Integration;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    partial class WPFTaskPane
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._host = new System.Windows.Forms.Integration.ElementHost();
            this.SuspendLayout();
            // 
            // _host
            // 
            this._host.Dock = System.Windows.Forms.DockStyle.Fill;
            this._host.Location = new System.Drawing.Point(0, 0);
            this._host.Name = "_host";
            this._host.Size = new System.Drawing.Size(150, 150);
            this._host.TabIndex = 0;
            this._host.Text = "elementHost1";
            this._host.Child = null;
            // 
            // WPFTaskPane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._host);
            this.Name = "WPFTaskPane";
            this.ResumeLayout(false);
        }
        #endregion

        private System.Windows.Forms.Integration.ElementHost _host;
    }
}
