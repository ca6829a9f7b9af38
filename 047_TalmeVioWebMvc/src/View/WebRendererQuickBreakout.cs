/*
 * Renders only the first grid of the active worksheet, with drill indentation and indicators
 * turned off. It passes that grid through a data-only serialiser, then auto-fits.
 */
using System.Collections.Generic;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View.GridSerialising;

using TalmeVio.Model;
using TalmeVio.Controller;
using TalmeVio.ViewModel;
using TalmeVio.Extensions;
using TalmeVio.Repository;

using TalmeVio.View.SmallMultipleCharts;

using TalmeVio.Model.Widgets;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.Freestyle;

namespace TalmeVio.Web.Mvc.View
{
	public class WebRendererQuickBreakout : WebRenderer {

		public WebRendererQuickBreakout(IExtensionContext Context) 
			: base(Context) { }

		/// <summary>
		/// Replaces the base initialisation with just a new RendererCommon.
		/// </summary>
		protected override void Init(IContext Context) {
			RenderCommon = new RendererCommon();
		}

		public override void PrepareReport(HashSet<string> sheetsToRender) {
			var dataEngine = Context.DataEngine;

			// Requires the active worksheet to hold at least one grid; the sheetsToRender set is
			// not consulted.
			Grid grd = Book.ActiveWorksheet.Grids[0];

			grd.IndentDrilledMembers = false;
			grd.ShowDrillIndicator = false;

			WebGridSerialiserDataOnly serialiser = new WebGridSerialiserDataOnly(DataEngine, Book, Book.ActiveWebSheet, grd);

			serialiser.Serialise();
			GridRendered(grd);
			AutoFit();
		}
	}
}
