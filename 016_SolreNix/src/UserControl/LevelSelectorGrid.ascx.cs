/*
 * Builds a table with one row per entry in Hierarchies. The first cell shows the hierarchy caption
 * from DataEngine. The second holds a LevelSelector loaded from its .ascx and given this control's
 * Connection and AllowBlank. Values maps hierarchy names to preselected level numbers. Hosts fill
 * Hierarchies and Values before pre-render; the collections themselves cannot be replaced.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Web.Site;

namespace SolreNix.UserControl
{
    public partial class LevelSelectorGrid : TalmeVio.Web.Site.WebControls.UserControl
    {
        /// <summary>
        /// Both collections exist from construction, so hosts can add to them directly.
        /// </summary>
        public LevelSelectorGrid()
        {
            this.Hierarchies = new List<string>();
            this.Values = new Dictionary<string, int>();
        }

        protected void Page_PreRender(object sender, EventArgs e)
        {
            foreach (string hier in this.Hierarchies)
            {
                System.Web.UI.HtmlControls.HtmlTableRow tr = new System.Web.UI.HtmlControls.HtmlTableRow();
                System.Web.UI.HtmlControls.HtmlTableCell tdhiername = new System.Web.UI.HtmlControls.HtmlTableCell();
                tdhiername.InnerText = DataEngine.GetHierProp(this.Connection, hier, "HIERARCHY_CAPTION");
                tr.Cells.Add(tdhiername);
                System.Web.UI.HtmlControls.HtmlTableCell tdlevselect = new System.Web.UI.HtmlControls.HtmlTableCell();
                tdlevselect.Controls.Add(CreateLevelSelector(hier));
                tr.Cells.Add(tdlevselect);
                this.levelsgrid.Rows.Add(tr);
            }
        }

        private System.Web.UI.Control CreateLevelSelector(string hier)
        {
            // LoadControl on the .ascx path is used instead of constructing LevelSelector
            // directly, so that the child gets its markup controls. The cast assumes that file
            // produces a LevelSelector.
            var lev = LoadControl("~/UserControl/LevelSelector.ascx");
            var levelselector = (LevelSelector)lev;
            levelselector.Connection = Connection;
            levelselector.Hierarchy = hier;
            levelselector.AllowBlank = AllowBlank;
            int val;
            // Keys must match the strings in Hierarchies exactly; a hierarchy missing from Values
            // leaves the child's Value at the int default of 0.
            if (Values.TryGetValue(hier, out val))
                levelselector.Value = val;
            return lev;
        }

        public Connection Connection { get; set; }

        public List<string> Hierarchies { get; private set; }

        public Dictionary<string, int> Values { get; private set; }

        public bool AllowBlank { get; set; }
    }
}
