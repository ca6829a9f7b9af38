/*
 * Passes the '|'-serialized connection and the hierarchy name to client script through hidden
 * fields at prerender. If no Connection is set, neither field is written.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
	public partial class MemberSelectionTypeMenu : TalmeVio.Web.Site.WebControls.UserControl
	{
		#region Public properties

		/// <summary>
		/// MemberSelector and MemberSelectionTypeSelector set this value by forwarding their own
		/// Connection.
		/// </summary>
		public Connection Connection { get; set; }
		public string Hierarchy { get; set; }
		#endregion

		#region Event Handlers

		protected void Page_PreRender(object sender, EventArgs e)
		{
			if (this.Connection == null)
			{
				return;		// Can't do much without a connection.
			}

			this.connection.Value = Connection.Serialise('|');
			this.hierarchy.Value = this.Hierarchy;
		}
		#endregion
	}
}
