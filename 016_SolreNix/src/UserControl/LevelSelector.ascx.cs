/*
 * Fills a levels drop-down for one hierarchy and records its state in hidden fields. When
 * Hierarchy is set, the levels from DataEngine are added with the caption as text and the level
 * number as value, optionally after a blank "-1" entry. Value then picks the selected level.
 * options always receives a small JSON object.
 */
using System;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.Data;
using System.Linq;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
    public partial class LevelSelector : TalmeVio.Web.Site.WebControls.UserControl
    {
        protected void Page_PreRender(object sender, EventArgs e)
        {
            // Runs before the Hierarchy check, so Connection must be set even when no hierarchy is
            // given.
            connection.Value = Connection.Serialise('|');

            if (Hierarchy != null)
            {
                levels.Attributes["un"] = Hierarchy;

                if (AllowBlank)
                    levels.Items.Add(new System.Web.UI.WebControls.ListItem("", "-1"));

                // Sorts numerically, so level "10" comes after "2" instead of before it as a
                // string sort would place it.
                foreach (var level in DataEngine.GetHierLevels(Connection, Hierarchy).OrderBy(l => Convert.ToInt32(l["LEVEL_NUMBER"])))
                    levels.Items.Add(new System.Web.UI.WebControls.ListItem(level["LEVEL_CAPTION"], level["LEVEL_NUMBER"]));

                levels.Value = Value.ToString();
            }

            // Example: AllowBlank true and Hierarchy null give
            // {"allowblank":true,"hierarchy":null}. ToLower is needed because bool.ToString
            // returns "True".
            options.Value = "{\"allowblank\":" + AllowBlank.ToString().ToLower() + ",\"hierarchy\":" + (Hierarchy == null ? "null" : Hierarchy.EscapeString(true)) + "}";
        }

        public Connection Connection { get; set; }

        public string Hierarchy { get; set; }

        public int Value { get; set; }

        public bool AllowBlank { get; set; }
    }
}
