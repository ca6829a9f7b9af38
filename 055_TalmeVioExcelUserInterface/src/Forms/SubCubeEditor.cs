/*
 * Lets the user edit the dimension selections of a report's user sub cube in a modal dialog. The
 * constructor resolves the shared ApplicationContext, and SetOlapContext must be called before the
 * dialog is shown. That call builds a ReportController for the report, binds the slice control to
 * the workbook set and the report's connection, and preloads any existing selections. Pressing OK
 * writes the control's slice back into the sub cube, creating the sub cube first if none exists.
 * The IForm members forward to the underlying Form methods.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

using Autofac;

using IForm = TalmeVio.ViewModel.Forms.IForm;
using ApplicationContext = TalmeVio.ViewModel.ApplicationContext;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Dialog editor for user sub cubes.
	/// </summary>
	public class SubCubeEditor : BaseForm, ISubCubeEditor
	{
		protected override string HelpUrl => "https://help.product.example/sub-cubes-95e7e5dc-4661-4720-912a-ce9ad285809e";

		#region Private Attributes
		private ApplicationContext _ctx;
		private Report _rep;
		#endregion

		private ReportController _ctrl;

		private Button ok;
		private Button cancel;
		private SliceControl sliceControl1;
		private string _xml;
		private System.ComponentModel.IContainer components = null;

		public SubCubeEditor()
		{
			InitializeComponent();
			_ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
			UpdateForm(this);
		}

		/// <summary>
		/// Must run before ok_Click because _ctrl is only assigned here. When the report has no
		/// user sub cube yet, the control keeps whatever slice InitSlice gave it.
		/// </summary>
		public void SetOlapContext(Report Report)
		{
			_rep = Report;

			_ctrl = new ReportController(_ctx.DataEngine, _rep);

			SubCube sc = _ctrl.GetUserSubCube();
			_xml = sc?.Xml;

			sliceControl1.InitSlice(ServiceProvider.Current.GetInstance<WorkbookSet>(),
								_rep.Connection);

			if (sc != null)
			{
				sliceControl1.Slice = sc.Selections.Dimensions;
			}
		}

		#region IForm Members

		/// <summary>
		/// Returns true only for DialogResult.OK, so Cancel or closing the window gives false and
		/// never null.
		/// </summary>
		bool? IForm.ShowDialog()
		{
			return ShowDialog() == DialogResult.OK;
		}

		#endregion
		
		/// <summary>
		/// Runs before the dialog closes, since the button's DialogResult is OK. The dimension list
		/// is cleared and then refilled so that selections removed in the control don't survive.
		/// </summary>
		private void ok_Click(object sender, EventArgs e)
		{
			SubCube sc = _ctrl.GetUserSubCube();

			if (sc == null)
			{
				sc = new SubCube();

				_ctrl.AddUserSubCube(sc);
			}

			sc.Selections.Dimensions.Clear();
			sc.Selections.Dimensions.AddRange(sliceControl1.Slice);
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
			this.ok = new System.Windows.Forms.Button();
			this.cancel = new System.Windows.Forms.Button();
			this.sliceControl1 = new TalmeVio.Excel.UserInterface.Controls.SliceControl();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 312);
			// 
			// ok
			// 
			this.ok.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
			this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.ok.Location = new System.Drawing.Point(436, 312);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(75, 23);
			this.ok.TabIndex = 100000;
			this.ok.Text = "OK";
			this.ok.UseVisualStyleBackColor = true;
			this.ok.Click += new System.EventHandler(this.ok_Click);
			// 
			// cancel
			// 
			this.cancel.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
			this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel.Location = new System.Drawing.Point(517, 312);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(75, 23);
			this.cancel.TabIndex = 100001;
			this.cancel.Text = "Cancel";
			this.cancel.UseVisualStyleBackColor = true;
			// 
			// sliceControl1
			// 
			this.sliceControl1.AllowEditingDimensionality = true;
			this.sliceControl1.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
			this.sliceControl1.HideRangeSelector = false;
			this.sliceControl1.Location = new System.Drawing.Point(12, 12);
			this.sliceControl1.Name = "sliceControl1";
			this.sliceControl1.Size = new System.Drawing.Size(580, 294);
			this.sliceControl1.TabIndex = 100002;
			// 
			// SubCubeEditor
			// 
			this.AcceptButton = ok;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = cancel;
			this.ClientSize = new System.Drawing.Size(604, 347);
			this.Controls.Add(this.sliceControl1);
			this.Controls.Add(this.cancel);
			this.Controls.Add(this.ok);
			this.Name = "SubCubeEditor";
			this.Text = "SubCubeEditor";
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.ok, 0);
			this.Controls.SetChildIndex(this.cancel, 0);
			this.Controls.SetChildIndex(this.sliceControl1, 0);
			this.ResumeLayout(false);
		}
		#endregion

		#region Wrapping

		/// <summary>
		/// The explicit implementation routes IForm subscribers to the Form's own Closed event.
		/// </summary>
		event EventHandler IForm.Closed
		{
			add => Closed += value;
			remove => Closed -= value;
		}

		void IForm.Close()
		{
			Close();
		}

		void IForm.Hide()
		{
			Hide();
		}

		void IForm.Show()
		{
			Show();
		}
		#endregion
	}
}
