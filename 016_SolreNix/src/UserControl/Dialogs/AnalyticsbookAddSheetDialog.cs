/*
 * Sets up the add-sheet dialog. Page_Load fills the sheet type list and fixes the orientation
 * image URLs. Page_PreRender proposes a sheet name that no sheet in Book uses yet.
 */
using System;

using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using TalmeVio;
using TalmeVio.Model.Analytics;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl.Dialogs {
	public partial class AnalyticsbookAddSheetDialog : Dialog {
		protected HtmlInputText name;
		protected HtmlSelect type;
		protected HtmlImage horizbutton;
		protected HtmlInputRadioButton rdHorizontal;
		protected HtmlImage vertbutton;
		protected HtmlInputRadioButton rdVertical;

		public Book Book { get; set; }

		protected void Page_Load(object sender, EventArgs e) {
			type.Items.Add(CreateItem("Grid", "grid", false));
			// Only the grid-plus-chart and grid-plus-treemap types are marked as split, so only
			// their items carry split="1".
			type.Items.Add(CreateItem("GridAndChart", "gridandchart", true));
			type.Items.Add(CreateItem("GridAndTreemap", "gridandtreemap", true));

			type.Items.Add(CreateItem("SmallmultipleChart", "smallmultiplechart", false));
			type.Items.Add(CreateItem("SmallmultipleChartScatter", "smallmultiplechartscatter", false));

			FixImageUrls(horizbutton, vertbutton);
		}

		/// <summary>
		/// The item text is looked up as a localized string by key, while the value stays the fixed
		/// lowercase identifier.
		/// </summary>
		private ListItem CreateItem(string text, string value, bool hasSplit) {
			ListItem li = new ListItem(GetString(text), value);
			li.Attributes["split"] = hasSplit ? "1" : "0";
			return li;
		}

		protected void Page_PreRender(object sender, EventArgs e) {
			var defaultName = GetString("Sheet");
			// With a book, the name candidate must differ from the bare localized name and from
			// every existing sheet name. Without a book, the name is the localized word plus " 1".
			if (Book != null)
				name.Value = defaultName.GetNextUniqueOrdinal(null, false, sheetName => sheetName != defaultName && !Book.Sheets.Any(s => s.Name == sheetName));
			else
				name.Value = defaultName + " 1";
		}
	}
}
