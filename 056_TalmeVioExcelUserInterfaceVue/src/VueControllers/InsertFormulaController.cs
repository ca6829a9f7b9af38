using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ViewModels;
using Autofac;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels.Options;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
	/// <summary>
	/// Controller dedicated to the Insert Formula
	/// </summary>
	public class InsertFormulaController : ViewModel.VueControllers.InsertFormulaController
	{
		/// <summary>
		/// Builds the dialog's two child controllers on top of the base, which receives a fresh
		/// VueController and the dialog's view model.
		/// </summary>
		public InsertFormulaController(ApplicationContext ctx, InsertFormulaViewModel vm, ConnectionCollection connections)
			: base(ctx, new VueController(ctx), vm)
		{
			ConnectionCollectionViewModel cvm = new ConnectionCollectionViewModel(_ctx);
			// Only the analytical connections passed in are listed; the relational collection is
			// empty.
			cvm.SetConnections(connections, new RelationalConnectionCollection());
						
			VueControllers.ConnectionVueController connection = new VueControllers.ConnectionVueController(_ctx, cvm);			
			// The hierarchy browser is tied to the connection controller so it can follow the
			// connection picked in the dialog.
			VueControllers.HierarchyVueController hierarchy = new VueControllers.HierarchyVueController(_ctx, null, connection);

			// Starts the browser on the connection already held by the view model, before the
			// controllers are registered.
			hierarchy.SetConnection(base.ViewModel.Connection);
			CreateControllers(connection, hierarchy);
		}
	}
}
