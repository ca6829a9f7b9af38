/*
 * Dialog asking for the password of a protected workbook, or of a sheet within it, during
 * conversion. The caller reads `Password` after the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Forms
{
  public class ConversionPasswordPrompt : BaseForm
  {
    private Label lblPrompt;
    private TextBox txtPassword;
    private Button butCancel;
    private Button butOK;

    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Returns the text box contents as typed, and is empty if nothing was entered.
    /// </summary>
    public string Password
    {
      get { return txtPassword.Text; }
    }

    public ConversionPasswordPrompt( string strWorkbook, string strSheet )
    {
      InitializeComponent();

      UpdateForm(this);

      // The message names the sheet only when a sheet name is given; otherwise only the workbook
      // appears.
      if ( !String.IsNullOrEmpty( strSheet ) )
      {
        lblPrompt.Text = String.Format( TextResources.GetString("conversionPasswordProtectedSheet"), strWorkbook, strSheet );
      }
      else
      {
        lblPrompt.Text = String.Format( TextResources.GetString("conversionPasswordProtected"), strWorkbook );
      }

    }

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
      this.lblPrompt = new Label();
      this.txtPassword = new TextBox();
      this.butCancel = new Button();
      this.butOK = new Button();
      this.SuspendLayout();
      // 
      // butBaseHelp
      // 
      this.butBaseHelp.Location = new Point(3, 89);
      // 
      // lblPrompt
      // 
      this.lblPrompt.Location = new Point(25, 13);
      this.lblPrompt.Name = "lblPrompt";
      this.lblPrompt.Size = new Size(416, 47);
      this.lblPrompt.TabIndex = 0;
      this.lblPrompt.Text = "conversionPasswordProtected";
      // 
      // txtPassword
      // 
      this.txtPassword.Location = new Point(28, 63);
      this.txtPassword.Name = "txtPassword";
      this.txtPassword.PasswordChar = '*';
      this.txtPassword.Size = new Size(413, 20);
      this.txtPassword.TabIndex = 1;
      // 
      // butCancel
      // 
      this.butCancel.DialogResult = DialogResult.Cancel;
      this.butCancel.Location = new Point(366, 89);
      this.butCancel.Name = "butCancel";
      this.butCancel.Size = new Size(75, 23);
      this.butCancel.TabIndex = 3;
      this.butCancel.Text = "Cancel";
      this.butCancel.UseVisualStyleBackColor = true;
      // 
      // butOK
      // 
      this.butOK.DialogResult = DialogResult.OK;
      this.butOK.Location = new Point(285, 89);
      this.butOK.Name = "butOK";
      this.butOK.Size = new Size(75, 23);
      this.butOK.TabIndex = 2;
      this.butOK.Text = "OK";
      this.butOK.UseVisualStyleBackColor = true;
      // 
      // ConversionPasswordPrompt
      // 
      this.AcceptButton = this.butOK;
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.ClientSize = new Size(453, 116);
      this.Controls.Add(this.butOK);
      this.Controls.Add(this.butCancel);
      this.Controls.Add(this.txtPassword);
      this.Controls.Add(this.lblPrompt);
      this.Name = "ConversionPasswordPrompt";
      this.Text = "ConversionPasswordPrompt";
      this.Controls.SetChildIndex(this.butBaseHelp, 0);
      this.Controls.SetChildIndex(this.lblPrompt, 0);
      this.Controls.SetChildIndex(this.txtPassword, 0);
      this.Controls.SetChildIndex(this.butCancel, 0);
      this.Controls.SetChildIndex(this.butOK, 0);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

  }
}
