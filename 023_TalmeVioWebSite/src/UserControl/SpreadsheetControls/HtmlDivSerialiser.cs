/*
 * Renders the sheet grid as divs: a container div with class "xl3-ws-grid-divs", one div per row
 * that carries its row number in an r attribute, and div cells. Empty cells are skipped and no
 * bottom-border row is written. Cell and container logic comes from HtmlElementSerialiser.
 */
using System.Web.UI;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.SpreadsheetFunctions;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
	public class HtmlDivSerialiser : HtmlElementSerialiser
	{
		public HtmlDivSerialiser()
		{ }
		public HtmlDivSerialiser(TalmeVio.ITalmeVioLogger logger, SpreadsheetViewState ssvState, TalmeVio.Model.Padding CssCellPadding)
			: base(logger, ssvState, CssCellPadding)
		{ }
		protected override string StandardContainerElementClass { get { return "xl3-ws-grid-divs"; } }
		protected override void RenderBeginContainerElementOpening(HtmlTextWriter writer)
		{
			writer.Write("<div");
		}

		protected override void RenderContainerElementCustomElements(HtmlTextWriter writer, WebSheet ws)
		{
		}

		protected override void RenderContainerEndElement(HtmlTextWriter writer)
		{
			writer.WriteLine("</div>");
		}

		/// <summary>
		/// The Height argument is not written; only the row number and the encoded class reach the
		/// markup.
		/// </summary>
		protected override void RenderRowStartElement(HtmlTextWriter writer, int row, int Height, string cssClass)
		{
			writer.Write("<div r=\"" + row + "\" class=\"" + HtmlAttributeEncode(cssClass) + "\">");
		}

		protected override void RenderRowEndElement(SpreadsheetGear.IRange lastCell, HtmlTextWriter writer)
		{
			writer.WriteLine("</div>");
		}

		protected override bool WriteEmptyCells { get { return false; } }

		protected override string CellElementName { get { return "div"; } }

		/// <summary>
		/// Completes a blank cell's opening "&lt;div" as an explicitly closed empty div.
		/// </summary>
		protected override string EmptyElementClosingHtml { get { return "></div>"; } }

		/// <summary>
		/// Horizontal borders are serialized into the cell/div elements as html attributes..
		/// </summary>
		protected override void RenderBottomBorders(HtmlTextWriter writer)
		{
		}
	}
}
