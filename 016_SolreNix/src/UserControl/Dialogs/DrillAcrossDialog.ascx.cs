/*
 * Drill-across dialog whose Connection property feeds both the hierarchy and level selectors.
 */
using System;
using System.Web.UI.HtmlControls;
using TalmeVio.Data;
using TalmeVio.Web.Site;

namespace SolreNix.UserControl.Dialogs
{
	public class DrillAcrossDialog : TalmeVio.Web.Site.WebControls.Dialog
	{
		protected HierarchySelector hierarchy;
		protected LevelSelector level;
		protected HtmlInputCheckBox nodrill;

		public Connection Connection
		{
			get
			{
				// The getter reads only the hierarchy's connection, because the setter keeps both
				// selectors equal.
				return hierarchy.Connection;
			}
			set
			{
				hierarchy.Connection = value;
				level.Connection = value;
			}
		}

        protected void Page_Load(object sender, EventArgs e)
        {
        }
	}
}
