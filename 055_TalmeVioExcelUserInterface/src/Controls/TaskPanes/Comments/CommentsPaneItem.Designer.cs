namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes.Comments
{
    partial class CommentsPaneItem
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
            this.components = new System.ComponentModel.Container();
            this.picUser = new System.Windows.Forms.PictureBox();
            this.lblWho = new System.Windows.Forms.Label();
            this.lblWhen = new System.Windows.Forms.Label();
            this.txtComment = new RichTextLabel(this.components);
            this.lblWorksheet = new System.Windows.Forms.Label();
            this.lblParameters = new System.Windows.Forms.LinkLabel();
            this.lblDelete = new System.Windows.Forms.LinkLabel();
            ((System.ComponentModel.ISupportInitialize)(this.picUser)).BeginInit();
            this.SuspendLayout();
            // 
            // picUser
            // 
            this.picUser.Location = new System.Drawing.Point(4, 4);
            this.picUser.Name = "picUser";
            this.picUser.Size = new System.Drawing.Size(51, 54);
            this.picUser.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picUser.TabIndex = 0;
            this.picUser.TabStop = false;
            // 
            // lblWho
            // 
            this.lblWho.AutoSize = true;
            this.lblWho.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblWho.ForeColor = System.Drawing.Color.Black;
            this.lblWho.Location = new System.Drawing.Point(64, 3);
            this.lblWho.Name = "lblWho";
            this.lblWho.Size = new System.Drawing.Size(42, 19);
            this.lblWho.TabIndex = 1;
            this.lblWho.Text = "Who";
            // 
            // lblWhen
            // 
            this.lblWhen.AutoSize = true;
            this.lblWhen.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblWhen.ForeColor = System.Drawing.Color.SlateGray;
            this.lblWhen.Location = new System.Drawing.Point(103, 5);
            this.lblWhen.Name = "lblWhen";
            this.lblWhen.Size = new System.Drawing.Size(39, 15);
            this.lblWhen.TabIndex = 2;
            this.lblWhen.Text = "When";
            // 
            // txtComment
            // 
            this.txtComment.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtComment.BackColor = System.Drawing.Color.White;
            this.txtComment.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtComment.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtComment.GetFocus = null;
            this.txtComment.Location = new System.Drawing.Point(64, 23);
            this.txtComment.Name = "txtComment";
            this.txtComment.ReadOnly = true;
            this.txtComment.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.txtComment.Size = new System.Drawing.Size(441, 59);
            this.txtComment.TabIndex = 3;
            this.txtComment.TabStop = false;
            this.txtComment.Text = "";
            // 
            // lblWorksheet
            // 
            this.lblWorksheet.AutoSize = true;
            this.lblWorksheet.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblWorksheet.Location = new System.Drawing.Point(64, 89);
            this.lblWorksheet.Name = "lblWorksheet";
            this.lblWorksheet.Size = new System.Drawing.Size(65, 15);
            this.lblWorksheet.TabIndex = 4;
            this.lblWorksheet.Text = "Worksheet";
            // 
            // lblParameters
            // 
            this.lblParameters.AutoSize = true;
            this.lblParameters.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblParameters.Location = new System.Drawing.Point(64, 106);
            this.lblParameters.Name = "lblParameters";
            this.lblParameters.Size = new System.Drawing.Size(70, 15);
            this.lblParameters.TabIndex = 5;
            this.lblParameters.TabStop = true;
            this.lblParameters.Text = "Parameters";
            this.lblParameters.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblParameters_LinkClicked);
            // 
            // lblDelete
            // 
            this.lblDelete.AutoSize = true;
            this.lblDelete.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDelete.Location = new System.Drawing.Point(140, 106);
            this.lblDelete.Name = "lblDelete";
            this.lblDelete.Size = new System.Drawing.Size(41, 15);
            this.lblDelete.TabIndex = 6;
            this.lblDelete.TabStop = true;
            this.lblDelete.Text = "Delete";
            this.lblDelete.Visible = false;
            this.lblDelete.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblDelete_LinkClicked);
            // 
            // CommentsPaneItem
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.lblDelete);
            this.Controls.Add(this.lblParameters);
            this.Controls.Add(this.lblWorksheet);
            this.Controls.Add(this.txtComment);
            this.Controls.Add(this.lblWhen);
            this.Controls.Add(this.lblWho);
            this.Controls.Add(this.picUser);
            this.Name = "CommentsPaneItem";
            this.Size = new System.Drawing.Size(505, 125);
            this.ClientSizeChanged += new System.EventHandler(this.CommentsPaneItem_ClientSizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.picUser)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox picUser;
        private System.Windows.Forms.Label lblWho;
        private System.Windows.Forms.Label lblWhen;
        private RichTextLabel txtComment;
        private System.Windows.Forms.Label lblWorksheet;
        private System.Windows.Forms.LinkLabel lblParameters;
        private System.Windows.Forms.LinkLabel lblDelete;
    }
}
