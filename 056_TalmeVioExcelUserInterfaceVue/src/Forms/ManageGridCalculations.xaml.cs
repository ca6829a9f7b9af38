/*
 * Hosts a Vue control in a window for editing a grid's client calculated members. The constructor
 * prepares the window with no view model. Init builds a GridCalculationsViewModel from the
 * calculations and grid, installs it, and then starts Setup, which binds a
 * GridCalculationsVueController to the Vue control.
 */
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.Calculations;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using TalmeVio.Excel.Model;
	using TalmeVio.Excel.UserInterface.Wpf;
	using TalmeVio.Resources;
	using TalmeVio.ViewModel.Interfaces;
	using TalmeVio.ViewModel.ViewModels;
	using ApplicationContext = TalmeVio.ViewModel.ApplicationContext;

	/// <summary>
	/// Interaction logic for ManageGridCalculations.xaml
	/// </summary>
	public partial class ManageGridCalculations : VueWindow, IManageGridCalculations
	{
		ApplicationContext _ctx;
		public ManageGridCalculations(ApplicationContext ctx)
		{
			InitializeComponent();
			_ctx = ctx;

			
			WindowBase.InitialiseWindow(this, null);

		}

		public GridCalculationsViewModel ViewModel => DataContext as GridCalculationsViewModel;


		public void Init(Data.ReportDefinition.ClientCalculatedMemberCollection calcs, TalmeVio.Model.Grid grid, TalmeVio.Model.WorkbookSet wbs)
		{
			var vm = new GridCalculationsViewModel(calcs, grid);

			WindowBase.InitialiseViewModel(this, vm);
			// Setup reads ViewModel from DataContext, so it runs only after the model is handed to
			// WindowBase. A workbook set of any other type reaches Setup as null through the as
			// cast.
			Setup(wbs as TalmeVio.Excel.Model.WorkbookSet);
		}

		/// <summary>
		/// This is async void and is not awaited, so Init returns before the Vue control finishes
		/// setting up.
		/// </summary>
		private async void Setup(TalmeVio.Excel.Model.WorkbookSet wbs)
		{
			// connect to vue
			var vCtrl = new GridCalculationsVueController(_ctx, ViewModel, wbs);
			await _vuecontrol.Setup(vCtrl);
		}
	}
}
