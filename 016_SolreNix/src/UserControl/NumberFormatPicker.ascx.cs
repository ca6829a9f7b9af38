using System.Web;

using SolreNix.Site.UserControl;
using SolreNix.Site.WebControls;

namespace SolreNix.UserControl
{
	public partial class NumberFormatPicker : SolreNix.Site.WebControls.UserControl
	{
		/// <summary>
		/// Passes straight through to the text box, so the value is whatever the browser posted.
		/// </summary>
		public string Value
		{
			get { return this.formattext.Value; }
			set { this.formattext.Value = value; }
		}
	}
}
