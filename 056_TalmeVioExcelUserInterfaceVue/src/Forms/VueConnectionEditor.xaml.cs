using System.Windows;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Data.Sql;
using TalmeVio.ViewModel.ViewModels.Calculations;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
	using System.Threading.Tasks;
	using TalmeVio.Data;
	using TalmeVio.Data.Access;

	/// <summary>
	/// Interaction logic for VueConnectionEditor.xaml
	/// </summary>
	public partial class VueConnectionEditor : VueWindow, IVueConnectionManager
	{
		ApplicationContext _ctx;
		public VueConnectionEditor(ApplicationContext ctx) : base()
		{
			InitializeComponent();
			_ctx = ctx;

			
			// Subscribed before InitialiseWindow so the handler sees the first view model and
			// hooks its events.
			DataContextChanged += VueConnectionEditor_DataContextChanged;
			
			WindowBase.InitialiseWindow(this, new ConnectionCollectionViewModel(ctx));

		}

		private void VueConnectionEditor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var oldVM = e.OldValue as ConnectionCollectionViewModel;
			if (oldVM != null)
			{
				// Unhooking the old view model keeps a replaced one from still raising pivot
				// requests into this window.
				oldVM.AddPivotViewRequired -= CollectionVm_AddPivotViewRequired;
			}

			var newVM = e.NewValue as ConnectionCollectionViewModel;
			if (newVM != null)
			{
				newVM.AddPivotViewRequired += CollectionVm_AddPivotViewRequired;

				newVM.ActivateAction = Startup;
			}
		}

		private void CollectionVm_AddPivotViewRequired(object sender, TalmeVio.EventArgs<IConnection> e)
		{
			// A null result from the hook means no pivot database was created, so the connection
			// list is left as it was.
			if (VueDependencyInjection.OnUiHookEvent(this, "CreatePivotDB", new object[] { e.Data }) != null)
			{
				// pivotdb export returns a connection collection:
				SetConnections(_ctx.Workbook.Connections, _ctx.Workbook.RelationalConnections);
			}
		}



		void Startup(bool first)
		{
			
		}



		/// <summary>
		/// Each of these returns null when nothing is selected or the selected connection is of the
		/// other kind.
		/// </summary>
		public Data.Connection SelectedMultiDimensionalConnection => CollectionsVm.SelectedConnection?.Connection as Data.Connection;

		public RelationalConnection SelectedRelationalConnection => CollectionsVm.SelectedConnection?.Connection as RelationalConnection;

		public bool PickConnection
		{ 
			get { return CollectionsVm.PickConnection; }
			set { CollectionsVm.PickConnection = value; }
		}
		public QueryTypes QueryType
		{
			get { return CollectionsVm.QueryType; }
			set { CollectionsVm.QueryType = value; }
		}

		public TalmeVio.Model.DatabaseCapabilities.Capabilities? RequiredCapability
		{
			get { return CollectionsVm.RequiredCapability; }
			set { CollectionsVm.RequiredCapability = value; }
		}

		public bool UpdateConnectionsOnExit
		{
			get { return CollectionsVm.UpdateConnectionsOnExit; }
			set { CollectionsVm.UpdateConnectionsOnExit = value; }
		}

		public SerialisableObjectViewModelBase ViewModel => CollectionsVm;

		/// <summary>
		/// Every forwarding property below depends on DataContext being a
		/// ConnectionCollectionViewModel; otherwise they throw.
		/// </summary>
		ConnectionCollectionViewModel CollectionsVm => DataContext as ConnectionCollectionViewModel;


		/// <summary>
		/// Each call creates a new controller and subscribes to its OK and Cancel, so after a
		/// reload a previous controller's handlers remain attached.
		/// </summary>
		public async Task SetConnections(ConnectionCollection connections, RelationalConnectionCollection relationalconns)
		{

			// proivde the viewmodel with the connections:
			CollectionsVm.SetConnections(connections, relationalconns);

			// connect to vue
			var vCtrl = new ConnectionVueController(_ctx, CollectionsVm);
			// Handlers are attached before Setup so buttons pressed as soon as the page loads are
			// caught.
			vCtrl.OK += Ctrl_OK;
			vCtrl.Cancel += Ctrl_Cancel;
			await _vuecontrol.Setup(vCtrl);

		}

		private void Ctrl_Cancel(object sender, System.EventArgs e)
		{
			// Closes explicitly after setting DialogResult, which also covers the window being
			// shown non-modally.
			DialogResult = false;
			Close();
		}

		private void Ctrl_OK(object sender, ConnectionCollectionViewModel e)
		{
			// OK is delegated to the view model's command; this handler neither sets DialogResult
			// nor closes the window.
			CollectionsVm.OK.Execute(null);
		}

	}
}
