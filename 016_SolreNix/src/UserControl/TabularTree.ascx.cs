/*
 * During pre-render, writes the connection, serialised with '|' as separator, and a JSON options
 * object into hidden fields for the client.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Web.Site;
using static TalmeVio.StringExtensions;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
	public partial class TabularTree : TalmeVio.Web.Site.WebControls.UserControl
	{
		#region Properties
		public TalmeVio.Data.Connection Connection { get; set; }

		public HierarchyColumn Hierarchy { get; set; }
		#endregion

		#region Life cycle events
		protected void Page_PreRender(object sender, EventArgs e)
		{
			connection.Value = Connection.Serialise('|');
			string opts = "{";
			// Concatenating the null comma adds nothing, so the first option needs no special
			// case.
			string comma = null;
			if (Hierarchy != null)
			{
				// For table "Sales" and hierarchy "Geo" the options are {"hierarchy":"Sales|Geo"};
				// with no Hierarchy they are "{}".
				opts += comma + "\"hierarchy\":" + (Hierarchy.TableName + "|" + Hierarchy.HierarchyName).EscapeString(true);
				comma = ",";
			}

			opts += "}";
			options.Value = opts;
		}
		#endregion
	}
}
