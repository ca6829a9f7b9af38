/*
 * Member selector for a hierarchy column, backed by an embedded TabularTree. Connection and
 * Hierarchy are forwarded to that tree, and the base-class Column maps onto Hierarchy. During
 * pre-render it sets the button strings, fixes the image URLs and writes the serialised filter
 * selections into a hidden field for the page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio.Data;
using TalmeVio.Data.Server;
using TalmeVio.Extensions;
using TalmeVio.Data.TabularDefinition;
using static TalmeVio.StringExtensions;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.Data;
using TalmeVio.Model;
using TalmeVio.View.Tabular;
using TalmeVio.Collections;
using TalmeVio.Data.XmlaDataAccessors;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
	public partial class TabularHierarchyMemberSelector : TabularMemberSelectorBase
	{
		#region Properties
		public override TalmeVio.Data.Connection Connection
		{
			get { return tree.Connection; }
			set { tree.Connection = value; }
		}

		public override TabularReport Report { get; set; }

		public override MemberColumn Column
		{
			get { return Hierarchy; }
			// The cast throws if a column that is not a HierarchyColumn is assigned.
			set { Hierarchy = (HierarchyColumn)value; }
		}

		public HierarchyColumn Hierarchy
		{
			get { return tree.Hierarchy; }
			set { tree.Hierarchy = value; }
		}
		#endregion

		#region Life cycle events
		protected void Page_PreRender(object sender, EventArgs e)
		{
			SetString(clearbutton, "title");
			SetString(clearbutton, "alt");
			SetString(exitfindbutton, "title");
			SetString(exitfindbutton, "alt");
			SetString(findbutton, "title");
			SetString(findbutton, "alt");
			SetString(toggletree, "title");
			SetString(toggletree, "alt");
			FixImageUrls(clearbutton, exitfindbutton, findbutton, toggletree);

			// Stays null when neither Report nor Column yields any filtered column.
			initialselections.Value = SerialiseSelections();
		}
		#endregion
	}
}
