/*
 * Shows a Vue-based dialog for propagating a report across sheets, driven by a
 * PropagateVueController. Init creates the controller, sets up the Vue control, and then listens
 * for the controller's OK and Cancel events, which set DialogResult. The public properties read
 * the user's choices straight from the controller, so they can only be used after Init has created
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
	/// <summary>
	/// Interaction logic for PropagateAcrossSheets.xaml
	/// </summary>
	public partial class PropagateAcrossSheets : VueWindow, IPropagateAcrossSheets
	{
		ApplicationContext _ctx;
		private PropagateVueController Controller;
		public PropagateAcrossSheets(ApplicationContext ctx)
			: base()
		{
			InitializeComponent();
			_ctx = ctx;
		}

		public async void Init(TalmeVio.Model.Workbook book, Report report, Dimension defaultDim)
		{
			Controller = new PropagateVueController(_ctx, book, report, defaultDim);
			await _vuecontrol.Setup(Controller);

			Controller.OK += Controller_OK;
			Controller.Cancel += Controller_Cancel;
		}

		private void Controller_Cancel(object sender, EventArgs e)
		{
			DialogResult = false;
		}

		private void Controller_OK(object sender, EventArgs e)
		{
			
			bool? output = true;

			// More than ten members asks for confirmation. With 12 members the prompt appears: Yes
			// keeps true, No gives null and Cancel gives false. With 10 or fewer members, true is
			// set without asking.
			if (MemberList.Count > 10)
			{
				System.Windows.Forms.DialogResult result = MessageBox.Show(string.Format(TalmeVio.Resources.TextResources.GetString("propWarning"), MemberList.Count), System.Windows.Forms.MessageBoxButtons.YesNoCancel);
				if (result == System.Windows.Forms.DialogResult.No)
				    output = null;
				if (result == System.Windows.Forms.DialogResult.Cancel)
					output = false;
			}

			DialogResult = output;
		}



		public string Dimension => Controller.Dimension;
		public List<string> MemberList => Controller.MemberList;
		public bool AsValues => Controller.AsValues;
		public bool KeepGridsActive => Controller.KeepGridsActive;
		public bool MoveGridRanges => Controller.MoveGridRanges;
		public bool NewWorkbook => Controller.NewWorkbook;
	}
}
