using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
	using TalmeVio.Data;
	using TalmeVio.Model;
	using TalmeVio.ViewModel.ViewModels;

	/// <summary>
	/// Interaction logic for VueBreakoutForm.xaml
	/// </summary>
	public partial class VueBreakoutForm : VueWindow, IVueBreakoutForm
	{
		private ApplicationContext _ctx;
		public VueBreakoutForm(ApplicationContext ctx) : base()
		{
			_ctx = ctx;
			InitializeComponent();
			WindowBase.InitialiseWindow(this, null);
		}

		public BreakoutViewModel ViewModel => DataContext as BreakoutViewModel;

		public void Init(TalmeVio.Model.Range destRange, Connection conn, Dimension defaultDim)
		{
			var vm = new BreakoutViewModel(_ctx, conn, destRange);
			// defaultDim must not be null; its unique name becomes the hierarchy the breakout
			// starts on.
			vm.Hierarchy = defaultDim.UniqueName;

			WindowBase.InitialiseViewModel(this, vm);

			// Setup is async void, so Init returns before the web view is connected.
			Setup(conn);
		}


		private async void Setup(Connection conn)
		{
			var vCtrl = new BreakoutVueController(_ctx,  new VueController(_ctx), ViewModel, conn);
			await _vuecontrol.Setup(vCtrl);
		}
	}
}
