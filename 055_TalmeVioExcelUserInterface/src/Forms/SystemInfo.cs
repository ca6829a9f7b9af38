/*
 * Builds a plain-text diagnostic report once in the constructor and shows it in a read-only
 * multiline text box, with a Copy button that puts it on the clipboard. GetInfo joins headed
 * sections: the add-in name and assembly version, the current local date and time, OS details from
 * Environment and CultureInfo, Excel application details with its add-ins, license details, and
 * the extension controller's debug text. All sections except the OS one read through the
 * WorkbookSet given to the constructor. Each helper returns its own block, so one section can
 * change without touching the others.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;

using TalmeVio.Excel.Model;
using TalmeVio.Resources;

using AddIn = Microsoft.Office.Interop.Excel.AddIn;
using Environment = System.Environment;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// A utility form for generating debug information.
	/// </summary>
	public class SystemInfo : BaseForm
	{
		protected override string HelpUrl => "https://help.product.example/information-functions-f2d8e8ed-f9d9-4317-ad44-b1af9f7a895f";

		#region Private attributes
		private WorkbookSet _wbs;
		#endregion

		private Button butOK;
		private Button butCopy;
		private TextBox txtInfo;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// The wbs argument must be stored before GetInfo runs, because several sections read _wbs.
		/// </summary>
		public SystemInfo(WorkbookSet wbs)
		{
			InitializeComponent();
			_wbs = wbs;

			txtInfo.Text = GetInfo();
		}

		/// <summary>
		/// Each helper's block already ends in a newline and AppendLine adds another, so the
		/// sections are separated by blank lines. The capacity of 1000 is only a starting size, and
		/// the builder grows as needed.
		/// </summary>
		private string GetInfo()
		{
			var sb = new System.Text.StringBuilder(1000);

			sb.AppendLine("***** " + TextResources.GetString("mnuAddinName") + " " + String.Format("Version {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));
			sb.AppendLine("***** " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
			sb.AppendLine("** SYSTEM INFO");
			sb.AppendLine(GetOSDetails());
			sb.AppendLine("** EXCEL INFO");
			sb.AppendLine(GetExcelDetails());
			sb.AppendLine("** LICENSE INFO");
			sb.AppendLine(GetLicenseDetails());
			sb.AppendLine("** EXTENSION INFO");
			sb.AppendLine(_wbs.ExtensionController.GetDebugInfo());
			
			return sb.ToString();
		}

		private string GetOSDetails()
		{
			var sb = new System.Text.StringBuilder(1000);

			sb.AppendLine("Platform=" + Environment.OSVersion.Platform);
			sb.AppendLine("Version=" + Environment.OSVersion.VersionString);
			sb.AppendLine("SP=" + Environment.OSVersion.ServicePack);
			sb.AppendLine("x64=" + Environment.Is64BitOperatingSystem);
			sb.AppendLine("x64 Process=" + Environment.Is64BitProcess);
			sb.AppendLine("Locale=" + CultureInfo.CurrentCulture.EnglishName);

			return sb.ToString();
		}

		/// <summary>
		/// Writes regular add-ins as "=name=installed flag" and COM add-ins as
		/// "=description=connect state". The COM collection is walked through dynamic, so its
		/// member lookups resolve at run time.
		/// </summary>
		private string GetExcelDetails()
		{
			var sb = new System.Text.StringBuilder(1000);

			sb.AppendLine("Excel Version=" + _wbs.Application.Version);
			sb.AppendLine("Excel Build=" + _wbs.Application.Build);
			sb.AppendLine("Path=" + _wbs.Application.Path);
			sb.AppendLine("OS=" + _wbs.Application.OperatingSystem);

			sb.AppendLine("Addins:");

			foreach (AddIn ai in _wbs.Application.AddIns)
			{
				sb.AppendLine("=" + ai.Name + "=" + ai.Installed);
			}

			sb.AppendLine("Com Addins:");

			foreach (dynamic ai in _wbs.Application.COMAddIns)
			{
				sb.AppendLine("=" + ai.Description + "=" + ai.Connect.ToString());
			}

			return sb.ToString();
		}

		/// <summary>
		/// Writes the evaluation and validity flags first, then one Key=Value line for each entry
		/// of the details dictionary, in its enumeration order.
		/// </summary>
		private string GetLicenseDetails()
		{
			var sb = new System.Text.StringBuilder(1000);

			var dict = _wbs.LicenseCheck.GetDetails();

			sb.AppendLine("IsEval=" + _wbs.LicenseCheck.IsEvaulation);
			sb.AppendLine("IsValid=" + _wbs.LicenseCheck.IsValid);

			foreach (var kvp in dict)
			{
				sb.AppendLine(kvp.Key + "=" + kvp.Value);
			}

			return sb.ToString();
		}


		/// <summary>
		/// Copies the whole text box content, not only a selection.
		/// </summary>
		private void butCopy_Click(object sender, EventArgs e)
		{
			Clipboard.SetText(txtInfo.Text);
		}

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
			this.butOK = new System.Windows.Forms.Button();
			this.butCopy = new System.Windows.Forms.Button();
			this.txtInfo = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 294);
			// 
			// butOK
			// 
			this.butOK.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
			this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.butOK.Location = new System.Drawing.Point(464, 294);
			this.butOK.Name = "butOK";
			this.butOK.Size = new System.Drawing.Size(75, 23);
			this.butOK.TabIndex = 100000;
			this.butOK.Text = "OK";
			this.butOK.UseVisualStyleBackColor = true;
			// 
			// butCopy
			// 
			this.butCopy.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left));
			this.butCopy.Location = new System.Drawing.Point(32, 294);
			this.butCopy.Name = "butCopy";
			this.butCopy.Size = new System.Drawing.Size(75, 23);
			this.butCopy.TabIndex = 100001;
			this.butCopy.Text = "Copy";
			this.butCopy.UseVisualStyleBackColor = true;
			this.butCopy.Click += new System.EventHandler(this.butCopy_Click);
			// 
			// txtInfo
			// 
			this.txtInfo.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
			this.txtInfo.Location = new System.Drawing.Point(13, 13);
			this.txtInfo.Multiline = true;
			this.txtInfo.Name = "txtInfo";
			this.txtInfo.ReadOnly = true;
			this.txtInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtInfo.Size = new System.Drawing.Size(526, 275);
			this.txtInfo.TabIndex = 100002;
			// 
			// SystemInfo
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(551, 321);
			this.Controls.Add(this.txtInfo);
			this.Controls.Add(this.butCopy);
			this.Controls.Add(this.butOK);
			this.Name = "SystemInfo";
			this.Text = "SystemInfo";
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.butOK, 0);
			this.Controls.SetChildIndex(this.butCopy, 0);
			this.Controls.SetChildIndex(this.txtInfo, 0);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
