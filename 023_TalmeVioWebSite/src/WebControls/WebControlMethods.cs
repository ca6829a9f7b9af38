using System.IO;
using System.Text;
using System.Web.UI;

namespace TalmeVio.Web.Site.WebControls
{
	/// <summary>
	/// Extension methods for webcontrols.
	/// </summary>
	public static class WebControlMethods
	{
		/// <summary>
		/// Return the HTML that would be rendered by a control.
		/// </summary>
		/// <param name="ctrl">The control </param>
		/// <returns>The HTML for the control.</returns>
		public static string ToHtml(this Control ctrl)
		{
			return ToHtml(ctrl, 512);
		}

		/// <summary>
		/// Return the HTML that would be rendered by a control.
		/// </summary>
		/// <param name="ctrl">The control</param>
		/// <param name="DefaultCapacity">The default capacity of the.</param>
		/// <returns>The HTML for the control.</returns>
		public static string ToHtml(this Control ctrl, int DefaultCapacity)
		{
			StringBuilder sb = new StringBuilder(DefaultCapacity);
			using (StringWriter sw = new StringWriter(sb))
			{
				using (HtmlTextWriter htw = new HtmlTextWriter(sw))
				{
					ctrl.RenderControl(htw);

					// The result is read before the writers are disposed, while the rendered
					// output is still in the builder.
					return sb.ToString();
				}
			}
		}
	}

	
}
