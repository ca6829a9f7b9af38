using TalmeVio.Excel.UserInterface.Vue;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
	using System.Threading.Tasks;
	using System.Windows;
	using TalmeVio.SpreadsheetFunctions;
	using TalmeVio.SpreadsheetFunctions.Client;

	/// <summary>
	/// Interaction logic for VueScheduleOverview.xaml
	/// </summary>
	public partial class VueScheduleOverview : VueWindow, IVueScheduleOverview
	{
		ApplicationContext _ctx;
		public VueScheduleOverview(ApplicationContext ctx) : base()
		{
			_ctx = ctx;
			InitializeComponent();
			// The view model is supplied at construction here, unlike the sibling forms that pass
			// null and set it in Init.
			WindowBase.InitialiseWindow(this, new TalmeVio.ViewModel.ManageSchedulesViewModel(ctx));
			// Web view setup is deferred until after the window has loaded instead of running in
			// the constructor.
			PostLoadAsync = VueSchedules_Loaded;
		}

		
		private async Task VueSchedules_Loaded()
		{
			// connect to vue
			var vCtrl = new ScheduleVueController(_ctx, ViewModel);
			await _vuecontrol.Setup(vCtrl);
		}

		/// <summary>
		/// Convenience property for allowing the ViewModel property for this window to be accessed in a strongly typed manner...
		/// </summary>
		public ManageSchedulesViewModel ViewModel => DataContext as ManageSchedulesViewModel;

		/// <summary>
		/// These properties read through ViewModel and fail if DataContext is not a
		/// ManageSchedulesViewModel.
		/// </summary>
		public bool ShowOldForm => ViewModel.ShowOldForm;
		/// <summary>
		/// Web address of where the scheduling idb app is served from:
		/// </summary>
		public string WebServer => ViewModel.Repository.ServerAddress;
	}
}
