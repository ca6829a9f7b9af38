/*
 * Gives client script the connection and a JSON options object holding the hierarchy and any level
 * restriction. When initial members are supplied, it renders them as a ul list inside mt through
 * Treeview.AddMemberNodes. Nothing is written when Connection is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using TalmeVio;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
	public partial class MemberTree : TalmeVio.Web.Site.WebControls.UserControl
	{
		#region Life Cycle event handlers

		protected void Page_PreRender(object sender, EventArgs e)
		{
			if (this.Connection == null)
			{
				return;
			}

			this.connection.Value = Connection.Serialise('|');
			string opts = "{";
			// sep starts as null, and concatenating null adds nothing, so the first key has no
			// comma.
			string sep = null;
			if (this.Hierarchy != null)
			{
				opts += sep + "\"hierarchy\":" + this.Hierarchy.UniqueName.EscapeString(true);
				sep = ",";
				// For example: {"hierarchy":"[H]","restrictlevels":true,"restrictlevelno":2}. The
				// number is written in the invariant culture.
				if (this.RestrictLevels == true)
				{
					opts += sep + "\"restrictlevels\":" + this.RestrictLevels.ToString().ToLower();
					sep = ",";
					opts += sep + "\"restrictlevelno\":" + this.RestrictLevelNumber.ToString(CultureInfo.InvariantCulture);
					sep = ",";
				}

				if (this.Members != null && this.Members.Count > 0)
				{
					HtmlGenericControl list = new HtmlGenericControl("ul");
					list.Attributes["hier"] = this.Hierarchy.UniqueName;
					list.Attributes["mode"] = "member";

					// The image tag template keeps a {0} placeholder for an image name and is
					// handed to AddMemberNodes.
					string imgurl = "<img src=\"" + TalmeVio.Web.Path.CombinePath(this.ApplicationUrl, "Images/{0}") + "\" />";

					// int.Parse throws if XL3_LEVEL_COUNT is missing or not numeric.
					int hierlevels = int.Parse(this.DataEngine.GetHierProp(this.Connection, this.Hierarchy.UniqueName, "XL3_LEVEL_COUNT"));
					Treeview.AddMemberNodes(this.DataEngine, this.Connection, list, this.Members, imgurl, this.RestrictLevels, this.RestrictLevelNumber, hierlevels);

					this.mt.Controls.Add(list);
				}
			}
			// Without a Hierarchy, options is just "{}".
			opts += "}";

			this.options.Value = opts;
		}
		#endregion

		#region Properties
		public Connection Connection { get; set; }
		public Dimension Hierarchy { get; set; }
		public List<MemberInfo> Members { get; set; }
		public bool RestrictLevels { get; set; }
		public int RestrictLevelNumber { get; set; }

		#endregion
	}
}
