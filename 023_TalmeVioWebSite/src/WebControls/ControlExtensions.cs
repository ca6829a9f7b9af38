using System.Globalization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Model;

namespace TalmeVio.Web.Site.WebControls
{
	/// <summary>
	/// Extension methods for webcontrols.
	/// </summary>
	public static class ControlExtensions
	{
		/// <summary>
		/// Writes a CSS stylesheet style rule for the control, using the specified padding values.
		/// </summary>
		/// <remarks>Zero values will be ignored</remarks>
		/// <param name="padding">The child padding.</param>
		public static void WritePadding(this HtmlControl ctrl, TalmeVio.Model.Padding padding)
		{
			WritePadding(ctrl, padding, false);
		}

		/// <summary>
		/// Writes a CSS stylesheet style rule for the control, using the margin values.
		/// </summary>
		/// <remarks>Zero values will be ignored</remarks>
		/// <param name="padding">The child padding.</param>
		/// <param name="writeIfzero">Write padding if zero.</param>
		public static void WritePadding(this HtmlControl ctrl, TalmeVio.Model.Padding padding, bool writeIfzero)
		{
			WriteBoxModelElement(ctrl, padding, writeIfzero, "padding");
		}

		/// <summary>
		/// Writes a CSS stylesheet style rule for the control, using the specified margin values.
		/// </summary>
		/// <remarks>Zero values will be ignored</remarks>
		/// <param name="margin">The margin.</param>
		public static void WriteMargin(this HtmlControl ctrl, TalmeVio.Model.Margin margin)
		{
			WriteMargin(ctrl, margin, false);
		}

		/// <summary>
		/// Writes a CSS stylesheet style rule for the control, using the margin values.
		/// </summary>
		/// <remarks>Zero values will be ignored</remarks>
		/// <param name="margin">The margin.</param>
		/// <param name="writeIfzero">Write padding if zero</param>
		public static void WriteMargin(this HtmlControl ctrl, TalmeVio.Model.Margin margin, bool writeIfzero)
		{
			WriteBoxModelElement(ctrl, margin, writeIfzero, "margin");
		}

		/// <summary>
		/// When all four edges are equal, one shorthand property is written using the top value;
		/// otherwise each edge gets its own property.
		/// </summary>
		private static void WriteBoxModelElement(HtmlControl ctrl, BoxModelElement elem, bool writeIfzero, string prefix)
		{
			if (elem.AllSame)
			{
				WriteBoxModelElementEdge(ctrl, elem.Top, writeIfzero, prefix);
			}
			else
			{
				WriteBoxModelElementEdge(ctrl, elem.Top, writeIfzero, prefix + "-top");
				WriteBoxModelElementEdge(ctrl, elem.Bottom, writeIfzero, prefix + "-bottom");
				WriteBoxModelElementEdge(ctrl, elem.Left, writeIfzero, prefix + "-left");
				WriteBoxModelElementEdge(ctrl, elem.Right, writeIfzero, prefix + "-right");
			}
		}

		private static void WriteBoxModelElementEdge(HtmlControl ctrl, int size, bool writeIfzero, string property)
		{
			// Zero sizes are skipped unless writeIfzero is set; the invariant culture keeps the
			// value valid CSS, e.g. 12 gives "12px".
			if (size != 0 | writeIfzero)
			{
				ctrl.Style[property] = size.ToString(NumberFormatInfo.InvariantInfo) + "px";
			}
		}

	}
}
