/*
 * Fills the advanced member search form and hands server-side metadata to client script through
 * hidden fields. Page_Load adds the search-mode and case-sensitivity options with localized
 * captions. Page_PreRender writes the connection and hierarchy, then builds one JSON object in
 * ctrlprops: the level properties, the slicer ids if set, and the SingleSelect flag.
 * AppendLevelProperties fills the level dropdown while it walks the levels, so the dropdown and
 * the JSON list levels in the same order.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Text;

using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.WebControls;

using Serilog;

namespace SolreNix.UserControl
{
	public partial class MemberSearchAdvanced : TalmeVio.Web.Site.WebControls.UserControl
	{
		#region Public properties

		public Connection Connection { get; set; }
		public string Hierarchy { get; set; }
		public bool SingleSelect { get; set; }
		public Tuple<Guid, Guid> BookAndSlicer { get; set; }
		#endregion

		#region Life Cycle Events

		/// <summary>
		/// Client script reads the option values (BeginsWith, NotEquals and so on); only the
		/// captions are localized.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			this.searchby.Items.Add(new ListItem(this.GetString("searchStartsWith"), "BeginsWith"));
			this.searchby.Items.Add(new ListItem(this.GetString("searchExactMatch"), "Equals"));
			this.searchby.Items.Add(new ListItem(this.GetString("searchContains"), "Contains"));
			this.searchby.Items.Add(new ListItem(this.GetString("searchEndsWith"), "EndsWith"));
			this.searchby.Items.Add(new ListItem(this.GetString("searchNotStartsWith"), "NotBeginsWith"));
			this.searchby.Items.Add(new ListItem(this.GetString("searchNotExactMatch"), "NotEquals"));
			this.searchby.Items.Add(new ListItem(this.GetString("searchNotContains"), "NotContains"));
			this.searchby.Items.Add(new ListItem(this.GetString("searchNotEndsWith"), "NotEndsWith"));

			this.casesensitivity.Items.Add(new ListItem(this.GetString("CaseSensitivities.Insensitive"), "Insensitive"));
			this.casesensitivity.Items.Add(new ListItem(this.GetString("CaseSensitivities.Sensitive"), "Sensitive"));
			this.casesensitivity.Items.Add(new ListItem(this.GetString("CaseSensitivities.Database"), "Database"));
		}

		/// <summary>
		/// Only these four names go into the property dropdown; the per-level properties reach the
		/// client only through the LevelProps JSON.
		/// </summary>
		private static readonly string[] CommonProps = new string[] { "MEMBER_CAPTION", "MEMBER_UNIQUE_NAME", "MEMBER_KEY", "PARENT_UNIQUE_NAME" };

		protected void Page_PreRender(object sender, EventArgs e)
		{
			// Connection has no null check here, so it must be set before PreRender. It is
			// serialized with '|' as the separator.
			this.connection.Value = Connection.Serialise('|');
			this.hierarchy.Value = this.Hierarchy;

			StringBuilder propBuilder = new StringBuilder("{");

			// AppendLevelProperties must write the first member, because every later entry starts
			// with a comma. For example:
			// {"LevelProps":{...},"Slicer":{"tabid":"...","slicerid":"..."},"SingleSelect":true}.
			this.AppendLevelProperties(propBuilder);
			
			if (this.BookAndSlicer != null)
			{
				// Item1 becomes tabid and Item2 becomes slicerid.
				propBuilder.Append(",\"Slicer\":{\"tabid\":\"" + BookAndSlicer.Item1.ToString() + "\",\"slicerid\":\"" + BookAndSlicer.Item2.ToString() + "\"}");
			}

			propBuilder.Append("," + JavaScript.WriteJson("SingleSelect", this.SingleSelect)); 
			propBuilder.Append("}");
			this.ctrlprops.Value = propBuilder.ToString();

			// Add some commmon properties.
			foreach (string p in CommonProps)
			{
				property.Items.Add(new ListItem(p, p));
			}
		}

		private void AppendLevelProperties(StringBuilder propBuilder)
		{
			propBuilder.Append("\"LevelProps\":{");
			string levelSep = "";
			// LEVEL_NUMBER is parsed as an int, so levels sort numerically ("10" after "2").
			// int.Parse throws if a level number is not numeric.
			foreach (var lvl in this.DataEngine.GetHierLevels(Connection, Hierarchy).OrderBy(lvl => int.Parse(lvl["LEVEL_NUMBER"])))
			{
				this.level.Items.Add(new ListItem(lvl["LEVEL_CAPTION"], lvl["LEVEL_UNIQUE_NAME"]));

				var props = this.DataEngine.GetMemberPropertiesByLevel(Connection, lvl["LEVEL_UNIQUE_NAME"], false, false).OrderBy(prop => prop["PROPERTY_CAPTION"]);
				string propSep = "";
				// The escaped level unique name is the key, with no quotes added, as with every
				// escaped value in this JSON. A level with no properties still gets an empty
				// array, for example "[L2]":[].
				propBuilder.Append(levelSep + lvl["LEVEL_UNIQUE_NAME"].EscapeString(true) + ":[");
				foreach (var prop in props)
				{
					// Each property becomes {"name":...,"caption":...}, in caption order. propSep
					// starts empty so that no entry has a leading comma.
					propBuilder.Append(propSep + "{\"name\":" + prop["PROPERTY_NAME"].EscapeString(true) + ",\"caption\":" + prop["PROPERTY_CAPTION"].EscapeString(true) + "}");
					propSep = ",";
				}
				propBuilder.Append("]");
				levelSep = ",";
			}
			propBuilder.Append("}");
		}
		#endregion
	}
}
